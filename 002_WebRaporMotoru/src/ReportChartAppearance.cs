/*
 * Decides how charts look: which chart types count as circular or single-series, how each series
 * is drawn, which colour each series or point gets, where the legend goes, and which number format
 * codes to use. Colour methods fall back to PaletteColor. Format codes build up in layers, from
 * NumberFormat and FormatCode to ValueFormatCode to LabelFormatCode. FormatValue then applies the
 * final code with the tr-TR culture.
 */
using System.Globalization;

namespace WebRaporMotoru;

// Grafiklerin görünüm kararları tek yerde toplanır; böylece her çıktı
// aynı palet, aynı seri biçimi ve aynı sayı biçimini paylaşır.
internal static class ReportChartAppearance
{
    /// <summary>
    /// FormatValue uses this culture, so grouped values come out in Turkish style, e.g. 1234.5
    /// becomes "1.234,50".
    /// </summary>
    internal static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Each palette has twelve entries, and PaletteColor cycles through them by index.
    /// </summary>
    private static readonly string[] Classic = { "#225fb7", "#147d74", "#ba5822", "#8559a8", "#b53b59", "#416c30", "#336889", "#885e34", "#68769e", "#27764b", "#a95c2c", "#875582" };
    private static readonly string[] Ocean = { "#176b87", "#007f86", "#3656a3", "#6954a5", "#38677c", "#257952", "#ad5279", "#417b23", "#245eaa", "#796889", "#3e8580", "#37614c" };
    private static readonly string[] Earth = { "#9d4429", "#556b36", "#895085", "#956720", "#285f60", "#a34258", "#546a93", "#806438", "#677939", "#ab563c", "#7f5a9a", "#406d58" };

    internal static bool Circular(ReportChartObject chart)
        => chart.ChartType is ReportChartType.Pie or ReportChartType.Doughnut;

    internal static bool SingleSeries(ReportChartObject chart)
        => chart.ChartType is ReportChartType.Radar or ReportChartType.Funnel or ReportChartType.Candlestick
            or ReportChartType.Gauge;

    /// <summary>
    /// Precedence: an average series is a line; an explicit form is kept; Automatic gives a line on
    /// the secondary axis or in a line chart, an area in an area chart, and a column otherwise.
    /// </summary>
    internal static ReportChartSeriesForm SeriesForm(ReportChartObject chart, ReportChartValues series)
        => series.AverageOf is not null ? ReportChartSeriesForm.Line
            : series.Form == ReportChartSeriesForm.Automatic
            ? series.Axis == ReportChartValueAxis.Secondary || chart.ChartType == ReportChartType.Line ? ReportChartSeriesForm.Line
                : chart.ChartType == ReportChartType.Area ? ReportChartSeriesForm.Area : ReportChartSeriesForm.Column
            : series.Form;

    /// <summary>
    /// An explicit series colour wins; otherwise the colour comes from the palette by series index.
    /// </summary>
    internal static string SeriesColor(ReportChartObject chart, ReportChartData data, ReportChartValues series, int index)
        => series.Color ?? PaletteColor(chart, data, index);

