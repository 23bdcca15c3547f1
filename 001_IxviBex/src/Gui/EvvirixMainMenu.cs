/*
 * Builds the mod's single settings window and rebuilds it whenever its content has to change.
 * Compose clamps the selected tab, lays out the tab strip, the clipped content area, the scrollbar
 * and the buttons, then lets the dashboard, the status page or the selected panel fill the content
 * container. After composing it sizes the scrollbar to the content and restores the kept scroll
 * offset. Tab clicks, the Reset, Reset All and Save buttons, and Rebuild all end in a fresh
 * Compose, with `_tab` and `_scrollY` carrying the state from one build to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxviBex.Gui.Dashboard;
using IxviBex.Core;
using IxviBex.Gui.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace IxviBex.Gui;

// One dialog for the whole mod. Left: a tab strip with the dashboard, the
// load-state readout and every panel. Middle: the selected page, scrolled by
// the bar on the right. Bottom: buttons.
public class EvvirixMainMenu : GuiDialog
{
    private const string DialogKey = "ixvibex-main";

    private const double Pad = 20;          // dialog edge to the buttons
    private const double MinHeight = 560;
    private const double ContentGap = 12;   // title bar to content
    private const double ScrollGap = 10;    // content to scrollbar
    private const double ScrollW = 20;
    private const double ButtonGap = 12;    // content to the buttons
    private const double ButtonH = 28;

    private const double TabH = 25;          // height of one tab
    private const double TabSpacing = 5;      // gap between tabs
    private const double TabTextPad = 3;      // text inset from a tab's edges
    private const double TabsLeft = 24;      // strip x
    private const double DotsLeft = 6;      // dots column, just left of the strip

    private const double DashboardGap = 10;

    /// <summary>
    /// Tab indices: 0 is the dashboard, 1 is status, and panel i sits at i + FirstEffectTab, so
    /// `_sorted[_tab - FirstEffectTab]` maps a tab back to its panel.
    /// </summary>
    private const int StatusTab = 1;      // tab index of the status page
    private const int FirstEffectTab = 2;     // sorted panels start here

    private readonly List<GuiInterface> _panels;
    /// <summary>
    /// A sorted copy made once in the constructor; `_panels` keeps the caller's order and is used
    /// only by ResetAll.
    /// </summary>
    private readonly List<GuiInterface> _sorted;        // same order as the tab list
    private readonly DashboardPage _dashboard;
    private readonly StatusPage _status;
    private readonly Action _save;

    private int _tab;                                 // selected tab
    /// <summary>
    /// Written by OnScroll and read back by Compose, so a rebuild from Reset or Save keeps the
    /// reader's place.
    /// </summary>
    private float _scrollY;                           // kept across a rebuild
    private GuiElementContainer _content;             // moved by the scrollbar

    public EvvirixMainMenu(ICoreClientAPI capi, List<GuiInterface> panels, DashboardPage dashboard, Action save) : base(capi)
    {
        _panels = panels;
        // OrdinalIgnoreCase sorts tab names without regard to case or culture.
        _sorted = panels.OrderBy(p => p.EffectName, StringComparer.OrdinalIgnoreCase).ToList();
        _dashboard = dashboard;
        _status = new StatusPage(capi);
        _save = save;
    }

    public override string ToggleKeyCombinationCode => "ixvibex-gui";

    // Ask for the panels to be rebuilt with this dialog.
    public void Rebuild()
    {
        // A closed dialog is left alone, because OnGuiOpened composes it anyway when it is next
        // shown.
        if (IsOpened()) Compose();
    }

    public override void OnGuiOpened() => Compose();

    // Sliders drag with the mouse and text boxes focus on click, so the
    // mouse grab is released while the dialog is open.
    public override bool DisableMouseGrab => true;

    // Only take the wheel while the pointer is over the dialog.
    public override void OnMouseWheel(MouseWheelEventArgs args)
    {
        // Before the first Compose, SingleComposer is null, the comparison with true fails and the
        // wheel is ignored.
        if (SingleComposer?.Bounds.PointInside(capi.Input.MouseX, capi.Input.MouseY) == true)
            base.OnMouseWheel(args);
    }

    private void Compose()
    {
        // Keeps the index inside the tabs array built below, for example 0 to 4 with three panels.
        _tab = Math.Clamp(_tab, 0, _sorted.Count + 2 - 1);
        // A null value means the dashboard or the status page, which decides the page builder and
        // whether Reset is shown.
        var active = _tab < FirstEffectTab ? null : _sorted[_tab - FirstEffectTab];

        // Dashboard, Status, then the panels ordered by effect name.
        var tabs = new GuiTab[_sorted.Count + 2];
        tabs[0] = new GuiTab { Name = "Dashboard", DataInt = 0 };
        tabs[1] = new GuiTab { Name = "Status", DataInt = 1 };
        for (int i = 0; i < _sorted.Count; i++)
            tabs[i + FirstEffectTab] = new GuiTab
            {
                Name = _sorted[i].EffectName,
                DataInt = i + FirstEffectTab,
                // The first panel tab sits a little apart from Dashboard and Status.
                PaddingTop = i == 0 ? GuiElement.scaled(DashboardGap) : 0,
            };

        // Widest tab label, measured in screen pixels and brought back to
        // unscaled units.
        var measure = CairoFont.WhiteDetailText().WithFontSize(17);
        double tabWidth = 0;
        foreach (var t in tabs)
            tabWidth = Math.Max(tabWidth, measure.GetTextExtents(t.Name).Width);
        // Example: a widest label of 130 px at GUIScale 1.25 gives 104, plus 2 * 3 padding and 4,
        // so the tab width is 114.
        tabWidth = Math.Ceiling(tabWidth / RuntimeEnv.GUIScale) + 2 * TabTextPad + 4;

        double header = GuiStyle.TitleBarHeight + ContentGap;     // title bar + gap

        double contentX = TabsLeft + tabWidth + Pad;
        // The width runs tab strip, Pad, page, scroll gap, scrollbar, Pad from left to right, so
        // it grows with the longest tab name.
        double dialogWidth = contentX + PageLayout.Width + ScrollGap + ScrollW + Pad;

        // Each tab takes TabH + TabSpacing. Five tabs give 5 * 30 + 10 = 160.
        double tabStripH = tabs.Length * (TabH + TabSpacing) + 2 * TabSpacing;
        // The dialog only grows past MinHeight when the tab strip needs the room.
        double height = Math.Max(MinHeight, header + tabStripH + Pad);
        double contentY = header;
        double buttonY = height - Pad - ButtonH;
        // Example: at height 560, buttonY is 560 - 20 - 28 = 512, so the content area runs from
        // the header down to 500.
        double contentHeight = buttonY - ButtonGap - contentY;

        var tabBounds = ElementBounds.Fixed(TabsLeft, contentY, tabWidth, tabStripH);
        var dotsBounds = ElementBounds.Fixed(DotsLeft, contentY, TabsLeft - DotsLeft, tabStripH);
        var contentClip = ElementBounds.Fixed(contentX, contentY, PageLayout.Width, contentHeight);
        var contentInner = ElementBounds.Fixed(0, 0, PageLayout.Width, contentHeight);
        var scrollBounds = ElementBounds.Fixed(contentX + PageLayout.Width + ScrollGap, contentY, ScrollW, contentHeight);

        var compo = capi.Gui.CreateCompo(DialogKey, BoundsFor(dialogWidth, height))
            .AddShadedDialogBG(ElementBounds.Fill.WithFixedPadding(0), false)
            .AddDialogTitleBar("IxviBex - " + tabs[_tab].Name, () => { TryClose(); }, CairoFont.WhiteSmallText())
            .AddVerticalTabs(tabs, tabBounds, OnTabClicked, "tabs")
            // Coloured dots telling the tabs apart without the text colours.
            .AddInteractiveElement(new TabStatusDots(capi, dotsBounds, tabs, LightOf))
            .BeginClip(contentClip)
            .AddContainer(contentInner, "content")
            .EndClip()
            .AddVerticalScrollbar(OnScroll, scrollBounds, "scrollbar");

        // Bottom row under the content: Reset (panel pages only) and
        // Reset All on the left, Save on the right.
        double x = contentX;
        if (active != null)
        {
            compo.AddSmallButton("Reset", () =>
            {
                active.ResetDefaults();
                // Rebuilding reads the defaults back into the controls, and `_scrollY` is left as
                // it was, so the view does not jump.
                Compose();
                return true;
            }, ElementBounds.Fixed(x, buttonY, 80, ButtonH));
            x += 88;
        }

        compo.AddSmallButton("Reset All", () => { ResetAll(); return true; },
            ElementBounds.Fixed(x, buttonY, 96, ButtonH));

        compo.AddSmallButton("Save", () =>
        {
            _save();
            // The dashboard and status pages re-read the config, so rebuild them.
            if (active is null) Compose();
            return true;
        }, ElementBounds.Fixed(dialogWidth - Pad - 80, buttonY, 80, ButtonH));

        _content = compo.GetContainer("content");
        // Pages fill the container before compo.Compose so their elements are included. The
        // dashboard and status pages also get Compose so they can ask for a rebuild.
        if (active != null) active.BuildPage(_content);
        else if (_tab == StatusTab) _status.BuildPage(_content, Compose);
        else _dashboard.BuildPage(_content, Compose);

        // Taken before Compose, which may reset the scroll position.
        float scrollY = _scrollY;
        SingleComposer = compo.Compose();

        // Some pages finish their widgets once composed.
        active?.ApplyAfterCompose();

        // Passing false sets the highlighted tab without firing OnTabClicked.
        compo.GetVerticalTab("tabs").SetValue(_tab, false);

        // The page's fixedHeight is taken as the total scroll length.
        float total = (float)_content.Bounds.fixedHeight;
        var bar = compo.GetScrollbar("scrollbar");
        bar.SetHeights((float)contentHeight, total);

        // Example: content 900 high in a 480 view clamps a kept 600 to 420. Content shorter than
        // the view clamps to 0.
        float value = Math.Clamp(scrollY, 0, Math.Max(0, total - (float)contentHeight));
        bar.CurrentYPosition = value;
        // Called directly so the content offset and `_scrollY` match the bar before anything is
        // drawn.
        OnScroll(value);
    }

    // Dot colour for a tab: status on dashboard and status, otherwise panel.
    private TabLight LightOf(int index)
    {
        if (index == 0) return TabLight.None;
        // The status dot is Error while ConflictReport.HasConflicts is true, otherwise On.
        if (index == StatusTab) return ConflictReport.HasConflicts ? TabLight.Error : TabLight.On;
        return _sorted[index - FirstEffectTab].Enabled ? TabLight.On : TabLight.Off;
    }

    // Bounds for a fixed-size dialog anchored to the bottom-right corner of the screen.
    private static ElementBounds BoundsFor(double width, double height)
        => ElementBounds.Fixed(0, 0, width, height).WithAlignment(EnumDialogArea.RightBottom)
            .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, -GuiStyle.DialogToScreenPadding);

    // A tab change starts the new page at the top.
    private void OnTabClicked(int index, GuiTab tab)
    {
        // Clicking the current tab neither rebuilds nor scrolls back to the top.
        if (index == _tab) return;
        _tab = index;
        _scrollY = 0;
        Compose();
    }

    private void OnScroll(float value)
    {
        // Returns until the first Compose has set the content container.
        if (_content == null) return;
        _scrollY = value;
        // A negative offset slides the content up behind the clip bounds.
        _content.Bounds.fixedY = -value;
        _content.Bounds.CalcWorldBounds();
    }

    private void ResetAll()
    {
        // Every panel is reset before the single rebuild, whatever tab is open.
        foreach (var panel in _panels) panel.ResetDefaults();
        Compose();
    }
}
