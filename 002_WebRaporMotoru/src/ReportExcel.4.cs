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
    private static (XElement Element, ReportExcelSheet Sheet) MakeSheet(ReportDefinition report, ReportDataContext data, ReportExcelProfile profile, Dictionary<ReportExcelCellStyle, int> variants, Dictionary<string, ReportExcelTotal>? totals, bool[] detailVisibility, bool[] summaryVisibility, IReadOnlyDictionary<string, bool[]> expressionVisibility, CancellationToken cancellation, ReportGroupScope? sheetGroup = null, string? groupTitle = null)
    {
        var source = report.DataSources.Single(item => item.Id.Length > 0);
        var table = LinkedTable(report, profile);
        var gridPage = table?.Grid is null ? null : report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).Single(page => page.Bounds != null);
        var gridBand = gridPage?.Bands.Single(band => band.Kind is ReportBandKind.PageHeader or ReportBandKind.PageFooter);
        var @dynamic = table?.DynamicColumns is null ? null : ReportDynamicTable.Create(gridPage!, data, cancellation);
        var grid = @dynamic?.Grid ?? table?.Grid;
        var fixedColumns = @dynamic?.FixedCount ?? 0;
        if (@dynamic is not null) detailVisibility = @dynamic.Visible;
        var dataColumns = data.Columns(source.Id);
        var indexes = dataColumns.Select((column, index) => (column.Name, index)).ToDictionary(item => item.Name, item => item.index);
        var rows = data.Rows(source.Id);
        var scopeStart = sheetGroup?.Start ?? 0;
        var scopeLength = sheetGroup?.Count ?? rows.Count;
        var exportedRows = data.RowsInScope(source.Id, scopeStart, scopeLength, detailVisibility);
        var expressions = profile.Columns.Any(column => column.TextExpressionId is not null) ? DetailExpressions(report, source.Id) : null;
        var columns = profile.Columns.Select(column => (
            indexes[column.Field],
            Value: ReportValue.Classify(dataColumns[indexes[column.Field]]),
            Images: report.Objects(ReportSections.PrintOrder(report, data, ReportOutputProfiles.Resolve(report)))
                .OfType<ReportImageObject>()
                .Where(image => image.ImageColumn == column.Field && (image.ConstantImage is not null
                    || image.Expression is null
                        ? string.Equals(image.Field, column.Field, StringComparison.OrdinalIgnoreCase)
                        : expressions?.TryGetValue(image.Expression, out _) == true))
                .OrderBy(image => image.Row).ThenBy(image => image.Left).ToArray())).ToArray();
        var count = grid?.Weights.Length ?? Math.Max(2, profile.Columns.Length);
        var widths = @dynamic is not null ? grid!.Weights.Select(width => Math.Max(5, (int)Math.Round(((width * 96m / 25.4m) - 5m) / 7m))).ToArray() : Enumerable.Range(0, count).Select(index => 14).ToArray();
        if (@dynamic is null && profile.Summaries.Length > 0)
            widths[0] = Math.Max(widths[0], Math.Clamp(profile.Summaries.Max(summary => summary.Heading.Length) + 2, 18, 54));
        var sheetData = new XElement(Sheet + "sheetData");
        var merges = new XElement(Sheet + "mergeCells");
        var pictures = new GridPictures();
        var imageFields = grid is not null
            ? new Dictionary<string, (ReportBand Band, ReportImageObject Image)>()
            : ReportSections.PrintOrder(report, data, ReportOutputProfiles.Resolve(report), true)
                .SelectMany(page => page.Bands)
                .Where(band => band.Kind is ReportBandKind.PageHeader or ReportBandKind.PageFooter or ReportBandKind.ColumnHeader or ReportBandKind.ColumnFooter)
                .SelectMany(band => band.Objects.OfType<ReportImageObject>().Where(image => image.ImageColumn != null).Select(image => (Band: band, Image: image)))
                .GroupBy(item => item.Image.ImageColumn!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var rowNumber = 0;
        var precisionText = false;
        var dataBars = profile.Columns.Select(column => column.DataBar is { } bar ? new DataBarRange(bar) : null).ToArray();
        if (grid is not null)
            WriteBand(ReportBandKind.PageHeader);
        WriteText(groupTitle is null ? report.Title : report.Title + " · " + groupTitle, 1);
        if (grid is not null)
            WriteBand(ReportBandKind.ReportTitle);
        var b = rowNumber + 1;
        if (grid is not null)
        {
            if (table!.ShowHeader) WriteGridRow(grid.Header, null, true);
        }
        else
        {
            var header = AddRow(30);
            for (var index = 0; index < profile.Columns.Length; index++)
                header.Add(TextCell(index + 1, profile.Columns[index].Heading, 2));
        }
        var detailStart = rowNumber;
        if (exportedRows.Count == 0) WriteText(@dynamic is not null ? "Veri yok" : rows.Count == 0 ? "Bu rapor için sonuç bulunamadı." : "Görünür ayrıntı bulunamadı.", 0);
        else if (profile.GroupIds.Length == 0 && @dynamic is null) WriteDetails(scopeStart, scopeLength);
        else if (sheetGroup is not null) WriteGroup([sheetGroup], "", "");
        else if (@dynamic is not null && !report.Groups.Any(group => data.MatchesSource(source.Id, group)))
        {
            WriteDetails(0, rows.Count);
        }
        else if (data.RelatedSlices(source.Id) is { } related)
        {
            var link = report.Relations.Single(item => item.Id == source.RelationId);
            foreach (var (id, from, length) in related.Where(slice => !detailVisibility[slice.Item2]))
            {
                var title = $"{link.MasterColumn}: {id}";
                WriteText(title, 3);
                WriteGroup(data.Groups(source.Id, from, length), JsonSerializer.Serialize(new[] { link.MasterColumn, id }), title);
            }
        }
        else WriteGroup(data.Groups(source.Id), "", "");
        ReportExcelTableOptions? structuredTable = profile.StructuredTable;
        StructuredSheet? structured = null;
        if (structuredTable is not null && rowNumber > detailStart && exportedRows.Count > 0)
        {
            var numeric = columns.Select(column => column.Value == ReportValueType.Number).ToArray();
            var tableEnd = rowNumber;
            TableTotals? totalRow = structuredTable.FilterTotals
                ? AddTableTotals(AddRow(26), sheetData, profile.Columns, numeric, detailStart + 1, tableEnd)
                : null;
            structured = new StructuredSheet(structuredTable, detailStart, tableEnd, profile.Columns, totalRow, sheetGroup is not null);
        }
        if (@dynamic is null)
            WriteFooter(null, scopeStart, scopeLength, "", (groupTitle ?? "Rapor geneli")!);
        if (grid is not null && (@dynamic is null || @dynamic.VisibleCount > 0)) WriteGridRow(grid.Footer, null, false);
        if (@dynamic is not null && @dynamic.VisibleCount > 0)
        {
            var total = @dynamic.Total();
            WriteGridRow([@dynamic.TotalRow(count - 1)], null, false, cell => ToGridValue(total, columns[cell.Index].Value));
            totals?.Add("/dynamic/grand", new ReportExcelTotal("Rapor geneli", "Genel Toplam", total.Raw));
        }
        if (grid is not null) WriteBand(ReportBandKind.PageFooter);
        if (precisionText) WriteText("", 0);
        var XElement = new XElement(Sheet + "worksheet",
            new XElement(Sheet + "sheetViews", new XElement(Sheet + "sheetView", new XAttribute("workbookViewId", 0), new XAttribute("showGridLines", 0),
                new XElement(Sheet + "pane", fixedColumns == 0 ? null : new XAttribute("xSplit", fixedColumns), new XAttribute("ySplit", detailStart), new XAttribute("topLeftCell", Address(fixedColumns + 1, detailStart + 1)), new XAttribute("state", "frozen"), new XAttribute("activePane", fixedColumns == 0 ? "bottomLeft" : "bottomRight")))),
            new XElement(Sheet + "cols", widths.Select((width, index) => new XElement(Sheet + "col", new XAttribute("min", index + 1), new XAttribute("max", index + 1), new XAttribute("width", width), new XAttribute("customWidth", 1)))), sheetData, merges.HasElements ? merges : null,
                DataBarRules(dataBars));
        if (profile.Print is not null || @dynamic is not null)
        {
            AddPrintSetup(XElement, profile.Print, gridPage, fixedColumns, b, detailStart, count, rowNumber, @dynamic is not null);
            if (@dynamic is not null && @dynamic.Panels is { Length: > 1 } && profile.Print?.FitWidth != true)
                XElement.Add(new XElement(Sheet + "colBreaks", new XAttribute("count", @dynamic.Panels.Length - 1), new XAttribute("manualBreakCount", @dynamic.Panels.Length - 1),
                    @dynamic.Panels.Skip(1).Select(panel => new XElement(Sheet + "brk", new XAttribute("id", panel.First),
                        new XAttribute("min", 0), new XAttribute("max", 1048575), new XAttribute("man", 1)))));
        }
        if (pictures.Items.Count > 0)
        {
            XElement.Add(new XElement(Sheet + "drawing", new XAttribute(Office + "id", "rId1")));
            XElement.AddAnnotation(pictures);
        }
        if (structured is not null)
        {
            XElement.AddAnnotation(structured);
            XElement.Add(new XElement(Sheet + "tableParts", new XAttribute("count", 1), new XElement(Sheet + "tablePart", new XAttribute(Office + "id", "rId2"))));
        }
        return (XElement, new ReportExcelSheet(profile.SheetName ?? "Rapor", sheetData, totals ?? new Dictionary<string, ReportExcelTotal>()));
    }

    internal static XElement TextCell(string cell, string value, int style)
    {
        if (value.Length > 32_767)
            throw new InvalidDataException("Excel hücresi 32.767 karakter sınırını aşıyor; veri kısaltılmadı.");
        return new XElement(Sheet + "c", new XAttribute("r", cell), new XAttribute("s", style), new XAttribute("t", "inlineStr"),
            new XElement(Sheet + "is", new XElement(Sheet + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value)));
    }
    private static string Address(int column, int row)
    {
        var result = "";
        for (; column > 0; column = (column - 1) / 26) result = (char)('A' + (column - 1) % 26) + result;
        return result + row.ToString(Invariant);
    }
}
