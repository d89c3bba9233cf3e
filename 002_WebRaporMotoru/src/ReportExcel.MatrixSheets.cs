/*
 * Writes matrix report objects as spreadsheet worksheets. MakeMatrixSheet picks a unique sheet
 * name, reuses detail visibility that it computes lazily, and builds either a flat grid from
 * ReportMatrixData or a multi-level grid from ReportAdvancedMatrix. Both builders write a number
 * as a numeric cell only when it survives a 15-digit round trip, and resolve style indices through
 * MatrixStyle and StyledCell, which grow the shared variants dictionary. The last helpers collect
 * data-band sources and expressions across pages.
 */
using System.Xml.Linq;
namespace WebRaporMotoru;

public static partial class ReportExcel
{
    /// <summary>
    /// Writes levels+1 header rows, then one row per row key from row levels+2, with labels in the
    /// first rowDimensions columns and values after them; for example 2 row dimensions and 3 levels
    /// give header rows 1–4 and data from row 5, column 3.
    /// </summary>
    private static (XElement, ReportExcelSheet) MakeAdvancedMatrixSheet(AdvancedMatrixGrid grid, string name, ReportStyleVersion appearance, Dictionary<ReportExcelCellStyle, int> variants, CancellationToken cancellation)
    {
        var sheetData = new XElement(Sheet + "sheetData");
        // levels comes from the first column key, so every key is read as having that many labels.
        var levels = grid.ColumnKeys[0].Labels.Length; var rowDimensions = grid.RowNames.Length;
        // Header rows above the last carry each column key's label for that level over blank label
        // columns; the last carries the row names and "Toplam" above grand and subtotal columns.
        for (var level = 0; level <= levels; level++) { var values = (level == levels ? grid.RowNames : Enumerable.Repeat(string.Empty, rowDimensions)).Concat(grid.ColumnKeys.SelectMany(key => level == levels ? key.Grand || key.Subtotal ? ["Toplam"] : [""] : key.Labels.Skip(level).Take(1))); var number = level + 1; sheetData.Add(new XElement(Sheet + "row", new XAttribute("r", number), values.Select((text, position) => TextCell(Address(position + 1, number), text, MatrixStyle(2, appearance, variants))))); }
        // Cells without a number are left out. Percentages round to 12 places, counts to 0, others
        // to 2; a value needing more than 15 significant digits fails the G15 parse-back check and
        // is written as display text. Numeric style basis is format group times 6, plus 2 on total
        // rows.
        for (var row = 0; row < grid.RowKeys.Length; row++) { cancellation.ThrowIfCancellationRequested(); var key = grid.RowKeys[row]; var number = levels + 2 + row; var result = new XElement(Sheet + "row", new XAttribute("r", number), key.Labels.Select((text, position) => TextCell(Address(position + 1, number), text, MatrixStyle(key.Grand || key.Subtotal ? 2 : 0, appearance, variants)))); foreach (var (cell, column) in grid.Cells[row].Select((item, position) => (item, position))) if (cell.Number is not null) { var reference = Address(column + rowDimensions + 1, number); var precision = cell.Percent ? 12 : cell.Count ? 0 : 2; if (cell.Number.Rounded(precision) is { } round && decimal.TryParse(round.ToString("G15", Invariant), System.Globalization.NumberStyles.Float, Invariant, out var stored) && stored == round) result.Add(new XElement(Sheet + "c", new XAttribute("r", reference), new XAttribute("s", MatrixStyle((cell.Percent ? 4 : cell.Count ? 1 : 2) * 6 + (key.Grand || key.Subtotal ? 2 : 0), appearance, variants, cell.Colors)), new XElement(Sheet + "v", round.ToString(Invariant)))); else result.Add(TextCell(reference, cell.Display, MatrixStyle(key.Grand || key.Subtotal ? 2 : 0, appearance, variants, cell.Colors))); } sheetData.Add(result); }
        // Freezes the label columns and all header rows, so the first data cell is the pane's
        // top-left cell.
        var view = new XElement(Sheet + "sheetViews", new XElement(Sheet + "sheetView", new XAttribute("workbookViewId", 0), new XElement(Sheet + "pane", new XAttribute("xSplit", rowDimensions), new XAttribute("ySplit", levels + 1), new XAttribute("topLeftCell", Address(rowDimensions + 1, levels + 2)), new XAttribute("activePane", "bottomRight"), new XAttribute("state", "frozen"))));
        return (new XElement(Sheet + "worksheet", view, sheetData), new ReportExcelSheet(name, sheetData, new Dictionary<string, ReportExcelTotal>()));
    }

