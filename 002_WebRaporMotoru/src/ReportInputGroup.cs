/*
 * Bundles one group's key values, its input document and row count.
 */
namespace WebRaporMotoru;

public sealed record ReportInputGroup(
    IReadOnlyDictionary<string, string> Key,
    ReportInputDocument Document,
    int RowCount);
