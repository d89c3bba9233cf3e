/*
 * Builds value-axis scales and trend helpers. For takes an axis's bounds from user limits, from
 * powers of ten on logarithmic axes, or from automatic rules per chart type. The resulting
 * ReportChartScale maps values to 0–1 positions and lists ticks, and ReportChartTrend fits a
 * least-squares line and averages a series.
 */
namespace WebRaporMotoru;

/// <summary>Ölçek: çizimden bağımsız, eksen sınırları ve işaret değerleri.</summary>
internal sealed record ReportChartScale(decimal Min, decimal Max, bool Percent = false, bool Log = false)
{
    /// <summary>[0,1]'de konum; logaritmikte aynı aralıkta oran eşit aralıkta aralık olur.</summary>
    internal double Fraction(decimal value) => Log
        ? value <= 0 ? 0d : Math.Clamp((Math.Log10((double)value) - Math.Log10((double)Min)) / (Math.Log10((double)Max) - Math.Log10((double)Min)), 0d, 1d)
        : Math.Clamp(((double)value - (double)Min) / ((double)Max - (double)Min), 0d, 1d);

    /// <summary>
    /// Linear axes get five ticks at quarters of the range; log axes step by whole decades, with
    /// the step widening past six decades: Min 1 and Max 10^8 give step 2 and ticks 1, 100, 10^4,
    /// 10^6, 10^8.
    /// </summary>
    internal decimal[] Ticks
    {
        get
        {
            if (!Log) return [.. Enumerable.Range(0, 5).Select(tick => Min + (Max - Min) * tick / 4)];
            var decades = (int)Math.Round(Math.Log10((double)Max) - Math.Log10((double)Min));
            var step = Math.Max(1, (decades + 5) / 6);
            return [.. Enumerable.Range(0, decades / step + 1).Select(tick => Min * Power(tick * step))];
        }
    }

    internal static decimal Power(double exponent) => (decimal)Math.Pow(10d, exponent);

    /// <summary>
    /// Logaritmik eksende sınırlar onun kuvvetlerine yuvarlanır; aksi halde girilen sınırlar
    /// otomatik ölçeğin yerine geçer.
    /// </summary>
    internal static ReportChartScale For(ReportChartObject chart, ReportChartData data, ReportChartValueAxis axis = ReportChartValueAxis.Primary)
    {
        var secondary = axis == ReportChartValueAxis.Secondary;
        var requestedMinimum = secondary ? chart.SecondaryAxisMin : chart.PrimaryAxisMin;
        var requestedMaximum = secondary ? chart.SecondaryAxisMax : chart.PrimaryAxisMax;
        if (secondary ? chart.SecondaryLogarithmic : chart.PrimaryLogarithmic)
        {
            var values = data.Series.Where(series => series.Axis == axis).SelectMany(series => series.Values).OfType<decimal>().DefaultIfEmpty(1m).ToArray();
            // Requested limits are also rounded outward to powers of ten, and an axis with no
            // values defaults to 1. Example: values 3 to 450 give 1 to 1000, and a lone 100 widens
            // to 100 to 1000.
            var lower = Power(Math.Floor(Math.Log10((double)(requestedMinimum ?? values.Min()))));
            var upper = Power(Math.Ceiling(Math.Log10((double)(requestedMaximum ?? values.Max()))));
            return new ReportChartScale(lower, upper <= lower ? lower * 10m : upper, false, true);
        }
        var automatic = Automatic(chart, data, axis);
        if (requestedMinimum is null && requestedMaximum is null) return automatic;
        var low = requestedMinimum ?? automatic.Min;
        var high = requestedMaximum ?? automatic.Max;
        // A lone requested limit can cross the automatic other end: a minimum of 50 with an
        // automatic maximum of 40 throws.
        if (low >= high) throw new InvalidDataException($"Grafik eksen sınırları çakışıyor: alt sınır {low:0.########}, üst sınır {high:0.########}. Diğer sınırı da girin.");
        return new ReportChartScale(low, high, false, false);
    }

