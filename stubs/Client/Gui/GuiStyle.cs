// The game's stand-in (see README): the GUI's style constants, fonts and textures. Nothing is drawn.
using Cairo;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client
{
    public static partial class GuiStyle
    {
        public static double DialogToScreenPadding = 10;
        public static double ElementToDialogPadding = 20;
        public static double TitleBarHeight = 30;
    }

    public partial class CairoFont
    {
        public double[] Color = [1, 1, 1, 1];
        public double UnscaledFontsize = 14;
        public FontWeight FontWeight = FontWeight.Normal;

        public static CairoFont WhiteSmallText() => new() { UnscaledFontsize = 14 };
        public static CairoFont WhiteSmallishText() => new() { UnscaledFontsize = 16 };

        public CairoFont WithColor(double[] color)
        {
            Color = (double[])color.Clone();
            return this;
        }

        public CairoFont WithWeight(FontWeight weight)
        {
            FontWeight = weight;
            return this;
        }
    }

    public enum EnumTextOrientation { Left, Right, Center }

    /// <summary>A texture the GUI uploaded: its id and size. The stand-in hands out ids and draws nothing.</summary>
    public partial class LoadedTexture : IDisposable
    {
        static int nextTextureId = 1;
        protected ICoreClientAPI capi;

        public LoadedTexture(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public int TextureId;
        public int Width;
        public int Height;

        public void Upload(int width, int height)
        {
            if (TextureId == 0) TextureId = Interlocked.Increment(ref nextTextureId);
            Width = width;
            Height = height;
        }

        public virtual void Dispose()
        {
            // Dispose here only zeroes the id, while the game's LoadedTexture also deletes the GL
            // texture it holds.
            TextureId = 0;
        }
    }

    public partial class MouseEvent
    {
        public MouseEvent(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
        public bool Handled { get; set; }
    }

    public partial class KeyEvent
    {
        public int KeyCode;
        public bool CtrlPressed;
        public bool AltPressed;
        public bool ShiftPressed;
        public bool Handled;
    }
}

namespace Vintagestory.API.Config
{
    public static partial class RuntimeEnv
    {
        /// <summary>How much larger than its unscaled size the GUI is drawn.</summary>
        public static float GUIScale = 1;
    }
}
