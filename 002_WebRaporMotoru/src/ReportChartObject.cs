/*
 * Describes one chart placed in a report as an immutable record that System.Text.Json reads and
 * writes. The primary series is kept as flat properties beside the AdditionalSeries array. The
 * internal Series view merges them so callers see every series in one sequence, primary first.
 * DisplayTitle builds on Series to pick a caption when no explicit title is set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportChartObject : ReportObject
{
    public required ReportChartType ChartType { get; init; }

    public required string DataSourceId { get; init; }

    public required string CategoryColumn { get; init; }

    public string ValueColumn { get; init; } = "Value";

    public string SeriesName { get; init; } = "Value";

    public ReportChartValueAxis SeriesAxis { get; init; }

    /// <summary>
    /// Left out of written JSON while it holds the enum's default value, so charts that never set a
    /// form serialize without this key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReportChartSeriesForm SeriesForm { get; init; }

    public string? SeriesColor { get; init; }

    public bool ShowValues { get; init; }

    public ReportChartAxis Axis { get; init; }

    public ReportChartAggregation Aggregation { get; init; }

    public ReportChartSeries[] AdditionalSeries { get; init; } = [];

    public string? Title { get; init; }

    public string? CategoryAxisTitle { get; init; }

    public string? PrimaryAxisTitle { get; init; }

    public string? SecondaryAxisTitle { get; init; }

    public ReportChartNumberFormat PrimaryNumberFormat { get; init; } = ReportChartNumberFormat.Auto;

    public ReportChartNumberFormat SecondaryNumberFormat { get; init; } = ReportChartNumberFormat.Auto;

    public ReportChartLegend Legend { get; init; } = ReportChartLegend.Auto;

    public ReportChartGrouping Grouping { get; init; } = ReportChartGrouping.Clustered;

    public string? SizeColumn { get; init; }

    public decimal? BinWidth { get; init; }

    public bool SeriesTrendline { get; init; }

    public bool SeriesAverageLine { get; init; }

    public ReportChartLabelContent LabelContent { get; init; } = ReportChartLabelContent.Value;

    public int? LabelDecimals { get; init; }

    public bool HideGridlines { get; init; }

    public decimal? PrimaryAxisMin { get; init; }
    public decimal? PrimaryAxisMax { get; init; }

    public decimal? SecondaryAxisMin { get; init; }
    public decimal? SecondaryAxisMax { get; init; }

    public bool PrimaryLogarithmic { get; init; }
    public bool SecondaryLogarithmic { get; init; }

    public int Explosion { get; init; }

    public bool GaugeFull { get; init; }

    public ReportGaugeBand[] GaugeBands { get; init; } = [];

    /// <summary>
    /// Omitted from written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportGanttOptions? Gantt { get; init; }

    public ReportChartTheme Theme { get; init; } = ReportChartTheme.Classic;

    public string? CustomThemeId { get; init; }

    public bool IncludeInExcel { get; init; }

    /// <summary>
    /// Rebuilds the primary series from the flat properties on each read of this property and
    /// yields it before the AdditionalSeries entries. With two additional series the sequence has
    /// three items, and it is never empty.
    /// </summary>
    internal IEnumerable<ReportChartSeries> Series => AdditionalSeries.Prepend(
        new ReportChartSeries(
            ValueColumn,
            Aggregation,
            SeriesName,
            SeriesAxis,
            SeriesColor,
            ShowValues,
            SeriesTrendline,
            SeriesAverageLine,
            SeriesForm));

    /// <summary>
    /// A whitespace-only Title counts as missing. A Gantt chart then falls back to a fixed caption,
    /// and any other chart to the primary series' label. First cannot fail because Series always
    /// holds the primary series.
    /// </summary>
    internal string DisplayTitle => !string.IsNullOrWhiteSpace(Title)
        ? Title!
        : ChartType == ReportChartType.Gantt
            ? "Görev zaman çizelgesi"
            : Series.First().Label;
}
