/*
 * Lays a flat sequence of measured band occurrences out on fixed-size pages and returns the
 * positioned objects of each page. PrepareAsync measures the visible page footers once, then walks
 * the flow in order. For each occurrence it rebuilds the prefixes that repeat at the top of a new
 * page and works out how much following content must stay with the band. It then moves to a new
 * column or page if needed and hands the band to Place, which splits breakable bands at cuts that
 * cross no text line or object. Footers are stamped onto every page after the flow ends. The
 * position fields are shared by all methods, so they only hold in the call order PrepareAsync
 * uses.
 */
namespace WebRaporMotoru;
using System.IO.Compression;
using System.Web;
using System.Text.Json;
using System.Linq;
using System.Collections.Concurrent;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Playwright;
using ZXing;
using ZXing.Common;

internal sealed class ReportPaginator
{
    private ReportPage page;
    private int section;
    private ReportBandMeasurer measurer;
    private ReportDataContext data;
    private CancellationToken cancellation;
    /// <summary>
    /// Starts with one empty page; the last entry is always the page being filled, and Add writes
    /// there unless given another target.
    /// </summary>
    private readonly List<List<PreparedObject>> _pages;
    /// <summary>
    /// Vertical position, in page coordinates, where the next band slice is placed.
    /// </summary>
    private decimal _y;
    private decimal _footerHeight;
    private int _instance;
    private bool _seenDetail;
    /// <summary>
    /// Set once a flow band is placed on the current page or column and cleared when a page or
    /// column starts; BreakPage uses it to skip creating a blank page.
    /// </summary>
    private bool _hasFlow;
    /// <summary>
    /// Cleared on every page break, so a compact table header is printed at most once per page.
    /// </summary>
    private bool _compactHeaderPrinted;
    private readonly int _columns;
    private int _column;
    /// <summary>
    /// Top of the current column region; a switch to the next column returns _y here.
    /// </summary>
    private decimal _columnTop;
    /// <summary>
    /// Deepest _y reached by any column of the region; BeginBand continues below it when the region
    /// ends.
    /// </summary>
    private decimal _lowest;
    private bool _regionStarted;
    private bool _inColumns;

    public ReportPaginator(ReportPage page, int section, ReportBandMeasurer measurer, ReportDataContext data, CancellationToken cancellation)
    {
        this.page = page;
        this.section = section;
        this.measurer = measurer;
        this.data = data;
        this.cancellation = cancellation;
        _pages = [[]];
        _y = page.Margins.Top;
        // A null column setting means a single column, and every column branch below is gated on
        // _columns > 1.
        _columns = page.Columns?.Count ?? 1;
    }

    /// <summary>
    /// Slack for every decimal height comparison, so a band that fits within a rounding difference
    /// is not pushed to a new page.
    /// </summary>
    private static readonly decimal Tolerance = .000001m;
    /// <summary>
    /// Bottom edge usable by flow bands: the bottom margin plus all page footers are kept free on
    /// every page.
    /// </summary>
    private decimal Bottom => page.Height - page.Margins.Bottom - _footerHeight;
    private decimal Space => Bottom - _y;

