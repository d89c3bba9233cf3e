/*
 * Builds a Word document in memory from a report definition and its data, and turns barcode SVG
 * into PNG images by drawing them in a browser page. CreateAsync picks an output profile and lists
 * the report pages in print order. Each page then takes one of three paths: a summary cross-table
 * split into column panels, a label-sheet layout, or band flow that may be split into
 * dynamic-table panels. Every path ends in the local AddPageAsync, which writes header and footer
 * parts, adds body content and keeps that section's properties in the shared variable previous.
 * Those properties are only written by the next AddPageAsync call or at the end of CreateAsync.
 */
namespace WebRaporMotoru;

using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Playwright;
using ZXing;
using ZXing.Common;
using ZXing.PDF417.Internal;

public static partial class ReportWord
{
    private sealed partial class WordBarcodes
    {
        /// <summary>
        /// The SVG text is sent to the page as UTF-8 base64, decoded as an image and drawn onto a
        /// canvas of the requested size. When the image is not transparent, the canvas is filled
        /// with white first, so empty areas come out white. Smoothing is turned off so bar edges
        /// stay sharp. The data URL text after the comma is the base64 PNG, which is decoded back
        /// to bytes here. WaitAsync only stops waiting on cancellation.
        /// </summary>
        private async Task<byte[]> RasterizeAsync(XElement svg, int width, int height, bool transparent)
            => Convert.FromBase64String(await page.EvaluateAsync<string>(
                @"async input => {
  const image = new Image();
  image.src = 'data:image/svg+xml;base64,' + input.svg;
  await image.decode();
  const canvas = document.createElement('canvas');
  canvas.width = input.width;
  canvas.height = input.height;
  const graphics = canvas.getContext('2d', { alpha: input.transparent });
  if (!input.transparent) {
    graphics.fillStyle = '#ffffff';
    graphics.fillRect(0, 0, input.width, input.height);
  }
  graphics.imageSmoothingEnabled = false;
  graphics.drawImage(image, 0, 0);
  return canvas.toDataURL('image/png').split(',')[1];
}",
                new
                {
                    svg = Convert.ToBase64String(Encoding.UTF8.GetBytes(svg.ToString())),
                    width,
                    height,
                    transparent
                }).WaitAsync(cancellation));
    }

    /// <summary>
    /// Returns the bytes of the finished .docx package. profileId is passed to
    /// ReportOutputProfiles.Resolve as given and may be null.
    /// </summary>
    public static async Task<byte[]> CreateAsync(
        IPage measurement,
        ReportDefinition report,
        ReportDataContext data,
        string? profileId,
        CancellationToken cancellation)
    {
        // The culture scope lasts until the method returns, so all measuring and writing below
        // uses the data's culture.
        using var cultureScope = ReportCulture.Use(data.Culture);
        var outputProfile = ReportOutputProfiles.Resolve(report, profileId);
        var reportPages = ReportSections.PrintOrder(report, data, outputProfile, true).ToArray();
        // Detail visibility is worked out once, from the same page list, and only when the report
        // shows visible totals only.
        var totalsOnly = report.VisibleTotalsOnly ? data.DetailVisibility(report, reportPages) : null;
        var labelTotalsOnly = null as IReadOnlyDictionary<string, bool[]>;
        // This measurer is shared by page headers, page footers and plain band flows. Dynamic
        // tables get their own measurer.
        var measurer = new ReportBandMeasurer(measurement, data, cancellation, totalsOnly);
        using var stream = new MemoryStream();
        using var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
        document.PackageProperties.Title = report.Title;
        var mainPart = document.AddMainDocumentPart();
        var body = new Body();
        mainPart.Document = new Document(body);
        EmbedFonts(mainPart, report.Fonts, data.Fonts);
        var writer = new WordWriter(data.Resources(report), mainPart, data.Fonts,
            new WordBarcodes(measurement, cancellation), data, totalsOnly);
        var labelRaster = new ReportLabelRaster(measurement, report, data.Resources(report),
            cancellation);
        // Holds the section properties of the last page added. Each one is written by the
        // following AddPageAsync call, or at the end as the body's final child.
        SectionProperties? previous = null;
        foreach (var incoming in reportPages)
        {
            cancellation.ThrowIfCancellationRequested();
                var reportPage = ReportOutputColumns.Apply(incoming, report.OutputColumnLayout, outputProfile?.ColumnOrder);
            // SingleOrDefault throws if a page has more than one visible summary matrix with a
            // layout.
            var summaryMatrix = reportPage.Bands
                .Where(band => band.Kind == ReportBandKind.ReportSummary &&
                               data.BandVisible(band, null))
                .SelectMany(band => band.Objects)
                .OfType<ReportMatrixObject>()
                .SingleOrDefault(item => item.Layout != null);
            if (summaryMatrix is not null)
            {
                // Computed lazily on the first summary matrix, from the print order without an
                // output profile.
                labelTotalsOnly ??= report.VisibleTotalsOnly
                    ? data.DetailVisibility(report,
                        ReportSections.PrintOrder(report, data, null, true))
                    : null;
                var advanced = ReportAdvancedMatrix.Create(summaryMatrix, data,
                    labelTotalsOnly?.GetValueOrDefault(summaryMatrix.DataSourceId),
                    cancellation);
                var columnPanels = ReportMatrixPaginator.ColumnPanels(summaryMatrix, advanced);
                // Each column panel becomes its own section. A caption showing the panel number
                // and the panel count is added only when there is more than one panel.
                for (var p = 0; p < columnPanels.Length; p++)
                {
                    var panel = columnPanels[p];
                    await AddPageAsync(reportPage, new List<BandOccurrence>(),
                        columnPanels.Length > 1 ? $"Çapraz tablo · bölüm {p + 1}/{columnPanels.Length}" : null,
                        ReportWord.AdvancedMatrixTable(summaryMatrix, advanced, panel.Columns,
                            panel.CellWidth, cancellation),
                        null, p != 0);
                }
                // A summary matrix page skips the band flow path entirely.
                continue;
            }
            var dynamicTable = ReportDynamicTable.Create(reportPage, data, cancellation);
            var dynamicMeasurer = dynamicTable is null ? measurer
                : new ReportBandMeasurer(measurement, data, cancellation, totalsOnly, dynamicTable);
            var flow = await ReportBandFlow.CreateAsync(report, reportPage, data, dynamicMeasurer);
            // Label sheets take priority over dynamic tables for the same page.
            if (reportPage.Labels is not null)
                await AddPageAsync(reportPage, flow, null, null,
                    ReportLabelLayout.Sheets(reportPage, reportPage.Labels, flow,
                        0, cancellation), false);
            else if (dynamicTable is null)
                await AddPageAsync(reportPage, flow);
            else
            {
                var pagination = new ReportDynamicPagination(dynamicTable, dynamicMeasurer, cancellation);
                // Every panel is projected from the same band flow. Only panel 0 starts a fresh
                // section for page numbering.
                for (var panelIndex = 0; panelIndex < dynamicTable.Panels.Length; panelIndex++)
                {
                    var panelPage = reportPage;
                    var panelFlow = await pagination.ProjectAsync(flow, panelIndex);
                    await AddPageAsync(panelPage, panelFlow,
                        dynamicTable.Panels.Length > 1 ? dynamicTable.PanelLabel(panelIndex) : null, null,
                        null, panelIndex != 0);
                }
            }
        }
        // The final section's properties go directly into the body instead of into a paragraph.
        if (previous != null)
            body.Append(previous);
        // Keeps the body from being empty when no page produced any content.
        if (!body.HasChildren)
            body.Append(new Paragraph());
        mainPart.Document.Save();
        // The package is written out when the document is disposed, so the stream is read only
        // after that.
        document.Dispose();
        return stream.ToArray();

        async Task AddPageAsync(ReportPage page, List<BandOccurrence> flow,
            string? caption = null, Table? matrix = null,
            IEnumerable<PreparedLabel[]>? sheets = null, bool continuingSection = false)
        {
            // Closes the previous section with a paragraph that carries its properties, so earlier
            // pages keep their own size, margins, header and footer.
            if (previous is not null)
                body.Append(new Paragraph(new ParagraphProperties(previous)));
            // Every section gets new header and footer parts, even when their content matches an
            // earlier section.
            var header = mainPart.AddNewPart<HeaderPart>();
            header.Header = new();
            if (page.Watermark is not null) header.Header.Append(writer.Watermark(page, header));
            var footer = mainPart.AddNewPart<FooterPart>();
            footer.Footer = new();
            foreach (var band in page.Bands.Where(band => band.Kind is ReportBandKind.PageHeader
                or ReportBandKind.PageFooter))
            {
                if (!data.BandVisible(band, null, null))
                    continue;
                var measured = await measurer.MeasureAsync(band);
                await (band.Kind == ReportBandKind.PageHeader
                    ? writer.AddObjectsAsync(header.Header, measured.Objects,
                        false, false, measured.Fill, header)
                    : writer.AddObjectsAsync(footer.Footer, measured.Objects,
                        false, false, measured.Fill, footer));
            }
            // A header or footer with no visible bands still gets one empty paragraph.
            if (!header.Header.HasChildren)
                header.Header.Append(new Paragraph());
            if (!footer.Footer.HasChildren)
                footer.Footer.Append(new Paragraph());
            if (caption is not null)
                body.Append(Paragraph(caption, new() { Bold = true, FontSizePt = 9 }));
            if (sheets is not null)
            {
                await writer.LabelSheetsAsync(body, mainPart, page.Labels, sheets, labelRaster);
            }
            else if (matrix is null)
            {
                await writer.BodyAsync(body, mainPart, flow!, cancellation);
            }
            else
            {
                body.Append(matrix);
            }
            // All sizes are converted with Twips. Header and footer distances are half the top and
            // bottom margins, so a top margin of 20 units places the header at 10 units.
            // Orientation is landscape only when the width is greater than the height.
            previous = new(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(header)
            }, new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(footer)
            }, new SectionType { Val = SectionMarkValues.NextPage },
                new PageSize
                {
                    Width = (uint)Twips(page.Width),
                    Height = (uint)Twips(page.Height),
                    Orient = page.Width > page.Height
                        ? PageOrientationValues.Landscape : PageOrientationValues.Portrait
                },
                new PageMargin
                {
                    Left = (uint)Twips(page.Margins.Left),
                    Right = (uint)Twips(page.Margins.Right),
                    Top = Twips(page.Margins.Top),
                    Bottom = Twips(page.Margins.Bottom),
                    Header = (uint)Twips(page.Margins.Top / 2),
                    Footer = (uint)Twips(page.Margins.Bottom / 2),
                    Gutter = 0U
                });
            // Page numbering restarts only on a section that does not continue a previous one, so
            // matrix and dynamic-table panels after the first keep counting.
            if (!continuingSection && page.PageNumberStart is { } start)
                previous.Append(new PageNumberType { Start = start });
        }
    }

}
