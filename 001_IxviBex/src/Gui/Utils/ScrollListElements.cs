/*
 * Adjusts two stock controls for use inside the scrolling dialog. ListDropDown passes wheel events
 * on only while its list is open. SmallButton builds a text button whose hover font uses the
 * game's active button colour.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Gui.Utils;

// A drop-down that leaves the wheel to the scrolling dialog unless its list is open.
public sealed class ListDropDown : GuiElementDropDown
{
    public ListDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font)
        : base(capi, values, names, selectedIndex, onSelectionChanged, bounds, font, false)
    { }

    /// <summary>
    /// With the list closed, the wheel is ignored here and stays with the scrolling dialog instead
    /// of changing the selection.
    /// </summary>
    public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
    {
        // Only an open list takes the wheel.
        if (listMenu.IsOpened) base.OnMouseWheel(api, args);
    }
}

// A small text button whose hover text takes the active button colour.
public static class ScrollListElements
{
    public static GuiElementTextButton SmallButton(ICoreClientAPI capi, string text, ActionConsumable onClick, ElementBounds bounds)
    {
        var font = CairoFont.SmallButtonText();
        var hoverFont = CairoFont.SmallButtonText();
        // Cloned so that changing the hover font's colour later cannot alter the game's shared
        // style array.
        hoverFont.Color = (double[])GuiStyle.ActiveButtonTextColor.Clone();
        var button = new GuiElementTextButton(capi, text, font, hoverFont, onClick, bounds);
        // Keeps the button text aligned the way the font specifies.
        button.SetOrientation(font.Orientation);
        return button;
    }
}