    private static ReportChartScale Automatic(ReportChartObject chart, ReportChartData data, ReportChartValueAxis axis)
    {
        if (axis == ReportChartValueAxis.Primary && ReportChartStack.Active(chart))
        {
            if (chart.Grouping == ReportChartGrouping.PercentStacked) return new ReportChartScale(0m, 1m, true, false);
            // Only the (Visible, Drawn) slot arrays count, using both ends of each slot; the lower
            // bound never rises above zero, so zero stays on the axis.
            var bounds = ReportChartStack.Layout(chart, data).OfType<(decimal Visible, decimal Drawn)[]>()
                .SelectMany(slots => slots).SelectMany(slot => new[] { slot.Visible, slot.Drawn }).ToArray();
            var lower = Math.Min(0m, bounds.Min());
            var upper = bounds.Max();
            return new ReportChartScale(lower, lower == upper ? 1m : upper, false, false);
        }
        if (chart.ChartType == ReportChartType.Waterfall)
        {
            // A top of zero falls back to 1 so the range is never empty.
            var top = ReportChartStack.WaterfallLayout(data)[0].Max(step => step.Item2);
            return new ReportChartScale(0m, top == 0m ? 1m : top, false, false);
        }
        if (chart.ChartType == ReportChartType.Candlestick) return Candles(data);
        var (lower2, upper2) = data.Range(axis);
        return new ReportChartScale(lower2, upper2, false, false);
    }

    /// <summary>Mum grafiği için tüm değerleri kapsayan, dört eşit adımlı yuvarlak ölçek.</summary>
    private static ReportChartScale Candles(ReportChartData data)
    {
        var values = data.Series.SelectMany(series => series.Values).OfType<decimal>().ToArray();
        var low = values.Min();
        var high = values.Max();
        // Step is a quarter of the range, or for flat data a tenth of its size but at least 1;
        // magnitude is the power of ten at or below it.
        var span = high == low ? Math.Max(Math.Abs(low) / 10m, 1m) : (high - low) / 4m;
        var magnitude = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)span)));
        (decimal Step, decimal Lower) pick = default;
        // Multipliers rise until four steps from the floored low reach the high, and otherwise the
        // last one is kept: 12 to 87 gives span 18.75, magnitude 10, step 25 and a scale of 0 to
        // 100.
        foreach (var multiplier in new[] { 1m, 2m, 2.5m, 5m, 10m, 20m })
        {
            var step = multiplier * magnitude;
            var lower = Math.Floor(low / step) * step;
            pick = (step, lower);
            if (lower + 4 * step >= high) break;
        }
        return new ReportChartScale(pick.Lower, pick.Lower + 4 * pick.Step, false, false);
    }
}

internal static class ReportChartTrend
{
    internal static (double Slope, double Intercept)? Fit(IReadOnlyList<double> x, IReadOnlyList<decimal?> y)
    {
        // Zip stops at the shorter list and points without y are dropped; fewer than two points or
        // all-equal x give null. Example: (0,1), (1,3), (2,5) give slope 2 and intercept 1.
        var points = x.Zip(y).Where(point => point.Second.HasValue).Select(point => (point.First, (double)point.Second!.Value)).ToArray();
        if (points.Length < 2) return null;
        var meanX = points.Average(point => point.First);
        var meanY = points.Average(point => point.Item2);
        var spread = points.Sum(point => (point.First - meanX) * (point.First - meanX));
        if (spread == 0) return null;
        var slope = points.Sum(point => (point.First - meanX) * (point.Item2 - meanY)) / spread;
        return (slope, meanY - slope * meanX);
    }

    internal static decimal? Average(ReportChartValues series)
    {
        // Nulls are skipped, and a series with no values gives null.
        var values = series.Values.OfType<decimal>().ToArray();
        return values.Length == 0 ? null : values.Average();
    }
}
