/*
 * Places a page's elements top-down in a scrolling container, passing a running y from each call
 * to the next. Every call returns the y where the following content should start. Content goes
 * into cards and optional nested boxes whose backgrounds are added at height zero and locked on
 * close from the lowest content recorded in `_bottom`. Rows are striped every other one through
 * Band. Text heights are measured before placement, so the returned y is exact. A page must end
 * with CloseCard, or the last card keeps zero height.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace IxviBex.Gui.Utils;

// Placement helper for the main dialog's pages. The panels draw into a
// scrollable container whose height is set once all its elements are added,
// so there is no measurement pass - every element is fixed on x/y. For
// multi-line text the height is measured up front with the same line-break
// call the game uses to draw it, so the box always matches.
public sealed class PageLayout
{
    private ICoreClientAPI _capi;
    private GuiElementContainer _container;

    public PageLayout(ICoreClientAPI capi, GuiElementContainer c) { _capi = capi; _container = c; }

    // Page width: the setting rows plus the card padding.
    public static double Width => Rows.Right + CardPadX;
    /// <summary>
    /// The container that all placed elements are added to.
    /// </summary>
    public GuiElementContainer Container => _container;

    // Every panel uses the mod's row height, so bar, band and cards line up.
    public const double RowH = 30;
    public const double RowGap = 8;

    private const double CardPadX = 12;     // card's left/right edge padding
    private const double CardPadY = 8;      // card's top/bottom padding
    private const double CardGap = 10;      // white space left between cards
    private const double StripeInset = 5;  // stripe inset from the card edge
    private const double BoxInset = 6;      // box inset from the card edge
    private const double BoxPadY = 6;
    private const double BoxGap = 6;
    private const double BoxStripeInset = 2; // stripe inset inside the box edge

    /// <summary>
    /// Added to the container at height zero; CloseCard writes the real height into these same
    /// bounds.
    /// </summary>
    private ElementBounds _card;            // panel background, height fixed on close
    private double _cardTop;
    private double _bottom;                 // lowest content drawn so far
    /// <summary>
    /// Counts banded items since the card opened or since RestartBands, and decides which ones get
    /// a stripe.
    /// </summary>
    private int _rows;                      // element sets placed, banding the panel
    private ElementBounds _box;             // nested information box, when one is open
    private double _boxTop;

    // Every panel shares the setting controls' rows. One shared column keeps
    // values, sliders and boxes at the same left edge.
    public static readonly SliderRowWidget.Layout Rows
        = new(CardPadX, 190, 200, 60, RowH, RowGap);

    // Content for the current card. The card's height is locked in
    // CloseCard, which runs when the next card opens or the panel ends,
    // once every element has been added and measured.
    public double OpenCard(double y, CardStyle style)
    {
        y = CloseCard(y);                   // a previous card must not lose its height
        // Zero height until CloseCard measures it.
        _card = ElementBounds.Fixed(0, y, Width, 0);
        _container.Add(new PanelElement(_capi, _card, GuiTheme.FillOf(style), 4, GuiTheme.BarOf(style)));
        // `_bottom` restarts at the card top, so an empty card closes at 2 * CardPadY tall.
        _cardTop = _bottom = y;
        _rows = 0;

        return y + CardPadY;
    }

    public double CloseCard(double y)
    {
        // Without an open card there is no background to lock.
        if (_card == null) return y;
        // An open box is closed first, so its height is locked before the card's.
        CloseBox(y);
        // Example: a card opened at 100 with content ending at 250 gets height 158, and the next
        // card starts at 268.
        double end = _bottom + CardPadY;
        _card.fixedHeight = end - _cardTop;
        _card = null;
        return end + CardGap;
    }

    // A box inside the open card, its own background and border, never
    // right up against the card edge.
    public double OpenBox(double y)
    {
        // Starting a box closes any open one and opens a Plain card if none is open.
        y = EnsureCard(CloseBox(y));
        // Placed at x 6 with width Width - 12, it ends 6 short of the right edge, the same inset
        // as on the left.
        _box = ElementBounds.Fixed(BoxInset, y, Width - CardPadX, 0);
        _container.Add(new PanelElement(_capi, _box, GuiTheme.BoxFill, 4, border: GuiTheme.BoxBorder));
        _boxTop = _bottom = y;
        return y + BoxPadY;
    }

    public double CloseBox(double y)
    {
        if (_box == null) return y;
        // Adds the bottom padding to the recorded bottom and locks the height from there. The
        // returned y ignores the y passed in.
        _bottom += BoxPadY;
        _box.fixedHeight = _bottom - _boxTop;
        _box = null;
        return _bottom + BoxGap;
    }

    // A row-height slot for content that places itself, striped every other row.
    public double Row(double y)
    {
        y = EnsureCard(y);
        // Band runs before `_bottom` moves, and it only adds a stripe on odd counts.
        Band(y, RowH);
        // The returned y is the row's own top, so the caller places the content and advances y
        // itself.
        _bottom = y + RowH;
        return y;
    }

    // Content with its own height, striped like a row.
    public double ListItem(double y, double height, Action<double> add, double gap = RowGap)
    {
        y = EnsureCard(y);
        Band(y, height, gap);
        return Place(y, height, add, gap);
    }

    public void RestartBands() => _rows = 0;

    private void Band(double y, double height, double gap = RowGap)
    {
        // The first item is left plain and every second one after it is striped: the 2nd, 4th and
        // so on.
        if (_rows++ % 2 == 0) return;
        // Inside a box the stripe is inset 8 instead of 5, so it stays within the box border.
        double inset = _box == null ? StripeInset : BoxInset + BoxStripeInset;
        // The stripe extends half a gap above and below the item, so stripes cover the gaps around
        // their rows.
        _container.Add(new PanelElement(_capi, ElementBounds.Fixed(inset, y - gap / 2, Width - 2 * inset, height + gap), GuiTheme.RowStripe, 3));
    }

    // Wrapped text, measured first so the returned value is its real height.
    public double Text(double y, string text, CairoFont font)
    {
        // Measured at the same width the text element gets, so the height matches the drawn lines.
        double height = MeasureTextHeight(text, font, Rows.Width);
        return Place(y, height, top =>
            _container.Add(new GuiElementStaticText(_capi, text, EnumTextOrientation.Left,
                ElementBounds.Fixed(Rows.X, top, Rows.Width, height), font)));
    }

    public double Title(double y, string title)
    {
        y = Text(y, title, GuiTheme.SectionTitle);
        // A 1-unit line placed 5 above the returned y, which puts it 3 below the title text, since
        // Place added RowGap (8).
        _container.Add(new PanelElement(_capi, ElementBounds.Fixed(Rows.X, y - 4 - 1, Rows.Width, 1), GuiTheme.AccentSoft, 0));
        return y;
    }

    public double Place(double y, double height, Action<double> add, double gap = RowGap)
    {
        y = EnsureCard(y);
        // The callback gets the final y, after any implicit card has been opened.
        add(y);
        _bottom = y + height;
        // The gap is added after `_bottom`, so a closing card or box does not count it.
        return y + height + gap;
    }

    // Opens the implicit card, so content placed before any OpenCard is still
    // measured and locked.
    private double EnsureCard(double y)
        => _card is not null ? y : OpenCard(y, CardStyle.Plain);

    // --- Measurement with the game's own text API ---

    // Measured at the scaled width the text gets when drawn, then brought
    // back to unscaled units.
    public static double MeasureTextHeight(string text, CairoFont font, double width)
        => new TextDrawUtil().GetMultilineTextHeight(font, text, GuiElement.scaled(width)) / RuntimeEnv.GUIScale;

    /// <summary>
    /// Same scaling back to unscaled units as MeasureTextHeight.
    /// </summary>
    public static double LineHeight(CairoFont font)
        => new TextDrawUtil().GetLineHeight(font) / RuntimeEnv.GUIScale;
}
