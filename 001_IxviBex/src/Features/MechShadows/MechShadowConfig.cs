/*
 * Holds the MechShadows on/off switch, which is on by default. The settings page replaces this
 * record when it resets.
 */
namespace IxviBex.Features.MechShadows
{
    // Config for the MechShadows effect: the feature's own enable.
    public class MechShadowConfig
    {
        public bool Enabled { get; set; } = true;
    }
}
