/*
 * Column definitions with string-array rows; optional Images are keyed by the row arrays
 * themselves.
 */
namespace WebRaporMotoru;

public sealed record ReportDataSet(
    ReportColumnDefinition[] Columns,
    IReadOnlyList<string[]> Rows)
{
    public IReadOnlyDictionary<string[], Dictionary<string, string>>? Images { get; init; }
}
