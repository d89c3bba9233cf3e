/*
 * Builds one SpreadsheetML worksheet element for an Excel report profile, either from a report
 * grid table (including dynamic-column tables) or from the profile's flat column list. MakeSheet
 * resolves the data source and the rows in scope, writes title and band rows and a header, then
 * writes details as flat rows, nested group scopes or master-detail slices, followed by summary
 * footers and totals. Its local functions share rowNumber, sheetData, merges, pictures, the style
 * variants dictionary and the totals dictionary, so rows must be appended strictly top to bottom
 * through AddRow. The finished element carries frozen panes, column widths, merges, data-bar
 * rules, print setup and annotations for pictures and a structured table.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using System.Xml.Schema;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.QrCode;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    /// <summary>
    /// Writes the sheet rows in order and returns the worksheet element with a ReportExcelSheet
    /// holding the same sheetData and the collected totals; sheetGroup limits output to one group
    /// scope, and groupTitle is appended to the sheet title.
    /// </summary>
    private static (XElement Element, ReportExcelSheet Sheet) MakeSheet(ReportDefinition report, ReportDataContext data, ReportOutputProfile? output, ReportExcelProfile profile, Dictionary<ReportExcelCellStyle, int> variants, Dictionary<string, ReportExcelTotal>? totals, bool[] detailVisibility, bool[] summaryVisibility, IReadOnlyDictionary<string, bool[]> expressionVisibility, CancellationToken cancellation, ReportGroupScope? sheetGroup = null, string? groupTitle = null)
    {
        // Single throws unless exactly one data source matches the profile, so a profile must name
        // an existing source.
        var source = report.DataSources.Single(item => item.Id == profile.DataSourceId);
        var table = LinkedTable(report, profile);
        // Searches the main page, the additional pages and the subreport pages for the one page
        // whose band holds the linked table; Single throws if the table sits on no page or on
        // several.
        var gridPage = table?.Grid is null ? null : report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).Single(page => page.Bands.Any(band => band.Objects.Contains(table)));
        var gridBand = gridPage?.Bands.Single(band => band.Objects.Contains(table));
        // Dynamic-column tables build their own grid, fixed column count and row visibility from
        // the page, and these replace the table's static grid below.
        var @dynamic = table?.DynamicColumns is null ? null : ReportDynamicTable.Create(gridPage!, data, cancellation);
        var grid = @dynamic?.Grid ?? table?.Grid;
        var fixedColumns = @dynamic?.FixedCount ?? 0;
        // The dynamic table's visibility array then drives every later visibility check, including
        // visibleIn and WriteDetails.
        if (@dynamic is not null) detailVisibility = @dynamic.Visible;
        var dataColumns = data.Columns(source.Id);
        // Maps each data column name to its position in a row, so field bindings and group values
        // can index rows directly.
        var indexes = dataColumns.Select((column, index) => (column.Name, index)).ToDictionary(item => item.Name, item => item.index);
        var rows = data.Rows(source.Id);
        var scopeStart = sheetGroup?.Start ?? 0;
        // Without a sheet group the scope covers every row, starting at zero.
        var scopeLength = sheetGroup?.Count ?? rows.Count;
        var exportedRows = data.RowsInScope(source.Id, scopeStart, scopeLength, detailVisibility);
        // Expressions are resolved only when some column uses a text expression; Values relies on
        // this being non-null whenever it is called.
        var expressions = profile.Columns.Any(column => column.TextExpressionId is not null) ? DetailExpressions(report, source.Id) : null;
        var columns = profile.Columns.Select(columnBinding).ToArray();
        // A grid fixes the column count; a flat profile uses at least two columns so title rows
        // can always be merged.
        var count = grid?.Weights.Length ?? Math.Max(2, profile.Columns.Length);
        // Dynamic grid weights are treated as millimetres and turned into Excel character widths:
        // pixels are mm × 96 / 25.4, minus 5 padding pixels, divided by 7. A 40 mm weight gives
        // 151.18 px, then 146.18, then 20.88, rounded to 21; widths never drop below 5.
        var widths = @dynamic is not null ? grid!.Weights.Select(width => Math.Max(5, (int)Math.Round(((width * 96m / 25.4m) - 5m) / 7m))).ToArray() : Enumerable.Range(0, count).Select(columnWidth).ToArray();
        // Column A must also fit the longest summary heading plus two characters, clamped to
        // 18..54; a 30-character heading makes it at least 32.
        if (@dynamic is null && profile.Summaries.Length > 0)
            widths[0] = Math.Max(widths[0], Math.Clamp(profile.Summaries.Max(summary => summary.Heading.Length) + 2, 18, 54));
        var sheetData = new XElement(Sheet + "sheetData");
        var merges = new XElement(Sheet + "mergeCells");
        var pictures = new GridPictures();
        // Image fields are only gathered for flat profiles: the first image bound to each image
        // column in the data bands of this source, in print order, so that column shows a picture
        // in place of its text.
        var imageFields = grid is not null
            ? new Dictionary<string, (ReportBand Band, ReportImageObject Image)>()
            : ReportSections.PrintOrder(report, data, output, true)
                .SelectMany(page => page.Bands)
                .Where(isDataBand)
                .SelectMany(band => band.Objects.OfType<ReportImageObject>().Where(image => image.ImageColumn != null).Select(image => (Band: band, Image: image)))
                .GroupBy(item => item.Image.ImageColumn!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var rowNumber = 0;
        var precisionText = false;
        // One data-bar range per profile column, null where the column has no bar; numeric cells
        // add their row numbers to it later.
        var dataBars = profile.Columns.Select(column => column.DataBar is { } bar ? new DataBarRange(bar) : null).ToArray();
        if (grid is not null)
            WriteBand(ReportBandKind.PageHeader);
        // The title row is written after any page header band but before the report title band,
        // and WriteBand skips band text equal to the title so it is not repeated.
        WriteText(groupTitle is null ? report.Title : report.Title + " · " + groupTitle, 1);
        if (grid is not null)
            WriteBand(ReportBandKind.ReportTitle);
        // Remembers the first row after the title rows, where the header begins; AddPrintSetup
        // receives it.
        var b = rowNumber + 1;
        if (grid is not null)
        {
            // A grid header is written only when the table asks for it, so detailStart may equal
            // b.
            if (table!.ShowHeader) WriteGridRow(grid.Header, null, true);
        }
        else
        {
            var header = AddRow(30);
            for (var index = 0; index < profile.Columns.Length; index++)
                header.Add(TextCell(index + 1, profile.Columns[index].Heading, 2));
        }
        // detailStart is the last header row; the frozen pane splits below it and detail rows
        // start at detailStart + 1.
        var detailStart = rowNumber;
        // The branches run in priority order: empty scope message, flat details without groups, a
        // single sheet group, a dynamic table without groups on this source, master-detail slices,
        // then the normal group tree. The message distinguishes a dynamic table, a source with no
        // rows, and rows that are all hidden.
        if (exportedRows.Count == 0) WriteText(@dynamic is not null ? "Veri yok" : rows.Count == 0 ? "Bu rapor için sonuç bulunamadı." : "Görünür ayrıntı bulunamadı.", 0);
        else if (profile.GroupIds.Length == 0 && @dynamic is null) WriteDetails(scopeStart, scopeLength);
        else if (sheetGroup is not null) WriteGroup([sheetGroup], "", "");
        else if (@dynamic is not null && !report.Groups.Any(isSourceGroup))
        {
            WriteDetails(0, rows.Count);
        }
        else if (data.RelatedSlices(source.Id) is { } related)
        {
            // Single requires exactly one relation that has this source as its detail side.
            var link = report.Relations.Single(isSourceRelation);
            // Each visible master slice gets its own heading row and its own group tree; its
            // totals keys start with the JSON pair of the master column and id, so equal group
            // values under different masters do not collide.
            foreach (var (id, from, length) in related.Where(sliceVisible))
            {
                var title = $"{link.MasterColumn}: {id}";
                WriteText(title, 3);
                WriteGroup(data.Groups(source.Id, from, length), JsonSerializer.Serialize(new[] { link.MasterColumn, id }), title);
            }
        }
        else WriteGroup(data.Groups(source.Id), "", "");
        ReportExcelTableOptions? structuredTable = profile.StructuredTable;
        StructuredSheet? structured = null;
        // A structured table is built only when detail rows were actually written.
        if (structuredTable is not null && rowNumber > detailStart && exportedRows.Count > 0)
        {
            var numeric = columns.Select(column => column.Value == ReportValueType.Number).ToArray();
            var tableEnd = rowNumber;
            // The filter totals row is appended directly under the details, before any footer, and
            // its formulas cover rows detailStart + 1 to tableEnd.
            TableTotals? totalRow = structuredTable.FilterTotals
                ? AddTableTotals(AddRow(26), sheetData, profile.Columns, numeric, detailStart + 1, tableEnd)
                : null;
            structured = new StructuredSheet(structuredTable, detailStart, tableEnd, profile.Columns, totalRow, sheetGroup is not null);
        }
        if (@dynamic is null)
            WriteFooter(null, scopeStart, scopeLength, "", (groupTitle ?? "Rapor geneli")!);
        // A dynamic table with no visible columns gets neither grid footer nor total row.
        if (grid is not null && (@dynamic is null || @dynamic.VisibleCount > 0)) WriteGridRow(grid.Footer, null, false);
        if (@dynamic is not null && @dynamic.VisibleCount > 0)
        {
            var total = @dynamic.Total();
            // The grand total row is a single row whose last column takes the computed total and
            // whose other cells fall back to normal cell resolution.
            WriteGridRow([@dynamic.TotalRow(count - 1)], null, false, cell => cell.Column == count - 1 ? total : null);
            totals?.Add("/dynamic/grand", new ReportExcelTotal("Rapor geneli", "Genel Toplam", total.Raw));
        }
        if (grid is not null) WriteBand(ReportBandKind.PageFooter);
        // When any numeric value had to be written as text, one empty merged row closes the sheet.
        if (precisionText) WriteText("", 0);
        var XElement = new XElement(Sheet + "worksheet",
            new XElement(Sheet + "sheetViews", new XElement(Sheet + "sheetView", new XAttribute("workbookViewId", 0), new XAttribute("showGridLines", 0),
                new XElement(Sheet + "pane", fixedColumns == 0 ? null : new XAttribute("xSplit", fixedColumns), new XAttribute("ySplit", detailStart), new XAttribute("topLeftCell", Address(fixedColumns + 1, detailStart + 1)), new XAttribute("state", "frozen"), new XAttribute("activePane", fixedColumns == 0 ? "bottomLeft" : "bottomRight")))),
            new XElement(Sheet + "cols", widths.Select((width, index) => new XElement(Sheet + "col", new XAttribute("min", index + 1), new XAttribute("max", index + 1), new XAttribute("width", width), new XAttribute("customWidth", 1)))), sheetData, merges.HasElements ? merges : null,
                DataBarRules(dataBars));
        // Dynamic tables always receive print setup, even without a profile print section.
        if (profile.Print is not null || @dynamic is not null)
        {
            AddPrintSetup(XElement, profile.Print, gridPage, fixedColumns, b, detailStart, count, rowNumber, @dynamic is not null);
            // Each dynamic panel after the first starts a manual column break spanning every sheet
            // row, unless printing is fitted to one page width.
            if (@dynamic is not null && @dynamic.Panels is { Length: > 1 } && profile.Print?.FitWidth != true)
                XElement.Add(new XElement(Sheet + "colBreaks", new XAttribute("count", @dynamic.Panels.Length - 1), new XAttribute("manualBreakCount", @dynamic.Panels.Length - 1),
                    @dynamic.Panels.Skip(1).Select(panel => new XElement(Sheet + "brk", new XAttribute("id", panel.First),
                        new XAttribute("min", 0), new XAttribute("max", 1048575), new XAttribute("man", 1)))));
        }
        if (pictures.Items.Count > 0)
        {
            // The drawing and table part use the fixed relationship ids rId1 and rId2, so whatever
            // packages this element must register those parts under exactly these ids; the
            // pictures and structured table travel as annotations on the element.
            XElement.Add(new XElement(Sheet + "drawing", new XAttribute(Office + "id", "rId1")));
            XElement.AddAnnotation(pictures);
        }
        if (structured is not null)
        {
            XElement.AddAnnotation(structured);
            XElement.Add(new XElement(Sheet + "tableParts", new XAttribute("count", 1), new XElement(Sheet + "tablePart", new XAttribute(Office + "id", "rId2"))));
        }
        // A null totals dictionary is replaced by an empty one, so the returned sheet always has a
        // totals map.
        return (XElement, new ReportExcelSheet(profile.SheetName ?? "Rapor", sheetData, totals ?? new Dictionary<string, ReportExcelTotal>()));

        (int Index, ReportValueType Value, string[]? Values) columnBinding(ReportExcelColumn column)
        {
    // Returns the row index, value type and precomputed values of a column: field columns read the
    // row (no precomputed values), running fields and text expressions use index -1 and a per-row
    // array.
    var textExpressionId = column.TextExpressionId;
            if (textExpressionId is null)
            {
                var runningField = column.RunningFieldId;
                if (runningField is null)
                    return (indexes[column.Name],
                            source.Columns.Single(item => item.Name == column.Name).Type, null);
                // Running values are always typed as numbers, so they go through NumberCell.
                return (-1, ReportValueType.Number, data.RunningValues(runningField, detailVisibility));
            }
            return (-1, ReportValueType.Text, Values(textExpressionId));
        }

        // Columns beyond the profile, which occur when a grid has more columns, get width 18.
        int columnWidth(int index)
        {
            if (index >= profile.Columns.Length) return 18;
            // The width follows the longer of the heading and the longest exported value, plus
            // three characters, clamped to 15..54; heading 8 and longest value 40 give 43.
            var longest = Math.Max(profile.Columns[index].Heading.Length, widthCharacters(index));
            return Math.Clamp(longest + 3, 15, 54);
        }

        bool isDataBand(ReportBand band) => band.Kind == ReportBandKind.Data &&
            band.DataSourceId == source.Id;

        bool isSourceGroup(ReportGroupDefinition group) => group.DataSourceId == source.Id;

        bool isSourceRelation(ReportRelation relation) => relation.DetailSourceId == source.Id;

        // A master slice is shown only when at least one of its rows is visible.
        bool sliceVisible((string Id, int Start, int Length) slice) => visibleIn(slice.Start,
                slice.Length);

        int widthCharacters(int position)
        {
            var binding = columns[position];
            // Precomputed values are limited to the current scope; field columns measure the
            // already filtered exported rows. An empty set yields 0 through DefaultIfEmpty.
            var textLength = binding.Item3?.Skip(scopeStart).Take(scopeLength)
                                        .Select(value => value?.Length ?? 0) ??
                             exportedRows.Select(
                                 row => row[binding.Item1]?
                                            .Length ?? 0);
            return textLength
                   .DefaultIfEmpty().Max();
        }

        string[] Values(string id)
        {
            var resolved = expressions[id];
            // The array is sized to every source row so it can be indexed by absolute row number,
            // but only visible rows inside the scope are filled; the rest stay null and are
            // written as empty cells.
            var values = new string[rows.Count];
            for (var index = scopeStart;
                 index < scopeStart + scopeLength;
                 index++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (detailVisibility is null || detailVisibility[index])
                {
                    // A matching rule that hides the expression leaves its value null.
                    if (data.MatchingRule(resolved.Item2, source.Id, index)?.Hide != true)
                        values[index] = data.ResolveText(resolved.Item2, source.Id, index, null,
                            expressionVisibility, 1, 1, resolved.Item1, 1);
                }
            }

            return values;
        }

        XElement AddRow(int height)
        {
            cancellation.ThrowIfCancellationRequested();
            // Excel allows 1,048,576 rows per sheet, so one more aborts the export; the height is
            // capped at 409, Excel's largest row height.
            if (++rowNumber > 1048576)
                throw new InvalidDataException("Excel satır sınırı aşıldı.");
            var result = new XElement(Sheet + "row", new XAttribute("r", rowNumber),
                                 new XAttribute("ht", Math.Min(409, height)),
                                 new XAttribute("customHeight", 1));
            sheetData.Add(result);
            return result;
        }

        void WriteText(string title, int style)
        {
            var row = AddRow(30);
            row.Add(TextCell(1, title, style));
            // Blank styled cells fill the rest of the row so the style spans the merged range.
            for (var index = 2; index <= count; index++)
                row.Add(new XElement(Sheet + "c", new XAttribute("r", Address(index, rowNumber)),
                                new XAttribute("s", style)));
            // With a single column there is nothing to merge, and a one-cell merge is not written.
            if (count > 1)
                merges.Add(new XElement(Sheet + "mergeCell",
                    new XAttribute("ref", $"A{rowNumber}:{Address(count, rowNumber)}")));
        }

        XElement TextCell(int column, string? value, int style) =>
            ReportExcel.TextCell(
                Address(column, rowNumber), value, style);

        XElement NumberCell(int column, string? value, int style, bool approximate = false)
        {
            // A parseable literal that does not survive an independent G15
            // canonicalization cannot become a trusted Excel number cell.
            if (ReportNumber.Parse(value) is not { } parsed)
            {
                ReportNumber.Compare(value, value);
                precisionText = true;
                return TextCell(column, value, style);
            }
            // Re-reads the value after formatting it with 15 significant digits, which is as many
            // as an Excel number keeps exactly. 1234567890.1234567 has 17 digits and becomes
            // 1234567890.12346, so it differs and is written as text unless approximate is set, in
            // which case the rounded value is stored.
            var round = decimal.Parse(
                parsed.ToString("G15", Invariant),
                NumberStyles.Float,
                Invariant);
            if (!approximate && round != parsed)
            {
                precisionText = true;
                return TextCell(column, value, style);
            }
            // Only values that survive the round trip, or approximate ones, become numeric cells.
            return new(Sheet + "c", new XAttribute("r", Address(column, rowNumber)),
            new XAttribute("s", style),
                new XElement(Sheet + "v",
                    (approximate ? round : parsed).ToString(Invariant)));
        }

        void WriteBand(ReportBandKind kind)
        {
            // Only bands of this kind whose visibility condition holds are written.
            foreach (var band in gridPage.Bands
                         .Where(band => band.Kind == kind && data.BandVisible(band)))
            {
                string Resolve(ReportTextObject value) => data.ResolveText(value, band.DataSourceId, null, null,
                    expressionVisibility, 1, 1, band, 1);
                // Objects are written top to bottom, then left to right, one merged row each.
                foreach (var item in band.Objects.OrderBy(item => item.Y)
                             .ThenBy(item => item.X))
                {
                    // Objects limited to particular pages are left out, since a sheet has no
                    // pages.
                    if (item.PrintOn is { Length: > 0 })
                        continue;
                    var itemStyle = data.VisualStyle(band, item.Id);
                    if (itemStyle?.Hide == true)
                        continue;
                    if (item is ReportTextObject text && text.Value.Kind != ReportValueKind.System)
                    {
                        // Rich text in the report title band is dropped; elsewhere its plain text
                        // is used.
                        var textValue = text.RichText
                            ? kind == ReportBandKind.ReportTitle
                                ? ""
                                : ReportHtmlText.Plain(text, Resolve)
                            : Resolve(text);
                        if (textValue.Length > 0 && textValue != report.Title)
                            WriteText(textValue, 2);
                    }

                    // Only check boxes not bound to a field are shown, as a checked or unchecked
                    // symbol.
                    if (item is ReportCheckBoxObject checkbox &&
                        checkbox.Value is { Kind: not ReportValueKind.Field })
                        WriteText(
                            data.CheckBoxState(checkbox, null, null, null) ? "☑" : "☐",
                            2);
                    if (item is ReportImageObject image)
                    {
                        // An image reserves its own row, at least 18 points high, and is anchored
                        // at the zero-based index of that row in column A.
                        AddRow(Math.Max(18, (int)ReportUnits.ToPoints(image.Height)));
                        pictures.Items.Add(new(image.ResourceId,
                            rowNumber - 1, 0, image.Width, image.Height));
                    }
                }
            }
        }

        void WriteGridRow(ReportGridRow[] definitions, int? rowIndex, bool header,
            Func<ReportGridCell, GridValue?>? resolve = null,
            ReportConditionalFormat? appearance = null)
        {
            // The band's visual style for the table can hide the whole grid row before any sheet
            // row is added.
            var style = appearance ?? data.VisualStyle(gridBand, table.Id, rowIndex);
            if (style?.Hide == true)
                return;
            var start = rowNumber + 1;
            // Each row definition becomes its own sheet row, so multi-row headers and spanning
            // cells line up by row offset.
            var rows = definitions.Select(row => AddRow(
                (int)ReportUnits.ToPoints(row.Height)))
                .ToArray();
            var weights = dynamic?.Grid.Weights ?? ReportGridLayout.Widths(table);
            foreach (var (rowOffset, cell) in ReportGridLayout.Slots(definitions))
            {
                // Despite its name, column holds the one-based sheet row of this cell.
                var column = start + rowOffset;
                var cellColumn = cell.Column + 1;
                // A supplied resolver wins, then dynamic detail values, then the ordinary cell
                // value.
                var resolved = resolve is null
                    ? dynamic?.Detail(cell, rowIndex)
                    : resolve(cell);
                var result = resolved ?? data.CellValue(table, cell, rowIndex,
                    expressionVisibility);
                var rule = data.CellRule(table, cell, rowIndex, result);
                // A hiding rule keeps the cell and its style but removes its value.
                if (rule?.Hide == true)
                    result = result with { Raw = null };
                // A General format on a date or date-time value is promoted to the matching date
                // format so the serial number displays as a date.
                var format = result.Format == ReportTextFormat.General &&
                    result.Type is ReportValueType.Date or ReportValueType.DateTime
                    ? result.Type == ReportValueType.Date ? ReportTextFormat.Date :
                    ReportTextFormat.DateTime
                    : result.Format;
                // Bold, italic, text color and fill are each taken from the first setting present:
                // the rule, the rule's resolved style, the row's visual style (color and fill
                // only), the cell's resolved style, then the cell's own style.
                var bold = rule?.Bold ?? rule?.ResolvedStyle?.Bold ?? cell.ResolvedStyle?.Bold;
                var italic = rule?.Italic ?? rule?.ResolvedStyle?.Italic ?? cell.ResolvedStyle?.Italic;
                // The base style index is the format times six, plus two when bold; header cells
                // count as bold unless the cell says otherwise.
                var baseStyle = (int)format * 6 +
                    ((bold ?? cell.Style?.Bold ?? header) ? 2 : 0);
                var textColor = rule?.TextColor ?? rule?.ResolvedStyle?.TextColor ??
                    style?.TextColor ?? cell.ResolvedStyle?.TextColor ?? cell.Style?.Color;
                var fill = rule?.FillColor ?? rule?.ResolvedStyle?.FillColor ?? style?.FillColor ??
                    cell.ResolvedStyle?.FillColor ??
                    cell.Fill ?? (rowIndex % 2 == 1 ? table.AlternateFill : null);
                var index = StyledCell(variants, new ReportExcelCellStyle(
                    baseStyle, textColor?.ToUpperInvariant(), fill?.ToUpperInvariant(),
                    bold ?? (cell.ResolvedStyle?.TextColor is null && rule?.TextColor is null &&
                        rule?.ResolvedStyle?.TextColor is null
                        ? null
                        : cell.Style?.Bold ?? header), italic));
                var address = Address(cellColumn, column);
                var element = new XElement(Sheet + "c", new XAttribute("r", address),
                    new XAttribute("s", index));
                // Numbers are written raw only when they survive the 15-digit round trip;
                // otherwise they fall through to text and set precisionText.
                if (result.Raw is not null && result.Type == ReportValueType.Number &&
                    ReportNumber.Parse(result.Raw) is { } number &&
                    decimal.TryParse(number.ToString("G15", Invariant),
                        NumberStyles.Float, Invariant, out var round) &&
                    round == number)
                {
                    element.Add(new XElement(Sheet + "v", result.Raw));
                }
                else if (result.Raw is not null &&
                    result.Type is ReportValueType.Date or ReportValueType.DateTime &&
                    ReportDates.Date(result.Raw) is { } date &&
                    date >= new DateTime(1900, 1, 1) &&
                    ReportDates.OffsetDate(result.Raw) is null)
                {
                    element.Add(new XElement(Sheet + "v",
                        date.ToOADate().ToString(Invariant)));
                }
                else if (result.Raw is not null && result.Type == ReportValueType.Boolean)
                    element.Add(new XAttribute("t", "b"),
                        new XElement(Sheet + "v", result.Raw is "true" or "1" ? "1" : "0"));
                else if (result.Raw is not null)
                {
                    precisionText |= result.Type == ReportValueType.Number;
                    element = ReportExcel.TextCell(address, result.Display, index);
                }
                rows[rowOffset].Add(element);
                // The merge end column is cell.Column + ColumnSpan because Column is zero-based:
                // column 0 spanning 2 merges A to B.
                if (cell.RowSpan > 1 || cell.ColumnSpan > 1)
                    merges.Add(new XElement(Sheet + "mergeCell", new XAttribute("ref",
                        address + ":" + Address(cell.Column + cell.ColumnSpan,
                            column + cell.RowSpan - 1))));
                // A picture covers the summed widths of the spanned columns and the summed heights
                // of the spanned rows, anchored at the zero-based sheet row and column.
                if (rule?.Hide != true && cell.ResourceId is { } resource)
                    pictures.Items.Add(new(resource, column - 1, cell.Column,
                        weights.Skip(cell.Column).Take(cell.ColumnSpan).Sum(),
                        definitions.Skip(rowOffset).Take(cell.RowSpan)
                            .Sum(item => item.Height)));
            }
        }

        XElement GridRow(ReportGridRow row) => AddRow((int)ReportUnits.ToPoints(row.Height));

        // Returns the plain style when neither color is set; otherwise reuses or creates a colored
        // variant. New variants are numbered after all Formats.Length × 6 base styles, in
        // insertion order, so indices stay stable within one workbook.
        int CellStyle(int style, string? text, string? fill)
        {
            if (text is null && fill is null)
                return style;
            var key = new ReportExcelCellStyle(style,
                text?.ToUpperInvariant(), fill?.ToUpperInvariant());
            if (!variants.TryGetValue(key, out var result))
                variants.Add(key, result = Formats.Length * 6 + variants.Count);
            return result;
        }

        // A null visibility array means every row is visible, an empty array means none, and a
        // zero-length range is never visible.
        bool visibleIn(int start, int length) => length > 0 && (detailVisibility is null ||
                detailVisibility.Length != 0 &&
                detailVisibility.AsSpan(start, length).Contains(true));

        void WriteDetails(int start, int length)
        {
            for (var index = start; index < start + length; index++)
            {
                // Hidden detail rows are skipped entirely, not written as empty rows.
                if (detailVisibility is not null && !detailVisibility[index])
                    continue;
                if (grid is not null)
                {
                    WriteGridRow([grid.Detail], index, false);
                    continue;
                }
                // Field columns read the row; running and text-expression columns read their precomputed
                // values.
                var values = columns.Select(binding => binding.Item3 is null ? rows[index][binding.Item1] : binding.Item3[index]).ToArray();
                // The row height gives 17 points per wrapped line, at least 22; 50 characters in a
                // 20-wide column make 3 lines, so 51 points, raised if an image column is taller.
                var rowHeight = Math.Max(
                    22, values.Select(lineCount).Max() * 17);
                rowHeight = Math.Max(rowHeight,
                    (int)Math.Ceiling(ReportUnits.ToPoints(profile.Columns.Select(imageHeight).DefaultIfEmpty().Max())));
                var element = AddRow(rowHeight);
                for (var position = 0; position < profile.Columns.Length; position++)
                {
                    var column = profile.Columns[position];
                    var type = columns[position].Item2;
                    var value = values[position];
                    var format = column.Format;
                    // A General column format falls back to the data column's default format,
                    // which exists only for field columns (index 0 or more).
                    if (format == ReportTextFormat.General && columns[position].Item1 >= 0)
                        format = dataColumns[columns[position].Item1].DefaultFormat;
                    if (format == ReportTextFormat.General &&
                        type is ReportValueType.Date or ReportValueType.DateTime)
                        format = type == ReportValueType.Date ?
                            ReportTextFormat.Date : ReportTextFormat.DateTime;
                    var baseStyle = (int)format * 6;
                    var rule = column.Rule is { } fieldRule && data.Matches(source.Id, index,
                        fieldRule)
                        ? fieldRule
                        : null;
                    // Rule fill wins; odd rows use the table's alternate fill when a table is
                    // linked.
                    var fill = rule?.FillColor ?? (index % 2 == 1 ?
                        table?.AlternateFill : null);
                    var style = baseStyle;
                    if (rule?.Hide == true)
                        value = null;
                    else if (rule?.TextColor is not null || fill is not null)
                    {
                        var key = new ReportExcelCellStyle(baseStyle, rule?.TextColor?.ToUpperInvariant(),
                            fill?.ToUpperInvariant());
                        // The same variant numbering as CellStyle is applied inline here.
                        if (!variants.TryGetValue(key, out style))
                        {
                            style = Formats.Length * 6 +
                                variants.Count;
                            variants.Add(key, style);
                        }
                    }
                    // An image column always replaces its text with an empty cell, even when the
                    // picture itself is hidden or missing.
                    if (imageFields.TryGetValue(column.Name, out var imageField) &&
                        columns[position].Item1 >= 0)
                    {
                        var (imageBand, image) = imageField;
                        if (rule?.Hide != true &&
                            data.BandVisible(imageBand, index) &&
                            data.MatchingRule(image, source.Id, index)?.Hide != true &&
                            data.VisualStyle(imageBand, image.Id, index)?.Hide != true &&
                            data.ResolveImage(image, source.Id, index) is { Length: > 0 } possibly)
                            pictures.Items.Add(new(possibly, rowNumber - 1, position,
                                Math.Min(image.Width, (widths[position] * 7 + 5) * 25.4m / 96), image.Height));
                        value = null;
                    }
                    if (value is null)
                        element.Add(new XElement(Sheet + "c", new XAttribute("r",
                                Address(position + 1, rowNumber)), new XAttribute("s", style)));
                    else if (type == ReportValueType.Number)
                    {
                        var cell = NumberCell(position + 1, value, style);
                        element.Add(cell);
                        // Data bars take only cells written as numbers, not values that fell back
                        // to text.
                        if (cell.Element(Sheet + "v") is not null)
                            dataBars[position]?.Add(rowNumber);
                    }
                    else
                    {
                        if (type is ReportValueType.Date or ReportValueType.DateTime)
                        {
                            // An unparseable date aborts the export instead of writing a wrong
                            // value.
                            var date = ReportDates.Date(value) ??
                                throw new InvalidDataException("Excel tarih alanı geçersiz.");
                            // A date becomes an approximate numeric serial only inside Excel's
                            // date range, without an offset, and when converting to and from an
                            // OLE date gives the same value; otherwise the original text is kept.
                            element.Add(date >= new DateTime(1900, 1, 1) &&
                                date < new DateTime(9999, 12, 31) &&
                                ReportDates.OffsetDate(value) is null &&
                                DateTime.FromOADate(date.ToOADate()) == date
                                    ? NumberCell(position + 1,
                                        ((decimal)date.ToOADate()).ToString(Invariant), style, true)
                                    : TextCell(position + 1, value, style));
                        }
                        else if (type == ReportValueType.Boolean)
                        {
                            // Only the four listed spellings are accepted as booleans; any other
                            // value aborts the export.
                            if (value is not ("0" or "1" or "true" or "false"))
                                throw new InvalidDataException("Excel mantıksal alanı geçersiz.");
                            element.Add(new XElement(Sheet + "c", new XAttribute("r",
                                    Address(position + 1, rowNumber)),
                                style == 0 ? null : new XAttribute("s", style),
                                new XAttribute("t", "b"),
                                new XElement(Sheet + "v", value is "true" or "1" ? "1" : "0")));
                        }
                        else
                        {
                            element.Add(TextCell(position + 1, value, style));
                        }
                    }
                }
            }
        }

        // The number of wrapped lines is characters divided by the column width, rounded up and at
        // least one.
        int lineCount(string? value, int position) =>
                Math.Max(1, (int)Math.Ceiling((value?.Length ?? 0) /
                    (double)widths[position]));

        // The height of a column's bound image, or zero when the column has none.
        decimal imageHeight(ReportExcelColumn column) =>
                imageFields.GetValueOrDefault(column.Name).Item2?.Height ?? 0m;

        void WriteGroup(ReportGroupScope[] scopes, string parentKey, string parentLabel)
        {
            foreach (var scope in scopes)
            {
                // Group scopes with no visible row produce no heading, details or footer.
                if (!visibleIn(scope.Start, scope.Count))
                    continue;
                // For flat profiles, groups not selected in the profile are not headed; their rows
                // are written directly as details, including the rows of their child scopes.
                if (dynamic is null &&
                    !profile.GroupIds.Contains(scope.Definition.Id))
                {
                    WriteDetails(scope.Start, scope.Count);
                    continue;
                }
                var definition = scope.Definition;
                // The group value is read from the scope's first row, and a null value is labelled
                // "(boş)".
                var value = rows[scope.Start][indexes[definition.Column]];
                var label = definition.Column + ": " + (value ?? "(boş)");
                // Totals keys chain the JSON pair of column and value for each enclosing group, so
                // nested groups get unique paths; labels chain with " · ".
                var key = totals is null ? "" : parentKey +
                    JsonSerializer.Serialize(new[] { definition.Column, value });
                var exportLabel = totals is null || parentLabel.Length == 0 ? label :
                    parentLabel + " · " + label;
                WriteText(label, 3);
                if (scope.Children.Length == 0)
                    WriteDetails(scope.Start, scope.Count);
                else
                    WriteGroup(scope.Children, key, exportLabel);
                if (dynamic is null)
                {
                    WriteFooter(definition.Id, scope.Start, scope.Count,
                        key, exportLabel, scope);
                }
                else
                {
                    var subtotalBands = gridPage.Bands.Where(item => item.Kind ==
                        ReportBandKind.GroupFooter && item.GroupId == definition.Id).ToArray();
                    // When no group footer band exists for the group, a single null band stands
                    // for one default subtotal row.
                    foreach (var subtotalBand in subtotalBands.Length == 0 ?
                                 new ReportBand[1] : subtotalBands)
                    {
                        if (subtotalBand != null && !data.BandVisible(subtotalBand, scope: scope))
                            continue;
                        var subtotalLabel = dynamic.SubtotalLabel(subtotalBand, scope);
                        var labelObject = subtotalBand?.Objects
                            .OfType<ReportTextObject>().FirstOrDefault();
                        var labelStyle = labelObject is null ? null :
                            data.VisualStyle(subtotalBand!, labelObject.Id, scope: scope);
                        WriteGridRow([dynamic.SubtotalRow(subtotalLabel)], null, false,
                            cell => dynamic.Subtotal(cell, scope.Start, scope.Count), labelStyle);
                        if (totals is not null)
                        {
                            for (var column = fixedColumns; column < count; column++)
                            {
                                // One total per dynamic column from fixedColumns on, keyed by
                                // group path, band id (or default) and column.
                                totals.Add($"{key}/dynamic/{subtotalBand?.Id ?? "default"}/{column}", new(
                                    exportLabel, subtotalLabel,
                                    dynamic.Subtotal(new ReportGridCell(column, null, null, 1, 1,
                                            ReportTextFormat.General, null, null, null, null, null),
                                        scope.Start, scope.Count)?.Raw));
                            }
                        }
                    }
                }
            }
        }

        void WriteFooter(string? groupId, int start, int length, string key, string label, ReportGroupScope? scope = null)
        {
            // A null groupId selects the report-level summaries.
            var summaries = profile.Summaries.Where(summary => summary.GroupId == groupId).ToArray();
            if (summaries.Length == 0) return;
            // Summaries use their own visibility array, which can differ from the detail
            // visibility.
            var scopeRows = data.RowsInScope(source.Id, start, length, summaryVisibility);
            var seenTotals = totals is null ? null : new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var summary in summaries)
            {
                // Only group footers look for a matching footer band; a hidden band suppresses
                // every summary of that group.
                var footer = gridPage?.Bands.FirstOrDefault(item => scope is not null && item.Kind == ReportBandKind.GroupFooter && item.GroupId == scope.Definition.Id);
                if (footer is not null && !data.BandVisible(footer, null, scope)) continue;
                var heading = footer?.Objects.OfType<ReportTextObject>().FirstOrDefault(item => item.Value.Text == summary.Heading); var headingStyle = heading is null ? null : data.VisualStyle(footer!, heading.Id, null, scope);
                // The heading row grows by 17 points for each line the heading wraps in column A,
                // with at least 26.
                var headerCells = AddRow(Math.Max(26, (int)Math.Ceiling((double)summary.Heading.Length / widths[0]) * 17));
                var style = groupId is null ? 5 : 4;
                if (headingStyle?.Hide != true) headerCells.Add(TextCell(1, summary.Heading, CellStyle(style, headingStyle?.TextColor, headingStyle?.FillColor)));
                var detailCell = grid?.Detail.Cells.FirstOrDefault(cell => cell.Value?.Column == summary.Column);
                // In a grid the value goes under the detail cell bound to the summary column, or
                // the last column if none is; in a flat profile it goes under the matching field
                // column, never before column 2. A missing field gives FindIndex -1, hence column
                // 2.
                var columnIndex = grid is not null ? detailCell is null ? count : detailCell.Column + 1 : Math.Max(2, Array.FindIndex(profile.Columns, column => column.TextExpressionId is null && column.Name == summary.Column) + 1);
                XElement? value = null;
                if (summary.Function == ReportAggregateFunction.CountRows) value = NumberCell(columnIndex, scopeRows.Count.ToString(Invariant), style, false);
                else if (ReportAggregation.Calculate(scopeRows, indexes[summary.Column], summary.Function.ToString().ToLowerInvariant(), summary.Percentile, source.Columns.Single(item => item.Name == summary.Column).Type) is { } aggregate)
                {
                    var amount = aggregate.Number;
                    // For inexact aggregates the 15-digit value is compared with the aggregate's
                    // own two-decimal rounding; when they differ, the rounded amount is written so
                    // the cell agrees with it.
                    if (!aggregate.IsExact)
                    {
                        var decimalValue = decimal.Parse(amount.ToString("G15", Invariant), NumberStyles.Float, Invariant);
                        var rounded = aggregate.Rounded(2) ?? throw new InvalidDataException("Excel özeti sayısal aralık dışında.");
                        if (decimal.Round(decimalValue, 2, MidpointRounding.AwayFromZero) != rounded)
                            amount = rounded;
                    }
                    value = NumberCell(columnIndex, amount.ToString(Invariant), style + 12, !aggregate.IsExact);
                }
                // Every column from 2 to count gets a cell, so the value appears only when
                // columnIndex falls inside that range.
                for (var index = 2; index <= count; index++)
                    headerCells.Add(index == columnIndex && value is not null ? value : new XElement(Sheet + "c", new XAttribute("r", Address(index, rowNumber)), new XAttribute("s", style)));
                if (seenTotals is not null)
                {
                    // Equal headings get occurrence numbers 0, 1, … so Dictionary.Add sees
                    // distinct keys: two "Toplam" summaries become …/"Toplam"/0 and …/"Toplam"/1.
                    var occurrence = seenTotals.GetValueOrDefault(summary.Heading); seenTotals[summary.Heading] = occurrence + 1;
                    totals!.Add($"{key}/{JsonSerializer.Serialize(summary.Heading)}/{occurrence}", new ReportExcelTotal(label, summary.Heading, value?.Value));
                }
            }
        }
    }

    internal static XElement TextCell(string cell, string value, int style = 0)
    {
        // Excel caps a cell at 32,767 characters; longer text aborts the export instead of being
        // cut.
        if (value.Length > 32_767)
            throw new InvalidDataException("Excel hücresi 32.767 karakter sınırını aşıyor; veri kısaltılmadı.");
        // Writes an inline string and sets xml:space to preserve, so leading, trailing and
        // repeated spaces survive.
        return new XElement(Sheet + "c", new XAttribute("r", cell), new XAttribute("s", style), new XAttribute("t", "inlineStr"),
            new XElement(Sheet + "is", new XElement(Sheet + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value)));
    }
    private static string Address(int column, int row)
    {
        var result = "";
        // Converts the one-based column to letters in bijective base 26: 28 gives remainder 1, B,
        // then column 1 gives A, so AB; 26 gives Z.
        for (; column > 0; column = (column - 1) / 26) result = (char)('A' + (column - 1) % 26) + result;
        return result + row.ToString(Invariant);
    }
}
