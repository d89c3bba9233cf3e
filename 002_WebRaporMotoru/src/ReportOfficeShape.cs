/*
 * Builds the DrawingML (a: namespace) elements that describe a report shape: its transform,
 * geometry, fill, outline and optional shadow. Properties converts the millimetre size to EMU once
 * and hands it to Transform and Geometry, so the path coordinate space matches the shape extent.
 * Geometry picks a custom path for lines, polygons and triangles and a preset otherwise. Angle and
 * Color are shared by gradients, shadows and fills. Transform, Preset, Path, Solid and Outline are
 * internal and can also be called on their own.
 */
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>The DrawingML vocabulary shared by the two Office formats. Each output emits
/// its own element tree, but the values have the same unit declared in ECMA-376 itself:
/// EMU = mm × 36000.</summary>
internal static class ReportOfficeShape
{
    internal static readonly XNamespace Drawing = "http://schemas.openxmlformats.org/drawingml/2006/main";

    /// <summary>
    /// Rounds to the nearest whole EMU with ToEven at midpoints: 10 mm → 360000, 2.5 mm → 90000.
    /// </summary>
    internal static long Emu(decimal millimeters) => (long)decimal.Round(millimeters * 36000M);

    internal static XElement Properties(XName name, ReportShapeObject shape)
    {
        // The transform is always written at offset 0,0.
        var width = Emu(shape.Width);
        var height = Emu(shape.Height);
        return new XElement(name,
            Transform(0, 0, width, height),
            Geometry(shape, width, height),
            Fill(shape),
            Outline(shape.Stroke, shape.StrokeStyle),
            shape.Shadow is { } shadow ? Shadow(shadow) : null);
    }

    /// <summary>a:xfrm — the EMU coordinates of the shape: a:off is the position,
    /// a:ext is the size.</summary>
    internal static XElement Transform(long x, long y, long width, long height) => new(Drawing + "xfrm",
        new XElement(Drawing + "off", new XAttribute("x", x), new XAttribute("y", y)),
        new XElement(Drawing + "ext", new XAttribute("cx", width), new XAttribute("cy", height)));

    internal static XElement Preset(string kind, XElement? adjustment = null) => new(Drawing + "prstGeom",
        new XAttribute("prst", kind), new XElement(Drawing + "avLst", adjustment));

    /// <summary>
    /// Path w and h equal the shape size, so vertex EMUs share its coordinate space. The first
    /// point is a moveTo and the rest are lnTo. Open paths get fill="none", and closed ones end
    /// with close.
    /// </summary>
    internal static XElement Path(long width, long height, bool closed, params (long X, long Y)[] points)
    {
        var path = new XElement(Drawing + "path", new XAttribute("w", width), new XAttribute("h", height),
            closed ? null : new XAttribute("fill", "none"));
        for (var i = 0; i < points.Length; i++)
            path.Add(new XElement(Drawing + (i == 0 ? "moveTo" : "lnTo"),
                new XElement(Drawing + "pt", new XAttribute("x", points[i].X), new XAttribute("y", points[i].Y))));
        if (closed) path.Add(new XElement(Drawing + "close"));
        return new XElement(Drawing + "custGeom",
            new XElement(Drawing + "avLst"), new XElement(Drawing + "gdLst"),
            new XElement(Drawing + "ahLst"), new XElement(Drawing + "cxnLst"),
            new XElement(Drawing + "rect", new XAttribute("l", "l"), new XAttribute("t", "t"), new XAttribute("r", "r"), new XAttribute("b", "b")),
            new XElement(Drawing + "pathLst", path));
    }

    private static XElement Geometry(ReportShapeObject shape, long width, long height)
    {
        // Lines stay open while polygons and triangles close; vertices go from millimetres to EMU
        // like the size.
        if (shape.Form is ReportShapeForm.Line or ReportShapeForm.Polygon or ReportShapeForm.Triangle)
            return Path(width, height, shape.Form != ReportShapeForm.Line,
                shape.Vertices.Select(point => (Emu(point.X), Emu(point.Y))).ToArray());
        if (shape.Form != ReportShapeForm.RoundedRectangle)
            return Preset(shape.Form == ReportShapeForm.Ellipse ? "ellipse" : "rect");
        // Without a radius the corner is a fifth of the shorter side. adj is radius over the
        // shorter side in 1/100000 units: a 20×10 mm shape gives 2 mm → 20000, and a 5 mm radius
        // gives 50000. A zero-sized side makes this division throw.
        var radius = shape.CornerRadius > 0 ? shape.CornerRadius : Math.Min(shape.Width, shape.Height) / 5;
        var adjustment = (long)decimal.Round(100000M * radius / Math.Min(shape.Width, shape.Height));
        return Preset("roundRect", new XElement(Drawing + "gd", new XAttribute("name", "adj"),
            new XAttribute("fmla", FormattableString.Invariant($"val {adjustment}"))));
    }

