/*
 * Holds one sort key: a data source's column and its direction.
 */
namespace WebRaporMotoru;

/// <summary>
/// Sorting is ascending unless Descending is set to true.
/// </summary>
public sealed record ReportSortDefinition(string DataSourceId, string Column, bool Descending = false);
