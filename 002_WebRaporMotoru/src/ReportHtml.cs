/*
 * Turns a prepared report into one HTML string. Outline walks the pages to build heading entries.
 * Render places those entries as invisible, positioned headings over each page's SVG, then layers
 * link anchors and optional click buttons on top. Render calls Outline itself, so one entry list
 * drives both the headings and the set of bookmark targets a link may use. svgPages is indexed in
 * step with report.Pages, so both arrays must be in the same page order and svgPages must not be
 * longer. All lengths are written in millimetres through Mm.
 */
using System.Globalization;
using System.Linq;
using System.Net;

namespace WebRaporMotoru;

/// <summary>Assembles the report's pages as one navigable, printable HTML document.</summary>
public static class ReportHtml
{
    /// <summary>One sorted order for the reader navigation, print bookmarks and PDF tags.</summary>
    public static ReportOutlineEntry[] Outline(PreparedReport report)
    {
        // seenGroups persists across pages, so a group heading that reappears later is listed once
        // until a new section heading resets it. anchors holds every bookmark name already taken
        // by an entry built here, report-wide, so each name yields at most one entry.
        List<ReportOutlineEntry> entries = [];
        HashSet<(string, int?)> seenGroups = [];
        HashSet<string> anchors = new(StringComparer.Ordinal);
        for (int index = 0; index < report.Pages.Length; index++)
        {
            var page = report.Pages[index];
            // A page that carries its own outline contributes those entries unchanged and in their
            // given order. None of the group or bookmark logic below runs for it, and its anchors
            // are not recorded in the used-name set.
            if (page.SheetOutline is { } sheet)
            {
                entries.AddRange(sheet);
                continue;
            }
            List<ReportOutlineEntry> pageEntries = [];
            // Tracks by reference the objects that became a group's anchor, so the bookmark pass
            // below does not list them a second time.
            HashSet<PreparedObject> named = new(ReferenceEqualityComparer.Instance);
            if (page.SectionHeading is { } label)
            {
                // A new section resets group deduplication, so a group key seen in an earlier
                // section can appear again under this one.
                seenGroups.Clear();
                pageEntries.Add(new ReportOutlineEntry(index + 1, label) { Level = 1 });
            }
            // Repeated bands and continuation pieces are left out so a heading repeated or split
            // across pages is not listed again. Objects sharing GroupId and GroupStart form one
            // heading.
            foreach (var group in page.Objects.Where(o => o.GroupHeading && !o.RepeatedBand && !o.IsContinuation).GroupBy(o => (o.GroupId, o.GroupStart)))
            {
                if (!seenGroups.Add(group.Key)) continue;
                string text = string.Join(" ", group.Select(o => string.Join(" ", o.TextParts)).Where(t => !string.IsNullOrWhiteSpace(t)));
                // The first object in the group whose bookmark name is still free becomes the
                // anchor. If every name is taken, the entry has no anchor and cannot be a link
                // target.
                var anchor = group.FirstOrDefault(o => o.Definition.Bookmark is { } name && !anchors.Contains(name));
                if (anchor is not null) { anchors.Add(anchor.Definition.Bookmark!); named.Add(anchor); }
                // A group whose text is blank still claims its anchor name but adds no entry.
                // Labels are cut to 160 characters, and the entry sits at the group's topmost Y.
                if (text.Length > 0) pageEntries.Add(new ReportOutlineEntry(index + 1, text.Length > 160 ? text[..160] : text) { Y = group.Min(o => o.Y), Anchor = anchor?.Definition.Bookmark });
            }
            // A bookmarked object that did not already anchor a group heading still
            // belongs to the contents.
            foreach (var item in page.Objects.Where(o => o.Definition.Bookmark is not null
                && !o.IsContinuation && !named.Contains(o)))
            {
                // Add returns false for a name already used on this or an earlier page, so a
                // duplicate bookmark is skipped.
                if (!anchors.Add(item.Definition.Bookmark!)) continue;
                string text = string.Join(" ", item.TextParts).Trim();
                // An object with no text is labelled by its bookmark name instead.
                pageEntries.Add(new ReportOutlineEntry(index + 1,
                    text.Length == 0 ? item.Definition.Bookmark! : text.Length > 160 ? text[..160] : text)
                {
                    Y = item.Y,
                    Anchor = item.Definition.Bookmark,
                });
            }
            // Entries of a page are put in reading order by their vertical position.
            entries.AddRange(pageEntries.OrderBy(entry => entry.Y));
        }
        return [.. entries];
    }

