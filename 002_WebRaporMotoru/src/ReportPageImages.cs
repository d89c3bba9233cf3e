/*
 * Renders a report's pages as images, either as SVG markup built from the prepared layout or as
 * PNG screenshots taken in a Playwright browser page at a chosen resolution. Target and PageFiles
 * interpret output paths: Target chooses the image kind and archive flag, and PageFiles names one
 * file per page. Both render methods return a ReportPageImageSet that holds the prepared report
 * and one byte array per page.
 */
using System.Globalization;
using System.Text;
using Microsoft.Playwright;

namespace WebRaporMotoru;

public static class ReportPageImages
{
    public const int DefaultDotsPerInch = 150;
    public const int MinDotsPerInch = 36;
    public const int MaxDotsPerInch = 300;
    public static readonly IReadOnlyList<string> Extensions = [".svg", ".png", ".svg.zip", ".png.zip"];
    private const int MaxPixelsPerPage = 50_000_000;
    /// <summary>
    /// The longest matching suffix decides. Png is true when the matched entry contains png, and
    /// Archive when it ends in .zip; with no match the result is null.
    /// </summary>
    public static ReportPageImageTarget Target(string path) =>
        Extensions.Where(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(extension => extension.Length).Select(extension => new ReportPageImageTarget(extension.Contains("png", StringComparison.Ordinal), extension.EndsWith(".zip", StringComparison.Ordinal)))
            .FirstOrDefault();
    /// <summary>
    /// A single page keeps the path as it is. Otherwise a three-digit number goes before the last
    /// extension, so out.png with 3 pages gives out-001.png to out-003.png, and x.png.zip gives
    /// x.png-001.zip.
    /// </summary>
    public static string[] PageFiles(string path, int pageCount) => pageCount == 1 ? [path] :
        Enumerable.Range(1, pageCount).Select(page => string.Create(CultureInfo.InvariantCulture, $"{path[..^Path.GetExtension(path).Length]}-{page:000}{Path.GetExtension(path)}")).ToArray();
    public static async Task<ReportPageImageSet> RenderSvgAsync(ReportDefinition report, ReportDataContext data,
        string? outputProfileId = null, CancellationToken cancellation = default)
    {
        var prepared = await ReportPdfRenderer.PrepareAsync(report, data, cancellation, outputProfileId);
        var images = new byte[prepared.Pages.Length][];
        for (var index = 0; index < images.Length; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            images[index] = Encoding.UTF8.GetBytes(ReportSvgRenderer.Render(prepared, index, true, null));
        }
        return new ReportPageImageSet(prepared, images, ".svg");
    }
    public static Task<ReportPageImageSet> RenderPngAsync(ReportDefinition report, ReportDataContext data,
        string? outputProfileId = null, int dotsPerInch = DefaultDotsPerInch, CancellationToken cancellation = default) =>
        RenderPngAsync(report, data, outputProfileId, dotsPerInch, null, cancellation);
    internal static async Task<ReportPageImageSet> RenderPngAsync(ReportDefinition report, ReportDataContext data,
        string? outputProfileId, int dotsPerInch, Func<PreparedPage, PreparedPage>? rasterPage,
        CancellationToken cancellation)
    {
        // Resolution is checked before any browser work, and both bounds are inclusive.
        if (dotsPerInch is < MinDotsPerInch or > MaxDotsPerInch)
            throw new InvalidDataException($"PNG çözünürlüğü {MinDotsPerInch} ile {MaxDotsPerInch} DPI arasında olmalı.");
        report = ReportTemplateInheritance.Resolve(report);
        return await ReportPdfRenderer.WithMeasurementAsync(report, cancellation, async page =>
        {
            var prepared = await ReportLayoutEngine.PrepareAsync(report, page, data, cancellation, outputProfileId);
            // The optional rasterPage transform changes only what is drawn; pixel sizes and the
            // returned set still use the untransformed pages.
            var rendered = rasterPage is null ? prepared : prepared with { Pages = prepared.Pages.Select(rasterPage).ToArray() };
            var css = data.Fonts.Css(true);
            var fonts = new ReportFontSet(prepared.Fonts);
            var images = new byte[prepared.Pages.Length][];
            for (var index = 0; index < images.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var (width, height) = Pixels(prepared.Pages[index], dotsPerInch);
                // The viewport and the SVG's CSS size both equal the pixel size, and body margins
                // are zero, so the drawing fills the clipped screenshot.
                await page.SetViewportSizeAsync(width, height);
                await page.SetContentAsync("<!doctype html><meta charset='utf-8'><style>" + css +
                    $"html,body{{margin:0;background:#fff}}svg{{display:block;width:{width}px;height:{height}px}}</style>" +
                    ReportSvgRenderer.Render(rendered, index, false, null)).WaitAsync(cancellation);
                // Fonts are loaded after the content is set and before the screenshot is taken.
                await ReportPdfRenderer.LoadFontsAsync(page, fonts, cancellation);
                images[index] = await page.ScreenshotAsync(new PageScreenshotOptions
                {
                    Type = ScreenshotType.Png,
                    Clip = new Clip { X = 0, Y = 0, Width = width, Height = height }
                }).WaitAsync(cancellation);
            }
            return new ReportPageImageSet(prepared, images, ".png");
        });
    }
    private static (int Width, int Height) Pixels(PreparedPage page, int dotsPerInch)
    {
        // Millimetres become pixels at the given DPI. An A4 page of 210 × 297 mm at 150 DPI gives
        // 1240.16 and 1753.9, rounded to 1240 × 1754.
        var width = (int)Math.Round(page.Width / MillimetersPerInch * dotsPerInch);
        var height = (int)Math.Round(page.Height / MillimetersPerInch * dotsPerInch);
        // The product is taken as long so it cannot overflow int before the 50 million pixel limit
        // is checked.
        if (width < 1 || height < 1 || (long)width * height > MaxPixelsPerPage)
            throw new InvalidDataException($"Sayfa {width} x {height} piksel olur; PNG için çözünürlüğü düşürün.");
        return (width, height);
    }
    private const decimal MillimetersPerInch = 25.4m;
}
