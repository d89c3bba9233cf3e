/*
 * Measures report bands for layout. Each object in a band is restyled by row rules and visual
 * styles, has its content resolved through the data context, and is sized; text is sized by
 * running a layout script in the Playwright page and parsing the JSON it returns. MeasureAsync
 * walks a band's objects from top to bottom, grows or shrinks text, tables and matrices, pushes
 * down objects below the ones that grew, then sets the band height and re-anchors bottom-bound
 * objects. TableHeaderAsync, GridFooterAsync and DynamicSummaryAsync build synthetic bands for
 * table headers, grid footers and dynamic-table summary rows with the same grid measurement. Text
 * layouts, chart data, matrix results and encoded codes are cached per instance, so repeated
 * measurements reuse earlier results.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Playwright;

namespace WebRaporMotoru;

/// <summary>
/// Holds the page used for text layout, the data context, the cancellation token, per-source
/// summary visibility flags and an optional dynamic table, which every measuring method reads from.
/// </summary>
internal sealed class ReportBandMeasurer(IPage page, ReportDataContext data, CancellationToken cancellation, IReadOnlyDictionary<string, bool[]> summaryVisibility, ReportDynamicTable? dynamicTable = null)
{
    /// <summary>
    /// Text layouts keyed by the text definition plus the content key built in TextAsync, so an
    /// identical request skips the page round-trip.
    /// </summary>
    private readonly Dictionary<(ReportTextObject, string), PreparedTextLayout> _texts = [];
    /// <summary>
    /// Chart data per chart and effective group scope; a null result is cached as well and not
    /// recomputed.
    /// </summary>
    private readonly Dictionary<(ReportChartObject, ReportGroupScope?), ReportChartData?> _charts = [];
    /// <summary>
    /// Matrix size and cells per matrix object; MatrixAsync takes no row or scope, so one result
    /// serves every band the matrix appears in.
    /// </summary>
    private readonly Dictionary<ReportMatrixObject, (decimal Height, PreparedMatrixCell[] Cells)> _matrices = [];
    /// <summary>
    /// Encoded codes keyed by code type and value; null encodings are stored too, so a failed
    /// encoding is not retried.
    /// </summary>
    private readonly Dictionary<(ReportCodeType, string), PreparedCode?> _codes = [];

    internal ReportDynamicTable? DynamicTable => dynamicTable;

    /// <summary>
    /// A null row is passed for bands without a current data row. The returned band's prepared
    /// objects are sorted by ZOrder, and the band height includes any growth of its objects.
    /// </summary>
    public async Task<MeasuredBand> MeasureAsync(ReportBand band, int? row = null, ReportGroupScope? scope = null)
    {
        // Objects are indexed by Id, so a band with duplicate Ids throws here. These untouched
        // definitions supply the designed geometry that the shift and growth sums compare against
        // after objects have moved.
        Dictionary<string, ReportObject> originals = band.Objects.ToDictionary(item => item.Id);
        List<PreparedObject> prepared = [];
        // A hidden object's children are skipped through ContainerId. This only catches a
        // container that comes earlier in the Y/ZOrder sort below.
        HashSet<string> hidden = new(StringComparer.Ordinal);
        // Fixes the band's data source, the row, the scope and the summary flags, so the run and
        // paragraph resolvers only supply the text object.
        string ResolveText(ReportTextObject value) => data.ResolveText(value, band.DataSourceId, row, scope, summaryVisibility, 1, 1, band, 1);
        // Objects are visited by Y, so every object that can push this one down is already in the
        // prepared list.
        foreach (ReportObject current in band.Objects.OrderBy(item => item.Y).ThenBy(item => item.ZOrder))
        {
            cancellation.ThrowIfCancellationRequested();
            // Subreport objects are left out of the prepared band entirely.
            if (current is ReportSubreportObject)
                continue;
            if (current.ContainerId is { } container && hidden.Contains(container))
                continue;
            ReportObject item = current;
            // Row-based conditional rules apply only when a data row is given. A hiding rule drops
            // the object and, through the hidden set, its children.
            if (row is { } rowValue && data.MatchingRule(item, band.DataSourceId, rowValue) is { } conditional)
            {
                if (conditional.Hide)
                {
                    hidden.Add(item.Id);
                    continue;
                }
                if (conditional.FillColor is { } rowFill)
                    item = item with { Fill = rowFill };
                // A rule's text color recolors the text style of text objects and the stroke of
                // lines; other object kinds keep their colors.
                if (conditional.TextColor is { } rowColor)
                    item = item switch
                    {
                        ReportTextObject text => text with { Style = text.Style with { Color = rowColor } },
                        ReportLineObject line => line with { Stroke = line.Stroke with { Color = rowColor } },
                        _ => item
                    };
            }
            // The band's visual style is applied after the row rule, so its fill replaces a fill
            // set by the rule. Its text color only affects text objects.
            ReportConditionalFormat? visual = data.VisualStyle(band, item.Id, row, scope);
            if (visual?.Hide is true)
            {
                hidden.Add(item.Id);
                continue;
            }
            if (visual?.FillColor is { } fill)
                item = item with { Fill = fill };
            if (visual?.TextColor is { } color && item is ReportTextObject coloredText)
                item = coloredText with { Style = coloredText.Style with { Color = color } };
            // Keeps the styled object at its designed position and size; the shift-down overlap
            // test below uses this geometry, not the resized one.
            ReportObject source = item;
            PreparedTextLayout? layout = null;
            string[] parts = [];
            ResolvedParagraph[]? paragraphs = null;
            PreparedTableCell[]? cells = null;
            PreparedMatrixCell[]? matrixCells = null;
            // An image whose resource resolves to null or empty is dropped from the band rather
            // than drawn empty.
            if (item is ReportImageObject image)
            {
                string? resolved = data.ResolveImage(image, band.DataSourceId, row);
                if (string.IsNullOrEmpty(resolved))
                    continue;
                item = image with { ResourceId = resolved };
            }
            else if (item is ReportTextObject text)
            {
                if (text.RichText)
                    text = ReportHtmlText.Expand(text);
                // Page-number, page-count and section-page-count fields that may grow or shrink
                // are rejected with InvalidDataException.
                if (text.Value.Kind == ReportValueKind.System && text.Value.SystemValue is ReportSystemValue.PageNumber or ReportSystemValue.PageCount or ReportSystemValue.SectionPageCount
                    && (text.CanGrow || text.CanShrink))
                    throw new InvalidDataException("Sayfa numarası ve sayfa sayısı alanlarını sabit yükseklikte tasarlayın.");
                // Each run is resolved as the text object with that run's value and format. When
                // runs exist, the plain content is empty and parts holds the run strings.
                string[]? runs = text.Runs.Length == 0 ? null : text.Runs.Select(run => ResolveText(text with { Value = run.Value, Format = run.Format })).ToArray();
                string content = runs is null ? ResolveText(text) : "";
                parts = runs ?? [content];
                if (text.Paragraphs is not null)
                    paragraphs = ReportRichText.Resolve(text, ResolveText);
                // First pass measures at the designed height to learn the required height.
                PreparedTextLayout first = await TextAsync(text, content, runs, paragraphs);
                layout = first;
                // Example with designed height 10: required 14 gives 14 with CanGrow and 10 with
                // only CanShrink; required 6 gives 10 with only CanGrow and 6 with CanShrink. With
                // both flags set the result is always the required height.
                decimal height = text.Height;
                if (text.CanGrow)
                    height = Math.Max(height, layout.RequiredHeight);
                if (text.CanShrink)
                    height = Math.Min(height, layout.RequiredHeight);
                if (text.CanGrow && text.CanShrink)
                    height = layout.RequiredHeight;
                item = text with { Height = height };
                // The layout depends on the box height, so the text is measured again only when
                // the height changed.
                if (height != text.Height)
                    layout = await TextAsync((ReportTextObject)item, content, runs, paragraphs);
                // Applies the layout's font scale to the object and its paragraphs, so later
                // drawing uses the scaled sizes.
                item = ReportTextOptions.Fitted((ReportTextObject)item, layout.FontScale);
                paragraphs = ReportTextOptions.Fitted(paragraphs, layout.FontScale);
            }
            else if (item is ReportTableObject table)
            {
                // The dynamic table replaces this table only when their Ids match. Its width
                // becomes the sum of the grid weights instead of the designed width.
                ReportDynamicTable? @dynamic = dynamicTable?.Table.Id == table.Id ? dynamicTable : null;
                (decimal height, PreparedTableCell[] measuredCells) = @dynamic is null
                    ? table.Grid is { } grid
                        ? await MeasureGridAsync(table, [grid.Detail], false, row, visual)
                        : await TableRowAsync(table, row)
                    : await MeasureGridAsync(@dynamic.MeasurementTable(@dynamic.Grid), [@dynamic.Grid.Detail], false, row, visual, cell => @dynamic.Detail(cell, row));
                item = table with { Height = height, Width = @dynamic is null ? table.Width : @dynamic.Grid.Weights.Sum() };
                // Only non-grid tables get the visual colors applied here, cell by cell. Grid
                // tables already received the visual style through MeasureGridAsync.
                cells = (table.Grid is null && visual is not null) ? measuredCells.Select(cell => cell with { Color = visual.TextColor ?? cell.Color, Fill = visual.FillColor ?? cell.Fill }).ToArray() : measuredCells;
            }
            // Matrix measurement ignores the row, so the first result is stored and reused for
            // every later row.
            if (item is ReportMatrixObject matrix)
            {
                (decimal height, PreparedMatrixCell[] measuredCells) = _matrices.TryGetValue(matrix, out (decimal Height, PreparedMatrixCell[] Cells) measured)
                    ? measured
                    : _matrices[matrix] = await MatrixAsync(matrix);
                item = matrix with { Height = height };
                matrixCells = measuredCells;
            }
            // Shift equals the largest growth among already placed objects that lay fully above
            // this one in the design and overlap it horizontally. Example: A designed at Y 0,
            // height 10, now ends at 15 (growth 5), so B at Y 12 moves to 17. Shrinking gives a
            // negative value, which is clamped to 0. Because other.Y already includes its own
            // shift, growth accumulates down a chain.
            if (item.ShiftDown && !item.AnchorBottom)
            {
                decimal shift = prepared.Where(other => originals[other.Definition.Id] is var original && original.Y + original.Height <= source.Y && original.X < source.X + source.Width && source.X < original.X + original.Width)
                    .Select(other => other.Y + other.Definition.Height - originals[other.Definition.Id].Y - originals[other.Definition.Id].Height).DefaultIfEmpty(0).Max();
                item = item with { Y = item.Y + Math.Max(0, shift) };
            }
            // Chart, code, checkbox, sparkline and progress data are chosen by the type of the
            // unstyled object. GridWidths is set only for the dynamic table.
            prepared.Add(new(
                item,
                item.X,
                item.Y,
                layout,
                null,
                row,
                band.Id,
                scope?.Definition.Id,
                scope?.Start,
                scope?.Count,
                false,
                current is ReportChartObject chart ? ChartData(chart, scope) : null,
                cells,
                current is ReportCodeObject code ? Code(code, row, scope) : null,
                matrixCells) { TextParts = parts, TextParagraphs = paragraphs, GroupHeading = band.Kind == ReportBandKind.GroupHeader,
                    Checked = current is ReportCheckBoxObject check ? data.CheckBoxState(check, band.DataSourceId, row, scope) : null,
                    Series = current is ReportSparklineObject sparkline ? data.SparklineSeries(sparkline.Sparkline, band.DataSourceId, row, scope) : null,
                    Progress = current is ReportProgressObject progress ? data.ProgressValues(progress, row, scope, summaryVisibility) : null,
                    DocumentLink = DocumentLink(item.Action, row, scope),
                    GridWidths = dynamicTable?.Table.Id == current.Id ? dynamicTable.Grid.Weights : null });
        }
        // A band that cannot grow throws if any object's bottom now passes MinHeight.
        decimal usedHeight = prepared.Select(item => item.Y + item.Definition.Height).DefaultIfEmpty(0).Max();
        if (!band.CanGrow && usedHeight > band.MinHeight)
            throw new InvalidDataException($"'{band.Id}' bandındaki büyüyen nesneler sığmıyor. Bant büyümesini açın.");
        // Growth is the largest amount any object's bottom moved below its designed bottom, not
        // the lowest bottom. Example: MinHeight 20 and one object grew by 5 gives a band height of
        // 25; without CanGrow the band stays at MinHeight.
        decimal extra = prepared.Select(item => item.Y + item.Definition.Height - originals[item.Definition.Id].Y - originals[item.Definition.Id].Height)
            .DefaultIfEmpty(0).Max();
        decimal actualHeight = band.MinHeight + (band.CanGrow ? Math.Max(0, extra) : 0);
        // The band holding the dynamic table is marked CanBreak = false. Objects anchored to the
        // bottom keep their designed gap to the band's bottom edge. Example: MinHeight 30 with an
        // object at Y 20, height 5, leaves a gap of 5; at actualHeight 40 the object moves to 40 −
        // 5 − 5 = 30. A negative result throws, and the final list is ordered by ZOrder.
        return new MeasuredBand(dynamicTable?.Band.Id == band.Id ? band with { CanBreak = false } : band, actualHeight,
            prepared.Select(item =>
            {
                if (!item.Definition.AnchorBottom)
                    return item;
                ReportObject original = originals[item.Definition.Id];
                decimal y = actualHeight - (band.MinHeight - original.Y - original.Height) - item.Definition.Height;
                if (y < 0)
                    throw new InvalidDataException("Alt kenara bağlı metin bandın üst sınırını aşıyor. Bant büyümesini açın veya metin kutusunu büyütün.");
                return item with { Y = y, Definition = item.Definition with { Y = y } };
            }).OrderBy(item => item.Definition.ZOrder).ToArray());
    }

    /// <summary>
    /// Bookmark actions pass their target through unchanged. Other links need ExternalLinks
    /// enabled, and any binding value that is null, empty or longer than 512 characters cancels the
    /// whole link.
    /// </summary>
    private PreparedDocumentLink? DocumentLink(ReportObjectAction? action, int? row, ReportGroupScope? scope)
    {
        if (action is null)
            return null;
        if (action.Kind is ReportActionKind.Bookmark)
            return new(action.Kind, action.TargetCode);
        if (!data.ExternalLinks)
            return null;
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (ReportActionBinding binding in action.Bindings)
        {
            string? value = data.ActionValue(binding.Value, row, scope?.Definition.Id, scope?.Start);
            if (value is not { Length: > 0 and <= 512 })
                return null;
            values[binding.Parameter] = value;
        }
        // Each {name} placeholder is replaced by the URL-escaped value bound to that parameter; a
        // value "a b" becomes "a%20b". Only an absolute http or https result is kept.
        string expanded = System.Text.RegularExpressions.Regex.Replace(action.TargetCode, "\\{([^{}]+)\\}", match => Uri.EscapeDataString(values[match.Groups[1].Value]));
        return Uri.TryCreate(expanded, UriKind.Absolute, out Uri? target) && target.Scheme is "http" or "https" ? new(action.Kind, target.AbsoluteUri) : null;
    }

    /// <summary>
    /// An empty code value yields no code. The size check runs on every call, even for cached
    /// encodings, because it depends on this object's dimensions.
    /// </summary>
    private PreparedCode? Code(ReportCodeObject code, int? row, ReportGroupScope? scope)
    {
        string value = data.CodeValue(code.Value, row, scope);
        if (string.IsNullOrEmpty(value))
            return null;
        if (!_codes.TryGetValue((code.CodeType, value), out PreparedCode? prepared))
            _codes.Add((code.CodeType, value), prepared = ReportCodeEncoding.Encode(code.CodeType, value));
        if (prepared is not null)
            ReportCodeEncoding.CheckSize(code, prepared);
        return prepared;
    }

    /// <summary>
    /// Collects tables that show a header, have header rows (a non-grid table counts as one) and
    /// are not hidden by the visual style. Returns null when none qualify, otherwise a DataHeader
    /// band that repeats on every page.
    /// </summary>
    public async Task<MeasuredBand> TableHeaderAsync(ReportBand detail)
    {
        ReportTableObject[] tables = detail.Objects.OfType<ReportTableObject>()
            .Where(table => table.ShowHeader && (table.Grid?.Header.Length ?? 1) > 0)
            .Where(table => data.VisualStyle(detail, table.Id) is not { Hide: true })
            .ToArray();
        if (tables.Length == 0)
            return null!;
        ReportBand band = new()
        {
            Id = detail.Id + "_tableHeader",
            Kind = ReportBandKind.DataHeader,
            DataSourceId = detail.DataSourceId,
            RepeatOnEveryPage = true
        };
        // Header objects are placed relative to the topmost qualifying table, so the band starts
        // at that table's header.
        decimal top = tables.Min(table => table.Y);
        List<PreparedObject> prepared = [];
        foreach (ReportTableObject table in tables.OrderBy(item => item.ZOrder))
        {
            ReportDynamicTable? @dynamic = dynamicTable?.Table.Id == table.Id ? dynamicTable : null;
            // A dynamic table is measured through its measurement table. A non-grid table goes
            // through TableRowAsync with a null row, which switches that method to header mode.
            ReportTableObject measured = @dynamic is null ? table : @dynamic.MeasurementTable(@dynamic.Grid);
            (decimal height, PreparedTableCell[] cells) = measured.Grid is { } grid
                ? await MeasureGridAsync(measured, grid.Header, true, null, data.VisualStyle(detail, table.Id))
                : await TableRowAsync(table, null);
            decimal localY = table.Y - top;
            prepared.Add(new(table with { Y = localY, Height = height, Width = measured.Width }, table.X, localY, null, null, null, band.Id, null, null, null, false, null, cells) { GridWidths = @dynamic?.Grid.Weights });
        }
        // Band height is the bottom of the lowest header row.
        decimal header = prepared.Max(item => item.Y + item.Definition.Height);
        return new(band with { MinHeight = header }, header, [.. prepared]);
    }

    /// <summary>
    /// Measures the footer rows of every grid table not hidden by the visual style. All footers sit
    /// at Y 0, and the band is as tall as the tallest one. Returns null when there is nothing to
    /// show.
    /// </summary>
    public async Task<MeasuredBand> GridFooterAsync(ReportBand detail)
    {
        List<PreparedObject> prepared = [];
        foreach (ReportTableObject table in detail.Objects.OfType<ReportTableObject>().Where(table => table.Grid?.Footer?.Length > 0))
        {
            ReportConditionalFormat? visual = data.VisualStyle(detail, table.Id);
            if (visual?.Hide is true)
                continue;
            ReportDynamicTable? @dynamic = dynamicTable?.Table.Id == table.Id ? dynamicTable : null;
            ReportTableObject measured = @dynamic is null ? table : @dynamic.MeasurementTable(@dynamic.Grid);
            (decimal height, PreparedTableCell[] cells) = await MeasureGridAsync(measured, measured.Grid!.Footer, false, null, visual);
            prepared.Add(new(table with { Y = 0, Height = height, Width = measured.Width }, table.X, 0, null, null, null, null, null, null, null, false, null, cells) { GridWidths = @dynamic?.Grid.Weights });
        }
        if (prepared.Count == 0)
            return null!;
        decimal footer = prepared.Max(item => item.Definition.Height);
        return new(new ReportBand { Id = detail.Id + "_tableFooter", Kind = ReportBandKind.DataFooter, MinHeight = footer, DataSourceId = detail.DataSourceId }, footer, [.. prepared]);
    }

    /// <summary>
    /// Requires a dynamic table. Three modes: with empty set, the empty row; with no scope, the
    /// grand-total row; with a scope, a subtotal row labelled for that band and scope. The first
    /// text object in the band, if any, supplies the conditional formatting.
    /// </summary>
    internal async Task<MeasuredBand> DynamicSummaryAsync(ReportBand band, ReportGroupScope? scope = null, bool empty = false)
    {
        bool grand = scope is null && !empty;
        GridValue? total = grand ? dynamicTable!.Total() : null;
        ReportGridRow row = empty ? dynamicTable!.EmptyRow() : grand ? dynamicTable!.TotalRow(dynamicTable.Count - 1) : dynamicTable!.SubtotalRow(dynamicTable.SubtotalLabel(band, scope!));
        ReportTableObject table = dynamicTable!.MeasurementTable(dynamicTable.Grid);
        ReportTextObject? style = band.Objects.OfType<ReportTextObject>().FirstOrDefault();
        ReportConditionalFormat? formatting = style is null ? null : data.VisualStyle(band, style.Id, null, scope);
        (decimal measured, PreparedTableCell[] cells) = await MeasureGridAsync(table, [row], false, null, formatting, cell => grand && cell.Column == dynamicTable!.Count - 1 ? total : scope is null ? null : dynamicTable!.Subtotal(cell, scope.Start, scope.Count));
        // Band height is at least MinHeight, while the table object keeps its measured height.
        decimal height = Math.Max(measured, band.MinHeight);
        ReportBand fit = band with { CanBreak = false };
        return new(fit, height,
            [new(dynamicTable.Table with { Width = table.Width, Y = 0, Height = measured }, table.X, 0, null, null, null, band.Id, null, null, null, false, null, cells) { GridWidths = dynamicTable.Grid.Weights, DynamicGrandTotal = grand }]);
    }

    /// <summary>
    /// Delegates to the shared grid layout and passes TextAsync as the measuring callback, so grid
    /// cells use the same text cache and page.
    /// </summary>
    private Task<(decimal Height, PreparedTableCell[] Cells)> MeasureGridAsync(ReportTableObject table, ReportGridRow[] rows, bool header, int? row, ReportConditionalFormat? visual, Func<ReportGridCell, GridValue?>? resolve = null)
        => ReportGridLayout.MeasureAsync(table, rows, header, data, row, visual, summaryVisibility, (text, value) => TextAsync(text, value), cancellation, resolve);

    /// <summary>
    /// Lays out a table without a grid: a null row means the header row (bold, literal headings,
    /// plus an optional heading-group row above); otherwise a data row bound to the column fields.
    /// </summary>
    private async Task<(decimal Height, PreparedTableCell[] Cells)> TableRowAsync(ReportTableObject table, int? row)
    {
        bool header = row is null;
        ReportColumnDefinition[] columns = data.Columns(table.DataSourceId);
        decimal weights = table.Columns.Sum(column => column.Weight);
        // Widths follow the column weights, and the last column takes the remainder so the sum
        // equals the table width exactly. Example: width 100 with weights 1, 1, 1 gives two
        // columns of 100/3 and a last column that absorbs the rounding.
        decimal[] widths = table.Columns.Select(column => table.Width * column.Weight / weights).ToArray();
        widths[^1] = table.Width - widths.Take(widths.Length - 1).Sum();
        // Alternate fill is used on odd row indexes (1, 3, …) and never on the header.
        string? alternate = row is int index && index % 2 == 1 ? table.AlternateFill : null;

        // Builds one vertically centred text object per cell, left to right, and measures it. The
        // row is as tall as the table height or the tallest cell. Cells are measured again only
        // when the row grew beyond the table height.
        async Task<(decimal Height, PreparedTableCell[] Cells)> MeasureRowAsync(IEnumerable<(decimal Width, ReportValueBinding Value, ReportTextFormat Format, ReportHorizontalAlignment Alignment, string? Color, string? Fill)> definitions)
        {
            List<(ReportTextObject Text, string Value, PreparedTextLayout Layout, string? Fill)> measured = [];
            decimal x = 0;
            foreach ((decimal width, ReportValueBinding value, ReportTextFormat format, ReportHorizontalAlignment alignment, string? text, string? fill) in definitions)
            {
                var definition = new ReportTextObject
                {
                    Id = table.Id + "_cell" + measured.Count,
                    X = x, Width = width, Height = table.Height,
                    Style = new() { FontSizePt = table.FontSizePt, Bold = header, Color = text ?? "#18243a", Padding = new(1, .7m, 1, .7m), Alignment = alignment, VerticalAlignment = ReportVerticalAlignment.Middle },
                    Format = format, Value = value
                };
                string content = data.Resolve(definition, table.DataSourceId, row, null, 1, 1, 1);
                measured.Add((definition, content, await TextAsync(definition, content), fill));
                x += width;
            }
            decimal rowHeight = Math.Max(table.Height, measured.Max(cell => cell.Layout.RequiredHeight));
            List<PreparedTextLayout> wrapped = [];
            foreach ((ReportTextObject text, string content, PreparedTextLayout layout, _) in measured)
                wrapped.Add(rowHeight == table.Height ? layout : await TextAsync(text with { Height = rowHeight }, content));
            return (rowHeight, measured.Select((cell, position) => new PreparedTableCell(cell.Text.X, cell.Text.Width, header, wrapped[position], 0, rowHeight, cell.Text.Style.Color, cell.Fill) { Value = cell.Value, Alignment = cell.Text.Style.Alignment }).ToArray());
        }

        (decimal Height, PreparedTableCell[] Cells) body = await MeasureRowAsync(table.Columns.Select((column, position) =>
        {
            // A column's rule applies only to a data row that matches it; its colors then replace
            // the alternate fill.
            ReportConditionalFormat? visual = row is int rowValue && column.Rule is { } rule && data.Matches(table.DataSourceId, rowValue, rule) ? rule : null;
            // Requires exactly one data column with this name. Number columns default to right
            // alignment when the column sets none.
            bool numeric = columns.Single(item => item.Name == column.Name).Type == ReportValueType.Number;
            decimal resolvedWidth = widths[position];
            ReportValueBinding resolvedValue = !header
                ? new ReportValueBinding { Kind = ReportValueKind.Field, DataSourceId = table.DataSourceId, Column = column.Name }
                : new ReportValueBinding { Kind = ReportValueKind.Literal, Text = column.Heading };
            return (resolvedWidth, resolvedValue, header ? ReportTextFormat.General : column.Format, column.Alignment ?? (numeric ? ReportHorizontalAlignment.Right : ReportHorizontalAlignment.Left), visual?.TextColor, visual?.FillColor ?? alternate);
        }).ToArray());
        // Heading groups apply only to the header row of a table that defines headings.
        if (!header || table.Headings.Length == 0)
            return body;
        // Headings are keyed by the first column they cover.
        Dictionary<string, ReportTableHeading> headings = table.Headings.ToDictionary(heading => heading.Columns[0], StringComparer.Ordinal);
        List<(decimal Width, ReportValueBinding Value, ReportTextFormat Format, ReportHorizontalAlignment Alignment, string? Color, string? Fill)> groups = [];
        // Walks the columns, jumping by each heading's span and summing the widths it covers.
        // Columns that start no heading get a blank one-column cell. Example: columns A, B, C with
        // a heading over A and B give two groups, (wA + wB, heading) and (wC, blank).
        for (int position = 0; position < table.Columns.Length;)
        {
            ReportTableHeading? heading = headings.GetValueOrDefault(table.Columns[position].Name);
            int span = heading?.Columns.Length ?? 1;
            groups.Add((widths.AsSpan(position, span).ToArray().Sum(), new ReportValueBinding { Kind = ReportValueKind.Literal, Text = heading?.Text ?? "" }, ReportTextFormat.General, ReportHorizontalAlignment.Center, null, "#dce5f0"));
            position += span;
        }
        (decimal Height, PreparedTableCell[] Cells) top = await MeasureRowAsync(groups);
        // The group row sits on top, and body cells are moved down by its height.
        return (top.Height + body.Height, top.Cells.Concat(body.Cells.Select(cell => cell with { Y = top.Height })).ToArray());
    }

    /// <summary>
    /// A scope over a different data source is dropped, so the chart then uses its source without
    /// group restriction; the cache key uses the adjusted scope.
    /// </summary>
    private ReportChartData? ChartData(ReportChartObject chart, ReportGroupScope? scope)
    {
        if (scope?.Definition.DataSourceId != chart.DataSourceId)
            scope = null;
        if (!_charts.TryGetValue((chart, scope), out ReportChartData? prepared))
            _charts.Add((chart, scope), prepared = data.ChartData(chart, scope));
        return prepared;
    }

    /// <summary>
    /// Each row gets at least 5 units: 12 rows in a 40-high matrix give height 60 and rows of 5.
    /// Columns share the width equally by the first row's length, and fewer than 4 units per column
    /// throws.
    /// </summary>
    private async Task<(decimal Height, PreparedMatrixCell[] Cells)> MatrixAsync(ReportMatrixObject matrix)
    {
        ReportMatrixValue[][] values = ReportMatrixData.Create(matrix, data, summaryVisibility?.GetValueOrDefault(matrix.DataSourceId));
        decimal height = Math.Max(matrix.Height, values.Length * 5m);
        decimal rowHeight = height / values.Length;
        decimal columnWidth = matrix.Width / values[0].Length;
        if (columnWidth < 4)
            throw new InvalidDataException("Çapraz tablo sütunları için nesneyi genişletin.");
        List<PreparedMatrixCell> cells = new(values.Length * values[0].Length);
        for (int row = 0; row < values.Length; row++)
            for (int column = 0; column < values[row].Length; column++)
            {
                cancellation.ThrowIfCancellationRequested();
                ReportMatrixValue value = values[row][column];
                ReportTextObject definition = new()
                {
                    Id = matrix.Id + "_cell",
                    Width = columnWidth,
                    Height = rowHeight,
                    Style = new()
                    {
                        FontSizePt = 8, Bold = value.Heading,
                        Padding = new(.7m, .6m, .7m, .6m),
                        VerticalAlignment = ReportVerticalAlignment.Middle,
                        Alignment = value.Label is null ? ReportHorizontalAlignment.Right : ReportHorizontalAlignment.Left
                    },
                    Value = new() { Kind = ReportValueKind.Literal, Text = ReportMatrixData.Display(matrix, value) }
                };
                // The matrix's resolved style, when present, is merged over these default cell
                // styles.
                if (matrix.ResolvedStyle is { } style)
                    definition = definition with { Style = ReportStyles.Text(definition.Style, style) };
                cells.Add(new(column * columnWidth, row * rowHeight, columnWidth, rowHeight, value.Heading,
                    await TextAsync(definition, definition.Value.Text)));
            }
        return (height, [.. cells]);
    }

    /// <summary>
    /// The cache key is the JSON of the paragraph run texts, the JSON of the runs, or the plain
    /// value, in that order of preference, paired with the text object. On a miss, fonts are
    /// validated, a request is built and the page script computes the layout.
    /// </summary>
    public async Task<PreparedTextLayout> TextAsync(ReportTextObject text, string value, string[]? runs = null, ResolvedParagraph[]? paragraphs = null)
    {
        string key = paragraphs is not null
            ? JsonSerializer.Serialize(paragraphs.Select(paragraph => paragraph.Runs.Select(run => run.Text)))
            : runs is null ? value : JsonSerializer.Serialize(runs);
        if (_texts.TryGetValue((text, key), out PreparedTextLayout? cached))
            return cached;
        ReportTextStyle style = text.Style;
        // Rethrows font validation errors with the object Id prefixed, keeping the original as the
        // inner exception.
        void Validate(ReportTextStyle font, string content)
        {
            try
            {
                data.Fonts.Validate(font, content);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException($"'{text.Id}' · {exception.Message}", exception);
            }
        }
        // Plain text is checked against the base style; run and paragraph texts are checked per
        // run inside Payload with each run's own style.
        if (runs is null && paragraphs is null)
            Validate(style, value);
        // The i-th resolved run string is paired with the i-th run definition of the text object.
        object[]? textRuns = runs?.Select((run, index) => Payload(text.Runs[index], run)).ToArray();
        object? ParagraphRunPayload(ResolvedTextRun run)
            => Payload(run.Definition, run.Text);
        object? Payload(ReportTextRun run, string content)
        {
            ReportTextStyle font = run.Apply(style);
            Validate(font, content);
            return new
            {
                content,
                fontSizePt = font.FontSizePt,
                bold = font.Bold,
                italic = font.Italic,
                color = font.Color,
                underline = run.Underline || run.Link is not null,
                strike = run.Strike,
                link = run.Link
            };
        }
        var textParagraphs = paragraphs?.Select(paragraph => new
        {
            kind = paragraph.Kind.ToString(),
            alignment = paragraph.Alignment.ToString(),
            runs = paragraph.Runs.Select(run => ParagraphRunPayload(run)!).ToArray()
        }).ToArray();
        // Playwright serializes this anonymous object into the script's request argument; enum
        // values are sent as their names.
        object request = new
        {
            text = value,
            width = text.Width, height = text.Height, wordWrap = text.WordWrap,
            runs = textRuns,
            paragraphs = textParagraphs,
            rich = ReportTextOptions.Payload(text),
            font = new
            {
                family = style.FontFamily,
                sizePt = style.FontSizePt,
                bold = style.Bold,
                italic = style.Italic,
                color = style.Color,
                lineHeight = style.LineHeight,
                alignment = style.Alignment.ToString(),
                verticalAlignment = style.VerticalAlignment.ToString(),
                padding = new
                {
                    left = style.Padding.Left,
                    top = style.Padding.Top,
                    right = style.Padding.Right,
                    bottom = style.Padding.Bottom
                }
            }
        };
        // The layout script source is prepended to a call of layoutText, whose result returns as a
        // JSON string. WaitAsync lets cancellation end the wait, and web defaults read the
        // camel-case names.
        PreparedTextLayout? layout = JsonSerializer.Deserialize<PreparedTextLayout>(
            await page.EvaluateAsync<string>("request => { " + ReportFonts.LayoutScript + "; return JSON.stringify(layoutText(request)); }", request).WaitAsync(cancellation),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        _texts.Add((text, key), layout!);
        return layout!;
    }
}
