/*
 * Draws a status dot beside each vertical tab, picking a texture for each tab from its state on
 * every frame. ComposeElements sets the texture size and draws the three dot textures, so it has
 * to run before any rendering. RenderInteractiveElements walks down the tab column, adding each
 * tab's top padding and a fixed tab step, and asks lightOf for the state of each index. The
 * element never takes mouse input, and it frees its three textures when disposed.
 */
using Cairo;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IxviBex.Gui.Utils {
    // Paints a status dot for each vertical tab, centred on the tab's row. On is a solid disc, Off a hollow ring and Error a solid disc in
    // the error colour. The dot textures are composed once during the dialog's compose pass and only the per-frame light lookup runs after.
    public sealed class TabStatusDots : GuiElement {
        private readonly GuiTab[] _tabs;
        private readonly Func<int, TabLight> _lightOf;
        /// <summary>
        /// The tab height and spacing set the vertical pitch of the dots, so they have to agree
        /// with the tab column the dots sit beside.
        /// </summary>
        private const double TabH = 25, TabSpacing = 5, Diameter = 8;
        private LoadedTexture _on, _off, _error;
        private int _size;

        public TabStatusDots(ICoreClientAPI capi, ElementBounds bounds, GuiTab[] tabs, Func<int, TabLight> lightOf) : base(capi, bounds) {
            _tabs = tabs;
            _lightOf = lightOf;
            _on = new LoadedTexture(capi);
            _off = new LoadedTexture(capi);
            _error = new LoadedTexture(capi);
        }

        public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic) {
            Bounds.CalcWorldBounds();
            // The dot size is the scaled diameter rounded up, plus 2 pixels of margin; at a GUI
            // scale of 1.5 the 8-unit diameter becomes 12 and the texture becomes 14 pixels
            // square.
            _size = (int)Math.Ceiling(scaled(Diameter)) + 2;
            ComposeDot(ref _on, GuiTheme.StatusOn, lit: true);
            ComposeDot(ref _off, GuiTheme.StatusOff, lit: false);
            ComposeDot(ref _error, GuiTheme.StatusError, lit: true);
        }

        private void ComposeDot(ref LoadedTexture texture, double[] c, bool lit) {
            var surface = new ImageSurface(Format.Argb32, _size, _size);
            var ctx = genContext(surface);
            double cx = _size / 2d, r = scaled(Diameter) / 2d, ring = scaled(1.5);
            // The ring's path is drawn half a stroke inside the radius, so its outer edge lines up
            // with the solid disc's edge and all three dots look the same size.
            ctx.Arc(cx, cx, lit ? r : r - ring / 2, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(c[0], c[1], c[2], c[3]);
            if (lit) ctx.Fill(); else { ctx.LineWidth = ring; ctx.Stroke(); }
            generateTexture(surface, ref texture);
            ctx.Dispose();
            surface.Dispose();
        }

        public override void RenderInteractiveElements(float deltaTime) {
            double tabStep = scaled(TabH) + scaled(TabSpacing);
            double x = Bounds.renderX + (Bounds.InnerWidth - _size) / 2;
            // The first dot is centred in the first tab's height; with a scaled tab of 25 and a
            // 14-pixel dot it sits 5.5 pixels down.
            double y = Bounds.renderY + (scaled(TabH) - _size) / 2;
            for (int i = 0; i < _tabs.Length; i++) {
                y += _tabs[i].PaddingTop;
                // Any state other than On, Off or Error draws nothing, but y still advances, so
                // the dots below stay aligned.
                LoadedTexture texture = _lightOf(i) switch {
                    TabLight.On => _on,
                    TabLight.Off => _off,
                    TabLight.Error => _error,
                    _ => null,
                };
                // The dot is drawn at depth 50 with premultiplied alpha, which suits the Cairo
                // surfaces it was rendered from.
                if (texture != null) api.Render.Render2DTexturePremultipliedAlpha(texture.TextureId, x, y, (double)_size, (double)_size, 50, (Vec4f)null);
                y += tabStep;
            }
        }

        /// <summary>
        /// The element claims no position, so clicks pass through to the tabs underneath.
        /// </summary>
        public override bool IsPositionInside(int posX, int posY) => false;
        public override void Dispose() { base.Dispose(); _on.Dispose(); _off.Dispose(); _error.Dispose(); }
    }
}
