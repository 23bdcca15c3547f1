/*
 * Lays out and wires one slider row made of a label, a slider, a value box and a reset button.
 * Layout turns six base measures into column positions, and Add places the four elements on those
 * columns at the caller's y. The slider's change handler and the reset button both rewrite the
 * value box through one shared formatter before passing the value to onVal. Add also queues a step
 * in afterCompose that sets the slider's values again once the dialog has been composed.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace IxviBex.Gui.Utils {
    // The canonical slider row: a label, a slider with a value box to its right, and a trailing reset button. The slider's values are
    // applied again once the dialog has been composed. Vertical positioning is deliberately left to the caller, so a page owns its own
    // column geometry no matter how many stacked rows it keeps.
    public static class SliderRowWidget {

        // The reset button lives on every slider, closing the strip past the value box. Gap is the light space between the two.
        public const double ResetBtnW = 24, ResetBtnGap = 4;

        // The page-wide placements of a slider row: where its label starts, how wide the label/slider/value-box columns are, the row height, and
        // the vertical gap left between stacked rows. Pass one of these to Add instead of plumbing six scattered numbers. ControlX, ValueX,
        // Right, and Width are derived.
        public readonly struct Layout {
            public Layout(double x, double labelW, double sliderW, double valueW, double rowH, double rowGap) {
                X = x; LabelW = labelW; SliderW = sliderW; ValueW = valueW; RowH = rowH; RowGap = rowGap;
            }
            public double X { get; }
            public double LabelW { get; }
            public double SliderW { get; }
            public double ValueW { get; }
            public double RowH { get; }
            public double RowGap { get; }
            /// <summary>
            /// The slider starts 8 units past the label column; with X 10 and LabelW 120 that gives
            /// ControlX 138.
            /// </summary>
            public double ControlX => X + LabelW + 8;
            /// <summary>
            /// This leaves 6 units between the slider's end and the value box: with X 10, LabelW
            /// 120 and SliderW 200, the slider ends at 338 and ValueX is 344.
            /// </summary>
            public double ValueX => X + LabelW + SliderW + 14;
            // The row's outer edge, the reset button included, and its overall width.
            public double Right => ValueX + ValueW + 4 + ResetBtnW;
            public double Width => Right - X;
        }

        // Adds one slider row at y and returns the y of the next row. The slider updates the value box whenever it changes and passes the
        // value on to onVal. defaultVal is what the trailing reset button reapplies; pass the page's factory value. valueText overrides the
        // box's display (percentages and the like); left null, the box shows value / scale formatted with format. afterCompose collects a step
        // that re-applies the slider's values once the dialog has been composed.
        public static double Add(ICoreClientAPI capi, GuiElementContainer c, Layout l, double y, string label, int cur, int min, int max, int step,
                int scale, string format, ActionConsumable<int> onVal, int defaultVal, List<Action> afterCompose, Func<int, string> valueText = null) {
            var font = CairoFont.WhiteSmallText();
            // The box opens on the formatted starting value, so it agrees with the slider before
            // any change happens.
            var value = new GuiElementDynamicText(capi, ValueText(cur), font,
                ElementBounds.Fixed(l.ValueX, y + 5, l.ValueW, l.RowH));
            // The handler rewrites the box first and then returns whatever onVal returns, so the
            // box follows every change even when onVal rejects it.
            var slider = new ListSlider(capi, v => { value.SetNewText(ValueText(v), false, false, false); return onVal(v); },
                ElementBounds.Fixed(l.ControlX, y + 2, l.SliderW, l.RowH - 4));
            // Custom-text sliders redo the drag tooltip too, or it would keep showing the raw value beside the true one in the box.
            if (valueText != null) slider.OnSliderTooltip = v => valueText(v);
            // The trailing reset button restores this control's factory value.
            var reset = ScrollListElements.SmallButton(capi, "R", () => {
                // Reset sets the slider, the box and the host value in that order, so all three
                // show defaultVal without waiting for a slider event.
                slider.SetValues(defaultVal, min, max, step, "");
                value.SetNewText(ValueText(defaultVal), false, false, false);
                onVal(defaultVal);
                return true;
            }, ElementBounds.Fixed(l.ValueX + l.ValueW + ResetBtnGap, y + 1, ResetBtnW, l.RowH - 2));
            c.Add(new GuiElementStaticText(capi, label, EnumTextOrientation.Left, ElementBounds.Fixed(l.X, y + 5, l.LabelW, l.RowH), font));
            c.Add(slider);
            c.Add(value);
            c.Add(reset);
            // With scale 100 and format "0.00", a slider value of 75 reads "0.75"; once valueText
            // is supplied, scale and format are ignored.
            string ValueText(int v) => valueText == null ? ((float)v / scale).ToString(format) : valueText(v);
            // This step uses cur as it was when Add ran, not any value the slider reached later.
            afterCompose.Add(() => slider.SetValues(cur, min, max, step, ""));
            // The next row starts one row height plus the gap lower, so rows stack with no
            // overlap.
            return y + l.RowH + l.RowGap;
        }
    }
}
