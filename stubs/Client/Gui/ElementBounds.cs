// The game's stand-in (see README): where a GUI element sits. Bounds nest (a dialog, its background,
// the elements inside); CalcWorldBounds works out each one's place on screen in scaled pixels from
// its fixed position and size, its sizing (fixed, a share of the parent, or fitted to its children),
// its padding and its alignment inside the parent.
using static Vintagestory.API.Client.GuiElement;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea
    {
        None, LeftTop, LeftMiddle, LeftBottom, CenterTop, CenterMiddle, CenterBottom, RightTop, RightMiddle, RightBottom
    }

    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public partial class ElementBounds
    {
        public ElementBounds ParentBounds;
        public List<ElementBounds> ChildBounds = [];

        public EnumDialogArea Alignment = EnumDialogArea.None;
        public ElementSizing horizontalSizing = ElementSizing.Fixed;
        public ElementSizing verticalSizing = ElementSizing.Fixed;

        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public double fixedPaddingX, fixedPaddingY;
        public double fixedOffsetX, fixedOffsetY;
        public double percentWidth = 1, percentHeight = 1;

        /// <summary>Screen position of the outer box and its size, in scaled pixels, as the last
        /// CalcWorldBounds worked them out.</summary>
        public double renderX, renderY, OuterWidth, OuterHeight;

        public double InnerWidth => OuterWidth - 2 * scaled(fixedPaddingX);
        public double InnerHeight => OuterHeight - 2 * scaled(fixedPaddingY);

        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new() { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        /// <summary>A new bounds that fills its parent.</summary>
        public static ElementBounds Fill => new() { horizontalSizing = ElementSizing.Percentual, verticalSizing = ElementSizing.Percentual };

        public ElementBounds WithAlignment(EnumDialogArea alignment)
        {
            Alignment = alignment;
            return this;
        }

        public ElementBounds WithFixedAlignmentOffset(double x, double y)
        {
            fixedOffsetX = x;
            fixedOffsetY = y;
            return this;
        }

        public ElementBounds WithFixedSize(double width, double height)
        {
            fixedWidth = width;
            fixedHeight = height;
            return this;
        }

        public ElementBounds WithChild(ElementBounds child)
        {
            if (!ChildBounds.Contains(child)) ChildBounds.Add(child);
            child.ParentBounds = this;
            return this;
        }

        /// <summary>A copy of the values, with the same parent and no children.</summary>
        public ElementBounds FlatCopy()
        {
            ElementBounds copy = (ElementBounds)MemberwiseClone();
            copy.ChildBounds = [];
            return copy;
        }

        /// <summary>A copy moved by the given amounts and grown by the given sizes.</summary>
        public ElementBounds CopyOffsetedSibling(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0)
        {
            ElementBounds copy = FlatCopy();
            copy.fixedX += fixedDeltaX;
            copy.fixedY += fixedDeltaY;
            copy.fixedWidth += fixedDeltaWidth;
            copy.fixedHeight += fixedDeltaHeight;
            return copy;
        }

        /// <summary>A copy placed right beside this one, then moved by the given amounts.</summary>
        public ElementBounds RightCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0) =>
            CopyOffsetedSibling(fixedWidth + 2 * fixedPaddingX + fixedDeltaX, fixedDeltaY, fixedDeltaWidth, fixedDeltaHeight);

        /// <summary>A copy placed right below this one, then moved by the given amounts.</summary>
        public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0) =>
            CopyOffsetedSibling(fixedDeltaX, fixedHeight + 2 * fixedPaddingY + fixedDeltaY, fixedDeltaWidth, fixedDeltaHeight);

        public bool PointInside(double x, double y) =>
            x >= renderX && y >= renderY && x < renderX + OuterWidth && y < renderY + OuterHeight;

        /// <summary>Works out the place of this bounds and all its children; a bounds with no parent sits
        /// on a screen of the given size.</summary>
        public void CalcWorldBounds(double screenWidth = 0, double screenHeight = 0)
        {
            ElementBounds parent = ParentBounds;
            double parentWidth = parent?.InnerWidth ?? screenWidth;
            double parentHeight = parent?.InnerHeight ?? screenHeight;
            CalcSize(parentWidth, parentHeight);
            CalcPosition(parent == null ? 0 : parent.renderX + scaled(parent.fixedPaddingX), parent == null ? 0 : parent.renderY + scaled(parent.fixedPaddingY), parentWidth, parentHeight);
        }

        void CalcSize(double parentWidth, double parentHeight)
        {
            foreach (ElementBounds child in ChildBounds.Where(child => child.horizontalSizing != ElementSizing.Percentual && child.verticalSizing != ElementSizing.Percentual))
                child.CalcSize(0, 0);

            OuterWidth = horizontalSizing switch
            {
                ElementSizing.Percentual => parentWidth * percentWidth,
                ElementSizing.FitToChildren => FittedSize(child => scaled(child.fixedX) + child.OuterWidth) + 2 * scaled(fixedPaddingX),
                _ => scaled(fixedWidth + 2 * fixedPaddingX)
            };
            OuterHeight = verticalSizing switch
            {
                ElementSizing.Percentual => parentHeight * percentHeight,
                ElementSizing.FitToChildren => FittedSize(child => scaled(child.fixedY) + child.OuterHeight) + 2 * scaled(fixedPaddingY),
                _ => scaled(fixedHeight + 2 * fixedPaddingY)
            };
        }

        double FittedSize(Func<ElementBounds, double> farEdge) =>
            ChildBounds.Where(child => child.horizontalSizing != ElementSizing.Percentual && child.verticalSizing != ElementSizing.Percentual)
                       .Select(farEdge).DefaultIfEmpty(0).Max();

        void CalcPosition(double parentX, double parentY, double parentWidth, double parentHeight)
        {
            renderX = parentX + scaled(fixedX + fixedOffsetX) + Alignment switch
            {
                EnumDialogArea.CenterTop or EnumDialogArea.CenterMiddle or EnumDialogArea.CenterBottom => (parentWidth - OuterWidth) / 2,
                EnumDialogArea.RightTop or EnumDialogArea.RightMiddle or EnumDialogArea.RightBottom => parentWidth - OuterWidth,
                _ => 0
            };
            renderY = parentY + scaled(fixedY + fixedOffsetY) + Alignment switch
            {
                EnumDialogArea.LeftMiddle or EnumDialogArea.CenterMiddle or EnumDialogArea.RightMiddle => (parentHeight - OuterHeight) / 2,
                EnumDialogArea.LeftBottom or EnumDialogArea.CenterBottom or EnumDialogArea.RightBottom => parentHeight - OuterHeight,
                _ => 0
            };

            foreach (ElementBounds child in ChildBounds)
            {
                child.CalcSize(InnerWidth, InnerHeight);
                child.CalcPosition(renderX + scaled(fixedPaddingX), renderY + scaled(fixedPaddingY), InnerWidth, InnerHeight);
            }
        }

        public override string ToString() => $"({renderX:0},{renderY:0} {OuterWidth:0}x{OuterHeight:0})";
    }

    public static partial class ElementStdBounds
    {
        /// <summary>A dialog that takes the size of what it holds, centred on the screen.</summary>
        public static ElementBounds AutosizedMainDialog => new ElementBounds
        {
            horizontalSizing = ElementSizing.FitToChildren,
            verticalSizing = ElementSizing.FitToChildren,
            Alignment = EnumDialogArea.CenterMiddle
        };

        /// <summary>The dialog's inner area: it holds the dialog's elements, with a padding around them.</summary>
        public static ElementBounds DialogBackground() => new ElementBounds
        {
            horizontalSizing = ElementSizing.FitToChildren,
            verticalSizing = ElementSizing.FitToChildren,
            fixedPaddingX = GuiStyle.ElementToDialogPadding,
            fixedPaddingY = GuiStyle.ElementToDialogPadding
        };
    }
}
