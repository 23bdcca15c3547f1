/*
 * Builds the vanity options window, which the V hotkey toggles and which lays out one labeled
 * switch per gear type in three category columns. Each switch starts on or off from the client
 * config. A switch is enabled only when the server config reports that gear as visible. Toggling a
 * switch calls VanitySystem.Client.SetGearVisible. A nested builder moves a row cursor so that
 * each call places the next element below the last one. The builder also keeps the switches, so a
 * new server config can enable or disable them without recomposing. GuiElementDisableableSwitch
 * shades disabled switches and ignores input to them.
 */
using System;
using System.Collections.Generic;
using Cairo;
using Vanity.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vanity.Gui;

public class GuiDialogVanityOptions : GuiDialog
{
    /// <summary>
    /// One key serves as the hotkey code, the composer name and the language key for the title.
    /// </summary>
    static readonly string DialogCode = VanitySystem.CreateKey("options");

    /// <summary>
    /// Switch positions are read from this only when the dialog is composed, which happens on every
    /// open.
    /// </summary>
    private readonly VanityConfig clientConfig;
    private VanityConfig serverConfig;

    GuiElementComposer elements;

    public override string ToggleKeyCombinationCode => DialogCode;

    public GuiDialogVanityOptions(ICoreClientAPI api, VanityConfig clientConfig, VanityConfig serverConfig) : base(api)
    {
        this.clientConfig = clientConfig;
        this.serverConfig = serverConfig;
        // The handler returns true to mark the key press as handled.
        api.Input.RegisterHotKey(ToggleKeyCombinationCode, VanitySystem.GetLang("openoptions", Lang.Get(DialogCode)), GlKeys.V, HotkeyType.CharacterControls);
        api.Input.SetHotKeyHandler(ToggleKeyCombinationCode, _ => { Toggle(); return true; });
    }

    public void SetServerConfig(VanityConfig serverConfig)
    {
        this.serverConfig = serverConfig;
        // Only an open dialog has switches to refresh. A closed dialog picks up the new config the
        // next time it is composed on open. Before the first open, elements is still null.
        if (opened)
        {
            elements.UpdateSwitches();
        }
    }

    public override void OnGuiOpened()
    {
        // Composes again on every open, so switches always reflect the current configs rather than
        // an earlier composition.
        ComposeDialog();
    }

    private void ComposeDialog()
    {
        // Frees the previous composition before replacing it; the null check covers the first
        // open.
        SingleComposer?.Dispose();

        SingleComposer = capi.Gui.CreateCompo(DialogCode, ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.LeftTop).WithFixedAlignmentOffset(GuiStyle.DialogToScreenPadding, GuiStyle.DialogToScreenPadding))
            .AddShadedDialogBG(ElementBounds.Fill)
            .AddDialogTitleBar(Lang.Get(DialogCode), () => TryClose())
            .BeginChildElements(ElementStdBounds.DialogBackground());

        // Call order is layout order. The first column holds armor, then misc after an extra
        // 20-unit gap. Each NextColumn goes back to the top for clothing and then accessories.
        elements = new GuiElementComposer(this, SingleComposer)
            .AddCategory("armor")
                .AddLabeledSwitch(EnumGearType.ArmorHead)
                .AddLabeledSwitch(EnumGearType.ArmorBody)
                .AddLabeledSwitch(EnumGearType.ArmorLegs)
                .SetOffset(0, 20)
            .AddCategory("misc")
                .AddLabeledSwitch(EnumGearType.Back)
            .NextColumn()
            .AddCategory("clothing")
                .AddLabeledSwitch(EnumGearType.Head)
                .AddLabeledSwitch(EnumGearType.Shoulder)
                .AddLabeledSwitch(EnumGearType.UpperBody)
                .AddLabeledSwitch(EnumGearType.UpperBodyOver)
                .AddLabeledSwitch(EnumGearType.LowerBody)
                .AddLabeledSwitch(EnumGearType.Foot)
            .NextColumn()
            .AddCategory("accessories")
                .AddLabeledSwitch(EnumGearType.Neck)
                .AddLabeledSwitch(EnumGearType.Emblem)
                .AddLabeledSwitch(EnumGearType.Face)
                .AddLabeledSwitch(EnumGearType.Arm)
                .AddLabeledSwitch(EnumGearType.Hand)
                .AddLabeledSwitch(EnumGearType.Waist);

