/*
 * Draws a horizontal progress bar as an SVG group: a track, a fill sized by the actual value's
 * share of the Minimum–Maximum range, a thin target marker, and an optional border on top. A null
 * actual leaves only the track, titled "Veri yok", and right-to-left bars grow from the right
 * edge.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

public sealed record ReportProgressObject : ReportObject
{
    public ReportValueBinding Value { get; init; } = new() { Kind = ReportValueKind.Literal, Text = "65" };
    public ReportValueBinding? Target { get; init; }
    public decimal Minimum { get; init; }
    public decimal Maximum { get; init; } = 100m;
    public string? ProgressColor { get; init; } = "#20736F";
    public string? BelowTargetColor { get; init; } = "#C76632";
    public string? TargetColor { get; init; } = "#263B4A";
    public bool RightToLeft { get; init; }
}

internal sealed record ReportProgressValues(decimal? Actual, decimal? Target);

internal static class ReportProgressDrawing
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    internal static XElement Draw(ReportProgressObject model, ReportProgressValues values)
    {
        CultureInfo culture = ReportCulture.Current.Info;
        var group = new XElement(Svg + "g",
            new XAttribute("data-report-progress", model.Id),
            new XAttribute("role", "img"),
            new XElement(Svg + "title", values.Actual is { } actual
                ? $"Değer {actual.ToString("0.##", culture)}" + (values.Target is { } target
                    ? $" · Hedef {target.ToString("0.##", culture)}"
                    : "")
                : "Veri yok"));
        // The track has its stroke removed so the border is drawn only once, last, over the fill
        // and the marker; with no Fill it gets a light default.
        XElement track = ReportSvgRenderer.Rectangle(model with { Fill = model.Fill ?? "#E9EFF4", Stroke = null });
        track.Add(new XAttribute("data-progress-track", ""));
        group.Add(track);
        if (values.Actual is { } actual2)
        {
            // E.g. Minimum 0, Maximum 100, actual 65 and Width 10 give end 6.5; values outside the
            // range are clamped, so the fill never passes the track, and a zero-length fill is
            // skipped.
            decimal end = Fraction(actual2) * model.Width;
            if (end > 0)
            {
                // Below target the fill uses BelowTargetColor; with no target, or at or above it,
                // ProgressColor is used.
                group.Add(Rect(model.RightToLeft ? model.Width - end : 0, end,
                    values.Target is { } target2 && actual2 < target2 ? model.BelowTargetColor! : model.ProgressColor!,
                    "data-progress-fill"));
            }
        }
        if (values.Target is { } target3)
        {
            decimal marker = Math.Min(.55m, model.Width);
            decimal x = model.Width * (model.RightToLeft ? 1 - Fraction(target3) : Fraction(target3));
            // The marker is at most .55 wide, centered on the target and kept inside the track:
            // target 100 on width 10 gives x 10 and a left edge of 9.45 instead of 9.725.
            group.Add(Rect(Math.Clamp(x - marker / 2, 0, model.Width - marker), marker, model.TargetColor!, "data-progress-target"));
        }
        if (model.Stroke is not null)
            group.Add(ReportSvgRenderer.Rectangle(model with { Fill = null }));
        return group;

        decimal Fraction(decimal value) => (Math.Clamp(value, model.Minimum, model.Maximum)
            - model.Minimum) / (model.Maximum - model.Minimum);

        XElement Rect(decimal left, decimal width, string color, string part) => new(Svg + "rect",
            new XAttribute("x", ReportObjectDrawing.N(left)), new XAttribute("y", 0),
            new XAttribute("width", ReportObjectDrawing.N(width)), new XAttribute("height", ReportObjectDrawing.N(model.Height)),
            new XAttribute("fill", color), new XAttribute(part, ""));
    }
}
