/*
 * Builds gauge bands as consecutive ranges from the primary axis minimum to its maximum, places a
 * value on that range clamped to 0–1, and formats band labels.
 */
namespace WebRaporMotoru;

/// <summary>Gösterge grafiği: bant aralıkları, konum ve etiketler.</summary>
internal static class ReportChartGauge
{
    internal const string Remainder = "#d9dee5";
    internal const double Hole = 0.62;

    internal static (decimal Lower, decimal Upper, string Color)[] Bands(ReportChartObject chart, ReportChartData data)
    {
        var bands = new List<(decimal Lower, decimal Upper, string Color)>();
        var lower = chart.PrimaryAxisMin!.Value;
        foreach (var band in chart.GaugeBands)
        {
            bands.Add((lower, band.Upper, band.Color));
            lower = band.Upper;
        }
        // A gap left below the axis maximum is filled up to it, in the series color when no bands
        // are set and otherwise in the Remainder color: min 0, uppers 30 and 70, max 100 give
        // 0–30, 30–70, 70–100.
        if (lower < chart.PrimaryAxisMax!.Value) bands.Add((lower, chart.PrimaryAxisMax.Value, bands.Count == 0 ? ReportChartAppearance.SeriesColor(chart, data, data.Series[0], 0) : Remainder));
        return bands.ToArray();
    }

    internal static double Fraction(ReportChartObject chart, decimal value)
        => Math.Clamp((double)(value - chart.PrimaryAxisMin!.Value) / (double)(chart.PrimaryAxisMax!.Value - chart.PrimaryAxisMin.Value), 0d, 1d);

    internal static string Label(ReportChartObject chart, decimal value)
    {
        var format = ReportChartAppearance.FormatCode(chart.PrimaryNumberFormat);
        // Without a number format code, values show grouped with up to two decimals.
        return format is null ? ((double)value).ToString("#,0.##", ReportChartAppearance.Turkish) : ((double)value).ToString(format, ReportChartAppearance.Turkish);
    }

    internal static string Range((decimal Lower, decimal Upper, string Color) band, ReportChartObject chart)
        => Label(chart, band.Lower) + " – " + Label(chart, band.Upper);
}
