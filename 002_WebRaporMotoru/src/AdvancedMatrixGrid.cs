/*
 * Holds a finished pivot matrix and turns it into the web result. Web builds one column per axis
 * column and measure pair, so the cells in each row must follow that same order, and Cells[i] must
 * belong to RowKeys[i].
 */
namespace WebRaporMotoru;

internal sealed record AdvancedMatrixCell(
    ReportAggregate? Number,
    bool Count,
    string? Key,
    bool Percent = false)
{
    /// <summary>
    /// Percent cells format the raw number as P2 in the report culture, so 0.1234 shows as about
    /// 12.34%. A missing Number shows as an empty string.
    /// </summary>
    public string Display => Percent ? Number?.Number.ToString("P2", ReportCulture.Current.Info) ?? ""
        : Number?.Display(Count) ?? "";
    internal MatrixCellColors? Colors { get; init; }
}

internal sealed record AdvancedMatrixAxisKey(string[] Labels, bool Grand, bool Subtotal);

internal sealed record AdvancedMatrixGrid(
    string Id,
    string[] RowNames,
    AdvancedMatrixAxisKey[] RowKeys,
    AdvancedMatrixAxisKey[] ColumnKeys,
    ReportMatrixMeasure[] Measures,
    AdvancedMatrixCell[][] Cells,
    int SourceRows,
    Dictionary<string, int[]> Orders)
{
    internal ReportMatrixColorLegend[] Legends { get; init; } = [];

    internal string MeasureHeading(int index)
    {
        // ElementAtOrDefault returns null past the end of Legends, so those measures use their
        // plain label. Otherwise a legend yields, say, "Sales (Low / High)".
        ReportMatrixColorLegend? legend = Legends.ElementAtOrDefault(index);
        return legend is null
            ? Measures[index].Label
            : $"{legend.Measure} ({string.Join(" / ", legend.Stops.Select(stop => stop.Label))})";
    }

    internal ReportMatrixResult Web() => new(new ReportMatrixWebView(
        Id,
        RowNames,
        ColumnKeys.SelectMany(column => Measures.Select(measure =>
            new ReportMatrixWebColumn(column.Labels, measure.Label, column.Grand))).ToArray(),
        RowKeys.Select((row, index) => new ReportMatrixWebRow(row.Labels, row.Grand,
            row.Subtotal, Cells[index].Select(cell => new ReportMatrixWebCell(
                cell.Display, cell.Key, cell.Colors?.Fill, cell.Colors?.Text)).ToArray())).ToArray(),
        SourceRows,
        Legends.Any(legend => legend is not null) ? Legends.OfType<ReportMatrixColorLegend>().ToArray() : null),
        Orders);
}
