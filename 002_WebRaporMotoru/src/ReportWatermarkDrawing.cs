/*
 * Builds one SVG group for a page's watermark, or returns null when the page has none. The group
 * is translated to a point given as fractions of the page width and height, then rotated, so its
 * text or image is drawn centered on the origin. Image watermarks embed the matching resource as a
 * base64 data URI, with the height scaled from the image's own size.
 */
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>Draws report-script watermarks after ordinary content and before GDI/QR overlays.</summary>
internal static class ReportWatermarkDrawing
{
  private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
  /// <summary>
  /// The text baseline moves down by this fraction of the font size, e.g. 7.2 for a font size of
  /// 20.
  /// </summary>
  private const decimal BaselineShift = 0.36m;

  internal static XElement? Draw(PreparedPage page, ReportResource[] resources)
  {
    ReportWatermark? mark = page.Watermark;
    if (mark == null)
      return null;
    (decimal x, decimal y) = Anchor(mark.Position);
    XElement group = new(
      Svg + "g",
      new XAttribute("data-report-watermark", mark.Text == null ? "image" : "text"),
      new XAttribute("data-watermark-layer", mark.Layer.ToString().ToLowerInvariant()),
      new XAttribute("pointer-events", "none"),
      new XAttribute("opacity", N(mark.Opacity)),
      new XAttribute(
        "transform",
        $"translate({N(page.Width * x)} {N(page.Height * y)}) rotate({N(mark.Angle)})"));
    if (mark.Text != null)
    {
      decimal fontSize = ReportUnits.FromPoints(mark.FontSizePt);
      group.Add(ReportSvgText.Draw(
        mark.Text,
        decimal.Zero,
        fontSize * BaselineShift,
        fontSize,
        mark.Color,
        mark.Bold,
        false,
        "middle",
        mark.FontFamily));
      return group;
    }
    // Single throws unless exactly one resource has this id.
    ReportResource resource = resources.Single(item => item.Id == mark.ResourceId);
    (uint width, uint height) = ReportDefinitionValidation.ValidateImage(resource);
    // Keeps the image's proportions: width 300 for a 600x400 image gives height 200.
    decimal imageHeight = mark.ImageWidth * height / width;
    group.Add(new XElement(
      Svg + "image",
      new XAttribute("href", "data:" + resource.MediaType + ";base64," + Convert.ToBase64String(resource.Data)),
      new XAttribute("x", N(-mark.ImageWidth / 2m)),
      new XAttribute("y", N(-imageHeight / 2m)),
      new XAttribute("width", N(mark.ImageWidth)),
      new XAttribute("height", N(imageHeight)),
      new XAttribute("preserveAspectRatio", "none")));
    return group;
  }

  /// <summary>
  /// Left and top positions map to 1/6, right and bottom to 5/6, and any other to 0.5; BottomLeft
  /// gives (1/6, 5/6).
  /// </summary>
  internal static (decimal X, decimal Y) Anchor(ReportWatermarkPosition position)
  {
    decimal x = position is ReportWatermarkPosition.TopLeft or ReportWatermarkPosition.Left or ReportWatermarkPosition.BottomLeft
      ? 1m / 6m
      : position is ReportWatermarkPosition.TopRight or ReportWatermarkPosition.Right or ReportWatermarkPosition.BottomRight
        ? 5m / 6m
        : 0.5m;
    decimal y = position is ReportWatermarkPosition.TopLeft or ReportWatermarkPosition.Top or ReportWatermarkPosition.TopRight
      ? 1m / 6m
      : position is ReportWatermarkPosition.BottomLeft or ReportWatermarkPosition.Bottom or ReportWatermarkPosition.BottomRight
        ? 5m / 6m
        : 0.5m;
    return (x, y);
  }

  /// <summary>
  /// Values are rounded to three decimals before formatting.
  /// </summary>
  private static string N(decimal value) => ReportObjectDrawing.N(Math.Round(value, 3));
}
