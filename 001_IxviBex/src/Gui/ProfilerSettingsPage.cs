/*
 * Settings page for the performance profiler overlay. It has only the header enable switch and no
 * rows of its own. Toggling the switch or resetting changes the Profiler section of the shared
 * config and reports the change through _onChanged, which swaps in the config and invalidates the
 * renderers.
 */
using IxviBex.Core;
using Vintagestory.API.Client;

namespace IxviBex.Gui
{
    public class ProfilerSettingsPage : GuiInterface
    {
        public ProfilerSettingsPage(ICoreClientAPI capi, ConfigLoader config, System.Action<ConfigLoader> onChanged, System.Action onSave)
            : base(capi, config, onChanged, onSave)
        {
        }

        public override string EffectName => "PO";

        public override string Description => "Debug performance overlay. Shows, per feature, how much GPU time (and CPU submit time) it spends each frame, measured with GL timer queries at the render/post choke points. Pass-owning features (Deferred, Dynamic Shadows, Water SSR, Mech Shadows, GTAO, Bloom, Volumetric Fog) report real GPU time; the uniform-only effects report CPU submit only, as their GPU cost lives inside the engine's own terrain shaders.";

        public override bool Enabled
        {
            get => _cfg.Profiler.Enabled;
            set
            {
                _cfg.Profiler.Enabled = value;
                _onChanged(_cfg);
            }
        }

        /// <summary>
        /// Left empty because the header switch and description are the whole page.
        /// </summary>
        protected override void BuildRows(GuiElementContainer c, ref double y)
        {
        }

        protected override void ResetToDefaults()
        {
            // Reset replaces the whole Profiler section with a new ProfilerConfig, then notifies.
            _cfg.Profiler = new ProfilerConfig();
            _onChanged(_cfg);
        }
    }
}
