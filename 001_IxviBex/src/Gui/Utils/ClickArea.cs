/*
 * Draws a clickable rectangle that fires its action on a completed press and release inside its
 * bounds. ComposeElements paints a rounded hover highlight into its own texture. The highlight is
 * drawn only while the pointer is over the area, and `_down` links mouse-down to mouse-up so that
 * only a press begun on the element fires.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IxviBex.Gui.Utils;

// An empty area that fires a click handler and highlights on hover - used where
// the row is a button but sits over other element groups, which cannot nest.
public sealed class ClickArea : GuiElement
{
    private Action _onClick;
    private double _radius;
    private LoadedTexture _hover;
    /// <summary>
    /// Set by mouse-down on this element and cleared on every mouse-up.
    /// </summary>
    private bool _down;

    public ClickArea(ICoreClientAPI capi, ElementBounds bounds, Action onClick, double radius = 4) : base(capi, bounds)
    {
        _onClick = onClick;
        _radius = radius;
        _hover = new LoadedTexture(capi);
    }

    public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic)
    {
        Bounds.CalcWorldBounds();
        // At least 1 px, so a zero-size bounds still gives a valid surface.
        int width = Math.Max(1, (int)Bounds.OuterWidth);
        int height = Math.Max(1, (int)Bounds.OuterHeight);

        var surface = new ImageSurface(Format.Argb32, width, height);
        var ctx = genContext(surface);

        // Insets the path by half a stroke so the 1 px border stays inside the surface.
        double half = scaled(1) / 2;
        // The corner radius is capped at half the shorter side; for example, a 20 px tall area
        // caps it at 10.
        double bend = Math.Min(scaled(_radius), Math.Min(width, height) / 2);
        RoundRectangle(ctx, half, half, width - 2 * half, height - 2 * half, bend);

        var fill = GuiTheme.HoverFill;
        ctx.SetSourceRGBA(fill[0], fill[1], fill[2], fill[3]);
        ctx.FillPreserve();

        var accent = GuiTheme.Accent;
        ctx.SetSourceRGBA(accent[0], accent[1], accent[2], 0.6);
        ctx.LineWidth = scaled(1);
        ctx.Stroke();

        // The highlight goes into `_hover` rather than the static surface, so it can be shown on
        // hover only.
        generateTexture(surface, ref _hover);
        ctx.Dispose();
        surface.Dispose();
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (IsPositionInside(api.Input.MouseX, api.Input.MouseY))
            api.Render.Render2DTexturePremultipliedAlpha(_hover.TextureId, Bounds, 50);
    }

    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
        base.OnMouseDownOnElement(api, args);
        _down = true;
        api.Gui.PlaySound("menubutton_down");
    }

    public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
    {
        // A release counts only if the press started here and the pointer is still inside, so
        // dragging off cancels the click.
        bool fired = _down && IsPositionInside(args.X, args.Y);
        _down = false;
        if (!fired) return;

        // Marked handled before the action runs, so the release is not passed on.
        args.Handled = true;
        api.Gui.PlaySound("menubutton_press");
        _onClick();
    }

    public override void Dispose()
    {
        base.Dispose();
        _hover.Dispose();
    }
}
