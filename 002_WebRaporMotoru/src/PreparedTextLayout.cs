/*
 * Immutable records carrying positioned text lines with optional spans, a text layout with its
 * required height and font scale, and chart category and series data.
 */
using System;

namespace WebRaporMotoru;

public sealed record PreparedTextLine(string Text, decimal X, decimal Y, decimal Width,
    decimal Top = 0m, decimal Height = 0m, PreparedTextSpan[] Spans = null);

public sealed record PreparedTextLayout(decimal RequiredHeight, PreparedTextLine[] Lines, double FontScale = 1d);

public sealed record ReportChartCategory(string Label, DateOnly? Date = null, decimal? Number = null, decimal? Upper = null);
/// <summary>
/// Values and Sizes hold nullable decimals, so a single point may carry no value.
/// </summary>
public sealed record ReportChartValues(string Label, ReportChartAggregation Aggregation, decimal?[] Values,
    ReportChartValueAxis Axis = ReportChartValueAxis.Primary, string Color = null, bool ShowValues = false,
    decimal?[] Sizes = null, bool Hidden = false, bool Trendline = false, int? AverageOf = null,
    ReportChartSeriesForm Form = ReportChartSeriesForm.Automatic);
