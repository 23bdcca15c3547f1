/*
 * Holds the colours and fonts shared by the mod's window and widgets as RGBA arrays in the 0 to 1
 * range and as CairoFont factories. Accent colours copy the game's GuiStyle colours with a new
 * alpha, card and stripe fills are fixed translucent black or white, and tag fills come from hex
 * RGB. BarOf and FillOf pick a card's edge bar and background from its CardStyle.
 */
using Cairo;
using Vintagestory.API.Client;

namespace IxviBex.Gui.Utils;

// One source of truth for the mod's dialog colours and fonts, so the window
// and its widgets stay consistent. The accent colours derive from the game's
// theme rather than being hardcoded.
public static class GuiTheme
{
    // Accent comes from the game's theme, not a colour of our own.
    public static readonly double[] Accent = WithAlpha(GuiStyle.ActiveButtonTextColor, 1);
    /// <summary>
    /// Same colour as Accent at 40% opacity, used for plain cards' bars and title underlines.
    /// </summary>
    public static readonly double[] AccentSoft = WithAlpha(GuiStyle.ActiveButtonTextColor, 0.4);
    /// <summary>
    /// The default text colour at 80% opacity.
    /// </summary>
    public static readonly double[] MutedText = WithAlpha(GuiStyle.DialogDefaultTextColor, 0.8);

    // The mod is dark whatever the skin, so these stay neutral dark fills
    // rather than following the theme.
    public static readonly double[] HeaderFill = { 0, 0, 0, 0.32 };
    public static readonly double[] CardFill = { 0, 0, 0, 0.18 };
    public static readonly double[] RowStripe = { 1, 1, 1, 0.035 };
    public static readonly double[] ButtonFill = { 1, 1, 1, 0.04 };
    public static readonly double[] HoverFill = { 1, 1, 1, 0.07 };
    public static readonly double[] Border = { 1, 1, 1, 0.12 };
    public static readonly double[] BoxFill = { 1, 1, 1, 0.02 };
    public static readonly double[] BoxBorder = { 1, 1, 1, 0.08 };

    // Status colours for icons and tile borders.
    public static readonly double[] StatusOn = { 0.47, 0.82, 0.4, 1 };
    public static readonly double[] StatusOff = { 1, 1, 1, 0.3 };
    public static readonly double[] StatusError = { 0.9, 0.28, 0.24, 1 };

    // Colour of a card's left edge bar.
    public static double[] BarOf(CardStyle style) => style switch
    {
        CardStyle.Plain => AccentSoft,
        _ => Accent,
    };

    /// <summary>
    /// The enum's default value gets the darker header fill; every other style gets the lighter
    /// card fill.
    /// </summary>
    public static double[] FillOf(CardStyle style) => style == default ? HeaderFill : CardFill;

    // The detail font in the muted text colour.
    public static CairoFont Body => CairoFont.WhiteDetailText().WithColor(MutedText);

    // Labels for the mod's controls, plain and bold.
    public static CairoFont Label => CairoFont.WhiteSmallText();
    /// <summary>
    /// Each of these font getters builds a new CairoFont on every call, so a caller can change its
    /// copy without affecting the others.
    /// </summary>
    public static CairoFont LabelStrong => CairoFont.WhiteSmallText().WithWeight(FontWeight.Bold);

    // The mod's section heading.
    public static CairoFont SectionTitle => CairoFont.WhiteSmallishText().WithColor(Accent).WithWeight(FontWeight.Bold);

    // A sub-section heading inside a card, at the label size.
    public static CairoFont SubTitle => CairoFont.WhiteSmallText().WithColor(Accent).WithWeight(FontWeight.Bold);

    // Pill style: detail font, one step down, bold, in the tag text colour.
    public static CairoFont Tag => CairoFont.WhiteDetailText()
        .WithFontSize((float)GuiStyle.DetailFontSize - 1)
        .WithColor(TagText).WithWeight(FontWeight.Bold);

    // One fill per change kind, so the kinds read apart. RGB hex turned
    // into the 0-1 RGBA the dashboard pill takes.
    public static readonly double[] TagAdded = Hex(0x4A9B6E);
    public static readonly double[] TagMajor = Hex(0x8C2F45);
    public static readonly double[] TagReworked = Hex(0xC87B34);
    public static readonly double[] TagOptimized = Hex(0x4F9FCB);
    public static readonly double[] TagFixed = Hex(0x3B5E9E);
    public static readonly double[] TagRemoved = Hex(0x6C707A);

    // Light on every fill above, near white.
    public static readonly double[] TagText = { 1, 1, 1, 0.95 };

    /// <summary>
    /// Builds a new array, so the game's colour array is never shared or changed.
    /// </summary>
    private static double[] WithAlpha(double[] rgba, double alpha) => new double[] { rgba[0], rgba[1], rgba[2], alpha };

    /// <summary>
    /// Example: 0x336699 becomes 0.2, 0.4, 0.6 with alpha 1.
    /// </summary>
    private static double[] Hex(int rgb) => new double[] { ((rgb >> 16) & 0xFF) / 255.0, ((rgb >> 8) & 0xFF) / 255.0, (rgb & 0xFF) / 255.0, 1 };
}
