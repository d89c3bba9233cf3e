/*
 * Holds chart categories, series and optional theme colors, and computes each value axis range
 * over that axis's series values and trendline endpoints.
 */
using System;
using System.Linq;

namespace WebRaporMotoru;

public sealed record ReportChartData(
    ReportChartCategory[] Categories,
    ReportChartValues[] Series,
    string[]? ThemeColors = null)
{
    internal ReportGanttTask[] Gantt { get; init; }

    /// <summary>
    /// X positions use each category's Number, else its one-based index.
    /// </summary>
    internal double[] TrendPositions => Categories.Select((category, index) => category.Number is decimal value ? (double)value : index + 1d).ToArray();

    internal (decimal Minimum, decimal Maximum) Range(ReportChartValueAxis axis)
    {
        var values = Series.Where(series => series.Axis == axis).SelectMany(series => series.Values).OfType<decimal>().ToList();
        foreach (var series in Series.Where(series => series.Axis == axis && series.Trendline))
            if (ReportChartTrend.Fit(TrendPositions, series.Values) is var (slope, intercept))
                values.AddRange(new[] { TrendPositions[0], TrendPositions[^1] }.Select(position => (decimal)(intercept + slope * position)));
        // Starting at zero keeps zero in range: values 3 to 8 give (0, 8).
        var minimum = 0m;
        var maximum = 0m;
        foreach (var value in values)
        {
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }
        // Equal bounds can only both be zero, e.g. no values, so this yields (0, 1).
        return (minimum, minimum == maximum ? 1 : maximum);
    }
}
