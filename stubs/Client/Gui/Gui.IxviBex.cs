/*
 * The game's stand-in (not the game): the GUI pieces the render add-on's settings menu (IxviBex) uses
 * beyond the base GUI: Cairo paths, fonts measured as text extents, sliders, drop-downs, buttons,
 * vertical tabs, a scrollbar and a container of child elements, mouse-up and wheel events. Nothing is
 * drawn; bounds are laid out so a click at a point reaches the element under it.
 */
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Cairo
{
    public partial class Context
    {
        /// <summary>
        /// Cairo's default line width is 2.0; this stub starts at 1, and the value is only stored
        /// because nothing is stroked.
        /// </summary>
        public double LineWidth { get; set; } = 1;
        /// <summary>
        /// Save and Restore do nothing here, unlike Cairo, which pushes and pops the graphics
        /// state. A source colour or line width set between them therefore stays set after Restore.
        /// </summary>
        public void Save() { }
        public void Restore() { }
        /// <summary>
        /// Clip does nothing here. In Cairo it narrows the clip to the current path and then clears
        /// that path, so in this stub a path built before Clip stays in Path and is counted into
        /// the next Fill or Stroke.
        /// </summary>
        public void Clip() { }
        /// <summary>
        /// FillPreserve draws nothing here; as in Cairo, the path is kept.
        /// </summary>
        public void FillPreserve() { }
        /// <summary>
        /// Stroke only clears the path here, where Cairo would also draw its outline.
        /// </summary>
        public void Stroke() => Path.Clear();
        /// <summary>
        /// Arc adds the square around the whole circle, whatever the angles, where Cairo adds the
        /// arc itself. For example, centre (10,10) with radius 4 gives [6,6,8,8].
        /// </summary>
        public void Arc(double xc, double yc, double radius, double angle1, double angle2) => Path.Add([xc - radius, yc - radius, 2 * radius, 2 * radius]);
    }
}

namespace Vintagestory.API.Client
{
    public enum EnumButtonStyle { None, Normal, Small }
    public delegate void SelectionChangedDelegate(string code, bool selected);
    public delegate bool ActionConsumable<T>(T t1);


    public partial class MouseWheelEventArgs
    {
        public int delta;
        public float deltaPrecise;
        public bool IsHandled { get; private set; }
        public void SetHandled(bool value = true) => IsHandled = value;
    }

    public static partial class GuiStyle
    {
        public static double DetailFontSize = 14;
        public static double SmallFontSize = 16;
        public static double[] DialogDefaultTextColor = { 0.91, 0.87, 0.81, 1 };
        public static double[] ActiveButtonTextColor = { 0.77, 0.61, 0.43, 1 };
    }

    public partial class TextExtents { public double Width; public double Height; }

    /// <summary>A font as a size, colour and weight; text is measured at about half the size per character.</summary>
    public partial class CairoFont
    {
        public EnumTextOrientation Orientation = EnumTextOrientation.Left;
        public double[] StrokeColor;
        public double StrokeWidth;

        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = GuiStyle.DetailFontSize };
        public static CairoFont SmallButtonText() => new CairoFont { UnscaledFontsize = GuiStyle.SmallFontSize, Orientation = EnumTextOrientation.Center, FontWeight = FontWeight.Bold };

        public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
        public CairoFont WithStroke(double[] color, double width) { StrokeColor = color; StrokeWidth = width; return this; }