    public async Task<PreparedPage[]> PrepareAsync(List<BandOccurrence> flow)
    {
        var footers = new List<MeasuredBand>();
        foreach (var band in page.Bands.Where(band => band.Kind == ReportBandKind.PageFooter && data.BandVisible(band)))
            footers.Add(await measurer.MeasureAsync(band));
        // Footers are measured once and their height is reserved before any band is placed,
        // because Bottom depends on it for every page.
        _footerHeight = footers.Sum(band => band.Height);
        for (var index = 0; index < flow.Count; index++)
        {
            var occurrence = flow[index];
            cancellation.ThrowIfCancellationRequested();
            BeginBand(occurrence.Layout.Definition);
            var prefixes = await PrefixesAsync(occurrence);
            // Height a band could get right after a page break: for a 277 content height, a 20
            // footer and prefixes of 15 and 10, capacity is 232.
            var capacity = page.ContentHeight - _footerHeight - prefixes.Sum(item => item.Height);
            if (capacity <= 0)
                throw new InvalidDataException("Tekrarlanan başlıklar ve altlık sayfada detay alanı bırakmıyor.");
            // Calls BreakPage rather than NewPage, so a forced break starts a real page and not
            // the next column; it only applies after detail rows have printed and the page holds
            // flow.
            if (occurrence.Layout.Definition.NewPageBefore && _seenDetail && _hasFlow) BreakPage(prefixes);
            if (IsCompactHeader(occurrence.Layout) && _compactHeaderPrinted) continue;
            var reserve = Reserve(flow, index, capacity);
            var needed = occurrence.Layout.Height + reserve;
            if (needed > Space + Tolerance && needed <= capacity + Tolerance
                && (occurrence.Layout.Definition.KeepTogether || !occurrence.Layout.Definition.CanBreak || reserve > 0))
            {
                NewPage(prefixes, needed);
                // A break clears the compact-header flag, which changes PrintedHeight and
                // therefore the reserve, so it is computed again.
                reserve = Reserve(flow, index, capacity);
                needed = occurrence.Layout.Height + reserve;
            }
            // A header must land on the same page as what it reserves; if it still does not fit on
            // a page with no flow, no later break can help.
            if ((occurrence.Layout.Definition.Kind is ReportBandKind.DataHeader or ReportBandKind.GroupHeader) && needed > Space + Tolerance)
            {
                if (_hasFlow)
                {
                    NewPage(prefixes, needed);
                    reserve = Reserve(flow, index, capacity);
                    needed = occurrence.Layout.Height + reserve;
                }
                if (needed > Space + Tolerance)
                    throw new InvalidDataException("Grup/kolon başlığı ile bölünemeyen ilk detay satırı aynı sayfaya sığmıyor. Boyutları küçültün veya detay bölünmesini açın.");
            }
            if (occurrence.Layout.Definition.PrintAtBottom)
            {
                // Floating content must start above reserved continuation and footer areas on every page.
                if (occurrence.Layout.Height > Space + Tolerance) NewPage(prefixes, occurrence.Layout.Height);
                if (occurrence.Layout.Height > Space + Tolerance)
                    throw new InvalidDataException("Sayfa sonuna sabitlenen özet, başlık ve altlık arasında sığmıyor.");
                // Math.Max keeps the band from moving up over content already placed lower on the
                // page.
                _y = Math.Max(_y, Bottom - occurrence.Layout.Height);
            }
            Place(occurrence, reserve, prefixes, capacity);
        }
        for (var pageIndex = 0; pageIndex < _pages.Count; pageIndex++)
        {
            // Footers start at Bottom on every page, directly above the bottom margin, in measured
            // order.
            _y = Bottom;
            foreach (var footer in footers)
                Add(footer, 0, footer.Height, false, _pages[pageIndex]);
        }
        return _pages.Select(objects => new PreparedPage(page.Width, page.Height, objects.ToArray())).ToArray();
    }

    private async Task<List<MeasuredBand>> PrefixesAsync(BandOccurrence occurrence)
    {
        var prefixes = new List<MeasuredBand>();
        // The order of the list is the stacking order on a new page: page headers, master bands,
        // repeating group headers per scope, then repeat headers.
        foreach (var band in page.Bands.Where(band => band.Kind == ReportBandKind.PageHeader && occurrence.Layout.Definition.Kind != ReportBandKind.PageHeader && data.BandVisible(band)))
            prefixes.Add(await measurer.MeasureAsync(band));
        if (occurrence.Masters is not null) prefixes.AddRange(occurrence.Masters);
        foreach (var scope in occurrence.Context)
            foreach (var band in page.Bands.Where(band => band.Kind == ReportBandKind.GroupHeader && band.GroupId == scope.Definition.Id && band.RepeatOnEveryPage && data.BandVisible(band, scope: scope)))
                prefixes.Add(await measurer.MeasureAsync(band, scope: scope));
        if (occurrence.RepeatHeaders is not null) prefixes.AddRange(occurrence.RepeatHeaders);
        return prefixes;
    }

    private bool IsCompactHeader(MeasuredBand band)
    {
        var dynamic = measurer.DynamicTable;
        // Matches only the table header of the measurer's dynamic table band when its dynamic
        // columns use compact headers; the id is built from the table band id.
        return dynamic?.Table?.DynamicColumns is { CompactHeaders: true } && band.Definition.Kind == ReportBandKind.DataHeader && band.Definition.Id == dynamic.Band.Id + "_tableHeader";
    }

    private decimal PrintedHeight(MeasuredBand layout) =>
        _compactHeaderPrinted && IsCompactHeader(layout) ? 0 : layout.Height;

