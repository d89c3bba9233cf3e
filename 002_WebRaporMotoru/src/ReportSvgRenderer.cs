/*
 * Renders one page of a prepared report as an SVG string. Page size goes both into the millimetre
 * width and height and into the viewBox, and optional embedded font CSS sits in a style element. A
 * watermark is placed behind or in front of the content. Each page object becomes a group
 * translated to its position and is dispatched by type to local helpers (text spans, tables,
 * matrices, shapes, clips) or to the external chart, code and object drawers. All text goes
 * through ReportSvgText. The clips set lives for one call, so image symbols are shared only within
 * a page, and containerClips is handed to the container wrapper for every object.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>SVG render üreticisi bilgisayarlar arasında bitmap boyutuna bağlı kalmayan vektörel önizleme sağlar.</summary>
public static class ReportSvgRenderer
{
    /// <summary>
    /// Every element is built as Svg + name; an element created without this namespace serializes
    /// outside SVG and a browser will not draw it.
    /// </summary>
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>
    /// pageIndex indexes report.Pages directly, so an out-of-range value throws; dotsPerMillimeter
    /// is only forwarded to code drawing.
    /// </summary>
    public static string Render(
        PreparedReport report,
        int pageIndex,
        bool embedFonts = true,
        int? dotsPerMillimeter = null)
    {
        var page = report.Pages[pageIndex];
        // Width and height carry "mm" while the viewBox uses the same bare numbers, so one user
        // unit equals one millimetre: a 210 × 297 page gives width "210mm" and viewBox "0 0 210
        // 297", and every later coordinate is in millimetres.
        var svg = new XElement(Svg + "svg",
            new XAttribute("width", N(page.Width) + "mm"),
            new XAttribute("height", N(page.Height) + "mm"),
            new XAttribute("viewBox", "0 0 " + N(page.Width) + " " + N(page.Height)),
            new XElement(Svg + "style", (embedFonts ? new ReportFontSet(report.Fonts).Css(true) : "")
                + "\ntext{white-space:pre;font-kerning:normal;text-rendering:geometricPrecision;}"));
        // Despite its name this set holds image symbol ids; a failed Add means the symbol's defs
        // were already emitted on this page.
        var clips = new HashSet<string>(StringComparer.Ordinal);
        var containerClips = new HashSet<string>(StringComparer.Ordinal);
        var watermark = ReportWatermarkDrawing.Draw(page, report.Resources);
        // The watermark goes under the content for every layer except Front, including when the
        // page has no watermark, since a null Layer compares unequal to Front.
        if (page.Watermark?.Layer != ReportWatermarkLayer.Front)
        { svg.Add(watermark); }
        foreach (var item in page.Objects)
        {
            var definition = item.Definition;
            // Band backgrounds are added straight to the root with x/y attributes instead of a
            // translated group, and they skip container wrapping.
            if (item.BandBackground)
            {
                var fill = Rectangle(definition);
                fill.SetAttributeValue("data-band-background", item.BandId);
                fill.SetAttributeValue("x", N(item.X));
                fill.SetAttributeValue("y", N(item.Y));
                svg.Add(fill);
                continue;
            }
            // InstanceId takes precedence so repeated instances of one definition get distinct
            // clip ids; without it they share the definition id.
            var clipId = "clip_" + (item.InstanceId ?? definition.Id);
            // The translate lets all child drawing use local coordinates starting at 0,0.
            var node = new XElement(Svg + "g",
                new XAttribute("data-object-id", definition.Id),
                new XAttribute("transform", $"translate({N(item.X)} {N(item.Y)})"));
            // Lines and objects whose frame ReportObjectDrawing draws itself get no background
            // shape here; rectangle objects get their shape only through this branch.
            if (definition is not ReportLineObject && !ReportObjectDrawing.OwnsFrame(definition))
            {
                if (definition.Fill != null || definition.Stroke != null)
                {
                    node.Add(Rectangle(definition));
                }
            }
            switch (definition)
            {
                case ReportTextObject textObject:
                    var textHost = new XElement(Svg + "g");
                    if (textObject.Clip)
                    {
                        node.Add(Clip(definition, clipId));
                        textHost.Add(new XAttribute("clip-path", $"url(#{clipId})"));
                    }
                    var textTarget = textHost;
                    // Rotation goes on an inner group inside the clipped host, so the clip stays
                    // in the object's unrotated box while the text turns.
                    var rotation = ReportTextOptions.RotationTransform(textObject);
                    if (rotation != null)
                    {
                        textHost.Add(textTarget = new XElement(Svg + "g", new XAttribute("transform", rotation)));
                    }
                    foreach (var line in item.Text.Lines)
                    {
                        // Lines with spans draw each span with its own size, colour and
                        // decoration; plain lines use the object's single style.
                        if (line.Spans != null)
                        {
                            textTarget.Add(new XElement(Svg + "g", new XAttribute("data-report-text-line", "true"),
                                line.Spans.Select(span => DrawSpan(span, line, textObject))));
                        }
                        else
                        {
                        textTarget.Add(ReportSvgText.Draw(line.Text, line.X, line.Y,
                            ReportUnits.FromPoints(textObject.Style.FontSizePt),
                            textObject.Style.Color,
                            textObject.Style.Bold,
                            textObject.Style.Italic,
                            family: textObject.Style.FontFamily,
                            letterSpacing: ReportTextOptions.SpacingUnits(
                                textObject, textObject.Style.FontSizePt)));
                        }
                    }
                    node.Add(textHost);
                    break;
                case ReportImageObject imageObject:
                    // Single throws if no resource or more than one resource has this id.
                    var resource = report.Resources.Single(
                        resource => resource.Id == imageObject.ResourceId);
                    // Stretch maps to "none" (distort to fill), Cover to "slice" (fill and crop by
                    // the clip), any other sizing to "meet" (fit the whole image).
                    var align = imageObject.Sizing == ReportImageSizing.Stretch
                        ? "none"
                        : "xMidYMid " + (imageObject.Sizing == ReportImageSizing.Cover
                            ? "slice"
                            : "meet");
                    // Image-column objects reuse one symbol per page, resource and sizing, so the
                    // base64 data is embedded once and later rows point to it with a use element.
                    if (imageObject.ImageColumn != null)
                    {
                        var symbolId = $"asset_{pageIndex}_{resource.Id}_{imageObject.Sizing}";
                        if (clips.Add(symbolId))
                        {
                            // The returned dimensions form the symbol's viewBox; the use element
                            // then scales that box into the object's width and height.
                            var dimensions = ReportDefinitionValidation.ValidateImage(resource);
                            svg.Add(new XElement(Svg + "defs", new XElement(Svg + "symbol",
                                new XAttribute("id", symbolId),
                                new XAttribute("viewBox", $"0 0 {dimensions.Item1} {dimensions.Item2}"),
                                new XAttribute("preserveAspectRatio", align),
                                new XElement(Svg + "image", ResourceUri(resource),
                                    new XAttribute("width", dimensions.Item1),
                                    new XAttribute("height", dimensions.Item2)))));
                        }
                        node.Add(
                            Clip(definition, clipId),
                            new XElement(Svg + "use",
                                new XAttribute("href", "#" + symbolId),
                                new XAttribute("width", N(definition.Width)),
                                new XAttribute("height", N(definition.Height)),
                                new XAttribute("clip-path", $"url(#{clipId})")));
                        break;
                    }
                    node.Add(
                        Clip(definition, clipId),
                        new XElement(Svg + "image", ResourceUri(resource),
                            new XAttribute("width", N(definition.Width)),
                            new XAttribute("height", N(definition.Height)),
                            new XAttribute("clip-path", $"url(#{clipId})"),
                            new XAttribute("preserveAspectRatio", align)));
                    break;
                case ReportLineObject line:
                    // Vertical lines run down the middle (x = width/2) and horizontal ones across
                    // it (y = height/2). DiagonalUp goes bottom-left to top-right, and any other
                    // direction goes top-left to bottom-right; e.g. a 40 × 10 DiagonalUp line runs
                    // from (0,10) to (40,0).
                    var horizontal = line.Direction == ReportLineDirection.Horizontal;
                    var vertical = line.Direction == ReportLineDirection.Vertical;
                    node.Add(new XElement(Svg + "line",
                        new XAttribute("x1", N(vertical ? definition.Width / 2 : 0)),
                        new XAttribute("x2", N(vertical ? definition.Width / 2 : definition.Width)),
                        new XAttribute("y1", N(horizontal ? definition.Height / 2 : line.Direction == ReportLineDirection.DiagonalUp ? definition.Height : 0)),
                        new XAttribute("y2", N(horizontal ? definition.Height / 2 : line.Direction == ReportLineDirection.DiagonalUp ? 0 : definition.Height)),
                        new XAttribute("stroke", definition.Stroke.Color),
                        new XAttribute("stroke-width", N(definition.Stroke.Width))));
                    break;
                // Nothing more to draw: the shape was already added by the background step above.
                case ReportRectangleObject:
                    break;
                // Cases match in order, so any object IsDrawn accepts is handled here even if it
                // is also a chart, table, matrix or code object.
                case var drawnObject when ReportObjectDrawing.IsDrawn(drawnObject):
                    ReportObjectDrawing.Draw(node, item);
                    break;
                case ReportChartObject chartObject:
                    node.Add(ReportChartDrawing.Render(chartObject, item.Chart));
                    break;
                case ReportTableObject tableObject:
                    DrawTable(node, tableObject, item.Table, report.Resources);
                    break;
                case ReportMatrixObject:
                    DrawMatrix(node, item.Matrix, definition.ResolvedStyle);
                    break;
                // Without prepared code data the case does not match and only the group (with any
                // background) is emitted.
                case ReportCodeObject codeObject when item.Code is { } prepared:
                    node.Add(Clip(definition, clipId), ReportCodeEncoding.Draw(codeObject, prepared, clipId, dotsPerMillimeter, item.X, item.Y));
                    break;
            }
            // Whatever the container wrapper returns for this node is what reaches the page.
            svg.Add(ReportContainerDrawing.Wrap(svg, containerClips, page, item, node));
        }
        if (page.Watermark?.Layer == ReportWatermarkLayer.Front)
        { svg.Add(watermark); }
        // DisableFormatting writes the SVG without indentation or line breaks.
        return svg.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Satır içi aksiyonu önizlemede sıradan ve güvenli bir bağlantıya dönüştürür.</summary>
    private static XElement DrawSpan(PreparedTextSpan span, PreparedTextLine line, ReportTextObject source)
    {
        var text = ReportSvgText.Draw(span.Text, span.X, line.Y, ReportUnits.FromPoints(span.FontSizePt),
            span.Color, span.Bold, span.Italic, family: source.Style.FontFamily,
            underline: span.Underline, strike: span.Strike,
            letterSpacing: ReportTextOptions.SpacingUnits(source, span.FontSizePt));
        // The span uses line.Y so all spans on a line share one baseline; linked spans are wrapped
        // in an anchor that opens a new tab with noopener noreferrer.
        return span.Link == null ? text : new XElement(Svg + "a",
            new XAttribute("href", span.Link), new XAttribute("target", "_blank"),
            new XAttribute("rel", "noopener noreferrer"), text);
    }

    /// <summary>
    /// Each cell is a nested svg with overflow hidden, so text is cut at the cell edge. Fill falls
    /// back from cell colour to style fill to the heading or white default. Text is fixed at 8 pt,
    /// and bold comes from the style when set, otherwise from Heading.
    /// </summary>
    private static void DrawMatrix(XElement node, PreparedMatrixCell[] cells, ReportStyleVersion? style)
    {
        node.Add(new XAttribute("data-report-matrix", "true"));
        foreach (var cell in cells)
        {
            var cellNode = new XElement(Svg + "svg",
                new XAttribute("x", N(cell.X)), new XAttribute("y", N(cell.Y)),
                new XAttribute("width", N(cell.Width)), new XAttribute("height", N(cell.Height)),
                new XAttribute("overflow", "hidden"),
                new XElement(Svg + "rect", new XAttribute("width", N(cell.Width)), new XAttribute("height", N(cell.Height)),
                    new XAttribute("fill", cell.Colors?.Fill ?? style?.FillColor ?? (cell.Heading ? "#e7edf5" : "white")),
                    new XAttribute("stroke", style?.BorderColor ?? "#a9b5c4"),
                    new XAttribute("stroke-width", N(style?.BorderWidth ?? .16m))));
            foreach (var line in cell.Text.Lines)
            {
                cellNode.Add(ReportSvgText.Draw(line.Text, line.X, line.Y,
                    ReportUnits.FromPoints(8), cell.Colors?.Text ?? style?.TextColor ?? "#18243a",
                    style?.Bold ?? cell.Heading, style?.Italic ?? false, letterSpacing: 0));
            }
            node.Add(cellNode);
        }
    }

    /// <summary>
    /// The header role is read from the first cell and applied to the whole row, so an empty cells
    /// array throws. A null cell height falls back to the table height. The image is added after
    /// the border rectangle and before the text, so text draws over it.
    /// </summary>
    private static void DrawTable(XElement node, ReportTableObject table, PreparedTableCell[] cells, ReportResource[] resources)
    {
        var header = cells[0].Header;
        node.Add(new XAttribute("data-table-role", header ? "header" : "row"));
        foreach (var cell in cells)
        {
            var cellNode = new XElement(Svg + "g", new XAttribute("transform", $"translate({N(cell.X)} {N(cell.Y)})"),
                new XElement(Svg + "rect",
                    new XAttribute("width", N(cell.Width)),
                    new XAttribute("height", N(cell.Height ?? table.Height)),
                    new XAttribute("fill", cell.Fill ?? (header ? "#e7edf5" : "none")),
                    new XAttribute("stroke", "#a9b5c4"),
                    new XAttribute("stroke-width", ".16")));
            if (cell.ResourceId is { } resourceId)
            {
                var resource = resources.Single(item => item.Id == resourceId);
                cellNode.Add(new XElement(Svg + "image",
                    new XAttribute("href", "data:" + resource.MediaType + ";base64," + Convert.ToBase64String(resource.Data)),
                    new XAttribute("width", N(cell.Width)), new XAttribute("height", N(cell.Height ?? table.Height))));
            }
            foreach (var line in cell.Text.Lines)
            {
                cellNode.Add(ReportSvgText.Draw(line.Text, line.X, line.Y,
                    ReportUnits.FromPoints(cell.GridStyle?.FontSizePt ?? table.FontSizePt),
                    cell.Color ?? "#18243a", cell.GridStyle?.Bold ?? header, cell.GridStyle?.Italic ?? false,
                    family: cell.GridStyle?.FontFamily ?? "ReportSans", letterSpacing: 0));
            }
            node.Add(cellNode);
        }
    }

    /// <summary>
    /// Only rectangle objects choose a shape; every other object gets a plain rect. Fill and stroke
    /// default to "none" and stroke width to 0, which keeps missing fills and strokes invisible.
    /// </summary>
    internal static XElement Rectangle(ReportObject item)
    {
        var width = N(item.Width);
        var height = N(item.Height);
        var cx = N(item.Width / 2);
        var cy = N(item.Height / 2);
        // Rounded rectangles use a radius of one fifth of the shorter side: 30 × 20 gives rx 4.
        // The triangle's apex is at the top centre, and the diamond's points are the edge
        // midpoints.
        var node = (item is ReportRectangleObject rectangle
            ? rectangle.Shape
            : ReportShape.Rectangle) switch
        {
            ReportShape.Ellipse => new XElement(Svg + "ellipse",
                new XAttribute("cx", cx), new XAttribute("cy", cy),
                new XAttribute("rx", cx), new XAttribute("ry", cy)),
            ReportShape.Triangle => new XElement(Svg + "polygon",
                new XAttribute("points", $"{cx},0 {width},{height} 0,{height}")),
            ReportShape.Diamond => new XElement(Svg + "polygon",
                new XAttribute("points", $"{cx},0 {width},{cy} {cx},{height} 0,{cy}")),
            _ => new XElement(Svg + "rect",
                new XAttribute("width", width),
                new XAttribute("height", height),
                item is ReportRectangleObject { Shape: ReportShape.RoundedRectangle }
                    ? new XAttribute("rx", N(Math.Min(item.Width, item.Height) / 5)) : null)
        };
        node.Add(
            new XAttribute("fill", item.Fill ?? "none"),
            new XAttribute("stroke", item.Stroke?.Color ?? "none"),
            new XAttribute("stroke-width", N(item.Stroke?.Width ?? 0)));
        return node;
    }

    /// <summary>
    /// The clip rectangle starts at 0,0 because it is referenced inside the object's translated
    /// group, so it matches the object's local box.
    /// </summary>
    private static XElement Clip(ReportObject item, string clipId)
    {
        return new XElement(Svg + "defs",
            new XElement(Svg + "clipPath", new XAttribute("id", clipId),
                new XElement(Svg + "rect", new XAttribute("width", N(item.Width)), new XAttribute("height", N(item.Height)))));
    }

    private static XAttribute ResourceUri(ReportResource resource)
    {
        return new XAttribute("href", "data:" + resource.MediaType + ";base64," + Convert.ToBase64String(resource.Data));
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator; a culture using ',' would produce
    /// numbers SVG cannot parse.
    /// </summary>
    private static string N(decimal number) => number.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Shared text primitive used by the page, span, table and matrix drawing paths.
/// </summary>
internal static class ReportSvgText
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    public static XElement Draw(string text, decimal x, decimal y, decimal size,
        string color = "#000000", bool bold = false, bool italic = false, string anchor = "start",
        string family = "ReportSans", bool underline = false, bool strike = false, decimal letterSpacing = 0)
    {
        // Text is set at a fixed font-size of 2048 and scaled down by size/2048, e.g. size 4 gives
        // scale 0.001953125. Letter spacing is applied before that scale, so it is in the same
        // 2048-unit space. xml:space preserve and the invariant formatting keep spaces and decimal
        // points intact.
        const decimal designUnitsPerEm = 2048;
        var scale = size / designUnitsPerEm;
        return new XElement(Svg + "text",
            new XAttribute("transform", FormattableString.Invariant($"translate({x} {y}) scale({scale})")),
            new XAttribute("font-family", family),
            new XAttribute("font-size", designUnitsPerEm),
            new XAttribute("font-weight", bold ? "700" : "400"),
            new XAttribute("font-style", italic ? "italic" : "normal"),
            underline || strike ? new XAttribute("text-decoration", underline && strike
                ? "underline line-through" : underline ? "underline" : "line-through") : null,
            letterSpacing != 0 ? new XAttribute("letter-spacing", letterSpacing) : null,
            new XAttribute("text-anchor", anchor),
            new XAttribute("fill", color),
            new XAttribute(XNamespace.Xml + "space", "preserve"),
            text);
    }
}
