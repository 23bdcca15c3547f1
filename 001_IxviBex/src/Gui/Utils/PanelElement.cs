/*
 * Draws a rounded rectangle as a static background for cards, boxes, stripes and divider lines,
 * with an optional left accent bar and an optional 1 px border. The corner radius is capped at
 * half the shorter side. It never reports the pointer inside, so it takes no input away from what
 * is drawn on top of it.
 */
using System;
using Cairo;
using Vintagestory.API.Client;

namespace IxviBex.Gui.Utils;

// A rounded, filled rectangle as a static GuiElement, an empty container's
// background isn't drawn, so cards need their own.
public sealed class PanelElement : GuiElement
{
    private double[] _fill;
    private double _radius;
    private double[] _bar;
    private double[] _border;

    public const double BarWidth = 3;

    public PanelElement(ICoreClientAPI capi, ElementBounds bounds, double[] fill, double radius = 4, double[] bar = null, double[] border = null) : base(capi, bounds)
    {
        _fill = fill;
        _radius = radius;
        _bar = bar;
        _border = border;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        double x = Bounds.drawX, y = Bounds.drawY;
        double w = Bounds.OuterWidth, h = Bounds.OuterHeight;
        // Zero-size bounds draw nothing; the rounding and clipping maths needs a positive area.
        if (w <= 0 || h <= 0) return;

        double radius = Math.Min(scaled(_radius), Math.Min(w, h) / 2);
        RoundRectangle(ctx, x, y, w, h, radius);
        ctx.SetSourceRGBA(_fill[0], _fill[1], _fill[2], _fill[3]);
        ctx.Fill();

        // Bar on the left edge, its own colour, inside the clip so its left
        // corners follow the card's rounding.
        if (_bar != null)
        {
            // Save and Restore keep the clip from cutting off anything composed after this element
            // on the shared static surface.
            ctx.Save();
            RoundRectangle(ctx, x, y, w, h, radius);
            ctx.Clip();
            Rectangle(ctx, x, y, scaled(BarWidth), h);
            ctx.SetSourceRGBA(_bar[0], _bar[1], _bar[2], _bar[3]);
            ctx.Fill();
            ctx.Restore();
        }

        if (_border == null) return;
        double line = scaled(1);
        double half = line / 2;
        // The outline is inset by half a line width, so the whole stroke falls inside the bounds.
        RoundRectangle(ctx, x + half, y + half, w - line, h - line, radius);
        ctx.SetSourceRGBA(_border[0], _border[1], _border[2], _border[3]);
        ctx.LineWidth = line;
        ctx.Stroke();
    }

    /// <summary>
    /// Always false, so hover and clicks go to the controls above it.
    /// </summary>
    public override bool IsPositionInside(int posX, int posY) => false;
}