    /// <summary>
    /// Heading ids and link hrefs both go through this prefix, so they match: bookmark Toplam
    /// becomes id bm-Toplam and href #bm-Toplam.
    /// </summary>
    private static string Anchor(string name) => "bm-" + name;

    /// <summary>
    /// The assembled document. Each distinct page size maps to a stable <c>@page</c> ID
    /// that all pages of that size share.
    /// </summary>
    public static string Render(PreparedReport report, string[] svgPages, string fontCss,
        Func<PreparedObject, int?>? rowLink = null, bool invoice = false,
        Func<PreparedPage, IEnumerable<ReportSubtotalAction>>? subtotals = null,
        Func<PreparedObject, string?>? action = null)
    {
        var entries = Outline(report);
        // Keys are 1-based page numbers, matching the index + 1 used when pages are emitted below.
        var outline = entries.ToLookup(entry => entry.Page);
        // Internal bookmark targets that exist in the outline; a bookmark link
        // is only emitted for these.
        HashSet<string> anchors = entries.Select(entry => entry.Anchor).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // Sizes are numbered in order of first appearance. Pages of 210×297, 210×297 and 297×210
        // get 0, 0 and 1, producing @page report0 and report1 with matching .size-N classes that
        // set both the print page size and the on-screen box.
        var sizes = report.Pages.Select(page => (page.Width, page.Height)).Distinct().Select((size, index) => (size, index)).ToDictionary(item => item.size, item => item.index);
        string pageRules = string.Join("", sizes.Select(entry => $"@page report{entry.Value}{{size:{Mm(entry.Key.Width)} {Mm(entry.Key.Height)};margin:0}}" +
            $".size-{entry.Value}{{page:report{entry.Value};width:{Mm(entry.Key.Width)};height:{Mm(entry.Key.Height)}}}"));
        // The Content-Security-Policy allows only inline styles and data: images and fonts, so
        // fontCss and the SVGs must embed their resources. The row-link styles are emitted only
        // when at least one button callback is given. Per page, headings come before the SVG and
        // links and buttons after it. URL links open in a new tab, and subtotal buttons use the
        // callback's own box.
        return $"<!doctype html><html lang='{ReportCulture.Current.WordsLanguage}'><head><meta charset='utf-8'>" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:\">" +
            $"<style>{fontCss}{pageRules}html,body{{margin:0;padding:0}}.report-page{{position:relative;overflow:hidden;break-after:page}}.report-page:last-child{{break-after:auto}}" +
            ".report-page>svg{display:block;width:100%;height:100%}*{print-color-adjust:exact}" +
            // heading overlays: invisible, absolutely placed heading text for navigation
            ".report-heading{position:absolute;left:0;margin:0;padding:0;font:4px/4px ReportSans,sans-serif;" +
            "text-rendering:geometricPrecision;color:transparent;white-space:nowrap;pointer-events:none}" +
            ".report-doc-link{position:absolute;display:block;cursor:pointer}" +
            "@media screen{.report-doc-link:hover,.report-doc-link:focus-visible{outline:2px solid #1865ac;outline-offset:-2px;background:#1865ac18}}" +
            // row navigation: an invisible button over each detail band, so the
            // document opens where it was clicked (print must not show them)
            (rowLink is null && subtotals is null && action is null
                ? ""
                : ".report-row-link{position:absolute;cursor:pointer;border:0;background:transparent;padding:0}.report-row-link:hover,.report-row-link:focus-visible{outline:2px solid #1865ac;outline-offset:-2px;background:#1865ac18}@media print{.report-row-link{display:none}}") +
            "@media screen{body{background:#e9edf3}.report-page{margin:12px auto;background:white;box-shadow:0 1px 8px #263d5e22}}</style></head><body>" +
            string.Join("", svgPages.Select((svg, index) =>
                $"<div class='report-page size-{sizes[(report.Pages[index].Width, report.Pages[index].Height)]}' data-report-page='{index + 1}'>" +
                string.Concat(outline[index + 1].Select(entry => $"<h{entry.Level} class='report-heading' data-report-heading" +
                    $"{(entry.Anchor is null ? "" : " id='" + Anchor(entry.Anchor) + "'")}" +
                    $" style='top:{Mm(entry.Y)}" +
                    $"{(entry.X == 0 ? "" : ";left:" + Mm(entry.X))}'>{WebUtility.HtmlEncode(entry.Label)}</h{entry.Level}>")) +
                svg +
                string.Concat(report.Pages[index].Objects.Select(item =>
                    item.DocumentLink is { } link
                        && (link.Kind == ReportActionKind.Url
                            || (link.Kind == ReportActionKind.Bookmark && anchors.Contains(link.Target)))
                            ? (link.Kind == ReportActionKind.Url
                                ? $"<a class='report-doc-link' href='{WebUtility.HtmlEncode(link.Target)}' target='_blank' rel='noopener noreferrer'" +
                                  $" aria-label='Bağlantıyı aç' style='{Box(item)}'></a>"
                                : $"<a class='report-doc-link' href='#{Anchor(link.Target)}' data-report-bookmark='{Anchor(link.Target)}'" +
                                  $" aria-label='Bölüme git' style='{Box(item)}'></a>")
                            : "")) +
                (action is null ? "" : string.Concat(report.Pages[index].Objects.Select(item =>
                {
                    // An object for which action returns null gets no button. Otherwise the button
                    // covers the object's position and its definition's size.
                    string? code = action(item);
                    return code is null ? "" : $"<button type='button' class='report-row-link' data-report-action='{code}' aria-label='Raporu aç'" +
                        $" style='left:{Mm(item.X)};top:{Mm(item.Y)};width:{Mm(item.Definition.Width)};height:{Mm(item.Definition.Height)}'></button>";
                }))) +
                (rowLink is null ? "" : string.Concat(report.Pages[index].Objects.Select(item =>
                {
                    // A null position means the object is not a clickable row. Otherwise the
                    // position is written into data-report-row and the label.
                    if (rowLink(item) is not { } position) return "";
                    return $"<button type='button' class='report-row-link' data-report-row='{position}' aria-label='{(invoice ? "Faturayı aç" : "Raporu aç")} · {position}'" +
                        $" style='left:{Mm(item.X)};top:{Mm(item.Y)};width:{Mm(item.Definition.Width)};height:{Mm(item.Definition.Height)}'></button>";
                }))) +
                (subtotals is null ? "" : string.Concat(subtotals(report.Pages[index]).Select(x =>
                    $"<button type='button' class='report-row-link' data-report-group='{x.Id}' aria-label='Cari Hareketleri · {x.Id}'" +
                    $" style='left:{Mm(x.X)};top:{Mm(x.Y)};width:{Mm(x.Width)};height:{Mm(x.Height)}'></button>"))) + "</div>")) +
            "</body></html>";
    }

    /// <summary>
    /// The object's position plus its definition's width and height, the same box the button styles
    /// spell out inline.
    /// </summary>
    private static string Box(PreparedObject item) => $"left:{Mm(item.X)};top:{Mm(item.Y)};width:{Mm(item.Definition.Width)};height:{Mm(item.Definition.Height)}";
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot whatever the report culture, so 12.5
    /// becomes 12.5mm, never 12,5mm, which CSS would reject.
    /// </summary>
    private static string Mm(decimal value) => value.ToString(CultureInfo.InvariantCulture) + "mm";
}
