/*
 * Settings page for MechShadows. Its only control is the on/off switch, and each change goes
 * straight to the change callback.
 */
using System;
using Vintagestory.API.Client;
using IxviBex.Core;
using IxviBex.Gui;

namespace IxviBex.Features.MechShadows
{
    // Settings page for MechShadows: a single checkbox for the feature's own enable, with no tuning rows.
    public class MechShadowSettingsPage : GuiInterface
    {
        public MechShadowSettingsPage(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave) : base(capi, config, onChanged, onSave) { }

        public override string EffectName => "MechShadows";
        public override string Description => "Enables shadows for mechanical parts i.e. axles, windmills... .";
        public override bool Enabled
        {
            get => _cfg.MechShadows.Enabled;
            set { _cfg.MechShadows.Enabled = value; _onChanged(_cfg); }
        }

        /// <summary>
        /// Reset creates a new MechShadowConfig, which turns the effect back on.
        /// </summary>
        protected override void ResetToDefaults() { _cfg.MechShadows = new MechShadowConfig(); _onChanged(_cfg); }

        /// <summary>
        /// The page has no tuning rows, so this method adds nothing and leaves y unchanged.
        /// </summary>
        protected override void BuildRows(GuiElementContainer c, ref double y) {}
    }
}
