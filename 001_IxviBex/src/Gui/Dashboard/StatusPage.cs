/*
 * Builds the status page from ConflictReport's conflict and warning lists and lets the player copy
 * the log text to the clipboard. BuildPage stacks cards downward by passing a running y offset
 * through the PageLayout helpers. It builds either a single all-clear card, or a conflicts card, a
 * warnings card, or both. Entries sizes each report line as a list item that fits its wrapped
 * text. CopyButton and its click handler share _copyResult: a click stores the outcome and calls
 * refresh, and the next rebuild shows that outcome once on the button.
 */
using System.Collections.Generic;
using IxviBex.Core;
using IxviBex.Gui.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Gui.Dashboard;

/// <summary>
/// Status page that lists the detected conflicts and warnings and offers to copy the log
/// file so it can be pasted straight onto the mod page.
/// </summary>
internal sealed class StatusPage
{
    public const string Title = "Status";

    private const string CopyLabel = "Copy to Clipboard";
    /// <summary>
    /// Shared sentence added to whichever card carries the copy button, so the hint always refers
    /// to a button that is present on the page.
    /// </summary>
    private const string CopyHint = "The " + CopyLabel + " button below copies the log, so you can paste it right into your post.";

    private const double ItemPadY = 4;
    private const double ItemGap = 4;
    private const double LineGap = 2;
    private const double ButtonW = 170;
    private const double ButtonH = 28;

    private ICoreClientAPI _capi;
    private string _copyResult;

    public StatusPage(ICoreClientAPI capi) { _capi = capi; }

    public void BuildPage(GuiElementContainer c, System.Action refresh)
    {
        PageLayout page = new(_capi, c);
        List<StatusEntry> conflicts = ConflictReport.ConflictEntries();
        List<StatusEntry> warnings = ConflictReport.WarningEntries();
        // Running vertical offset; each PageLayout call takes the current y and returns the offset
        // just below what it placed.
        double y = 0;

        // With nothing to report, one card with the copy button is built and the method returns
        // before the conflict and warning cards.
        if (conflicts.Count == 0 && warnings.Count == 0)
        {
            double open = page.OpenCard(y, CardStyle.Section);
            y = page.Title(open, "All good");
            y = page.Text(y, "IxviBex found no conflicts.", GuiTheme.Body);
            y = CopyButton(page, y, refresh);
            page.CloseCard(y);
            return;
        }

        if (conflicts.Count > 0)
        {
            // Wording follows the count: 1 gives "1 conflict found" and 3 gives "3 conflicts
            // found".
            string noun = conflicts.Count == 1 ? "conflict" : "conflicts";
            double open = page.OpenCard(y, CardStyle.Section);
            y = page.Title(open, conflicts.Count == 1 ? "1 conflict found" : $"{conflicts.Count} conflicts found");
            y = page.Text(y,
                $"Please post the following {noun} on the IxviBex mod page " +
                $"and attach this log file. {CopyHint}", GuiTheme.Body);
            y = LogPointer(page, y, refresh);
            y = Entries(page, y, conflicts, titled: true);
        }

        if (warnings.Count > 0)
        {
            string warningNoun = warnings.Count == 1 ? "this warning" : "these warnings";
            double open = page.OpenCard(y, CardStyle.Section);
            y = page.Title(open, warnings.Count == 1 ? "1 warning" : $"{warnings.Count} warnings");

            string warningText = "IxviBex keeps working despite " + warningNoun + ". If you notice visual problems, please post the log file on the IxviBex mod page.";
            // When the conflicts card already carries the log path and copy button, the warnings
            // card gets only its text. The page therefore builds one copy button, so the single
            // stored copy result is shown on that button and not consumed by another.
            if (conflicts.Count > 0)
            {
                y = page.Text(y, warningText, GuiTheme.Body);
            }
            else
            {
                y = page.Text(y, warningText + " " + CopyHint, GuiTheme.Body);
                y = LogPointer(page, y, refresh);
            }
            y = Entries(page, y, warnings, titled: false);
        }

        page.CloseCard(y);
    }

    /// <summary>The exported log file path, shown above the copy button so it can be attached.</summary>
    private double LogPointer(PageLayout page, double y, System.Action refresh)
    {
        return CopyButton(page, page.Text(y, @"VintagestoryData/IxviBexLogs/conflicts.log", GuiTheme.SubTitle), refresh);
    }

    /// <summary>
    /// Lays entries out one per list item, measuring the wrapped detail text so long lines
    /// wrap instead of being cut off. An optional title is drawn above the detail text.
    /// </summary>
    private double Entries(PageLayout page, double y, List<StatusEntry> entries, bool titled)
    {
        // Row height is the measured detail text plus padding. An untitled row with 40 units of
        // text is 4 + 0 + 40 + 4 = 48; titled rows also add the title line height plus LineGap 2.
        SliderRowWidget.Layout rows = PageLayout.Rows;
        double titleH = PageLayout.LineHeight(GuiTheme.LabelStrong);
        double textOffset = titled ? titleH + LineGap : 0;

        page.RestartBands();
        foreach (StatusEntry entry in entries)
        {
            // Height is measured at the row width, so a long detail gets room for every wrapped
            // line.
            double textH = PageLayout.MeasureTextHeight(entry.Detail, GuiTheme.Body, rows.Width);
            double rowH = ItemPadY + textOffset + textH + ItemPadY;
            // The callback receives the item's top edge. The detail is pushed down by textOffset,
            // so it sits under the title only when titled is true.
            y = page.ListItem(y, rowH, top =>
            {
                double textTop = top + ItemPadY;
                if (titled)
                {
                    page.Container.Add(new GuiElementStaticText(_capi, entry.Title, EnumTextOrientation.Left,
                        ElementBounds.Fixed(rows.X, textTop, rows.Width, titleH), GuiTheme.LabelStrong));
                }
                page.Container.Add(new GuiElementStaticText(_capi, entry.Detail, EnumTextOrientation.Left,
                    ElementBounds.Fixed(rows.X, textTop + textOffset, rows.Width, textH), GuiTheme.Body));
            }, ItemGap);
        }
        return y;
    }

    /// <summary>A copy button that puts the contents of the log file on the clipboard so it
    /// can be pasted onto the mod page. After a click the label shows the result until the
    /// page is rebuilt again.</summary>
    private double CopyButton(PageLayout page, double y, System.Action refresh)
    {
        // The stored click result is read and cleared in one step. It therefore appears on the
        // first rebuild after a click, and the following rebuild shows the normal label again.
        string label = _copyResult ?? CopyLabel;
        _copyResult = null;
        return page.Place(y, ButtonH, top =>
            page.Container.Add(ScrollListElements.SmallButton(_capi, label,
                new ActionConsumable(() =>
                {
                    // The outcome is stored before refresh so the rebuild that refresh triggers
                    // picks it up as the button label.
                    _copyResult = TryCopyLog() ? "Copied!" : "Copy failed";
                    refresh();
                    return true;
                }),
                ElementBounds.Fixed(PageLayout.Rows.X, top, ButtonW, ButtonH))),
            8);
    }

    /// <summary>
    /// Any exception while reading the log or setting the clipboard is caught and turned into
    /// false, which shows "Copy failed" and keeps the exception out of the click handler.
    /// </summary>
    private bool TryCopyLog()
    {
        try
        {
            _capi.Input.ClipboardText = ConflictReport.LogText();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
