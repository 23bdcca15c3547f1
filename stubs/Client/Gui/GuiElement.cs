// The game's stand-in (see README): GUI elements. Composing works out their bounds, mouse and key
// events reach them and change their state; nothing is drawn.
using Cairo;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client
{
    public abstract partial class GuiElement : IDisposable
    {
        public ICoreClientAPI api;
        public ElementBounds Bounds;

        /// <summary>A disabled element takes no input; Enabled is this field.</summary>
        protected bool enabled = true;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds)
        {
            api = capi;
            Bounds = bounds;
        }

        public virtual bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }

        public bool HasFocus { get; protected set; }

        public virtual bool Focusable => false;

        public virtual void OnFocusGained() => HasFocus = true;

        public virtual void OnFocusLost() => HasFocus = false;

        /// <summary>Draws the element's unchanging parts onto the dialog's surface.</summary>
        public virtual void ComposeElements(Context ctxStatic, ImageSurface surface) { }

        /// <summary>Draws the element's changing parts each frame.</summary>
        public virtual void RenderInteractiveElements(float deltaTime) { }

        public virtual bool IsPositionInside(int posX, int posY) => Bounds.PointInside(posX, posY);

        public virtual void OnMouseDown(ICoreClientAPI api, MouseEvent mouse)
        {
            if (IsPositionInside(mouse.X, mouse.Y)) OnMouseDownOnElement(api, mouse);
        }

        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }

        public virtual void OnKeyDown(ICoreClientAPI api, KeyEvent args) { }

        public virtual void Dispose() { }

        public Context genContext(ImageSurface surface) => new(surface);

        /// <summary>Uploads the surface into the texture (a new one when it has none yet).</summary>
        public void generateTexture(ImageSurface surface, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(api);
            intoTexture.Upload(surface.Width, surface.Height);
        }

        public static double scaled(double value) => value * RuntimeEnv.GUIScale;

        public static void RoundRectangle(Context ctx, double x, double y, double width, double height, double radius) =>
            ctx.Rectangle(x, y, width, height);

        /// <summary>How the element shows in the host's list of dialog elements.</summary>
        public override string ToString() => GetType().Name + " " + Bounds;
    }

    public partial class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public EnumTextOrientation Orientation;

        public GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font) : base(capi, bounds)
        {
            Text = text;
            Orientation = orientation;
            Font = font;
        }

        public override string ToString() => $"text \"{Text}\" {Bounds}";
    }

    public partial class GuiElementDialogBackground : GuiElement
    {
        public bool WithTitleBar;

        public GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds, bool withTitleBar) : base(capi, bounds)
        {
            WithTitleBar = withTitleBar;
        }

        public override string ToString() => "background " + Bounds;
    }

    /// <summary>The dialog's title; its close button is the square at its right end.</summary>
    public partial class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        readonly Action onClose;

        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text;
            this.onClose = onClose;
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (args.X >= Bounds.renderX + Bounds.OuterWidth - scaled(GuiStyle.TitleBarHeight))
            {
                args.Handled = true;
                onClose?.Invoke();
            }
        }

        public override string ToString() => $"titlebar \"{Text}\" {Bounds}, close at its right end";
    }

    /// <summary>An on/off switch: a click, or Enter or Space while focused, flips it and tells the handler.</summary>
    public partial class GuiElementSwitch : GuiElement
    {
        readonly Action<bool> handler;
        public bool On;

        public GuiElementSwitch(ICoreClientAPI capi, Action<bool> OnToggled, ElementBounds bounds, double size = 30, double padding = 4) : base(capi, bounds)
        {
            handler = OnToggled;
            bounds.fixedWidth = size;
            bounds.fixedHeight = size;
        }

        public override bool Focusable => true;

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            Flip();
        }

        public override void OnKeyDown(ICoreClientAPI api, KeyEvent args)
        {
            if (!HasFocus || (args.KeyCode != (int)GlKeys.Enter && args.KeyCode != (int)GlKeys.Space)) return;
            args.Handled = true;
            Flip();
        }

        void Flip()
        {
            On = !On;
            handler?.Invoke(On);
        }

        public override string ToString() => $"switch {(On ? "on" : "off")}{(Enabled ? "" : " (disabled)")} {Bounds}";
    }
}
