/*
 * Turns a report definition into a PDF, HTML, a prepared layout or a plain-text table. The
 * browser-based paths resolve template inheritance, then open an offline, sandboxed headless
 * Chromium page through Playwright. On that page they load the report fonts and check that every
 * image resource decodes, and the page then serves as the measuring surface for layout. After
 * layout each page is drawn to SVG, optionally imposed onto a print sheet, and printed to PDF. The
 * plain-text path instead writes an extracted table snapshot as padded columns.
 */
namespace WebRaporMotoru;

public static class ReportPdfRenderer
{
    /// <summary>
    /// Passes no data context, so RenderLayoutAsync builds a default one from the parsed report.
    /// </summary>
    public static Task<ReportPdfResult> RenderAsync(string xml, CancellationToken cancellation = default) =>
        RenderAsync(ReportXml.Read(xml), cancellation);
    public static Task<ReportPdfResult> RenderAsync(
        string xml,
        ReportDataContext data,
        CancellationToken cancellation = default,
        string? outputProfileId = null) =>
        RenderAsync(ReportXml.Read(xml), cancellation, data, outputProfileId);

    public static Task<ReportPdfResult> RenderAsync(
        ReportDefinition report,
        CancellationToken cancellation = default,
        ReportDataContext? data = null,
        string? outputProfileId = null) =>
        RenderLayoutAsync(report, cancellation, data, outputProfileId, true);

    public static async Task<string> RenderHtmlAsync(
        ReportDefinition report,
        ReportDataContext data,
        CancellationToken cancellation = default,
        string? outputProfileId = null)
    {
        // Passing printPdf false skips imposition and printing, so only the prepared layout, the
        // SVG pages and the font CSS are used here. The culture is applied again because the scope
        // set inside the layout lambda has already been disposed.
        var result = await RenderLayoutAsync(report, cancellation, data, outputProfileId, false);
        using var culture = ReportCulture.Use(data.Culture);
        return ReportHtml.Render(result.Prepared, result.SvgPages, result.FontCss);
    }

    public static async Task<PreparedReport> PrepareAsync(ReportDefinition report, ReportDataContext data,
        CancellationToken cancellation = default, string? outputProfileId = null) =>
        (await RenderLayoutAsync(report, cancellation, data, outputProfileId, false, true)).Prepared;

    private static Task<ReportPdfResult> RenderLayoutAsync(
        ReportDefinition report,
        CancellationToken cancellation,
        ReportDataContext? data,
        string? outputProfileId,
        bool printPdf,
        bool prepareOnly = false)
    {
        data ??= new ReportDataContext(report, null);
        // Inheritance is resolved first so that validation, font loading, resource checks and
        // layout all see the merged definition.
        report = ReportTemplateInheritance.Resolve(report);
        return WithMeasurementAsync(report, cancellation, async page =>
        {
            using var culture = ReportCulture.Use(data.Culture);
            var prepared = await ReportLayoutEngine.PrepareAsync(
                report, page, data, cancellation, outputProfileId);
            if (prepareOnly)
                return new ReportPdfResult(prepared, [], [], "");
            var svg = new string[prepared.Pages.Length];
            for (var i = 0; i < svg.Length; i++)
            {
                // Checked once per page, so a long report can stop between pages instead of only
                // at the end.
                cancellation.ThrowIfCancellationRequested();
                svg[i] = ReportSvgRenderer.Render(prepared, i, false);
            }
            var fontCss = data.Fonts.Css(true);
            // Imposition happens only for PDF output and only when the resolved profile defines a
            // sheet. It replaces both the layout and the SVG pages, so the returned result
            // describes the imposed sheets.
            if (printPdf &&
                ReportOutputProfiles.Resolve(report, outputProfileId)?.PdfSheet is { } sheet)
                (prepared, svg) = ReportPdfImposition.Apply(prepared, svg, sheet, cancellation);
            var output = printPdf
                ? await ChromiumPdf.PrintPreparedAsync(page, prepared, svg, fontCss, cancellation)
                : [];
            return new ReportPdfResult(prepared, svg, output, fontCss);
        });
    }

