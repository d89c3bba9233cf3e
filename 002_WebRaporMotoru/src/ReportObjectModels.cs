/*
 * Immutable records that describe report contents: line, rectangle and subreport objects extending
 * ReportObject, gauge colour bands, Gantt column mappings, and chart series settings, with a
 * fallback display label for series.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportLineObject : ReportObject
{
    public ReportLineDirection Direction { get; init; }
}

public sealed record ReportRectangleObject : ReportObject
{
    public ReportShape Shape { get; init; }
}

public sealed record ReportSubreportObject : ReportObject
{
    public required string PageId { get; init; }
}

public sealed record ReportGaugeBand(decimal Upper, string Color);

public sealed record ReportGanttOptions(
    string StartColumn,
    string EndColumn,
    string? ProgressColumn = null,
    string? KeyColumn = null,
    string? PredecessorsColumn = null,
    bool ShadeWeekends = true);

/// <summary>
/// Form is left out of serialized JSON whenever it holds the default value of its enum type.
/// </summary>
public sealed record ReportChartSeries(
    string ValueColumn,
    ReportChartAggregation Aggregation = ReportChartAggregation.Sum,
    string? Name = null,
    ReportChartValueAxis Axis = ReportChartValueAxis.Primary,
    string? Color = null,
    bool ShowValues = false,
    bool Trendline = false,
    bool AverageLine = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    ReportChartSeriesForm Form = ReportChartSeriesForm.Automatic)
{
    /// <summary>
    /// A blank or whitespace Name falls back to a generated label, so ValueColumn "Tutar" with Sum
    /// gives "Tutar · Toplam". Count ignores the column and gives "Adet".
    /// </summary>
    internal string Label
        => string.IsNullOrWhiteSpace(Name)
            ? Aggregation switch
            {
                ReportChartAggregation.Average => ValueColumn + " · Ortalama",
                ReportChartAggregation.Count => "Adet",
                _ => ValueColumn + " · Toplam"
            }
            : Name;
}
