/*
 * Holds the GTAO settings: the switch, five float settings with their defaults, and two
 * whole-number counts, Slices (2) and Steps (6).
 */
namespace IxviBex.Features.GTAO
{
    // Config for the GTAO effect: its own enable plus tuning knobs.
    public class GtaoConfig
    {
        public bool Enabled { get; set; } = true;
        public float Intensity { get; set; } = 1.0f;
        public float Radius { get; set; } = 0.75f;
        public float Power { get; set; } = 1.8f;
        public float FoliageBaseDamp { get; set; } = 0.3f;
        public float FoliageIntensity { get; set; } = 1.0f;
        public int Slices { get; set; } = 2;
        public int Steps { get; set; } = 6;
    }
}
