// The game's stand-in (see README): builds a dialog out of elements. Elements are held in order and
// by key; Compose works out their bounds inside the dialog on the screen and lets each compose itself.
// Mouse and key events go to the interactive elements; nothing is drawn.
using Cairo;

namespace Vintagestory.API.Client
{
    public partial class GuiComposer : IDisposable
    {
        public readonly ICoreClientAPI Api;
        public readonly string DialogName;
        public ElementBounds Bounds;

        /// <summary>Every element in the order it was added.</summary>
        public readonly List<GuiElement> Elements = [];
        readonly Dictionary<string, GuiElement> elementsByKey = [];
        readonly List<GuiElement> interactiveElements = [];
        readonly Stack<ElementBounds> parentBounds = new();

        public GuiElement FocusedElement { get; private set; }

        public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName)
        {
            Api = api;
            Bounds = bounds;
            DialogName = dialogName;
            parentBounds.Push(bounds);
        }

        public GuiComposer AddStaticElement(GuiElement element, string key = null) => Add(element, key, false);

        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) => Add(element, key, true);

        GuiComposer Add(GuiElement element, string key, bool interactive)
        {
            parentBounds.Peek().WithChild(element.Bounds);
            Elements.Add(element);
            elementsByKey[key ?? "element-" + Elements.Count] = element;
            if (interactive) interactiveElements.Add(element);
            return this;
        }

        public GuiElement GetElement(string key) => elementsByKey.GetValueOrDefault(key);

        /// <summary>The elements added until EndChildElements sit inside these bounds.</summary>
        public GuiComposer BeginChildElements(ElementBounds bounds)
        {
            parentBounds.Peek().WithChild(bounds);
            parentBounds.Push(bounds);
            return this;
        }

        public GuiComposer EndChildElements()
        {
            if (parentBounds.Count > 1) parentBounds.Pop();
            return this;
        }

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            Bounds.CalcWorldBounds(ScreenWidth, ScreenHeight);
            using ImageSurface surface = new(Format.Argb32, Math.Max(1, (int)Bounds.OuterWidth), Math.Max(1, (int)Bounds.OuterHeight));
            using Context ctx = new(surface);
            foreach (GuiElement element in Elements) element.ComposeElements(ctx, surface);
            if (focusFirstElement && FocusedElement == null) Focus(interactiveElements.FirstOrDefault(element => element.Focusable));
            return this;
        }

        public void Focus(GuiElement element)
        {
            if (FocusedElement == element) return;
            FocusedElement?.OnFocusLost();
            FocusedElement = element;
            element?.OnFocusGained();
        }

        public void OnMouseDown(MouseEvent mouse)
        {
            foreach (GuiElement element in interactiveElements.ToList())
            {
                if (!element.IsPositionInside(mouse.X, mouse.Y)) continue;
                if (element.Focusable) Focus(element);
                element.OnMouseDown(Api, mouse);
                if (mouse.Handled) return;
            }
        }

        public void OnKeyDown(KeyEvent args)
        {
            if (FocusedElement is { Focusable: true } focused) focused.OnKeyDown(Api, args);
        }

        public void Dispose()
        {
            foreach (GuiElement element in Elements) element.Dispose();
        }

        /// <summary>The stand-in's window size, in pixels.</summary>
        public static double ScreenWidth = 1280, ScreenHeight = 720;
    }

    public static partial class GuiComposerHelpers
    {
        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true) =>
            composer.AddStaticElement(new GuiElementDialogBackground(composer.Api, bounds, withTitleBar));

        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null) =>
            composer.AddInteractiveElement(new GuiElementDialogTitleBar(composer.Api, text, onClose, font ?? CairoFont.WhiteSmallishText(),
                bounds ?? new ElementBounds { horizontalSizing = ElementSizing.Percentual, fixedHeight = GuiStyle.TitleBarHeight }));

        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) =>
            composer.AddStaticElement(new GuiElementStaticText(composer.Api, text, EnumTextOrientation.Left, bounds, font), key);
    }
}
