/*
 * Declares the option sets used by report definitions. Every enum here carries a
 * JsonStringEnumConverter, so JSON reads and writes each value by its member name rather than by
 * its number. Renaming a member therefore changes the JSON it matches, while reordering members
 * changes only the integer values.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

[JsonConverter(typeof(JsonStringEnumConverter<ReportActionKind>))]
public enum ReportActionKind
{
    Report,
    Url,
    Bookmark,
}

/// <summary>
/// ReportAggregateFunction is a separate type from ReportChartAggregation. Sum, Average and Count
/// in one cannot be assigned to the other without a conversion, even though the names are the same.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReportAggregateFunction>))]
public enum ReportAggregateFunction
{
    Sum,
    Average,
    Minimum,
    Maximum,
    Count,
    CountRows,
    Median,
    StdDev,
    Variance,
    DistinctCount,
    First,
    Last,
    Mode,
    Product,
    Percentile,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportArchivePdfPolicy>))]
public enum ReportArchivePdfPolicy
{
    PdfA2b,
    SignedPdfA2b,
    TimestampedPdfA2b,
    LongTermPdfA2b,
    ArchivalPdfA2b,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportBandKind>))]
public enum ReportBandKind
{
    ReportTitle,
    PageHeader,
    DataHeader,
    Data,
    GroupHeader,
    GroupFooter,
    PageFooter,
    ReportSummary,
    DataFooter,
    Child,
    NoData,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartAggregation>))]
public enum ReportChartAggregation
{
    Sum,
    Average,
    Count,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartAxis>))]
public enum ReportChartAxis
{
    Category,
    Date,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartGrouping>))]
public enum ReportChartGrouping
{
    Clustered,
    Stacked,
    PercentStacked,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartLabelContent>))]
public enum ReportChartLabelContent
{
    Value,
    Percent,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartLegend>))]
public enum ReportChartLegend
{
    Auto,
    Top,
    Bottom,
    Left,
    Right,
    Hidden,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartNumberFormat>))]
public enum ReportChartNumberFormat
{
    Auto,
    Number,
    Try,
    Usd,
    Eur,
    Percent,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartSeriesForm>))]
public enum ReportChartSeriesForm
{
    Automatic,
    Column,
    Area,
    Line,
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartTheme>))]
public enum ReportChartTheme
{
    Classic,
    Ocean,
    Earth,
}