        SingleComposer.EndChildElements().Compose();
    }

    private class GuiElementComposer(GuiDialogVanityOptions dialog, GuiComposer composer)
    {
        /// <summary>
        /// Filled by AddLabeledSwitch and keyed by gear type. A repeated type would replace the
        /// earlier entry, and only the last switch would be refreshed.
        /// </summary>
        private readonly Dictionary<EnumGearType, GuiElementSwitch> switches = [];
        private readonly CairoFont catgegoryFont = CairoFont.WhiteSmallishText().WithColor(ColorUtil.Hex2Doubles("#a99d8e")).WithWeight(FontWeight.Bold);
        private readonly CairoFont font = CairoFont.WhiteSmallText();
        /// <summary>
        /// Row cursor: it starts below the title bar at x 0 with size 130 by 30, and every Add call
        /// advances it.
        /// </summary>
        private ElementBounds rowBounds = ElementBounds.Fixed(0, GuiStyle.TitleBarHeight, 130, 30);

        public void UpdateSwitches()
        {
            foreach (var (gear, @switch) in switches)
            {
                @switch.Enabled = dialog.serverConfig.IsGearVisible(gear);
                // A switch that becomes disabled while focused is told it lost focus, since
                // Focusable now returns false for it.
                if (@switch.HasFocus && !@switch.Enabled)
                {
                    @switch.OnFocusLost();
                }
            }
        }

        public GuiElementComposer AddCategory(string category)
        {
            // The heading gets a flat copy, so it keeps this row's position after the cursor
            // moves.
            composer.AddStaticText(VanitySystem.GetLang($"category-{category}"), catgegoryFont, rowBounds.FlatCopy());
            return NextRow();
        }

        public GuiElementComposer AddLabeledSwitch(EnumGearType type)
        {
            var labelBounds = rowBounds.FlatCopy().WithFixedSize(90, 30);
            // The label takes 90 of the 130 width. The 30-square switch sits 10 to its right and 5
            // higher.
            var switchBounds = labelBounds.RightCopy(10, -5).WithFixedSize(30, 30);

            // The lambda's parameter is the new on/off state and not the element's Enabled flag;
            // Enabled is driven by the server config.
            GuiElementDisableableSwitch @switch = new(composer.Api, enabled => VanitySystem.Client.SetGearVisible(type, enabled), switchBounds)
            {
                Enabled = dialog.serverConfig.IsGearVisible(type),
                On = dialog.clientConfig.IsGearVisible(type)
            };

            switches[type] = @switch;
            composer.AddStaticText(VanitySystem.GetLang(type.ToString().ToLower()), font, labelBounds)
                    .AddInteractiveElement(@switch);

            return NextRow();
        }

        public GuiElementComposer SetOffset(double dx = 0, double dy = 0, double dw = 0, double dh = 0)
        {
            // Shifts the cursor by the given deltas. Here it is used to open a 20-unit gap before
            // the misc category.
            rowBounds = rowBounds.CopyOffsetedSibling(dx, dy, dw, dh);
            return this;
        }

        public GuiElementComposer NextRow()
        {
            // Each row starts 10 below the bottom of the previous one, so 30-high rows are 40
            // apart.
            rowBounds = rowBounds.BelowCopy(0, 10);
            return this;
        }

        public GuiElementComposer NextColumn()
        {
            // Starts 60 past the current row's right edge, so a 130-wide row puts the next column
            // 190 further right. It then returns to the top below the title bar.
            rowBounds = rowBounds.RightCopy(60);
            rowBounds.fixedY = GuiStyle.TitleBarHeight;
            return this;
        }
    }
}

/// <summary>
/// A switch that draws a grey overlay and ignores clicks and key presses while disabled.
/// </summary>
public class GuiElementDisableableSwitch : GuiElementSwitch
{
    /// <summary>
    /// Kept unscaled so the overlay can be scaled at compose time with GuiElement.scaled.
    /// </summary>
    private readonly double unscaledSize;
    private LoadedTexture disabledTexture;

    public GuiElementDisableableSwitch(ICoreClientAPI api, Action<bool> onToggle, ElementBounds bounds, double size = 30.0, double padding = 4.0) : base(api, onToggle, bounds, size, padding)
    {
        unscaledSize = size;
        disabledTexture = new LoadedTexture(api);
    }

    /// <summary>
    /// Disabled switches cannot take focus, which is why UpdateSwitches drops focus when it
    /// disables one.
    /// </summary>
    public override bool Focusable => Enabled;

    public override void ComposeElements(Context ctxStatic, ImageSurface surface)
    {
        base.ComposeElements(ctxStatic, surface);

        // The overlay is a square of the scaled size cut to whole pixels; for example, size 30 at
        // scale 1.5 gives 45.
        double diameter = GuiElement.scaled(unscaledSize);
        ImageSurface overlaySurface = new ImageSurface(Format.Argb32, (int)diameter, (int)diameter);
        Context ctx = genContext(overlaySurface);

        // Half-transparent grey, so the switch beneath stays faintly visible.
        ctx.SetSourceRGBA(0.5, 0.5, 0.5, 0.5);
        GuiElement.RoundRectangle(ctx, 0, 0, diameter, diameter, 1);
        ctx.Fill();
        // generateTexture uploads the surface into disabledTexture. The context and the surface
        // are freed afterwards.
        generateTexture(overlaySurface, ref disabledTexture);
        ctx.Dispose();
        overlaySurface.Dispose();
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        base.RenderInteractiveElements(deltaTime);

        if (!enabled)
        {
            // Drawn after the base render so it covers the switch, at pixel-truncated positions
            // and depth 50.
            api.Render.Render2DLoadedTexture(disabledTexture, (float)(int)Bounds.renderX, (float)(int)Bounds.renderY, 50f);
        }
    }

    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
        // Clicks on a disabled switch are dropped, so neither its state nor the toggle callback
        // changes.
        if (enabled)
        {
            base.OnMouseDownOnElement(api, args);
        }
    }

    public override void OnKeyDown(ICoreClientAPI api, KeyEvent args)
    {
        // Key presses are dropped in the same way while disabled.
        if (enabled)
        {
            base.OnKeyDown(api, args);
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        // Frees the overlay texture created in the constructor.
        disabledTexture.Dispose();
    }
}
