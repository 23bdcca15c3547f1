/*
 * Stand-in for the game's GUI (not the game): dialogs, their composer, element bounds and the
 * stock elements, without drawing. Bounds are laid out (fixed position, padding, alignment,
 * parent chain) so mouse events reach the element under the pointer; a click is a mouse down and
 * up at a point. Opened dialogs are listed on the client so the start can show and click them.
 */
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom, CenterFixed, LeftFixed, RightFixed }
    public enum EnumTextOrientation { Left, Right, Center, Justify }
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }
    public delegate void SelectionChangedDelegate(string code, bool selected);
    public delegate bool ActionConsumable<T>(T t1);

    public partial class MouseEvent
    {
        public int X, Y;
        public bool Handled;
        public MouseEvent(int x, int y) { X = x; Y = y; }
    }

    public partial class MouseWheelEventArgs
    {
        public int delta;
        public float deltaPrecise;
        public bool IsHandled { get; private set; }
        public void SetHandled(bool value = true) => IsHandled = value;
    }

    public static partial class GuiStyle
    {
        public static double TitleBarHeight = 31;
        public static double DialogToScreenPadding = 0;
        public static double DetailFontSize = 14;
        public static double SmallFontSize = 16;
        public static double NormalFontSize = 20;
        public static double[] DialogDefaultTextColor = { 0.91, 0.87, 0.81, 1 };
        public static double[] ActiveButtonTextColor = { 0.77, 0.61, 0.43, 1 };
    }

    public partial class TextExtents { public double Width; public double Height; }

    /// <summary>A font as a size, colour and weight; text is measured at about half the size per character.</summary>
    public partial class CairoFont
    {
        public double UnscaledFontsize = GuiStyle.SmallFontSize;
        public double[] Color = (double[])GuiStyle.DialogDefaultTextColor.Clone();
        public FontWeight FontWeight = FontWeight.Normal;
        public EnumTextOrientation Orientation = EnumTextOrientation.Left;
        public double[] StrokeColor;
        public double StrokeWidth;

        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = GuiStyle.SmallFontSize };
        public static CairoFont WhiteSmallishText() => new CairoFont { UnscaledFontsize = 18 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = GuiStyle.DetailFontSize };
        public static CairoFont SmallButtonText() => new CairoFont { UnscaledFontsize = GuiStyle.SmallFontSize, Orientation = EnumTextOrientation.Center, FontWeight = FontWeight.Bold };

        public CairoFont WithColor(double[] color) { Color = (double[])color.Clone(); return this; }
        public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
        public CairoFont WithWeight(FontWeight weight) { FontWeight = weight; return this; }
        public CairoFont WithStroke(double[] color, double width) { StrokeColor = color; StrokeWidth = width; return this; }
        public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }

        public TextExtents GetTextExtents(string text)
            => new TextExtents { Width = (text ?? "").Length * GuiElement.scaled(UnscaledFontsize) * 0.5, Height = GuiElement.scaled(UnscaledFontsize) };
    }

    public partial class TextDrawUtil
    {
        public double GetLineHeight(CairoFont font) => GuiElement.scaled(font.UnscaledFontsize) * 1.2;

        /// <summary>Lines after wrapping at the width (words kept whole), times the line height.</summary>
        public double GetMultilineTextHeight(CairoFont font, string text, double width)
        {
            int lines = 0;
            foreach (string para in (text ?? "").Split('\n'))
            {
                double line = 0;
                lines++;
                foreach (string word in para.Split(' '))
                {
                    double w = font.GetTextExtents(word + " ").Width;
                    if (line > 0 && line + w > width) { lines++; line = 0; }
                    line += w;
                }
            }
            return lines * GetLineHeight(font);
        }
    }

    /// <summary>A texture made from a surface: an id from the render API and a size.</summary>
    public partial class LoadedTexture : IDisposable
    {
        protected ICoreClientAPI capi;
        public int TextureId;
        public int Width, Height;
        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }
        public virtual void Dispose()
        {
            if (TextureId != 0) OpenTK.Graphics.OpenGL.GL.DeleteTexture(TextureId);
            TextureId = 0;
        }
    }

    public partial class TextTextureUtil
    {
        readonly ICoreClientAPI capi;
        public TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture GenTextTexture(string text, CairoFont font, int maxWidth, TextBackground background)
        {
            var tex = new LoadedTexture(capi, OpenTK.Graphics.OpenGL.GL.GenTexture(), maxWidth, (int)new TextDrawUtil().GetMultilineTextHeight(font, text, maxWidth));
            return tex;
        }
    }

    public partial class TextBackground { }

    /// <summary>Position and size of an element: fixed values in unscaled units, placed inside the parent's content area.</summary>
    public partial class ElementBounds
    {
        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = new();
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public double fixedPaddingX, fixedPaddingY;
        public double fixedOffsetX, fixedOffsetY;
        public EnumDialogArea Alignment = EnumDialogArea.None;
        public bool IsFill;
        /// <summary>Screen position of the outer top-left corner, set by CalcWorldBounds.</summary>
        public double absX, absY;
        public double drawX, drawY;
        public static double ScreenWidth = 1920, ScreenHeight = 1080;

        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public static ElementBounds Fixed(double x, double y) => Fixed(x, y, 0, 0);
        public static ElementBounds Fill => new ElementBounds { IsFill = true };
        public static ElementBounds Empty => new ElementBounds();

        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithAlignment(EnumDialogArea area) { Alignment = area; return this; }
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
        public ElementBounds WithParent(ElementBounds parent) { ParentBounds = parent; parent?.ChildBounds.Add(this); return this; }
        public ElementBounds WithChild(ElementBounds child) { child.WithParent(this); return this; }

        public double OuterWidth => IsFill && ParentBounds != null ? ParentBounds.InnerWidth : GuiElement.scaled(fixedWidth + 2 * fixedPaddingX);
        public double OuterHeight => IsFill && ParentBounds != null ? ParentBounds.InnerHeight : GuiElement.scaled(fixedHeight + 2 * fixedPaddingY);
        public double InnerWidth => IsFill && ParentBounds != null ? ParentBounds.InnerWidth - GuiElement.scaled(2 * fixedPaddingX) : GuiElement.scaled(fixedWidth);
        public double InnerHeight => IsFill && ParentBounds != null ? ParentBounds.InnerHeight - GuiElement.scaled(2 * fixedPaddingY) : GuiElement.scaled(fixedHeight);
        public double renderX => absX + GuiElement.scaled(fixedPaddingX);
        public double renderY => absY + GuiElement.scaled(fixedPaddingY);

        public void CalcWorldBounds()
        {
            ParentBounds?.CalcWorldBounds();
            double px = ParentBounds?.renderX ?? 0, py = ParentBounds?.renderY ?? 0;
            if (IsFill) { absX = px; absY = py; }
            else if (Alignment == EnumDialogArea.RightBottom)
            {
                absX = ScreenWidth - OuterWidth + GuiElement.scaled(fixedOffsetX);
                absY = ScreenHeight - OuterHeight + GuiElement.scaled(fixedOffsetY);
            }
            else if (Alignment == EnumDialogArea.CenterMiddle)
            {
                absX = (ScreenWidth - OuterWidth) / 2 + GuiElement.scaled(fixedOffsetX);
                absY = (ScreenHeight - OuterHeight) / 2 + GuiElement.scaled(fixedOffsetY);
            }
            else
            {
                absX = px + GuiElement.scaled(fixedX + fixedOffsetX);
                absY = py + GuiElement.scaled(fixedY + fixedOffsetY);
            }
            drawX = absX - (ParentBounds?.absX ?? 0);
            drawY = absY - (ParentBounds?.absY ?? 0);
        }

        public bool PointInside(int x, int y) => PointInside((double)x, y);
        public bool PointInside(double x, double y)
        {
            CalcWorldBounds();
            return x >= absX && x < absX + OuterWidth && y >= absY && y < absY + OuterHeight;
        }
    }

    /// <summary>The base of every element: its bounds and the mouse and render hooks the composer calls.</summary>
    public abstract partial class GuiElement : IDisposable
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;
        public bool InsideClipBounds = true;
        public virtual bool Focusable => false;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }

        public static double scaled(double value) => value * RuntimeEnv.GUIScale;

        public virtual void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual bool IsPositionInside(int posX, int posY) => Bounds.PointInside(posX, posY);
        public virtual void OnMouseDown(ICoreClientAPI api, MouseEvent mouse)
        {
            if (IsPositionInside(mouse.X, mouse.Y)) OnMouseDownOnElement(api, mouse);
        }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public virtual void Dispose() { }

        /// <summary>What the start shows for this element in a dialog listing.</summary>
        public virtual string Describe() => GetType().Name;

        protected Context genContext(ImageSurface surface) => new Context(surface);
        protected void generateTexture(ImageSurface surface, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(api);
            if (intoTexture.TextureId == 0) intoTexture.TextureId = OpenTK.Graphics.OpenGL.GL.GenTexture();
            intoTexture.Width = surface.Width;
            intoTexture.Height = surface.Height;
        }
        public static void RoundRectangle(Context ctx, double x, double y, double width, double height, double radius) => ctx.Rectangle(x, y, width, height);
        public static void Rectangle(Context ctx, double x, double y, double width, double height) => ctx.Rectangle(x, y, width, height);
    }

    public partial class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public EnumTextOrientation Orientation;
        public GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font) : base(capi, bounds)
        {
            Text = text; Orientation = orientation; Font = font;
        }
        public override bool IsPositionInside(int posX, int posY) => false;
        public override string Describe() => "Text \"" + Text + "\"";
    }

    public partial class GuiElementDynamicText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; Font = font; }
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
        public override bool IsPositionInside(int posX, int posY) => false;
        public override string Describe() => "Text \"" + Text + "\"";
    }

    /// <summary>An on/off switch: a click flips it and calls the handler with the new state.</summary>
    public partial class GuiElementSwitch : GuiElement
    {
        readonly Action<bool> handler;
        public bool On;
        public GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggle, ElementBounds bounds, double size = 30, double padding = 4) : base(capi, bounds) { handler = onToggle; }
        public void SetValue(bool on) => On = on;
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            On = !On;
            handler?.Invoke(On);
            args.Handled = true;
        }
        public override string Describe() => "Switch " + (On ? "on" : "off");
    }

    /// <summary>A slider: a click sets the value at the pointer's x, a wheel step moves it one step.</summary>
    public partial class GuiElementSlider : GuiElement
    {
        readonly ActionConsumable<int> onNewSliderValue;
        int currentValue, minValue, maxValue = 100, step = 1;
        public Func<int, string> OnSliderTooltip;
        public GuiElementSlider(ICoreClientAPI capi, ActionConsumable<int> onNewSliderValue, ElementBounds bounds) : base(capi, bounds) { this.onNewSliderValue = onNewSliderValue; }
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            this.currentValue = currentValue; this.minValue = minValue; this.maxValue = maxValue; this.step = Math.Max(1, step);
        }
        public int GetValue() => currentValue;
        public void SetValue(int value) => currentValue = value;
        void Update(int value)
        {
            value = Math.Clamp(minValue + (value - minValue) / step * step, minValue, maxValue);
            currentValue = value;
            onNewSliderValue?.Invoke(value);
        }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            Bounds.CalcWorldBounds();
            double t = Bounds.InnerWidth <= 0 ? 0 : (args.X - Bounds.renderX) / Bounds.InnerWidth;
            Update((int)Math.Round(minValue + Math.Clamp(t, 0, 1) * (maxValue - minValue)));
            args.Handled = true;
        }
        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            Update(currentValue + Math.Sign(args.delta) * step);
            args.SetHandled(true);
        }
        public override string Describe() => $"Slider {currentValue} ({minValue}..{maxValue})";
    }

    public partial class GuiElementListMenu
    {
        public bool IsOpened;
    }

    /// <summary>A drop-down: a click opens the list, a click on a list row below it selects that row.</summary>
    public partial class GuiElementDropDown : GuiElement
    {
        public GuiElementListMenu listMenu = new();
        readonly string[] values, names;
        readonly SelectionChangedDelegate onSelectionChanged;
        public int SelectedIndex;
        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font, bool multiSelect) : base(capi, bounds)
        {
            this.values = values; this.names = names; SelectedIndex = selectedIndex; this.onSelectionChanged = onSelectionChanged;
        }
        public void SetSelectedIndex(int selectedIndex) => SelectedIndex = selectedIndex;
        public override bool IsPositionInside(int posX, int posY)
        {
            if (!listMenu.IsOpened) return base.IsPositionInside(posX, posY);
            Bounds.CalcWorldBounds();
            return posX >= Bounds.absX && posX < Bounds.absX + Bounds.OuterWidth && posY >= Bounds.absY && posY < Bounds.absY + Bounds.OuterHeight * (1 + values.Length);
        }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            if (!listMenu.IsOpened) { listMenu.IsOpened = true; return; }
            int row = (int)((args.Y - Bounds.absY) / Bounds.OuterHeight) - 1;
            listMenu.IsOpened = false;
            if (row < 0 || row >= values.Length) return;
            SelectedIndex = row;
            onSelectionChanged?.Invoke(values[row], true);
        }
        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            int next = Math.Clamp(SelectedIndex + Math.Sign(args.delta), 0, values.Length - 1);
            if (next == SelectedIndex) return;
            SelectedIndex = next;
            onSelectionChanged?.Invoke(values[next], true);
            args.SetHandled(true);
        }
        public override string Describe() => "DropDown " + (SelectedIndex >= 0 && SelectedIndex < names.Length ? names[SelectedIndex] : "-") + (listMenu.IsOpened ? " [" + string.Join(" | ", names) + "]" : "");
    }

    public partial class GuiElementTextButton : GuiElement
    {
        public string Text;
        readonly ActionConsumable onClick;
        public EnumTextOrientation Orientation;
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        {
            Text = text; this.onClick = onClick;
        }
        public void SetOrientation(EnumTextOrientation orientation) => Orientation = orientation;
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
        {
            if (args.Handled || !IsPositionInside(args.X, args.Y)) return;
            args.Handled = true;
            onClick?.Invoke();
        }
        public override string Describe() => "Button \"" + Text + "\"";
    }

    public partial class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        readonly Action onClose;
        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; this.onClose = onClose; }
        public override bool IsPositionInside(int posX, int posY) => false;
        public void Close() => onClose?.Invoke();
        public override string Describe() => "Title \"" + Text + "\"";
    }

    public partial class GuiElementDialogBackground : GuiElement
    {
        public GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public override bool IsPositionInside(int posX, int posY) => false;
    }

    public partial class GuiTab
    {
        public string Name;
        public int DataInt;
        public double PaddingTop;
        public bool Active;
    }

    /// <summary>A vertical strip of tabs, each TabH high plus spacing and its own top padding; a click selects one.</summary>
    public partial class GuiElementVerticalTabs : GuiElement
    {
        public GuiTab[] tabs;
        readonly Action<int, GuiTab> handler;
        public int ActiveElement;
        const double TabHeight = 25, Spacing = 5;
        public GuiElementVerticalTabs(ICoreClientAPI capi, GuiTab[] tabs, CairoFont font, CairoFont selectedFont, ElementBounds bounds, Action<int, GuiTab> onTabClicked) : base(capi, bounds)
        {
            this.tabs = tabs; handler = onTabClicked;
        }
        public void SetValue(int index, bool triggerHandler = true)
        {
            ActiveElement = index;
            for (int i = 0; i < tabs.Length; i++) tabs[i].Active = i == index;
            if (triggerHandler) handler?.Invoke(index, tabs[index]);
        }
        /// <summary>The tab under a screen y, or -1.</summary>
        public int TabAt(double y)
        {
            Bounds.CalcWorldBounds();
            double top = Bounds.renderY;
            for (int i = 0; i < tabs.Length; i++)
            {
                top += tabs[i].PaddingTop;
                if (y >= top && y < top + scaled(TabHeight)) return i;
                top += scaled(TabHeight + Spacing);
            }
            return -1;
        }
        /// <summary>The screen centre of a tab, for a click on it.</summary>
        public (int X, int Y) TabCentre(int index)
        {
            Bounds.CalcWorldBounds();
            double top = Bounds.renderY;
            for (int i = 0; i < index; i++) top += tabs[i].PaddingTop + scaled(TabHeight + Spacing);
            top += tabs[index].PaddingTop;
            return ((int)(Bounds.renderX + Bounds.InnerWidth / 2), (int)(top + scaled(TabHeight) / 2));
        }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            int index = TabAt(args.Y);
            if (index < 0) return;
            args.Handled = true;
            SetValue(index, true);
        }
        public override string Describe() => "Tabs [" + string.Join(" | ", tabs.Select((t, i) => (i == ActiveElement ? "*" : "") + t.Name)) + "]";
    }

    public partial class GuiElementScrollbar : GuiElement
    {
        readonly Action<float> onNewScrollbarValue;
        public float visibleHeight, totalHeight;
        public float CurrentYPosition;
        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds) { this.onNewScrollbarValue = onNewScrollbarValue; }
        public void SetHeights(float visibleHeight, float totalHeight) { this.visibleHeight = visibleHeight; this.totalHeight = totalHeight; }
        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            if (totalHeight <= visibleHeight) return;
            CurrentYPosition = Math.Clamp(CurrentYPosition - args.deltaPrecise * 40, 0, totalHeight - visibleHeight);
            onNewScrollbarValue?.Invoke(CurrentYPosition);
            args.SetHandled(true);
        }
        public override string Describe() => $"Scrollbar {CurrentYPosition:0}/{Math.Max(0, totalHeight - visibleHeight):0}";
    }

    /// <summary>Holds child elements placed inside its own bounds; mouse events go on to the children.</summary>
    public partial class GuiElementContainer : GuiElement
    {
        public List<GuiElement> Elements = new();
        public GuiElementContainer(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public void Add(GuiElement element, int index = -1)
        {
            element.Bounds.WithParent(Bounds);
            if (index < 0) Elements.Add(element); else Elements.Insert(index, element);
        }
        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            foreach (var e in Elements) e.ComposeElements(ctx, surface);
        }
        public override void RenderInteractiveElements(float deltaTime)
        {
            foreach (var e in Elements) e.RenderInteractiveElements(deltaTime);
        }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            for (int i = Elements.Count - 1; i >= 0 && !args.Handled; i--) Elements[i].OnMouseDown(api, args);
        }
        public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
        {
            for (int i = Elements.Count - 1; i >= 0; i--) Elements[i].OnMouseUp(api, args);
        }
        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            foreach (var e in Elements) { if (args.IsHandled) break; e.OnMouseWheel(api, args); }
        }
        public override void Dispose() { foreach (var e in Elements) e.Dispose(); }
        public override string Describe() => $"Container ({Elements.Count} elements)";
    }

    /// <summary>Builds one dialog's element list. Clip and container bounds nest the elements added inside them.</summary>
    public partial class GuiComposer : IDisposable
    {
        readonly ICoreClientAPI api;
        public string DialogName;
        public ElementBounds Bounds;
        public List<GuiElement> Elements = new();
        readonly Dictionary<string, GuiElement> byKey = new();
        readonly Stack<ElementBounds> parents = new();
        public bool Composed;

        public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName)
        {
            this.api = api; Bounds = bounds; DialogName = dialogName;
            parents.Push(bounds);
        }

        ElementBounds Parent => parents.Peek();

        public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
        {
            if (element.Bounds != Parent && element.Bounds.ParentBounds == null) element.Bounds.WithParent(Parent);
            Elements.Add(element);
            if (key != null) byKey[key] = element;
            return this;
        }
        public GuiComposer AddStaticElement(GuiElement element, string key = null) => AddInteractiveElement(element, key);
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => AddInteractiveElement(new GuiElementDialogBackground(api, bounds));
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
            => AddInteractiveElement(new GuiElementDialogTitleBar(api, text, onClose, font, bounds ?? ElementBounds.Fixed(0, 0, 0, GuiStyle.TitleBarHeight)), "titlebar");
        public GuiComposer AddVerticalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int, GuiTab> onTabClicked, string key = null)
            => AddInteractiveElement(new GuiElementVerticalTabs(api, tabs, CairoFont.WhiteDetailText(), CairoFont.WhiteDetailText(), bounds, onTabClicked), key);
        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
            => AddInteractiveElement(new GuiElementScrollbar(api, onNewScrollbarValue, bounds), key);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => AddInteractiveElement(new GuiElementTextButton(api, text, CairoFont.SmallButtonText(), CairoFont.SmallButtonText(), onClick, bounds, style), key);
        public GuiComposer AddContainer(ElementBounds bounds, string key = null)
            => AddInteractiveElement(new GuiElementContainer(api, bounds), key);
        public GuiComposer BeginClip(ElementBounds clipBounds)
        {
            if (clipBounds.ParentBounds == null) clipBounds.WithParent(Parent);
            parents.Push(clipBounds);
            return this;
        }
        public GuiComposer EndClip()
        {
            if (parents.Count > 1) parents.Pop();
            return this;
        }

        public GuiElement GetElement(string key) => byKey.GetValueOrDefault(key);
        public GuiElementContainer GetContainer(string key) => GetElement(key) as GuiElementContainer;
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;
        public GuiElementVerticalTabs GetVerticalTab(string key) => GetElement(key) as GuiElementVerticalTabs;

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            Bounds.CalcWorldBounds();
            using var surface = new ImageSurface(Format.Argb32, (int)Bounds.OuterWidth, (int)Bounds.OuterHeight);
            using var ctx = new Context(surface);
            foreach (var e in Elements) e.ComposeElements(ctx, surface);
            Composed = true;
            return this;
        }

        public void Render(float deltaTime)
        {
            foreach (var e in Elements) e.RenderInteractiveElements(deltaTime);
        }

        public void OnMouseDown(MouseEvent args)
        {
            for (int i = Elements.Count - 1; i >= 0 && !args.Handled; i--) Elements[i].OnMouseDown(api, args);
        }
        public void OnMouseUp(MouseEvent args)
        {
            foreach (var e in Elements.ToList()) e.OnMouseUp(api, args);
        }
        public void OnMouseWheel(MouseWheelEventArgs args)
        {
            foreach (var e in Elements) { if (args.IsHandled) break; e.OnMouseWheel(api, args); }
        }

        /// <summary>Every element, containers' children after their container, in order.</summary>
        public IEnumerable<GuiElement> AllElements()
        {
            foreach (var e in Elements)
            {
                yield return e;
                if (e is GuiElementContainer c) foreach (var child in c.Elements) yield return child;
            }
        }

        public void Dispose() { foreach (var e in Elements) e.Dispose(); }
    }

    public partial interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        List<GuiDialog> LoadedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1);
    }

    public partial interface ICoreClientAPI
    {
        IGuiAPI Gui { get; }
        long ElapsedMilliseconds { get; }
    }

    /// <summary>A dialog: opened and closed through the client's GUI list; mouse events go to its composer.</summary>
    public abstract partial class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        bool opened;
        public GuiComposer SingleComposer { get; set; }
        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool DisableMouseGrab => false;

        protected GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
            capi.Gui.LoadedGuis.Add(this);
        }

        public virtual bool IsOpened() => opened;
        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }
        public virtual bool TryClose()
        {
            if (!opened) return true;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnRenderGUI(float deltaTime) => SingleComposer?.Render(deltaTime);
        public virtual void OnMouseDown(MouseEvent args) => SingleComposer?.OnMouseDown(args);
        public virtual void OnMouseUp(MouseEvent args) => SingleComposer?.OnMouseUp(args);
        public virtual void OnMouseWheel(MouseWheelEventArgs args) => SingleComposer?.OnMouseWheel(args);
        public virtual void Dispose()
        {
            if (opened) TryClose();
            SingleComposer?.Dispose();
            capi.Gui.LoadedGuis.Remove(this);
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    public partial class GuiAPI : IGuiAPI
    {
        readonly ClientMain client;
        public GuiAPI(ClientMain client) { this.client = client; }
        public List<GuiDialog> OpenedGuis { get; } = new();
        public List<GuiDialog> LoadedGuis { get; } = new();
        public List<string> PlayedSounds { get; } = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(client.ClientApi, bounds, dialogName);
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1) => PlayedSounds.Add(soundname);
    }

    public partial class ClientCoreAPI
    {
        public IGuiAPI Gui => client.GuiApi;
        public long ElapsedMilliseconds => client.ElapsedMilliseconds;
    }

    public partial class ClientMain
    {
        GuiAPI guiApi;
        public GuiAPI GuiApi => guiApi ??= new GuiAPI(this);

        /// <summary>The elements of the open dialogs, numbered, for the start's listing.</summary>
        public List<(GuiDialog Dialog, GuiElement Element)> OpenDialogElements()
            => GuiApi.OpenedGuis.Where(d => d.SingleComposer != null).SelectMany(d => d.SingleComposer.AllElements().Select(e => (d, e))).ToList();

        public List<string> ListDialogElements()
        {
            var lines = new List<string>();
            var all = OpenDialogElements();
            for (int i = 0; i < all.Count; i++)
            {
                var b = all[i].Element.Bounds;
                b.CalcWorldBounds();
                lines.Add($"{i}: {all[i].Element.Describe()} at {b.absX:0},{b.absY:0}");
            }
            return lines;
        }

        /// <summary>A mouse click (down and up) at a screen point on the topmost open dialog under it.</summary>
        public void ClickAt(int x, int y)
        {
            Input.MouseX = x; Input.MouseY = y;
            foreach (var dialog in GuiApi.OpenedGuis.ToList().AsEnumerable().Reverse())
            {
                var down = new MouseEvent(x, y);
                dialog.OnMouseDown(down);
                dialog.OnMouseUp(new MouseEvent(x, y));
                if (down.Handled) break;
            }
            Game.Pump();
        }

        /// <summary>Clicks the middle of the numbered element of ListDialogElements (a tab strip: the tab given).</summary>
        public void ClickElement(int index, int tab = -1)
        {
            var element = OpenDialogElements()[index].Element;
            if (element is GuiElementVerticalTabs tabs && tab >= 0)
            {
                var (tx, ty) = tabs.TabCentre(tab);
                ClickAt(tx, ty);
                return;
            }
            var b = element.Bounds;
            b.CalcWorldBounds();
            ClickAt((int)(b.absX + b.OuterWidth / 2), (int)(b.absY + b.OuterHeight / 2));
        }
    }
}