    // Dairesel grafikte aynı seri rengi dilimlere, sırayla açılıp koyulaşan
    // tonlarla yayılır; böylece yan yana gelen dilimler birbirinden seçilebilir.
    internal static string PointColor(ReportChartObject chart, ReportChartData data, ReportChartValues series, int point)
    {
        var color = series.Color;
        if (color is null)
        {
            // Without a series colour, each point takes its own palette entry by point index.
            return PaletteColor(chart, data, point);
        }

        if (!Circular(chart) || point == 0)
        {
            return color;
        }

        // Odd points lighten toward 255 and even points darken toward 0, by an eighth more every
        // two points. Point 1 moves a channel of 64 to 64+(255-64)/8, which rounds to 88 (0x58).
        // Shade reads the two hex digits at offsets 1, 3 and 5, so the colour must be in #RRGGBB
        // form.
        var toward = point % 2 == 1 ? 255 : 0;
        var fraction = ((point + 1) / 2) / 8.0;
        int Shade(int offset) => (int)Math.Round(int.Parse(color.AsSpan(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) + ((toward - int.Parse(color.AsSpan(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) * fraction));
        return $"#{Shade(1):X2}{Shade(3):X2}{Shade(5):X2}";
    }

    internal static string PaletteColor(ReportChartObject chart, ReportChartData data, int index)
    {
        // Data-supplied theme colours override the chart theme, and any theme not matched here
        // uses Classic.
        var palette = data.ThemeColors ?? chart.Theme switch
        {
            ReportChartTheme.Ocean => Ocean,
            ReportChartTheme.Earth => Earth,
            _ => Classic,
        };
        // The modulo wraps indexes, so with twelve colours index 13 reuses entry 1.
        return palette[index % palette.Length];
    }

    /// <summary>
    /// Auto resolves in order: circular charts go right, bubble and scatter go bottom, gauges are
    /// hidden, and others go bottom only with several entries or a date axis.
    /// </summary>
    internal static ReportChartLegend Legend(ReportChartObject chart, ReportChartData data)
        => chart.Legend != ReportChartLegend.Auto
            ? chart.Legend
            : Circular(chart) ? ReportChartLegend.Right
            : chart.ChartType is ReportChartType.Bubble or ReportChartType.Scatter ? ReportChartLegend.Bottom
            : chart.ChartType == ReportChartType.Gauge ? ReportChartLegend.Hidden
            : LegendEntryCount(data) > 1 || chart.Axis == ReportChartAxis.Date ? ReportChartLegend.Bottom
            : ReportChartLegend.Hidden;

    // Eğilim çizgileri de lejantta yer aldığından, gizli olmayan serilerle
    // birlikte sayılır.
    internal static int LegendEntryCount(ReportChartData data)
        => data.Series.Count(series => !series.Hidden) + data.Series.Count(series => series.Trendline);

    /// <summary>
    /// Rising and falling candles use palette entries 1 and 4 of the same palette the series use.
    /// </summary>
    internal static (string Rising, string Falling) CandleColors(ReportChartObject chart, ReportChartData data)
        => (PaletteColor(chart, data, 1), PaletteColor(chart, data, 4));

    internal static string TrendLabel(ReportChartValues series) => $"Doğrusal ({series.Label})";

    internal static ReportChartNumberFormat NumberFormat(ReportChartObject chart, ReportChartValueAxis axis)
        => axis == ReportChartValueAxis.Secondary ? chart.SecondaryNumberFormat : chart.PrimaryNumberFormat;

    internal static string? FormatCode(ReportChartNumberFormat format)
        => format switch
        {
            ReportChartNumberFormat.Number => "#,##0.00",
            ReportChartNumberFormat.Try => "#,##0.00 \"₺\"",
            ReportChartNumberFormat.Usd => "#,##0.00 \"$\"",
            ReportChartNumberFormat.Eur => "#,##0.00 \"€\"",
            ReportChartNumberFormat.Percent => "0.00%",
            _ => null,
        };

    /// <summary>
    /// The axis format wins; without one, Count aggregations get whole numbers and everything else
    /// gets two decimals.
    /// </summary>
    internal static string ValueFormatCode(ReportChartObject chart, ReportChartValues series)
        => FormatCode(NumberFormat(chart, series.Axis))
            ?? (series.Aggregation == ReportChartAggregation.Count ? "#,##0" : "#,##0.00");

    // Etiket ondalığı ana biçimin sembol ve binlik ayıracını korur; yalnızca
    // gösterilen kesir uzunluğu değişir.
    internal static string LabelFormatCode(ReportChartObject chart, ReportChartValues series)
    {
        var format = ValueFormatCode(chart, series);
        if (chart.LabelDecimals is not { } decimals)
        {
            return format;
        }

        // With 3 decimals, "#,##0.00 \"₺\"" becomes "#,##0.000 \"₺\""; with 0 it becomes "#,##0
        // \"₺\"". The whole-number count code has no ".00", so the fraction is appended after
        // "#,##0" instead.
        var fraction = decimals == 0 ? "" : "." + new string('0', decimals);
        return format.Contains(".00", StringComparison.Ordinal)
            ? format.Replace(".00", fraction, StringComparison.Ordinal)
            : format.Replace("#,##0", "#,##0" + fraction, StringComparison.Ordinal);
    }

    internal static string PercentFormatCode(ReportChartObject chart)
    {
        // Without LabelDecimals the result is "0.0%"; with 0 decimals it is "0%".
        var decimals = chart.LabelDecimals ?? 1;
        return "0" + (decimals == 0 ? "" : "." + new string('0', decimals)) + "%";
    }

    internal static string FormatValue(ReportChartObject chart, ReportChartValues series, decimal value)
        => value.ToString(LabelFormatCode(chart, series), Turkish);
}
