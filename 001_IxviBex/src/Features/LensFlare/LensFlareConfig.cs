/*
 * Holds the lens flare settings: the switch, four brightness and length values, three tint colours
 * and two colour stop positions.
 */
using Vintagestory.API.MathTools;

namespace IxviBex.Features.LensFlare
{
    // Config for the LensFlare effect: its own enable plus tuning.
    // Colours are config data: users may repaint the flare's golden/green/blue fringe in their config.
    public class LensFlareConfig
    {
        public bool Enabled { get; set; } = true;
        public float Brightness { get; set; } = 0.3f;
        public float StreakBrightness { get; set; } = 0.6f;
        public float PointBrightness { get; set; } = 1.2f;
        public float StreakLength { get; set; } = 0.3f;
        /// <summary>
        /// The three tints can only be set in the config file. The page shows no rows for them, and
        /// its Reset puts them back to these values.
        /// </summary>
        public Vec3f TintCenter { get; set; } = new Vec3f { R = 1.0f, G = 0.7f, B = 0.35f };
        public Vec3f TintMid { get; set; } = new Vec3f { R = 0.3f, G = 0.85f, B = 0.4f };
        public Vec3f TintEdge { get; set; } = new Vec3f { R = 0.2f, G = 0.5f, B = 0.95f };
        /// <summary>
        /// The page limits each stop to 0..1 on its own, and nothing shown keeps ColorMid1 below
        /// ColorMid2.
        /// </summary>
        public float ColorMid1 { get; set; } = 0.4f;
        public float ColorMid2 { get; set; } = 0.75f;
    }
}
