/*
 * Rasterizes a single label in a browser page. The label is drawn as SVG by the shared SVG
 * renderer and sized to whole pixels. It is then decoded as an image, painted onto an opaque
 * canvas and returned either as PNG bytes or as a packed 1-bit bitmap. PngAsync draws the label
 * alone at sheet size, while MonochromeAsync keeps it at its offset on the full page.
 */
using Microsoft.Playwright;
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>Rasterizes one printable label through the same SVG boundary as preview output.</summary>
internal sealed class ReportLabelRaster(IPage page, ReportDefinition report, ReportResource[] resources, CancellationToken cancellation)
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    internal Task<byte[]> PngAsync(PreparedLabel label, ReportLabelSheet sheet) =>
        RenderAsync(new PreparedPage(sheet.Width, sheet.Height, Visible(label.Objects)));

    internal Task<byte[]> MonochromeAsync(PreparedLabel label, ReportPage layout, int dots) =>
        RenderAsync(new PreparedPage(layout.Width, layout.Height, Visible(label.Objects)
            .Select(item => item with { X = item.X + label.X, Y = item.Y + label.Y }).ToArray()), dots);

    /// <summary>
    /// Example: 50.04 at 8 dots gives 400.32, which rounds to 400; a midpoint such as 0.5 rounds up
    /// to 1.
    /// </summary>
    internal static int Pixels(decimal millimeters, int dots) =>
        (int)Math.Round(millimeters * dots, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Objects with any PrintOn rule are dropped here rather than evaluated.
    /// </summary>
    private static PreparedObject[] Visible(PreparedObject[] objects) =>
        objects.Where(item => item.Definition.PrintOn is not { Length: > 0 }).ToArray();

    private async Task<byte[]> RenderAsync(PreparedPage label, int? dots = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // Without a dot density the label is drawn at 12 pixels per unit, and the SVG keeps the
        // viewBox the renderer gave it.
        var dpi = dots ?? 12;
        var width = Pixels(label.Width, dpi);
        var height = Pixels(label.Height, dpi);
        if (width < 1 || height < 1 || (long)width * height > 16_000_000)
            throw new InvalidDataException("Etiketin görsel boyutu desteklenen aralığın dışında.");
        var svg = XElement.Parse(ReportSvgRenderer.Render(
            new PreparedReport(report.Title, [label], resources) { Fonts = report.Fonts },
            0,
            true,
            dots), LoadOptions.PreserveWhitespace);
        svg.SetAttributeValue("width", width.ToString(CultureInfo.InvariantCulture));
        svg.SetAttributeValue("height", height.ToString(CultureInfo.InvariantCulture));
        svg.SetAttributeValue("preserveAspectRatio", "none");
        if (dots is not null)
            svg.SetAttributeValue("viewBox", FormattableString.Invariant($"0 0 {(decimal)width / dpi} {(decimal)height / dpi}"));
        // Inserted as the first child so that it paints beneath all label content.
        svg.AddFirst(new XElement(Svg + "rect",
            new XAttribute("width", "100%"),
            new XAttribute("height", "100%"),
            new XAttribute("fill", "#ffffff")));
        // In the monochrome branch, a pixel with weighted lightness under 128 sets a bit, most
        // significant bit first. Rows are padded to whole bytes, so width 10 gives a stride of 2,
        // and x = 9 sets mask 64 in byte 1. The bitmap is turned into a string in 8192-byte chunks
        // to keep the spread argument list bounded. WaitAsync only stops the wait on cancellation.
        return Convert.FromBase64String(await page.EvaluateAsync<string>("""
async input => {
  const image = new Image();
  image.src = 'data:image/svg+xml;base64,' + input.svg;
  await image.decode();
  const canvas = document.createElement('canvas');
  canvas.width = input.width;
  canvas.height = input.height;
  const context = canvas.getContext('2d', { alpha: false, willReadFrequently: input.monochrome });
  context.fillStyle = '#ffffff';
  context.fillRect(0, 0, input.width, input.height);
  context.imageSmoothingEnabled = false;
  context.drawImage(image, 0, 0);
  if (!input.monochrome) return canvas.toDataURL('image/png').split(',')[1];
  const rgb = context.getImageData(0, 0, input.width, input.height).data;
  const stride = Math.ceil(input.width / 8);
  const bitmap = new Uint8Array(stride * input.height);
  for (let y = 0; y < input.height; y++) {
    for (let x = 0; x < input.width; x++) {
      const offset = (y * input.width + x) * 4;
      const lightness = rgb[offset] * 0.299 + rgb[offset + 1] * 0.587 + rgb[offset + 2] * 0.114;
      if (lightness < 128) bitmap[y * stride + (x >> 3)] |= 128 >> (x & 7);
    }
  }
  let packed = '';
  for (let i = 0; i < bitmap.length; i += 8192) packed += String.fromCharCode(...bitmap.subarray(i, i + 8192));
  return btoa(packed);
}
""", new
        {
            svg = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                svg.ToString(SaveOptions.DisableFormatting))),
            width,
            height,
            monochrome = dots is not null,
        }).WaitAsync(cancellation));
    }
}
