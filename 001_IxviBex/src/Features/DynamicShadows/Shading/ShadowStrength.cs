/*
 * Tracks a cave weight that eases between 0 and 1 at a rate set by the fade time, smooths it, and
 * blends each configured strength toward its cave value. Update runs once per frame; until its
 * first call, both strengths are 0.75.
 */
using System;

namespace IxviBex.Features.DynamicShadows.Shading
{
    // How dark a light's shadow goes: one strength for carried lights and one for placed ones, each eased
    // toward its cave value while underground.
    internal sealed class ShadowStrength
    {
        internal void Update(DynamicShadowsConfig cfg, bool underground, float deltaTime)
        {
            // The target is 1 only when custom cave strength is on and the player is underground.
            float wanted = cfg.CustomCaveShadowStrength && underground ? 1f : 0f;
            // The first call, or a fade time of zero or less, jumps straight to the target.
            if (!_started || cfg.CaveFadeSeconds <= 0f) _cave = wanted;
            else
            {
                // For example, a fade of 2 s and a frame of 0.5 s give a step of 0.25, so the
                // whole change takes four such frames.
                float step = Math.Max(0f, deltaTime) / cfg.CaveFadeSeconds;
                _cave = _cave < wanted ? Math.Min(wanted, _cave + step) : Math.Max(wanted, _cave - step);
            }

            _started = true;

            // Smoothstep: a weight of 0.25 becomes 0.15625, while 0 and 1 stay where they are.
            float s = _cave * _cave * (3f - 2f * _cave);
            Dynamic = Lerp(Math.Clamp(cfg.Strength, 0f, 1f), Math.Clamp(cfg.CaveStrength, 0f, 1f), s);
            Placed  = Lerp(Math.Clamp(cfg.PlacedStrength, 0f, 1f), Math.Clamp(cfg.CavePlacedStrength, 0f, 1f), s);
        }

        private float _cave;
        private bool _started;

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        internal float Dynamic { get; private set; } = 0.75f;
        internal float Placed { get; private set; } = 0.75f;
    }
}
