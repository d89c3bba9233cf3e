/*
 * Turns drawable report objects into SVG elements. These are shapes, check boxes, sparklines and
 * progress bars. Standalone wraps one prepared object in a group. It adds a fill/stroke rectangle
 * from ReportSvgRenderer only for kinds that do not frame themselves, then calls Draw. Draw
 * dispatches on the definition's type, either to the shape code here or to the check box,
 * sparkline and progress drawers. Coordinates go through N, so the SVG always gets
 * invariant-culture numbers.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

internal static class ReportObjectDrawing
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Sparklines are drawn but are not in OwnsFrame, so Standalone still gives them a background
    /// rectangle when they have a fill or stroke.
    /// </summary>
    internal static bool IsDrawn(ReportObject item) => item is ReportShapeObject or ReportCheckBoxObject
        or ReportSparklineObject or ReportProgressObject;

    internal static bool OwnsFrame(ReportObject item) => item is ReportShapeObject or ReportCheckBoxObject
        or ReportProgressObject;

    internal static XElement Standalone(PreparedObject prepared)
    {
        var node = new XElement(Svg + "g");
        if (!OwnsFrame(prepared.Definition) && (prepared.Definition.Fill is not null || prepared.Definition.Stroke is not null))
            node.Add(ReportSvgRenderer.Rectangle(prepared.Definition));
        // InstanceId is overridden here, so a shape drawn this way gets the gradient id
        // "grad_word" rather than one built from its own Id.
        Draw(node, prepared with { InstanceId = "word" });
        return node;
    }

    /// <summary>
    /// Object kinds outside the four cases add nothing. Missing prepared values fall back: the box
    /// is unchecked unless Checked is exactly true, Series becomes an empty list, and progress gets
    /// two null values.
    /// </summary>
    internal static void Draw(XElement node, PreparedObject prepared)
    {
        switch (prepared.Definition)
        {
            case ReportShapeObject shape:
                node.Add(Shape(shape, prepared.InstanceId ?? shape.Id));
                break;
            case ReportCheckBoxObject checkbox:
                node.Add(ReportCheckBoxDrawing.Draw(checkbox, prepared.Checked == true));
                break;
            case ReportSparklineObject sparkline:
                node.Add(ReportSparklineDrawing.Draw(sparkline, prepared.Series ?? []));
                break;
            case ReportProgressObject progress:
                node.Add(ReportProgressDrawing.Draw(progress, prepared.Progress ?? new ReportProgressValues(null, null)));
                break;
        }
    }

    /// <summary>
    /// Keeps up to four decimals and drops trailing zeros: 2.50 gives "2.5", 1.23456 gives
    /// "1.2346", and 3 gives "3".
    /// </summary>
    internal static string N(decimal number) => number.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// key makes the gradient id per instance. The paint is then either a url() reference to that
    /// gradient or the plain fill, with "none" when neither is set.
    /// </summary>
    internal static IEnumerable<XElement> Shape(ReportShapeObject shape, string key)
    {
        var gradient = "grad_" + key;
        var paint = shape.Gradient is null ? shape.Fill ?? "none" : "url(#" + gradient + ")";
        if (shape.Gradient is { } definition)
            yield return new XElement(Svg + "defs", Gradient(definition, gradient));
        // The shadow is a copy of the same geometry in the shadow colour. It is filled only if the
        // shape is, stroked only if the shape is, then offset and faded. It is yielded before the
        // main element so it renders underneath.
        if (shape.Shadow is { } shadow)
        {
            var node = Geometry(shape, shape.Fill is not null || shape.Gradient is not null ? shadow.Color : "none",
                shape.Stroke is null ? null : shadow.Color);
            node.Add(new XAttribute("data-report-shadow", "true"), new XAttribute("opacity", N(shadow.Opacity)),
                new XAttribute("transform", $"translate({N(shadow.OffsetX)} {N(shadow.OffsetY)})"));
            yield return node;
        }
        var element = Geometry(shape, paint, shape.Stroke?.Color);
        element.Add(new XAttribute("data-report-shape", Token(shape.Form)));
        yield return element;
    }

    private static XElement Geometry(ReportShapeObject shape, string fill, string? strokeColor)
    {
        var width = shape.Width;
        var height = shape.Height;
        var vertices = shape.Vertices;
        // Line reads only the first two vertices, so it needs at least two. Triangle and Polygon
        // join every vertex as "x,y" pairs separated by spaces. Every other form becomes a rect. A
        // rounded rect uses CornerRadius when positive, otherwise a fifth of the shorter side:
        // 100×40 gives rx 8. The null attribute for other forms is skipped by XElement.
        var element = shape.Form switch
        {
            ReportShapeForm.Line => new XElement(Svg + "line", new XAttribute("x1", N(vertices[0].X)),
                new XAttribute("y1", N(vertices[0].Y)), new XAttribute("x2", N(vertices[1].X)), new XAttribute("y2", N(vertices[1].Y))),
            ReportShapeForm.Ellipse => new XElement(Svg + "ellipse", new XAttribute("cx", N(width / 2)), new XAttribute("cy", N(height / 2)),
                new XAttribute("rx", N(width / 2)), new XAttribute("ry", N(height / 2))),
            ReportShapeForm.Triangle or ReportShapeForm.Polygon => new XElement(Svg + "polygon", new XAttribute("points",
                string.Join(' ', vertices.Select(point => N(point.X) + "," + N(point.Y))))),
            _ => new XElement(Svg + "rect", new XAttribute("width", N(width)), new XAttribute("height", N(height)),
                shape.Form == ReportShapeForm.RoundedRectangle ? new XAttribute("rx", N(shape.CornerRadius > 0
                    ? shape.CornerRadius : Math.Min(width, height) / 5)) : null)
        };
        // A line has no interior, so its fill is forced to none whatever paint was passed.
        element.Add(new XAttribute("fill", shape.Form == ReportShapeForm.Line ? "none" : fill));
        // The shadow pass hands in a null colour when the shape has no stroke, so both checks are
        // needed to emit an explicit stroke="none".
        if (strokeColor is null || shape.Stroke is null)
        {
            element.Add(new XAttribute("stroke", "none"));
            return element;
        }
        var stroke = shape.Stroke.Width;
        element.Add(new XAttribute("stroke", strokeColor), new XAttribute("stroke-width", N(stroke)));
        switch (shape.StrokeStyle)
        {
            // Dashes are four stroke widths long with gaps of two, so width 2 gives "8 4". Dotted
            // uses zero-length dashes with round caps, which render as dots spaced two widths
            // apart: width 2 gives "0 4".
            case ReportStrokeStyle.Dashed:
                element.Add(new XAttribute("stroke-dasharray", N(stroke * 4) + " " + N(stroke * 2)));
                break;
            case ReportStrokeStyle.Dotted:
                element.Add(new XAttribute("stroke-dasharray", "0 " + N(stroke * 2)), new XAttribute("stroke-linecap", "round"));
                break;
        }
        if (shape.Form is ReportShapeForm.Triangle or ReportShapeForm.Polygon)
            element.Add(new XAttribute("stroke-linejoin", "round"));
        return element;
    }

    /// <summary>
    /// Both gradients run between two stops, From at 0 and To at 1. Radial is centred in the box.
    /// Linear goes through the box centre along Angle, each end 0.5 away. At 0° it runs from (0,
    /// 0.5) to (1, 0.5); at 90° it runs from (0.5, 0) to (0.5, 1), top to bottom. Rounding to four
    /// places removes the tiny residues cos and sin leave at right angles.
    /// </summary>
    private static XElement Gradient(ReportGradient gradient, string id)
    {
        string Format(double value) => Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
        var stops = new[]
        {
            new XElement(Svg + "stop", new XAttribute("offset", "0"), new XAttribute("stop-color", gradient.From)),
            new XElement(Svg + "stop", new XAttribute("offset", "1"), new XAttribute("stop-color", gradient.To))
        };
        if (gradient.Kind == ReportGradientKind.Radial)
            return new XElement(Svg + "radialGradient", new XAttribute("id", id), new XAttribute("cx", "0.5"),
                new XAttribute("cy", "0.5"), new XAttribute("r", "0.5"), stops);
        var radians = (double)gradient.Angle * Math.PI / 180;
        var dx = Math.Cos(radians) / 2;
        var dy = Math.Sin(radians) / 2;
        return new XElement(Svg + "linearGradient", new XAttribute("id", id), new XAttribute("x1", Format(.5 - dx)),
            new XAttribute("y1", Format(.5 - dy)), new XAttribute("x2", Format(.5 + dx)), new XAttribute("y2", Format(.5 + dy)), stops);
    }

    /// <summary>
    /// Lower-cases only the first letter of the enum name, so RoundedRectangle becomes
    /// "roundedRectangle".
    /// </summary>
    private static string Token<T>(T value) where T : struct, Enum
        => char.ToLowerInvariant(value.ToString()[0]) + value.ToString()[1..];
}