        /// <summary>
        /// Cairo measures the font's actual glyphs; this stub ignores weight and face. Width is
        /// character count times half the scaled size, so "Hello" at a scaled size of 16 is 5 × 16
        /// × 0.5 = 40 wide, and height is always the scaled size.
        /// </summary>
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
    public partial class LoadedTexture
    {
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }
    }

    public partial class TextTextureUtil
    {
        readonly ICoreClientAPI capi;
        public TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture GenTextTexture(string text, CairoFont font, int maxWidth, TextBackground background)
        {
            // Only a GL texture id is made, sized to the wrapped text height. No text is drawn
            // into it and the background argument is ignored, where the game renders the text onto
            // the texture.
            var tex = new LoadedTexture(capi, OpenTK.Graphics.OpenGL.GL.GenTexture(), maxWidth, (int)new TextDrawUtil().GetMultilineTextHeight(font, text, maxWidth));
            return tex;
        }
    }

    public partial class TextBackground { }

    public partial class ElementBounds
    {
        public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        ElementBounds Root { get { var b = this; while (b.ParentBounds != null) b = b.ParentBounds; return b; } }
        /// <summary>Where the element draws on its dialog's surface: its screen place less the dialog's.</summary>
        public double drawX => renderX - Root.renderX;
        public double drawY => renderY - Root.renderY;
    }

    public abstract partial class GuiElement
    {
        /// <summary>The element, then the elements it holds (a container's children), for the host's element list.</summary>
        public virtual IEnumerable<GuiElement> WithChildren() { yield return this; }
        public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public static void Rectangle(Context ctx, double x, double y, double width, double height) => ctx.Rectangle(x, y, width, height);
    }


    public partial class GuiElementDynamicText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; Font = font; }
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
        public override bool IsPositionInside(int posX, int posY) => false;
        public override string ToString() => $"text \"{Text}\" {Bounds}";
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
            // The unit is ignored here, where the game's slider shows it with the value.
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
        public override string ToString() => $"slider {currentValue} ({minValue}..{maxValue}) {Bounds}";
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
            // The font and multiSelect are ignored, so this drop-down always selects a single row.
            this.values = values; this.names = names; SelectedIndex = selectedIndex; this.onSelectionChanged = onSelectionChanged;
        }
        public void SetSelectedIndex(int selectedIndex) => SelectedIndex = selectedIndex;
        public override bool IsPositionInside(int posX, int posY)
        {
            if (!listMenu.IsOpened) return base.IsPositionInside(posX, posY);
            Bounds.CalcWorldBounds();
            return posX >= Bounds.renderX && posX < Bounds.renderX + Bounds.OuterWidth && posY >= Bounds.renderY && posY < Bounds.renderY + Bounds.OuterHeight * (1 + values.Length);
        }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            args.Handled = true;
            if (!listMenu.IsOpened) { listMenu.IsOpened = true; return; }
            int row = (int)((args.Y - Bounds.renderY) / Bounds.OuterHeight) - 1;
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
        /// <summary>The screen centre of a row of the list, for a click on it.</summary>
        public (int X, int Y) RowCentre(int row)
        {
            Bounds.CalcWorldBounds();
            return ((int)(Bounds.renderX + Bounds.OuterWidth / 2), (int)(Bounds.renderY + Bounds.OuterHeight * (row + 1.5)));
        }
        /// <summary>The selected row; while the list is open, each row with the point a click selects it at.</summary>
        public override string ToString() => "dropdown " + (SelectedIndex >= 0 && SelectedIndex < names.Length ? names[SelectedIndex] : "-")
            + (listMenu.IsOpened ? " [" + string.Join(" | ", names.Select((n, i) => (Name: n, At: RowCentre(i))).Select(row => $"{row.Name} at {row.At.X},{row.At.Y}")) + "]" : "");
    }

    public partial class GuiElementTextButton : GuiElement
    {
        public string Text;
        readonly ActionConsumable onClick;
        public EnumTextOrientation Orientation;
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        {
            // The fonts and style are dropped here; the game's button uses them for its look.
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
        public override string ToString() => $"button \"{Text}\" {Bounds}";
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
        /// <summary>Each tab with the point a click selects it at.</summary>
        public override string ToString() => "tabs [" + string.Join(" | ", tabs.Select((t, i) => (i == ActiveElement ? "*" : "") + t.Name + " at " + TabCentre(i).X + "," + TabCentre(i).Y)) + "]";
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
        public override string ToString() => $"scrollbar {CurrentYPosition:0}/{Math.Max(0, totalHeight - visibleHeight):0} {Bounds}";
    }

    /// <summary>Holds child elements placed inside its own bounds; mouse events go on to the children. When composed,
    /// it takes the height of what it holds (down to its lowest child's bottom edge), so a scrollbar can span it. A
    /// point is inside it also where a child reaches beyond it (an open drop-down's list below its last row).</summary>
    public partial class GuiElementContainer : GuiElement
    {
        public List<GuiElement> Elements = new();
        public GuiElementContainer(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public void Add(GuiElement element, int index = -1)
        {
            Bounds.WithChild(element.Bounds);
            if (index < 0) Elements.Add(element); else Elements.Insert(index, element);
        }
        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            Bounds.fixedHeight = Elements.Select(e => e.Bounds.fixedY + e.Bounds.fixedHeight + 2 * e.Bounds.fixedPaddingY).DefaultIfEmpty(0).Max();
            Bounds.CalcWorldBounds();
            foreach (var e in Elements) e.ComposeElements(ctx, surface);
        }
        public override void RenderInteractiveElements(float deltaTime)
        {
            foreach (var e in Elements) e.RenderInteractiveElements(deltaTime);
        }
        public override bool IsPositionInside(int posX, int posY) => base.IsPositionInside(posX, posY) || Elements.Any(e => e.IsPositionInside(posX, posY));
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
        public override IEnumerable<GuiElement> WithChildren() => Elements.SelectMany(e => e.WithChildren()).Prepend(this);
        public override void Dispose() { foreach (var e in Elements) e.Dispose(); }
        public override string ToString() => $"container ({Elements.Count} elements) {Bounds}";
    }

    public partial class GuiComposer
    {
        public void Render(float deltaTime)
        {
            foreach (var e in Elements) e.RenderInteractiveElements(deltaTime);
        }
        public void OnMouseUp(MouseEvent args)
        {
            foreach (var e in interactiveElements.ToList()) e.OnMouseUp(Api, args);
        }
        public void OnMouseWheel(MouseWheelEventArgs args)
        {
            foreach (var e in interactiveElements.ToList()) { if (args.IsHandled) break; e.OnMouseWheel(Api, args); }
        }
        public GuiElementContainer GetContainer(string key) => GetElement(key) as GuiElementContainer;
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;
        public GuiElementVerticalTabs GetVerticalTab(string key) => GetElement(key) as GuiElementVerticalTabs;
    }

    public static partial class GuiComposerHelpers
    {
        public static GuiComposer AddVerticalTabs(this GuiComposer composer, GuiTab[] tabs, ElementBounds bounds, Action<int, GuiTab> onTabClicked, string key = null)
            => composer.AddInteractiveElement(new GuiElementVerticalTabs(composer.Api, tabs, CairoFont.WhiteDetailText(), CairoFont.WhiteDetailText(), bounds, onTabClicked), key);
        public static GuiComposer AddVerticalScrollbar(this GuiComposer composer, Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementScrollbar(composer.Api, onNewScrollbarValue, bounds), key);
        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => composer.AddInteractiveElement(new GuiElementTextButton(composer.Api, text, CairoFont.SmallButtonText(), CairoFont.SmallButtonText(), onClick, bounds, style), key);
        public static GuiComposer AddContainer(this GuiComposer composer, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementContainer(composer.Api, bounds), key);
        /// <summary>The elements added until EndClip sit inside the clip bounds (nothing is drawn, so nothing is cut).</summary>
        public static GuiComposer BeginClip(this GuiComposer composer, ElementBounds clipBounds) => composer.BeginChildElements(clipBounds);
        public static GuiComposer EndClip(this GuiComposer composer) => composer.EndChildElements();
    }

    public partial class GuiElementSwitch
    {
        public void SetValue(bool on) => On = on;
    }

    public partial interface ICoreClientAPI
    {
        long ElapsedMilliseconds { get; }
    }

    public partial interface IGuiAPI
    {
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1);
    }

    public abstract partial class GuiDialog
    {
        public virtual bool DisableMouseGrab => false;
        public virtual void OnMouseUp(MouseEvent args) { foreach (var c in Composers.Values.ToList()) c.OnMouseUp(args); }
        public virtual void OnMouseWheel(MouseWheelEventArgs args)
        {
            foreach (var c in Composers.Values.ToList()) { c.OnMouseWheel(args); if (args.IsHandled) return; }
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    public partial class ClientCoreAPI
    {
        public long ElapsedMilliseconds => client.ElapsedMilliseconds;
    }

    public partial class GuiAPI
    {
        public List<string> PlayedSounds { get; } = new();
        /// <summary>
        /// Nothing is played here. The sound name is appended to PlayedSounds, and the pitch and
        /// volume arguments are ignored.
        /// </summary>
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1) => PlayedSounds.Add(soundname);
    }
}
