/*
 * Immutable records model a report grid: column weights, header and footer rows, one detail row,
 * and cells placed by column index with spans, formatting and rules.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportGridCell(
    int Column,
    ReportValueBinding? Value = null, string? ResourceId = null,
    int ColumnSpan = 1, int RowSpan = 1,
    ReportTextFormat Format = ReportTextFormat.General,
    ReportTextStyle? Style = null, string? Fill = null, string? Formula = null,
    Guid? StyleId = null, ReportGridCellRule[]? Rules = null)
{
    /// <summary>
    /// Redeclared so that a null Rules array is left out of the serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportGridCellRule[]? Rules { get; init; } = Rules;

    internal ReportStyleVersion? ResolvedStyle { get; init; }
}

public sealed record ReportGridRow(decimal Height, ReportGridCell[] Cells);

public sealed record ReportCellGrid(
    decimal[] Weights, ReportGridRow[] Header,
    ReportGridRow Detail, ReportGridRow[] Footer);