    internal static async Task<T> WithMeasurementAsync<T>(
        ReportDefinition report, CancellationToken cancellation, Func<Microsoft.Playwright.IPage, Task<T>> action)
    {
        // Validation and the cancellation check both come before the browser launch, which is the
        // costly step.
        ReportXml.Validate(report);
        cancellation.ThrowIfCancellationRequested();
        using var playwright = await Microsoft.Playwright.Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new() { ChromiumSandbox = true });
        // The offline context and the catch-all route that aborts requests mean content can only
        // come from inline markup and data: URIs.
        await using var context = await browser.NewContextAsync(new() { Offline = true });
        await context.RouteAsync("**/*",
            route => route.AbortAsync());
        var page = await context.NewPageAsync();
        var fonts = new ReportFontSet(report.Fonts);
        await page.SetContentAsync(
            $"<!doctype html><meta charset='utf-8'><style>{fonts.Css(true)}</style>").WaitAsync(cancellation);
        await LoadFontsAsync(page, fonts, cancellation);
        // Each resource is decoded in parallel as a base64 data URI. The ids of images that fail
        // to decode or that exceed 16,000,000 pixels are returned: 5000×4000 (20M) is rejected,
        // but 4000×4000 (exactly 16M) passes because the test is strictly greater.
        var unsupported = await page.EvaluateAsync<string[]>(
            """
            async resources => {
              const results = await Promise.all(resources.map(async resource => {
                try {
                  const image = new Image(); image.src = resource.uri; await image.decode();
                  return image.naturalWidth * image.naturalHeight > 16000000 ? resource.id : null;
                } catch { return resource.id; }
              }));
              return results.filter(value => value !== null);
            }
            """,
            report.Resources.Select(resource => new
            {
                resource.Id,
                uri = $"data:{resource.MediaType};base64,{Convert.ToBase64String(resource.Data)}"
            }).ToArray()).WaitAsync(cancellation);
        // Only the first offending id is reported, even when several fail.
        if (unsupported.Length > 0)
            throw new InvalidDataException($"'{unsupported[0]}' resim kaynağı çözümlenemedi veya piksel sınırını aşıyor.");
        return await action(page);
    }

    /// <summary>
    /// Loads the four ReportSans weight and style variants plus the custom faces, using Turkish
    /// sample letters. It throws if any load does not yield exactly one face with status loaded.
    /// </summary>
    internal static async Task LoadFontsAsync(Microsoft.Playwright.IPage page, ReportFontSet fonts,
        CancellationToken cancellation) => await page.EvaluateAsync("""
            async custom => {
              const faces = await Promise.all(['400 12px ReportSans','700 12px ReportSans','italic 400 12px ReportSans','italic 700 12px ReportSans', ...custom]
                .map(face => document.fonts.load(face, 'İıŞşĞğÇçÖöÜü')));
              await document.fonts.ready;
              if (faces.some(face => face.length !== 1 || face[0].status !== 'loaded')) throw new Error('Ortak rapor fontu yüklenemedi.');
            }
            """, fonts.BrowserFonts().ToArray()).WaitAsync(cancellation);
}

public static class ReportPlainText
{
    public const string ContentType = "text/plain; charset=utf-8";

    public static byte[] Render(
        ReportDefinition report, ReportDataContext data,
        string? outputProfileId = null, CancellationToken cancellation = default)
    {
        var snapshot = ReportTable.Extract(report, data, outputProfileId, cancellation);
        var numeric = snapshot.NumericColumns;
        var rows = snapshot.Rows.Select(row => row.Select(cell => Flatten(cell.Display)).ToArray()).ToArray();
        // Each column is as wide as its longest flattened cell or heading. For a heading "Tutar"
        // (5) with cells "12,50" and "1.250,00" (8), the width is 8.
        var widths = snapshot.Headings.Select((heading, at) =>
            rows.Select(row => row[at].Length).Append(Flatten(heading).Length).Max()).ToArray();
        string Line(IReadOnlyList<string> values) => string.Join("  ", values.Select((value, at) =>
            numeric[at] ? value.PadLeft(widths[at]) : value.PadRight(widths[at]))).TrimEnd();
        using var output = new MemoryStream();
        // Writes a UTF-8 byte order mark and CRLF line endings. leaveOpen keeps the stream
        // readable after the writer is disposed and flushed at the end of this block.
        using (var writer = new StreamWriter(output, new System.Text.UTF8Encoding(true), leaveOpen: true)
        { NewLine = "\r\n" })
        {
            writer.WriteLine(Flatten(snapshot.Title));
            writer.WriteLine();
            writer.WriteLine(Line(snapshot.Headings.Select(Flatten).ToArray()));
            // The dash rule is not trimmed, so it spans the full padded width of every column.
            writer.WriteLine(string.Join("  ", widths.Select(width => new string('-', width))));
            foreach (var row in rows)
            {
                cancellation.ThrowIfCancellationRequested();
                writer.WriteLine(Line(row));
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Turning line breaks and tabs into spaces keeps every cell on one line, so the measured
    /// lengths match the printed widths.
    /// </summary>
    private static string Flatten(string value) => value.ReplaceLineEndings(" ").Replace('\t', ' ');
}

/// <summary>
/// Holds a rendered slide image with its physical size in millimetres. Editable defaults to empty
/// when it is not set.
/// </summary>
public sealed record ReportPptxSlide(byte[] Png, decimal WidthMm, decimal HeightMm, string Description)
{
    internal PreparedObject[] Editable { get; init; } = [];
}
