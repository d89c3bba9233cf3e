/*
 * Produces PDF bytes for a prepared report: renders its HTML with the given SVG pages and font
 * CSS, loads it into a Playwright page, waits for the report fonts, then prints through Chromium.
 */
using Microsoft.Playwright;

namespace WebRaporMotoru;

internal static class ChromiumPdf
{
    public static async Task<byte[]> PrintPreparedAsync(
        IPage page,
        PreparedReport report,
        string[] svgPages,
        string fontCss,
        CancellationToken cancellation)
    {
        string html = ReportHtml.Render(report, svgPages, fontCss, null, false, null, null);
        await page.SetContentAsync(html).WaitAsync(cancellation);
        await ReportPdfRenderer.LoadFontsAsync(page, new ReportFontSet(report.Fonts), cancellation);

        // An ordinal substring check on the markup decides whether to ask for a PDF outline and
        // tagged structure.
        bool hasHeadings = html.Contains(" data-report-heading", StringComparison.Ordinal);

        return await page.PdfAsync(new PagePdfOptions
        {
            PreferCSSPageSize = true,
            Scale = 1f,
            PrintBackground = true,
            DisplayHeaderFooter = false,
            Outline = hasHeadings,
            Tagged = hasHeadings,
            Margin = new Margin
            {
                Top = "0",
                Right = "0",
                Bottom = "0",
                Left = "0"
            }
        }).WaitAsync(cancellation);
    }
}