    /// <summary>
    /// Returns the height that must follow the current band on the same page, with fresh as the
    /// space on a new page. A kept-together child comes first, then a kept-together group as a
    /// whole, then following headers plus the first data row, and otherwise only the kept-together
    /// footers that close it.
    /// </summary>
    private decimal Reserve(List<BandOccurrence> flow, int index, decimal fresh)
    {
        var current = flow[index];
        var band = current.Layout.Definition;
        var attached = AttachedChildHeight(flow, index);
        // The child is reserved only when band and child fit together on a fresh page; otherwise
        // the other rules apply.
        if (attached > 0 && current.Layout.Height + attached <= fresh) return attached;
        if (band.Kind == ReportBandKind.GroupHeader && band.KeepTogether)
        {
            var total = current.Layout.Height;
            for (var future = index + 1; future < flow.Count; future++)
            {
                total += PrintedHeight(flow[future].Layout);
                if (total > fresh) break;
                if (flow[future].Layout.Definition.Kind == ReportBandKind.GroupFooter && flow[future].Scope == current.Scope)
                {
                    total += ClosingHeight(flow, future);
                    // The group is reserved from header to its own footer and the closing footers
                    // after it, only if all of it fits on a fresh page.
                    if (total <= fresh) return total - current.Layout.Height;
                    break;
                }
            }
        }
        var reserve = 0m;
        // True when this data band is a master that the next occurrence repeats as a prefix.
        var nextRepeats = band.Kind == ReportBandKind.Data && index + 1 < flow.Count && flow[index + 1].Masters?.Any(master => ReferenceEquals(master, current.Layout)) == true;
        if (band.Kind is ReportBandKind.DataHeader or ReportBandKind.GroupHeader || nextRepeats)
        {
            for (var future = index + 1; future < flow.Count; future++)
            {
                var layout = flow[future].Layout;
                if (layout.Definition.Kind is ReportBandKind.DataHeader or ReportBandKind.GroupHeader) { reserve += PrintedHeight(layout); continue; }
                if (layout.Definition.Kind != ReportBandKind.Data) break;
                var rows = layout.Height + ClosingHeight(flow, future) + AttachedChildHeight(flow, future);
                // Example with fresh 200, header 10, a following header 5 and a row of 20 with a
                // kept footer of 8: rows is 28 and 28+10+5 fits, so reserve becomes 33; if it did
                // not fit and the row can break, only its first unbreakable piece is reserved.
                reserve += rows + current.Layout.Height + reserve <= fresh || !layout.Definition.CanBreak ? rows : MinimumPiece(layout);
                break;
            }
            // A master whose follow-up would not fit on a fresh page reserves nothing, so it does
            // not force breaks that cannot succeed.
            if (nextRepeats && reserve + current.Layout.Height > fresh) reserve = 0;
        }
        else if (band.Kind is ReportBandKind.Data or ReportBandKind.GroupFooter or ReportBandKind.DataFooter or ReportBandKind.Child)
        {
            reserve = ClosingHeight(flow, index);
        }
        return reserve;
    }

    private static decimal AttachedChildHeight(List<BandOccurrence> flow, int index) =>
        index + 1 < flow.Count && flow[index + 1].Layout.Definition is { Kind: ReportBandKind.Child, KeepTogether: true } child && child.ParentBandId == flow[index].Layout.Definition.Id
            ? flow[index + 1].Layout.Height : 0;

    /// <summary>
    /// Sums the consecutive kept-together group footers, data footers and summaries that directly
    /// follow index; the first other band ends the sum.
    /// </summary>
    private static decimal ClosingHeight(List<BandOccurrence> flow, int index)
    {
        var total = 0m;
        for (var future = index + 1; future < flow.Count; future++)
        {
            var layout = flow[future].Layout;
            if (layout.Definition.Kind is not (ReportBandKind.GroupFooter or ReportBandKind.DataFooter or ReportBandKind.ReportSummary) || !layout.Definition.KeepTogether) break;
            total += layout.Height;
        }
        return total;
    }