    /// <summary>
    /// Names the sheet "Çapraz tablo", "Çapraz tablo 2", … skipping taken names. As in the layout,
    /// matrix visibility is computed once, over print order without the output profile.
    /// </summary>
    private static (XElement, ReportExcelSheet) MakeMatrixSheet(ReportDefinition report, ReportDataContext data, ReportOutputProfile? output,
        ReportMatrixObject matrix, Dictionary<ReportExcelCellStyle, int> variants, ref IReadOnlyDictionary<string, bool[]>? visibility,
        ref int number, HashSet<string> names, CancellationToken cancellation)
    {
        // Computed once, for the first matrix needing it, and handed back through ref for later
        // ones.
        if (report.VisibleTotalsOnly && visibility is null)
            visibility = data.DetailVisibility(report, ReportSections.PrintOrder(report, data, null, true));
        string name;
        // number persists through ref across matrices; if "Çapraz tablo 2" is already in names,
        // the loop moves on to 3.
        do name = ++number == 1 ? "Çapraz tablo" : "Çapraz tablo " + number.ToString(Invariant);
        while (!names.Add(name));
        // A matrix without Layout gets the flat grid; its visibility is null when none exists for
        // its source.
        return matrix.Layout is null
            ? MakeMatrixSheet(matrix, data, name, visibility, variants, cancellation)
            : MakeAdvancedMatrixSheet(ReportAdvancedMatrix.Create(matrix, data, visibility?.GetValueOrDefault(matrix.DataSourceId), cancellation),
                name, matrix.ResolvedStyle, variants, cancellation);
    }

    private static (XElement, ReportExcelSheet) MakeMatrixSheet(ReportMatrixObject matrix, ReportDataContext data, string name, IReadOnlyDictionary<string, bool[]>? visibility, Dictionary<ReportExcelCellStyle, int> variants, CancellationToken cancellation)
    {
        var values = ReportMatrixData.Create(matrix, data, visibility?.GetValueOrDefault(matrix.DataSourceId));
        var sheetData = new XElement(Sheet + "sheetData");
        // Rows start at 1 with no frozen pane. Count aggregation uses 0 places and basis 6, others
        // 2 places and basis 12; values without a number or failing the round trip become text,
        // style 2 for headings.
        for (var rowIndex = 0; rowIndex < values.Length; rowIndex++) { cancellation.ThrowIfCancellationRequested(); var row = new XElement(Sheet + "row", new XAttribute("r", rowIndex + 1)); for (var column = 0; column < values[rowIndex].Length; column++) { var value = values[rowIndex][column]; var reference = Address(column + 1, rowIndex + 1); var precision = matrix.Aggregation == ReportChartAggregation.Count ? 0 : 2; if (value.Number?.Rounded(precision) is { } round && decimal.TryParse(round.ToString("G15", Invariant), System.Globalization.NumberStyles.Float, Invariant, out var stored) && stored == round) row.Add(new XElement(Sheet + "c", new XAttribute("r", reference), new XAttribute("s", MatrixStyle((precision == 0 ? 1 : 2) * 6, matrix.ResolvedStyle, variants)), new XElement(Sheet + "v", round.ToString(Invariant)))); else row.Add(TextCell(reference, ReportMatrixData.Display(matrix, value), MatrixStyle(value.Heading ? 2 : 0, matrix.ResolvedStyle, variants))); } sheetData.Add(row); }
        return (new XElement(Sheet + "worksheet", sheetData), new ReportExcelSheet(name, sheetData, new Dictionary<string, ReportExcelTotal>()));
    }

    /// <summary>
    /// Cell colours override the style's; explicit Bold wins, otherwise bold is set only with a
    /// text colour and a basis not divisible by 6, such as the +2 variants.
    /// </summary>
    private static int MatrixStyle(int basis, ReportStyleVersion? style, Dictionary<ReportExcelCellStyle, int> variants, MatrixCellColors? colors = null) => StyledCell(variants, new ReportExcelCellStyle(basis, colors?.Text ?? style?.TextColor, colors?.Fill ?? style?.FillColor, style?.Bold is { } bold ? bold : ((colors?.Text ?? style?.TextColor) is null ? null : basis % 6 != 0), style?.Italic));
    private static int StyledCell(Dictionary<ReportExcelCellStyle, int> variants, ReportExcelCellStyle style)
    {
        // With no overrides the base index is used and nothing is added.
        if (style.TextColor is null && style.FillColor is null && style.Bold is null && style.Italic is null) return style.BaseStyle;
        // New variants are numbered after the Formats.Length*6 base slots in order of first use;
        // an equal style returns its earlier index.
        if (!variants.TryGetValue(style, out var variant)) variants.Add(style, variant = Formats.Length * 6 + variants.Count);
        return variant;
    }


    /// <summary>
    /// Sources of data bands in the print order built without data or profile but absent once both
    /// are applied.
    /// </summary>
    internal static HashSet<string> SkippedSources(ReportDefinition report, ReportDataContext data, ReportOutputProfile output) => DetailSources(ReportSections.PrintOrder(report, null, null, false)).Except(DetailSources(ReportSections.PrintOrder(report, data, output, false)), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    private static IEnumerable<string> DetailSources(IEnumerable<ReportPage> pages) => pages.SelectMany(page => page.Bands).Where(band => band.Kind == ReportBandKind.Data).Select(band => band.DataSourceId);
    /// <summary>
    /// Searches the main, additional, then subreport pages, keyed by object id; a repeated id makes
    /// ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, (ReportBand Band, ReportTextObject Text)> DetailExpressions(ReportDefinition report, string sourceId) => report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).SelectMany(page => page.Bands).Where(band => band.Kind == ReportBandKind.Data && band.DataSourceId == sourceId).SelectMany(band => band.Objects.OfType<ReportTextObject>().Where(text => text.Value.Kind == ReportValueKind.Expression && !text.RichText).Select(text => (Band: band, Text: text))).ToDictionary(item => item.Text.Id, StringComparer.Ordinal);
}
