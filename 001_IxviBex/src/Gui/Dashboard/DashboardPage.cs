/*
 * Builds the dashboard tab from two stacked cards, the preset picker and the changelog, threading
 * a running y from one card to the next through PageLayout. Config reads go through the _config
 * callback every time, and a chosen preset is handed to _applyConfig, after which the host's
 * refresh callback runs. The active preset is found by comparing config snapshots that leave out
 * the Profiler and Core sections. The changelog feed is loaded on first build and cached on the
 * page, and each changelog line is sorted into a heading, a plain line, a tagged pill bullet or a
 * dotted bullet.
 */
using System;
using Newtonsoft.Json.Linq;
using IxviBex.Core;
using IxviBex.Gui.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace IxviBex.Gui.Dashboard {
    // The dashboard tab: the preset picker and the mod's changelog. Stateless but for a loaded news feed,
    // all reads/writes go through host callbacks
    public sealed class DashboardPage {

        public DashboardPage(
                ICoreClientAPI capi, Func<ConfigLoader> config, Action<ConfigLoader> applyConfig) {
            // _config is a getter, not a stored config, so every build and every apply sees
            // whatever config the host holds at that moment.
            _capi = capi; _config = config; _applyConfig = applyConfig;
        }

        // Every tag a changelog line can open with; one entry, one colour and width
        private static readonly (string word, double[] color)[] Tags = {
            ("Major", GuiTheme.TagMajor), ("Added", GuiTheme.TagAdded), ("Reworked", GuiTheme.TagReworked),
            ("Optimized", GuiTheme.TagOptimized), ("Fixed", GuiTheme.TagFixed), ("Removed", GuiTheme.TagRemoved) };

        public const string Title = "Dashboard";
        
        // Preset cards: label padding all around, both text lines stacked inside it, the optional-heading indent, bullet size and
        // the gap one item group leaves before the next.
        private const double PresetPadX = 10, PresetPadY = 7, PresetLineGap = 2;
        private const double BulletIndent = 14, BulletSize = 5, ItemGap = 4, ItemPadY = 4;
        private const double VersionGap = 8;
        private const double TagPadX = 6, TagPadY = 1, TagGap = 8;
        private const string BulletPrefix = "- ", HeadingPrefix = "# ";

        private readonly ICoreClientAPI _capi;
        private readonly Func<ConfigLoader> _config;
        private readonly Action<ConfigLoader> _applyConfig;
        // The feed is read off the asset once, the first time the tab is built; the page outlives the dialog on its host, so rebuilding the tab
        // never reads the file again
        private NewsFeed _news;

        // One pass, stacked cards: presets and changelog.
        public void BuildPage(GuiElementContainer c, Action refresh) {
            var page = new PageLayout(_capi, c);
            // The changelog card starts at the y where the preset card ended.
            double cardY = BuildPresets(page, 0, refresh);
            BuildNews(page, cardY);
        }

        // The preset picker, as a card of its own. The matching preset reads as selected; a
        // tweaked control list matches none of them, which the note underneath the cards calls out.
        private double BuildPresets(PageLayout page, double y, Action refresh) {
            var c = page.Container;
            var rows = PageLayout.Rows;
            // The snapshot has no Profiler or Core section, so custom tuning in those sections
            // never stops a preset from showing as active.
            var now = SettingsPreset.Snapshot(_config());
            double textX = rows.X + PresetPadX, textW = rows.Width - 2 * PresetPadX;
            double nameH = PageLayout.LineHeight(GuiTheme.LabelStrong);

            // The first preset in All that matches wins, and Find returns null when none match.
            // Custom comes last, so a config that equals both a bundled preset and the saved one
            // shows as the bundled preset.
            var current = Array.Find(SettingsPreset.All, p => p.Matches(_capi, now));

            y = page.Title(page.OpenCard(y, CardStyle.Section), "Presets");
            foreach (var preset in SettingsPreset.All) {
                bool on = preset == current;
                double descH = PageLayout.MeasureTextHeight(preset.Description, GuiTheme.Body, textW);
                // The card height is padding, the name line, the line gap, the wrapped description
                // and padding again; with a 20-unit name and a 36-unit description that is 7 + 20
                // + 2 + 36 + 7 = 72.
                double h = PresetPadY + nameH + PresetLineGap + descH + PresetPadY;
                y = page.Place(y, h, top => {
                    c.Add(new PanelElement(_capi, ElementBounds.Fixed(rows.X, top, rows.Width, h),
                        on ? GuiTheme.HeaderFill : GuiTheme.ButtonFill, radius: 4, border: on ? GuiTheme.Accent : GuiTheme.Border));
                    // The click area covers exactly the panel's rectangle, so a click anywhere on
                    // the card applies the preset.
                    c.Add(new ClickArea(_capi, ElementBounds.Fixed(rows.X, top, rows.Width, h),
                        () => Apply(preset, refresh), radius: 4));
                    double textY = top + PresetPadY;
                    c.Add(new GuiElementStaticText(_capi, preset.Name, EnumTextOrientation.Left,
                        ElementBounds.Fixed(textX, textY, textW, nameH), on ? GuiTheme.SubTitle : GuiTheme.LabelStrong));
                    // "Active" shares the name's bounds but is right-aligned, so it sits at the
                    // far end of the same line.
                    if (on) c.Add(new GuiElementStaticText(_capi, "Active", EnumTextOrientation.Right,
                        ElementBounds.Fixed(textX, textY, textW, nameH), GuiTheme.SubTitle));
                    c.Add(new GuiElementStaticText(_capi, preset.Description, EnumTextOrientation.Left,
                        ElementBounds.Fixed(textX, textY + nameH + PresetLineGap, textW, descH), GuiTheme.Body));
                }, gap: 8);
            }
            // This note appears only when no preset matched.
            if (current == null)
                y = page.Text(y, "Changed: the current values match none of these and are not saved yet.", GuiTheme.Label);
            y = page.Text(y, "", GuiTheme.Body);
            return page.CloseCard(y);
        }

        // Replaces the whole config with a preset's
        private void Apply(SettingsPreset preset, Action refresh) {
            ConfigLoader cfg = preset.Load(_capi);
            // A preset that fails to load leaves the current config in place and skips the
            // refresh.
            if (cfg == null) return;
            // A preset speaks for options only; the profiler and core sections keep whatever the player has now
            SettingsPreset.KeepUnsetSections(_config(), cfg);
            _applyConfig(cfg);
            refresh();
        }

        // The mod's own changes page, one card of its own after the presets on the same tab. Tags the line
        // opens with (major, fixed, added, reworked, optimized, removed) lead a pill in their own colour and word width; "# " headings
        // open a boxed sub-section, a marked line lands in a lighter box and an unmarked one sits on the frame.
        private void BuildNews(PageLayout page, double y) {
            // ??= loads the feed only while _news is null, so later builds reuse the cached feed.
            _news ??= NewsFeed.Load(_capi);
            var entries = _news.Entries;
            // With no entries the method returns before opening a card, so no changelog card is
            // drawn at all.
            if (entries == null || entries.Count == 0) return;
            var c = page.Container;
            var rows = PageLayout.Rows;
            double line = PageLayout.LineHeight(GuiTheme.Body);

            // The pill column sits square at the head of a bulleted line; its width comes from the longest tag word
            double widest = 0;
            foreach (var (word, _) in Tags)
                widest = Math.Max(widest, GuiTheme.Tag.GetTextExtents(word).Width);
            // Text extents come back in scaled pixels, so dividing by GUIScale gives layout units;
            // a widest word of 90 pixels at scale 1.5 gives 60, and with padding the pill is 72
            // wide.
            double tagW = Math.Ceiling(widest / RuntimeEnv.GUIScale) + 2 * TagPadX;
            double tagLine = PageLayout.LineHeight(GuiTheme.Tag);
            double tagH = tagLine + 2 * TagPadY;

            y = page.Title(page.OpenCard(y, CardStyle.Section), "What's new");
            for (int i = 0; i < entries.Count; i++) {
                var e = entries[i];
                // The version gap goes between entries only, never above the first one.
                if (i > 0) y += VersionGap;
                if (!string.IsNullOrWhiteSpace(e.Version)) y = page.Text(y, e.Version, GuiTheme.SubTitle);
                if (!string.IsNullOrWhiteSpace(e.Summary)) y = page.Text(y, e.Summary, GuiTheme.Label);
                // An entry without items still shows its version and summary.
                if (e.Items == null) continue;
                page.RestartBands();
                foreach (string item in e.Items) {
                    // A blank item becomes one body-line of empty space.
                    if (string.IsNullOrWhiteSpace(item)) {
                        y += line;
                        continue;
                    }
                    var body = item.TrimStart();
                    // A heading opens a box and writes its title in bold; the items after it fall
                    // inside that box.
                    if (body.StartsWith(HeadingPrefix, StringComparison.Ordinal)) {
                        y = page.OpenBox(y);
                        y = page.Text(y, body.Substring(HeadingPrefix.Length).Trim(), GuiTheme.LabelStrong);
                        continue;
                    }
                    if (!body.StartsWith(BulletPrefix, StringComparison.Ordinal)) {
                        // A plain line keeps its untrimmed text and spans the full row width.
                        double plainH = PageLayout.MeasureTextHeight(item, GuiTheme.Body, rows.Width);
                        y = page.Place(y, plainH, top => c.Add(new GuiElementStaticText(_capi, item, EnumTextOrientation.Left,
                            ElementBounds.Fixed(rows.X, top, rows.Width, plainH), GuiTheme.Body)), gap: ItemGap);
                        continue;
                    }
                    var text = body.Substring(BulletPrefix.Length).TrimStart();
                    int tag = TagOf(ref text);
                    // A tagged bullet moves its text past the pill and gap (72 + 8 = 80 with the
                    // figures above), while an untagged bullet only clears its 14-unit dot.
                    double indent = tag >= 0 ? tagW + TagGap : BulletIndent;
                    double textX = rows.X + indent, textW = rows.Width - indent;
                    double h = PageLayout.MeasureTextHeight(text, GuiTheme.Body, textW);
                    // The item's height is the wrapped text plus 4 units of padding above and
                    // below.
                    y = page.ListItem(y, h + 2 * ItemPadY, top => {
                        double textY = top + ItemPadY;
                        if (tag >= 0) {
                            // The pill centres on the first line exactly as the plain bullet's dot does
                            double pillY = textY + (line - tagH) / 2;
                            c.Add(new PanelElement(_capi, ElementBounds.Fixed(rows.X, pillY, tagW, tagH), Tags[tag].color, radius: 3));
                            c.Add(new GuiElementStaticText(_capi, Tags[tag].word, EnumTextOrientation.Center,
                                ElementBounds.Fixed(rows.X, pillY + 1, tagW, tagLine), GuiTheme.Tag));
                        } else {
                            // The dot sits 3 units in, is centred on the first line, and becomes a
                            // circle because its corner radius is half its size.
                            c.Add(new PanelElement(_capi, ElementBounds.Fixed(rows.X + 3,
                                textY + (line - BulletSize) / 2, BulletSize, BulletSize), GuiTheme.Accent, radius: BulletSize / 2));
                        }
                        c.Add(new GuiElementStaticText(_capi, text, EnumTextOrientation.Left,
                            ElementBounds.Fixed(textX, textY, textW, h), GuiTheme.Body));
                    }, gap: ItemGap);
                }
                // Each entry's items end with CloseBox, including entries that never opened a
                // heading.
                y = page.CloseBox(y);
            }
            page.CloseCard(y);
        }

        // Peels a leading pill keyword (major, fixed, added, reworked, optimized, removed) off a bulleted line, compared without regard to case;
        // -1 leaves a line that opens another way on the plain dot
        private static int TagOf(ref string text) {
            // Only the first colon counts. A colon at index 0, or no colon at all, means the line
            // has no tag.
            int colon = text.IndexOf(':');
            if (colon <= 0) return -1;
            var word = text.Substring(0, colon).Trim();
            int index = Array.FindIndex(Tags, t => string.Equals(t.word, word, StringComparison.OrdinalIgnoreCase));
            // The text loses its tag word only on a match, so "fixed: crash" becomes index 4 with
            // text "crash", while "Note: x" returns -1 and stays as it was.
            if (index >= 0) text = text.Substring(colon + 1).TrimStart();
            return index;
        }
    }
}