    /// <summary>
    /// Places the band from the top, slice by slice, until all of its height is on pages; start is
    /// the offset already placed.
    /// </summary>
    private void Place(BandOccurrence occurrence, decimal reserve, List<MeasuredBand> prefixes, decimal fresh)
    {
        var layout = occurrence.Layout;
        for (var start = 0m; start < layout.Height - Tolerance;)
        {
            cancellation.ThrowIfCancellationRequested();
            var remaining = layout.Height - start;
            if (remaining + reserve <= Space + Tolerance) { Add(layout, start, layout.Height, start > 0); break; }
            // A band that must stay whole, or that carries a reserve, moves to a fresh column or
            // page when that lets it fit.
            if (remaining + reserve <= fresh + Tolerance && (layout.Definition.KeepTogether || !layout.Definition.CanBreak || reserve > 0))
                NewPage(prefixes, remaining + reserve);
            else if (!layout.Definition.CanBreak)
            {
                // An unbreakable band taller than a fresh page with its reserve can never be
                // placed.
                if (remaining + reserve > fresh + Tolerance)
                    throw new InvalidDataException($"'{layout.Definition.Id}' bölünemeyen bant başlıklar ve toplamlarla birlikte sayfaya sığmıyor.");
                NewPage(prefixes, remaining + reserve);
            }
            else
            {
                var limit = Math.Min(layout.Height, start + Space);
                // When the rest would fit but the reserve would not, pull the cut up to the top of
                // the last text line, so that line moves on with the reserved bands. When that
                // leaves no cut above the start, the rest is placed whole here instead.
                if (limit >= layout.Height - Tolerance && reserve > 0)
                {
                    // Finds the top of the lowest text line; with no text lines the value is 0,
                    // which SafeCut cannot place above start, so the limit stays.
                    var lineTop = Math.Min(limit, layout.Objects.Where(item => item.Text is not null).SelectMany(item => item.Text!.Lines.Select(line => item.Y + line.Top)).DefaultIfEmpty(0).Max());
                    if (SafeCut(layout, start, lineTop) > start + Tolerance) limit = lineTop;
                }
                var cut = SafeCut(layout, start, limit);
                if (cut <= start + Tolerance)
                {
                    // No cut is possible above start. At the top of a fresh page, or a fresh
                    // column that offers no less than a page, the first line or object is too tall
                    // for any page. A fresh column smaller than a page goes to a new page,
                    // anything else tries the next column or page.
                    var columnMode = _columns > 1 && _inColumns;
                    var available = columnMode ? ColumnCapacity(prefixes) : fresh;
                    var almostFresh = columnMode
                        ? Math.Abs(Space - available) <= Tolerance
                        : Math.Abs(Space - fresh) <= Tolerance || !_hasFlow;
                    if (almostFresh && available + Tolerance >= fresh)
                        throw new InvalidDataException($"'{layout.Definition.Id}' bandındaki tek satır veya bölünemeyen nesne sayfadan yüksek. Boyutunu küçültün.");
                    if (columnMode && almostFresh) BreakPage(prefixes); else NewPage(prefixes);
                }
                else { Add(layout, start, cut, start > 0); start = cut; NewPage(prefixes); }
            }
        }
        if (layout.Definition.Kind == ReportBandKind.Data) _seenDetail = true;
        _hasFlow = true;
        // A band outside the columns ends the column region, so the next column band opens a new
        // region at the current _y.
        if (_columns > 1 && !_inColumns)
        {
            _regionStarted = false;
            _column = 0;
        }
    }

    /// <summary>
    /// Only matters on multi-column pages: leaving a started region drops _y below the deepest
    /// column so later bands do not overlap it.
    /// </summary>
    private void BeginBand(ReportBand band)
    {
        if (_columns == 1) return;
        _inColumns = page.InColumns(band);
        if (_inColumns || !_regionStarted) return;
        _y = Math.Max(_y, _lowest);
        _column = 0;
        _regionStarted = false;
    }

    /// <summary>
    /// Height one column offers when filled from the region top, less the prefixes that repeat
    /// inside the column.
    /// </summary>
    private decimal ColumnCapacity(List<MeasuredBand> prefixes) =>
        Bottom - (_regionStarted ? _columnTop : _y) - prefixes.Where(prefix => page.InColumns(prefix.Definition)).Sum(prefix => prefix.Height);

    /// <summary>
    /// Moves to the next column when in a started region, another column exists and needed fits
    /// there (0 means no check); otherwise a new page.
    /// </summary>
    private void NewPage(List<MeasuredBand> prefixes, decimal needed = 0)
    {
        if (_columns > 1 && _inColumns && _regionStarted && _column + 1 < _columns && (needed <= 0 || needed <= ColumnCapacity(prefixes) + Tolerance))
        {
            _column++;
            _y = _columnTop;
            _hasFlow = false;
            foreach (var prefix in prefixes.Where(prefix => page.InColumns(prefix.Definition)))
                Add(prefix, 0, prefix.Height, true, repeated: true);
            return;
        }
        BreakPage(prefixes);
    }