    private static XElement Fill(ReportShapeObject shape)
    {
        // Lines never get a fill, even if one is set.
        if (shape.Form == ReportShapeForm.Line) return Solid(null);
        if (shape.Gradient is not { } gradient) return Solid(shape.Fill);
        // Radial gradients use a circle path whose fillToRect insets of 50000 on each side centre
        // it. Linear gradients convert their angle and are not scaled.
        var path = gradient.Kind == ReportGradientKind.Radial
            ? new XElement(Drawing + "path", new XAttribute("path", "circle"),
                new XElement(Drawing + "fillToRect", new XAttribute("l", 50000), new XAttribute("t", 50000), new XAttribute("r", 50000), new XAttribute("b", 50000)))
            : new XElement(Drawing + "lin", new XAttribute("ang", Angle(gradient.Angle)), new XAttribute("scaled", 0));
        return new XElement(Drawing + "gradFill",
            new XElement(Drawing + "gsLst",
                new XElement(Drawing + "gs", new XAttribute("pos", 0), Color(gradient.From)),
                new XElement(Drawing + "gs", new XAttribute("pos", 100000), Color(gradient.To))),
            path);
    }

    internal static XElement Solid(string? color = null) => color is null
        ? new XElement(Drawing + "noFill")
        : new XElement(Drawing + "solidFill", Color(color));

    internal static XElement Outline(ReportStroke? stroke = null, ReportStrokeStyle style = ReportStrokeStyle.Solid)
    {
        // With no stroke the outline is explicitly noFill rather than left out.
        if (stroke is null) return new XElement(Drawing + "ln", Solid(null));
        // A round cap turns each a:prstDash "sysDot" dash into a dot.
        var element = new XElement(Drawing + "ln", new XAttribute("w", Emu(stroke.Width)));
        if (style == ReportStrokeStyle.Dotted) element.Add(new XAttribute("cap", "rnd"));
        // Dashed maps to "dash", Dotted to "sysDot", and Solid adds no prstDash.
        element.Add(Solid(stroke.Color), style switch
        {
            ReportStrokeStyle.Dashed => new XElement(Drawing + "prstDash", new XAttribute("val", "dash")),
            ReportStrokeStyle.Dotted => new XElement(Drawing + "prstDash", new XAttribute("val", "sysDot")),
            _ => null,
        });
        return element;
    }

    /// <summary>a:outerShdw: the offset is written as a distance and a direction.</summary>
    private static XElement Shadow(ReportShadow shadow)
    {
        // The millimetre offset is turned into polar form: offsets 3 and 4 give dist 5 mm = 180000
        // EMU and dir atan2(4, 3) ≈ 53.13° → 3187806.
        var x = (double)shadow.OffsetX;
        var y = (double)shadow.OffsetY;
        var color = Color(shadow.Color);
        // Opacity is scaled by 100000: 0.5 becomes alpha 50000.
        color.Add(new XElement(Drawing + "alpha", new XAttribute("val", (long)decimal.Round(shadow.Opacity * 100000))));
        return new XElement(Drawing + "effectLst", new XElement(Drawing + "outerShdw",
            new XAttribute("blurRad", 0),
            new XAttribute("dist", Emu((decimal)Math.Sqrt(x * x + y * y))),
            new XAttribute("dir", Angle((decimal)(Math.Atan2(y, x) * 180 / Math.PI))),
            new XAttribute("algn", "ctr"), new XAttribute("rotWithShape", 0), color));
    }

    /// <summary>angle/angle60000; 0–21600000 is a full revolution, 1° = 60,000.</summary>
    internal static long Angle(decimal degrees) =>
        (long)decimal.Round(((degrees % 360) + 360) % 360 * 60000) % 21600000;

    /// <summary>
    /// Strips a leading '#' and uppercases: "#ff8800" → "FF8800".
    /// </summary>
    private static XElement Color(string value) =>
        new(Drawing + "srgbClr", new XAttribute("val", value.TrimStart('#').ToUpperInvariant()));
}
