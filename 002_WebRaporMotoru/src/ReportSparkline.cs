/*
 * Turns a sparkline object and a numeric series into an SVG group: a line, columns or win/loss
 * bars in a miniature chart. Draw is the only entry point. It insets a plot area from the object's
 * width and height and stores the kind and point count as data attributes. It then hands the
 * series and plot to one shape builder, and each builder emits its elements through the shared
 * Axis and Bar helpers. Every coordinate passes through N, so attribute text has at most three
 * decimals.
 */
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>
/// Renders compact trend, throughput or outcome detail near a value.
/// </summary>
public sealed record ReportSparklineObject : ReportObject
{
    /// <summary>Sparkline configuration.</summary>
    public required ReportSparkline Sparkline { get; init; }
}

/// <summary>Sparkline configuration, values from source presentation.</summary>
public sealed record ReportSparkline
{
    /// <summary>
    /// Data source from which values are drawn.
    /// </summary>
    public required string DataSourceId { get; init; }
    /// <summary>Column containing the sparkline values.</summary>
    public required string ValueColumn { get; init; }
    /// <summary>
    /// Column of the source by which values are grouped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KeyColumn { get; init; }
    /// <summary>
    /// Current-row column compared with <see cref="KeyColumn"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MatchColumn { get; init; }
    /// <summary>Shape of the miniature chart.</summary>
    public ReportSparklineKind Kind { get; init; }
    /// <summary>Color of a normal value or line.</summary>
    public string Color { get; init; } = "#2f6fdb";
    /// <summary>Color for a negative bar or the low marker.</summary>
    public string NegativeColor { get; init; } = "#d64545";
    /// <summary>Line thickness in millimeters.</summary>
    public decimal LineWidth { get; init; } = 0.25m;
    /// <summary>
    /// Draws point marks on a line, highlighting the maximum and the minimum.
    /// </summary>
    public bool Markers { get; init; }

    /// <summary>Minimum size rejecting unreadable geometry.</summary>
    internal const decimal MinSize = 3m;
    /// <summary>Element cap rejecting a disproportionately long source.</summary>
    internal const int MaxPoints = 500;
    /// <summary>Color of the high marker.</summary>
    internal const string HighColor = "#1e8449";
}

