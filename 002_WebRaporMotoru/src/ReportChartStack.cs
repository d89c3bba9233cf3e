/*
 * Computes the value ranges that stacked and waterfall charts draw. Active decides whether
 * stacking applies, Layout stacks each primary-axis series per category, and WaterfallLayout turns
 * the first series into running-total steps; both return one range array per series.
 */
namespace WebRaporMotoru;

internal static class ReportChartStack
{
    internal static bool Active(ReportChartObject chart) =>
        chart.Grouping != default &&
        chart.ChartType is ReportChartType.Column or ReportChartType.Bar or ReportChartType.Area;

    internal static (decimal From, decimal To)[][] WaterfallLayout(ReportChartData data)
    {
        // Only the first series is read, and its last value is not added but replaced by a total
        // bar from zero: values 5, -2, 9 give (0,5), (3,5), then (0,3).
        var values = data.Series[0].Values;
        var layout = new (decimal, decimal)[values.Length];
        decimal accumulated = 0;
        for (var index = 0; index < values.Length - 1; index++)
        {
            var next = accumulated + (values[index] ?? 0);
            // Min and Max keep From at or below To, so a falling step still spans its lower to
            // upper edge.
            layout[index] = (Math.Min(accumulated, next), Math.Max(accumulated, next));
            accumulated = next;
        }
        layout[^1] = (0m, accumulated);
        return [layout];
    }

    internal static (decimal From, decimal To)[][] Layout(ReportChartObject chart, ReportChartData data)
    {
        bool percent = chart.Grouping == ReportChartGrouping.PercentStacked;
        var positive = new decimal[data.Categories.Length];
        var negative = new decimal[data.Categories.Length];
        var totals = Enumerable.Range(0, data.Categories.Length).Select(index => data.Series
                .Where(series => series.Axis == ReportChartValueAxis.Primary)
                .Sum(series => series.Values[index] ?? 0m))
            .ToArray();
        // Other-axis series yield null so indexes still match data.Series; the inner ToArray
        // finishes each series before the next, so stacks grow in series order.
        return data.Series.Select(series =>
        {
            if (series.Axis != ReportChartValueAxis.Primary)
            {
                return null;
            }
            return series.Values.Select((value, index) =>
            {
                var amount = value ?? 0m;
                if (percent)
                {
                    // Totals sum signed values: 3 and 1 give shares 0.75 and 0.25, stacked as
                    // (0,0.75) and (0.75,1); a zero total gives 0.
                    amount = totals[index] == 0 ? 0 : amount / totals[index];
                }
                if (amount >= 0)
                {
                    var start = positive[index];
                    positive[index] += amount;
                    return (start, positive[index]);
                }
                var end = negative[index];
                negative[index] += amount;
                // Negative amounts grow a separate stack downward from zero and come back as
                // (lower, upper).
                return (negative[index], end);
            }).ToArray();
        }).ToArray()!;
    }
}
