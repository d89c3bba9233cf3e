/*
 * Reshapes a chart's data into the helper series the Excel drawing needs for funnel, bubble, gauge
 * and waterfall charts. Prepare reads the first series and returns a copy of the data record with
 * new series, plus new categories for gauges. It uses ReportChartGauge for bands and
 * ReportChartStack for waterfall bases, and other types come back unchanged.
 */
namespace WebRaporMotoru;

/// <summary>Grafik verisini Excel çiziminin beklediği yardımcı serilere hazırlar.</summary>
internal static class ReportChartExport
{
    /// <summary>Şelale dört, Gantt üç, huni/kabarcık/gösterge iki seriyle çizilir.</summary>
    internal static int SeriesCount(ReportChartObject chart) => chart.ChartType == ReportChartType.Waterfall ? 4
        : chart.ChartType == ReportChartType.Gantt ? 3
        : chart.ChartType is ReportChartType.Funnel or ReportChartType.Bubble or ReportChartType.Gauge ? 2
        : chart.ChartType == ReportChartType.Histogram ? 1
        : 1 + chart.AdditionalSeries.Length + chart.Series.Count(series => series.AverageLine);

    /// <summary>
    /// Rise uses palette slot 1 and fall uses slot 4; the total keeps the first series' own color
    /// or falls back to slot 0.
    /// </summary>
    internal static (string Rise, string Fall, string Total) WaterfallColors(ReportChartObject chart, ReportChartData data)
        => (ReportChartAppearance.PaletteColor(chart, data, 1), ReportChartAppearance.PaletteColor(chart, data, 4), data.Series[0].Color ?? ReportChartAppearance.PaletteColor(chart, data, 0));

    internal static ReportChartData Prepare(ReportChartObject chart, ReportChartData data)
    {
        // This is read before the switch, so data needs at least one series for every chart type.
        var source = data.Series[0];
        switch (chart.ChartType)
        {
            case ReportChartType.Funnel:
            {
                // The spacer stacks before each bar at half its gap to the largest value, with
                // missing values counted as zero: largest 100 and value 60 give a spacer of 20,
                // which centers the bar.
                var largest = source.Values.Max(value => value.GetValueOrDefault());
                return data with
                {
                    Series = new ReportChartValues[]
                    {
                        new ReportChartValues("Boşluk", source.Aggregation, source.Values.Select(value => (decimal?)((largest - value.GetValueOrDefault()) / 2)).ToArray(), ReportChartValueAxis.Primary, null, false, null, true, false, null, ReportChartSeriesForm.Automatic),
                        source
                    }
                };
            }
            // The second series carries the bubble sizes and is named after the size column.
            case ReportChartType.Bubble:
                return data with
                {
                    Series = new ReportChartValues[]
                    {
                        source,
                        new ReportChartValues(chart.SizeColumn, ReportChartAggregation.Sum, source.Sizes, ReportChartValueAxis.Primary, null, false, null, true, false, null, ReportChartSeriesForm.Automatic)
                    }
                };
            case ReportChartType.Gauge:
            {
                var bands = ReportChartGauge.Bands(chart, data);
                // If the bands cover exactly min to max, a trailing spacer equal to the span gives
                // them half of the slice total, and span/3 gives them three quarters: 0 to 100
                // gives 100 against 100, or 100 against 33.3.
                var span = chart.PrimaryAxisMax!.Value - chart.PrimaryAxisMin!.Value;
                // The value series puts the reading in the first slot and one null per band after
                // it, so its length matches the categories.
                return data with
                {
                    Categories = [.. bands.Select(band => new ReportChartCategory(ReportChartGauge.Range(band, chart), null, null, null)), new ReportChartCategory("Boşluk", null, null, null)],
                    Series = new ReportChartValues[]
                    {
                        new ReportChartValues("Aralık", source.Aggregation, [.. bands.Select(band => (decimal?)(band.Upper - band.Lower)), chart.GaugeFull ? span / 3 : span], ReportChartValueAxis.Primary, ReportChartAppearance.SeriesColor(chart, data, source, 0), false, null, false, false, null, ReportChartSeriesForm.Automatic),
                        source with { Values = [source.Values[0], .. Enumerable.Repeat<decimal?>(null, bands.Length)] }
                    }
                };
            }
            case ReportChartType.Waterfall:
            {
                var steps = ReportChartStack.WaterfallLayout(data)[0];
                // The last category is the total and gets no base; earlier ones split by sign.
                // Example: values 10, -4, 6 give rise 10, fall 4 and total 6.
                var total = data.Categories.Length - 1;
                var colors = WaterfallColors(chart, data);
                decimal?[] Column(Func<int, decimal?> value) => Enumerable.Range(0, data.Categories.Length).Select(value).ToArray();
                return data with
                {
                    Series = new ReportChartValues[]
                    {
                        new ReportChartValues("Taban", source.Aggregation, Column(index => index == total ? null : steps[index].Item1), ReportChartValueAxis.Primary, null, false, null, true, false, null, ReportChartSeriesForm.Automatic),
                        new ReportChartValues("Artış", source.Aggregation, Column(index => index < total && source.Values[index] > 0 ? source.Values[index] : null), ReportChartValueAxis.Primary, colors.Rise, source.ShowValues, null, false, false, null, ReportChartSeriesForm.Automatic),
                        new ReportChartValues("Azalış", source.Aggregation, Column(index => index < total && source.Values[index] < 0 ? -source.Values[index] : null), ReportChartValueAxis.Primary, colors.Fall, source.ShowValues, null, false, false, null, ReportChartSeriesForm.Automatic),
                        new ReportChartValues("Toplam", source.Aggregation, Column(index => index == total ? source.Values[index] : null), ReportChartValueAxis.Primary, colors.Total, source.ShowValues, null, false, false, null, ReportChartSeriesForm.Automatic)
                    }
                };
            }
            default:
                return data;
        }
    }
}