    private void BreakPage(List<MeasuredBand> prefixes)
    {
        // An empty page with no flow is reused, so consecutive breaks never leave blank pages.
        if (!_hasFlow && _pages[^1].Count == 0) return;
        _pages.Add([]);
        _y = page.Margins.Top;
        _hasFlow = false;
        _compactHeaderPrinted = false;
        _column = 0;
        _regionStarted = false;
        foreach (var prefix in prefixes)
            Add(prefix, 0, prefix.Height, true, repeated: true);
    }

    /// <summary>
    /// Copies the slice [start, end) of the band onto the target page at _y, clipping each object.
    /// Example: an object at Y 40 of height 30 with slice 50 to 100 becomes height 20 at the slice
    /// top, and a text line at band offset 55 gets Top 5.
    /// </summary>
    private void Add(MeasuredBand band, decimal start, decimal end, bool continuation, List<PreparedObject>? target = null, bool repeated = false)
    {
        target ??= _pages[^1];
        var columnBand = _columns > 1 && page.InColumns(band.Definition);
        if (columnBand && !_regionStarted)
        {
            _columnTop = _y;
            _lowest = _y;
            _regionStarted = true;
        }
        var left = page.Margins.Left + (columnBand ? _column * (page.ColumnWidth + page.Columns!.Gap) : 0);
        var fill = band.Fill;
        if (fill is not null) target.Add(PreparedObject.Background(band.Definition.Id, fill, left, _y, columnBand ? page.ColumnWidth : page.ContentWidth, end - start));
        foreach (var item in band.Objects)
        {
            var top = Math.Max(start, item.Y);
            var bottom = Math.Min(end, item.Y + item.Definition.Height);
            if (bottom <= top) continue;
            var text = item.Text;
            if (text is not null && (start > 0 || end < band.Height))
            {
                // Only lines wholly inside the slice are kept, shifted to the top of the clipped
                // object.
                text = new PreparedTextLayout(bottom - top, text.Lines.Where(line => item.Y + line.Top >= start - Tolerance && item.Y + line.Top + line.Height <= end + Tolerance)
                    .Select(line => line with { Y = line.Y + item.Y - top, Top = line.Top + item.Y - top }).ToArray());
            }
            var definition = item.Definition;
            if (top != item.Y || bottom - top != definition.Height) definition = definition with { Y = top - start, Height = bottom - top };
            // The instance counter with the section number makes every placed object id unique
            // within the section.
            target.Add(item with { Definition = definition, X = left + item.X, Y = _y + top - start, Text = text, InstanceId = $"i{section}_{_instance++}", IsContinuation = continuation, RepeatedBand = repeated });
        }
        if (IsCompactHeader(band)) _compactHeaderPrinted = true;
        _y += end - start;
        if (columnBand) _lowest = Math.Max(_lowest, _y);
    }

    /// <summary>
    /// Yields the spans a cut must not cross: each text line for text objects, the whole object
    /// otherwise.
    /// </summary>
    private static IEnumerable<(decimal Top, decimal Bottom)> Blocks(MeasuredBand band)
    {
        foreach (var item in band.Objects)
            if (item.Text is { } text)
                foreach (var line in text.Lines)
                    yield return (item.Y + line.Top, item.Y + line.Top + line.Height);
            else yield return (item.Y, item.Y + item.Definition.Height);
    }

    /// <summary>
    /// Moves the cut up until no block crosses it. Example: limit 100, block 90-110 moves it to 90,
    /// block 80-95 moves it to 80, and with no crossing 80 is returned; reaching start means no
    /// valid cut.
    /// </summary>
    private static decimal SafeCut(MeasuredBand band, decimal start, decimal limit)
    {
        var cut = limit;
        var blocks = Blocks(band).ToArray();
        do
        {
            var crossing = blocks.Where(block => block.Top < cut - Tolerance && block.Bottom > cut + Tolerance).ToArray();
            if (crossing.Length == 0) return cut;
            cut = crossing.Min(block => block.Top);
        } while (cut > start + Tolerance);
        return start;
    }

    /// <summary>
    /// Height of the smallest first piece the band can be split into: the first block plus any
    /// blocks overlapping it in a chain. Example: blocks 0-12, 10-20 and 25-30 give 20.
    /// </summary>
    private static decimal MinimumPiece(MeasuredBand band)
    {
        if (!band.Definition.CanBreak) return band.Height;
        var blocks = Blocks(band).OrderBy(block => block.Top).ToArray();
        if (blocks.Length == 0) return Math.Min(band.Height, 1);
        var bottom = blocks[0].Bottom;
        foreach (var block in blocks.Where(block => block.Top < bottom - Tolerance))
            bottom = Math.Max(bottom, block.Bottom);
        return bottom;
    }
}
