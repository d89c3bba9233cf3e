/*
 * Builds the SVG elements for a checkbox: a square frame centred in the object's box and, only
 * when the box is marked, a check, cross or filled square placed at fixed fractions of that
 * square's side. Numbers are formatted through ReportObjectDrawing.N like the other report
 * drawings.
 */
using System.Xml.Linq;

namespace WebRaporMotoru;

internal static class ReportCheckBoxDrawing
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    internal static string N(decimal value) => ReportObjectDrawing.N(value);

    internal static IEnumerable<XElement> Draw(ReportCheckBoxObject box, bool marked)
    {
        decimal side = box.Side;
        // The square is centred in the box: with Width 20, Height 10 and no Size, the side is 10,
        // so left is 5 and top 0.
        decimal left = (box.Width - side) / 2;
        decimal top = (box.Height - side) / 2;
        yield return new XElement(Svg + "rect",
            new XAttribute("x", N(left)), new XAttribute("y", N(top)),
            new XAttribute("width", N(side)), new XAttribute("height", N(side)),
            new XAttribute("fill", box.Fill ?? "none"),
            new XAttribute("data-report-checkbox", marked ? "checked" : "unchecked"),
            box.Stroke is { } stroke
                ? [new XAttribute("stroke", stroke.Color), new XAttribute("stroke-width", N(stroke.Width))]
                : Enumerable.Repeat(new XAttribute("stroke", "none"), 1));
        // An unmarked box keeps only its frame, tagged unchecked through the data attribute above.
        if (!marked)
        {
            yield break;
        }
        // The line width is 12% of the side, rounded to three places, with a floor of 0.20: side
        // 10 gives 1.2, side 1 gives 0.20.
        string markThickness = N(Math.Max(0.20m, Math.Round(side * 0.12m, 3)));
        // Any mark other than Check or Cross becomes a filled inner square 56% of the side wide,
        // inset 22% on each edge and filled with MarkColor rather than stroked.
        XElement mark = box.Mark switch
        {
            ReportCheckMark.Check => Mark("polyline", "points", $"{N(Left(0.2m))},{N(Top(0.52m))} {N(Left(0.42m))},{N(Top(0.74m))} {N(Left(0.8m))},{N(Top(0.26m))}"),
            ReportCheckMark.Cross => Mark("path", "d", $"M{N(Left(0.25m))} {N(Top(0.25m))}L{N(Left(0.75m))} {N(Top(0.75m))}M{N(Left(0.75m))} {N(Top(0.25m))}L{N(Left(0.25m))} {N(Top(0.75m))}"),
            _ => new XElement(Svg + "rect", new XAttribute("x", N(Left(0.22m))), new XAttribute("y", N(Top(0.22m))), new XAttribute("width", N(side * 0.56m)), new XAttribute("height", N(side * 0.56m)), new XAttribute("fill", box.MarkColor), new XAttribute("data-report-mark", "filled"))
        };
        yield return mark;
        // Left and Top turn a fraction of the side into a coordinate inside the frame, so every
        // mark scales with the square.
        decimal Left(decimal fraction) => left + side * fraction;
        decimal Top(decimal fraction) => top + side * fraction;
        XElement Mark(string name, string attribute, string value) => new(Svg + name,
            new XAttribute(attribute, value), new XAttribute("fill", "none"), new XAttribute("stroke", box.MarkColor),
            new XAttribute("stroke-width", markThickness),
            new XAttribute("stroke-linecap", "round"), new XAttribute("stroke-linejoin", "round"),
            new XAttribute("data-report-mark", box.Mark.ToString().ToLowerInvariant()));
    }
}
