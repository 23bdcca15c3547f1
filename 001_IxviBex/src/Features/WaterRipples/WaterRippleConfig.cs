using Newtonsoft.Json;
using Vintagestory.API.Client;

namespace IxviBex.Features.WaterRipples;

/// <summary>
/// User-facing knobs for the water ripple system.
/// </summary>
public class WaterRippleConfig
{
    // Master switch for the whole ripple system.
    public bool Enabled { get; set; } = true;

    // Master intensity, multiplied on top of the per-source boat/raft/fish values below.
    public float Intensity { get; set; } = 3f;

    // Ripple strength under a boat, as a multiplier on Intensity.
    public float BoatIntensity { get; set; } = 1.6f;

    // Ripple strength behind a moving raft, as a multiplier on Intensity.
    public float RaftIntensity { get; set; } = 1f;

    // Which ripple sources are active.
    public RippleMode Mode { get; set; } = RippleMode.Both;

    // Ripple strength when a fish breaches the surface, as a multiplier on Intensity.
    public float FishIntensity { get; set; } = 2.3f;
}