/// <summary>
/// Turns a sparkline object and its series into SVG elements; it holds no state between calls.
/// </summary>
internal static class ReportSparklineDrawing
{
    /// <summary>
    /// Gray used for both the dashed empty-series line and the solid zero line.
    /// </summary>
    private const string AxisColor = "#9aa0a6";
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Rounds to three decimal places before the shared formatter runs, so fractional coordinates
    /// stay short.
    /// </summary>
    private static string N(decimal value)
        => ReportObjectDrawing.N(decimal.Round(value, 3));
    internal static XElement Draw(ReportSparklineObject item, decimal[] series)
    {
        ReportSparkline sl = item.Sparkline;
        // Padding is a sixth of the shorter side, capped at 0.8; for 30 by 6 that gives 1, capped
        // to 0.8, leaving a 28.4 by 4.4 plot.
        decimal pad = Math.Min(0.8m, Math.Min(item.Width, item.Height) / 6m);
        Plot plot = new(pad, pad, item.Width - 2m * pad, item.Height - 2m * pad);
        XElement chart = new(Svg + "g",
            new XAttribute("data-report-sparkline", sl.Kind.ToString().ToLowerInvariant()),
            new XAttribute("data-points", series.Length));
        // An empty series gets a dashed line at mid-height instead of a chart, so the builders
        // below can assume at least one value.
        if (series.Length == 0)
        {
            chart.Add(Axis(plot, plot.Top + plot.Height / 2, true));
            return chart;
        }
        switch (sl.Kind)
        {
            case ReportSparklineKind.Line:
                chart.Add(Line(sl, series, plot));
                break;
            case ReportSparklineKind.Column:
                chart.Add(Columns(sl, series, plot));
                break;
            // Any kind other than Line or Column falls through to win/loss.
            default:
                chart.Add(WinLoss(sl, series, plot));
                break;
        }
        return chart;
    }
    private static XElement Axis(Plot plot, decimal y, bool dashed)
    {
        // The line always spans the full plot width; only its height varies.
        XElement line = new(Svg + "line", new XAttribute("x1",
            N(plot.Left)),
            new XAttribute("x2", N(plot.Left + plot.Width)), new XAttribute("y1", N(y)), new XAttribute("y2", N(y)),
            new XAttribute("stroke", AxisColor), new XAttribute("stroke-width", "0.15"),
            new XAttribute("data-report-axis", dashed ? "empty" : "zero"));
        if (dashed)
            line.Add(new XAttribute("stroke-dasharray", "0.6 0.6"));
        return line;
    }
    private static IEnumerable<XElement> Line(ReportSparkline sparkline, decimal[] series, Plot plot)
    {
        decimal min = series.Min();
        decimal high = series.Max();
        decimal range = high - min;
        // Points are spread evenly from the left to the right edge; a lone value sits at the
        // horizontal center.
        decimal x(int index) => series.Length == 1 ? plot.Left + plot.Width / 2
            : plot.Left + plot.Width * index / (series.Length - 1);
        // The largest value maps to the plot top and the smallest to the bottom; for [2,5,8] with
        // top 0.8 and height 4.4, y(5) = 0.8 + 4.4·3/6 = 3.0. A flat series is centered.
        decimal y(decimal value) => range == 0 ? plot.Top + plot.Height / 2
            : plot.Top + plot.Height * (high - value) / range;
        string coordinate(decimal value, int index) => $"{N(x(index))},{N(y(value))}";
        // A polyline needs two points, so a single value yields only the circle below.
        if (series.Length > 1)
            yield return new XElement(Svg + "polyline", new XAttribute("points",
                string.Join(' ', series.Select(coordinate))),
                new XAttribute("fill", "none"), new XAttribute("stroke", sparkline.Color),
                new XAttribute("stroke-width", N(sparkline.LineWidth)),
                new XAttribute("stroke-linejoin", "round"), new XAttribute("stroke-linecap", "round"),
                new XAttribute("data-report-line", "true"));
        // A single value is always drawn as a point; longer lines only with markers.
        if (!sparkline.Markers && series.Length > 1)
            yield break;
        // Markers grow with line width but never shrink below radius 0.5; the default width 0.25
        // gives 0.4, raised to 0.5.
        decimal r = Math.Max(sparkline.LineWidth * 1.6m, 0.5m);
        // IndexOf finds the first occurrence, so with repeated extremes only the earliest is
        // tagged high or low.
        int highIndex = Array.IndexOf(series, high);
        int lowIndex = Array.IndexOf(series, min);
        for (int i = 0; i < series.Length; ++i)
        {
            // A flat or single-value series has no distinct extremes, so every marker is a plain
            // point.
            string role = range == 0 || series.Length == 1 ? "point" : i == highIndex ? "high" : i == lowIndex ? "low" : "point";
            string color = role == "high" ? ReportSparkline.HighColor
                : role == "low" ? sparkline.NegativeColor : sparkline.Color;
            yield return new XElement(Svg + "circle", new XAttribute("cx", N(x(i))),
                new XAttribute("cy", N(y(series[i]))), new XAttribute("r", N(r)),
                new XAttribute("fill", color), new XAttribute("data-report-marker", role));
        }
    }
    private static IEnumerable<XElement> Columns(ReportSparkline sparkline, decimal[] series, Plot plot)
    {
        // The range is widened to include zero so that bars grow from a zero baseline rather than
        // from the series minimum.
        decimal min = Math.Min(0, series.Min());
        decimal max = Math.Max(0, series.Max());
        decimal range = max - min;
        // For [-2,6] with top 0.8 and height 4.4, range 8 puts the baseline at 0.8 + 4.4·6/8 =
        // 4.1; an all-zero series uses the bottom edge.
        decimal baseline = range == 0 ? plot.Top + plot.Height : plot.Top + plot.Height * max / range;
        decimal slot = plot.Width / series.Length;
        // Each bar fills 80% of its slot, centered by the offset below, but is never narrower than
        // 0.2.
        decimal width = Math.Max(0.2m, slot * 0.8m);
        // The solid zero line appears only when some bar hangs below the baseline.
        if (min < 0)
            yield return Axis(plot, baseline, false);
        for (int i = 0; i < series.Length; ++i)
        {
            decimal h = range == 0 ? 0 : plot.Height * Math.Abs(series[i]) / range;
            // Very small or zero values still get a visible 0.3 bar.
            if (h < 0.3m) h = 0.3m;
            // Negative bars hang down from the baseline, positive ones rise to it, and zero bars
            // straddle it.
            decimal y = series[i] < 0 ? baseline : series[i] == 0 ? baseline - h / 2 : baseline - h;
            yield return Bar(plot.Left + slot * i + (slot - width) / 2, y, width, h, series[i], sparkline);
        }
    }
    /// <summary>
    /// Magnitudes are ignored: only the sign of each value picks a full-height bar above, one
    /// below, or a short center mark.
    /// </summary>
    private static IEnumerable<XElement> WinLoss(ReportSparkline sparkline, decimal[] series, Plot plot)
    {
        decimal middle = plot.Top + plot.Height / 2;
        // Bars stop 0.2 short of the middle line, leaving a gap on each side of the axis.
        decimal half = plot.Height / 2 - 0.2m;
        decimal slot = plot.Width / series.Length;
        decimal width = Math.Max(0.2m, slot * 0.8m);
        yield return Axis(plot, middle, false);
        for (int i = 0; i < series.Length; ++i)
        {
            decimal value = series[i];
            decimal r = value == 0 ? 0.3m : half;
            // A positive bar runs from the plot top to 0.2 above the middle, and a negative one
            // starts 0.2 below it; a zero gets a 0.3 mark centered on the axis.
            decimal y = value > 0 ? middle - 0.2m - half : value < 0 ? middle + 0.2m : middle - r / 2;
            yield return Bar(plot.Left + slot * i + (slot - width) / 2, y, width, r, value, sparkline);
        }
    }
    /// <summary>
    /// Only the sign of the value matters here, choosing the fill color and the data-report-bar
    /// tag.
    /// </summary>
    private static XElement Bar(decimal x, decimal y, decimal width, decimal height, decimal value, ReportSparkline sparkline)
        => new(Svg + "rect", new XAttribute("x", N(x)),
            new XAttribute("y", N(y)), new XAttribute("width", N(width)),
            new XAttribute("height", N(height)),
            new XAttribute("fill", value < 0 ? sparkline.NegativeColor : sparkline.Color),
            new XAttribute("data-report-bar",
                value < 0 ? "negative" : value == 0 ? "zero" : "positive"));
    /// <summary>
    /// Inner drawing area after padding, in the same units as the object's width and height.
    /// </summary>
    private readonly record struct Plot(decimal Left, decimal Top, decimal Width, decimal Height);
}
