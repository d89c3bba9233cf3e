/*
 * Reads a watermark element from report XML into a ReportWatermark. Any absent attribute falls
 * back to the defaults of a new ReportWatermark. The file also holds the allowed attribute name
 * lists for band transforms, text layout and watermarks.
 */
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportXml
{
    private static ReportWatermark ReadWatermark(XElement element)
    {
        // A missing element yields null, meaning no watermark.
        if (element == null) return null;
        // The element is checked against the allowed watermark attribute names before any value is
        // read.
        Shape(element, WatermarkAttributes, [], false);
        // This default instance supplies the fallback for every absent attribute.
        var d = new ReportWatermark();
        // Number is called only when Optional finds the attribute, so an absent numeric attribute
        // takes the default instead of being parsed.
        return new()
        {
            Text = Optional(element, "text"),
            ResourceId = Optional(element, "resource"),
            FontFamily = Optional(element, "fontFamily") ?? d.FontFamily,
            FontSizePt = Optional(element, "fontSizePt") is null ? d.FontSizePt : Number(element, "fontSizePt"),
            Bold = Boolean(element, "bold", d.Bold),
            Color = Optional(element, "color") ?? d.Color,
            ImageWidth = Optional(element, "imageWidth") is null ? d.ImageWidth : Number(element, "imageWidth"),
            Opacity = Optional(element, "opacity") is null ? d.Opacity : Number(element, "opacity"),
            Angle = Optional(element, "angle") is null ? d.Angle : Number(element, "angle"),
            Position = EnumAttribute<ReportWatermarkPosition>(element, "position", d.Position),
            Layer = EnumAttribute<ReportWatermarkLayer>(element, "layer", d.Layer)
        };
    }
    /// <summary>
    /// Attribute names accepted for band row transforms.
    /// </summary>
    private static readonly string[] BandTransformAttributes = ["filter", "maxRows", "skipRows", "distinctBy"];
    /// <summary>
    /// Attribute names accepted for text layout.
    /// </summary>
    private static readonly string[] TextLayoutAttributes = ["rotation", "shrinkToFit", "minFontSize", "wrap", "firstLineIndent", "letterSpacing"];
    private static readonly string[] WatermarkAttributes = ["text", "resource", "fontFamily", "fontSizePt", "bold", "color", "imageWidth", "opacity", "angle", "position", "layer"];
}
