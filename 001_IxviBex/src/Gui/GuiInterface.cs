/*
 * Base class for one effect's settings page. A subclass supplies the name, the enabled flag, its
 * rows and a reset. BuildPage lays out a header card with the enable switch and optional
 * description, then calls BuildRows to add the rest. The row helpers place widgets through a
 * PageLayout that exists only once BuildPage has started. Selections that have to be applied after
 * the GUI is composed are queued and later run by ApplyAfterCompose.
 */
using System;
using System.Collections.Generic;
using IxviBex.Core;
using IxviBex.Gui.Utils;
using Vintagestory.API.Client;

namespace IxviBex.Gui
{
    public abstract class GuiInterface
    {
        public abstract string EffectName { get; }
        public abstract bool Enabled { get; set; }
        public virtual string Description => null;

        protected readonly ICoreClientAPI capi;
        /// <summary>
        /// Replaced by SetConfig. Subclasses read and change this object and then pass it to
        /// _onChanged.
        /// </summary>
        protected ConfigLoader _cfg;
        protected readonly Action<ConfigLoader> _onChanged;
        protected readonly Action _onSave;
        private PageLayout _layout;
        /// <summary>
        /// Filled while building and cleared at the start of every BuildPage, so a rebuild never
        /// replays actions for widgets that no longer exist.
        /// </summary>
        private readonly List<Action> _afterCompose = new List<Action>();

        private static SliderRowWidget.Layout Layout => PageLayout.Rows;
        private static double RowH => 30;
        private const double SwitchSz = 28;

        protected GuiInterface(ICoreClientAPI capi, ConfigLoader config, Action<ConfigLoader> onChanged, Action onSave)
        {
            this.capi = capi;
            _cfg = config;
            _onChanged = onChanged;
            _onSave = onSave;
        }

        public void BuildPage(GuiElementContainer c)
        {
            _afterCompose.Clear();
            _layout = new PageLayout(capi, c);
            // The header card starts at y 0.
            double y = _layout.OpenCard(0, CardStyle.Header);
            // Declared as null first so the callback can refer to the switch. After setting
            // Enabled, it reads the value back so the switch shows whatever the setter stored.
            GuiElementSwitch enable = null;
            enable = AddSwitchRow(c, ref y, "Enabled", Enabled, on =>
            {
                Enabled = on;
                enable?.SetValue(Enabled);
            }, GuiTheme.LabelStrong);
            string note = Description;
            if (!string.IsNullOrEmpty(note))
            {
                y = _layout.Text(y, note, GuiTheme.Body);
            }
            // The header card is closed before BuildRows runs; the last CloseCard closes whichever
            // card BuildRows opened last.
            y = _layout.CloseCard(y);
            BuildRows(c, ref y);
            _layout.CloseCard(y);
        }

        public void ApplyAfterCompose()
        {
            foreach (Action apply in _afterCompose)
            {
                apply();
            }
        }

        public void ResetDefaults()
        {
            ResetToDefaults();
        }

        public void SetConfig(ConfigLoader config)
        {
            _cfg = config;
        }

        /// <summary>
        /// Sliders are built by SliderRowWidget, which receives _afterCompose so it can queue its
        /// own value setting.
        /// </summary>
        protected double Row(GuiElementContainer c, double y, string label,
            int cur, int min, int max, int step, int scale, string format,
            ActionConsumable<int> onVal, int defaultVal, Func<int, string> valueText = null)
            => SliderRowWidget.Add(capi, c, Layout, Page.Row(y), label, cur, min, max, step, scale, format, onVal, defaultVal, _afterCompose, valueText);

        protected double Toggle(GuiElementContainer c, double y, string label,
            bool on, Action<bool> onToggle)
        {
            AddSwitchRow(c, ref y, label, on, onToggle);
            return y;
        }

        protected double Toggle(GuiElementContainer c, double y, string label,
            bool on, Action<bool> onToggle, out GuiElementSwitch sw)
        {
            sw = AddSwitchRow(c, ref y, label, on, onToggle);
            return y;
        }

        private GuiElementSwitch AddSwitchRow(GuiElementContainer c, ref double y, string label,
            bool on, Action<bool> onToggle, CairoFont font = null)
        {
            y = Page.Row(y);
            c.Add(new GuiElementStaticText(capi, label, EnumTextOrientation.Left,
                ElementBounds.Fixed(Layout.X, y + 5, Layout.LabelW, RowH), font ?? GuiTheme.Label), -1);
            GuiElementSwitch sw = new GuiElementSwitch(capi, onToggle,
                ElementBounds.Fixed(Layout.ControlX, y + (RowH - SwitchSz) / 2, SwitchSz, SwitchSz), SwitchSz, 4);
            sw.SetValue(on);
            c.Add(sw, -1);
            // Each row moves y down by the row height plus the layout's row gap.
            y += RowH + Layout.RowGap;
            return sw;
        }

        protected double Dropdown(GuiElementContainer c, double y, string label,
            string[] options, int selected, Action<int> onSelect)
        {
            y = Page.Row(y);
            c.Add(new GuiElementStaticText(capi, label, EnumTextOrientation.Left,
                ElementBounds.Fixed(Layout.X, y + 5, Layout.LabelW, RowH), GuiTheme.Label), -1);
            // Option codes are the index strings "0", "1" and so on. The callback parses them
            // back, and a code that does not parse is ignored.
            string[] values = new string[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                values[i] = i.ToString();
            }
            ListDropDown dropdown = new ListDropDown(capi, values, options, selected,
                (code, _) =>
                {
                    if (int.TryParse(code, out int picked))
                    {
                        onSelect(picked);
                    }
                },
                ElementBounds.Fixed(Layout.ControlX, y + 2, Layout.SliderW + Layout.ValueW, RowH - 4),
                CairoFont.WhiteSmallText());
            c.Add(dropdown, -1);
            // The starting selection is applied only after compose, through ApplyAfterCompose.
            _afterCompose.Add(() => dropdown.SetSelectedIndex(selected));
            return y + RowH + Layout.RowGap;
        }

        protected double Note(GuiElementContainer c, double y, string text)
        {
            return Page.Text(Page.OpenCard(y, CardStyle.Plain), text, GuiTheme.Body);
        }

        protected double Category(GuiElementContainer c, double y, string title)
        {
            return Page.Title(Page.OpenCard(y, CardStyle.Section), title);
        }

        /// <summary>
        /// Any row helper called before BuildPage throws here, because there is no layout yet.
        /// </summary>
        private PageLayout Page => _layout ?? throw new InvalidOperationException("Rows are only added from BuildPage.");

        protected abstract void BuildRows(GuiElementContainer c, ref double y);

        protected abstract void ResetToDefaults();
    }
}
