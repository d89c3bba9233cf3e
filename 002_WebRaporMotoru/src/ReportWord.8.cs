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
        /// Draws the SVG onto a canvas of exactly width by height pixels and returns the PNG bytes.
        /// The markup goes in as base64 so that it survives as a data URL. An opaque canvas is
        /// filled white first, because its pixels otherwise start out transparent. Smoothing is off
        /// so bar edges stay hard.
        /// </summary>
        private async Task<byte[]> RasterizeAsync(XElement svg, int width, int height, bool transparent)
            => Convert.FromBase64String(await fsi.EvaluateAsync<string>(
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
                }).WaitAsync(fsj));
    }

    public static async Task<byte[]> CreateAsync(
        IPage measurement,
        ReportDefinition report,
        ReportDataContext data,
        string? profileId,
        CancellationToken cancellation)
    {
        // Every value formatted while the document is built uses the data's culture. The scope
        // stays open until the bytes are returned.
        using var cultureScope = ReportCulture.Use(data.Culture);
        var outputProfile = ReportOutputProfiles.Resolve(report, profileId);
        var reportPages = ReportSections.PrintOrder(report, data, outputProfile, true).ToArray();
        var totalsOnly = report.VisibleTotalsOnly ? data.DetailVisibility(report, reportPages) : null;
        var labelTotalsOnly = null as IReadOnlyDictionary<string, bool[]>;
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
        SectionProperties? previous = null;
        foreach (var incoming in reportPages)
        {
            cancellation.ThrowIfCancellationRequested();
                var reportPage = ReportOutputColumns.Apply(incoming, report.OutputColumnLayout, outputProfile?.ColumnOrder);
            // SingleOrDefault throws if one page has more than one visible summary matrix with a
            // layout.
            var summaryMatrix = reportPage.Bands
                .Where(band => band.Kind == ReportBandKind.ReportSummary &&
                               data.BandVisible(band, null))
                .SelectMany(band => band.Objects)
                .OfType<ReportMatrixObject>()
                .SingleOrDefault(item => item.Layout != null);
            if (summaryMatrix is not null)
            {
                // Worked out at most once, and only when a summary matrix appears. It uses the
                // print order without the output profile, unlike totalsOnly.
                labelTotalsOnly ??= report.VisibleTotalsOnly
                    ? data.DetailVisibility(report,
                        ReportSections.PrintOrder(report, data, null, true))
                    : null;
                var advanced = ReportAdvancedMatrix.Create(summaryMatrix, data,
                    labelTotalsOnly?.GetValueOrDefault(summaryMatrix.DataSourceId),
                    cancellation);
                var columnPanels = ReportMatrixPaginator.ColumnPanels(summaryMatrix, advanced);
                // Each column panel becomes its own section. The caption is shown only when there
                // are two or more panels. Panels after the first continue the section, so they get
                // no first content band.
                for (var p = 0; p < columnPanels.Length; p++)
                {
                    var panel = columnPanels[p];
                    await AddPageAsync(reportPage, new List<BandOccurrence>(),
                        columnPanels.Length > 1 ? $"Çapraz tablo · bölüm {p + 1}/{columnPanels.Length}" : null,
                        ReportWord.AdvancedMatrixTable(summaryMatrix, advanced, panel.Indexes,
                            panel.Width, cancellation),
                        null, p != 0);
                }
                // A summary-matrix page skips the band flow entirely.
                continue;
            }
            var dynamicTable = ReportDynamicTable.Create(reportPage, data, cancellation);
            var dynamicMeasurer = dynamicTable is null ? measurer
                : new ReportBandMeasurer(measurement, data, cancellation, totalsOnly, dynamicTable);
            var flow = await ReportBandFlow.CreateAsync(report, reportPage, data, dynamicMeasurer);
            if (reportPage.Labels is not null)
                await AddPageAsync(reportPage, flow, null, null,
                    ReportLabelLayout.Sheets(reportPage, reportPage.Labels, flow,
                        0, cancellation), false);
            else if (dynamicTable is null)
                await AddPageAsync(reportPage, flow);
            else
            {
                var pagination = new ReportDynamicPagination(dynamicTable, dynamicMeasurer, cancellation);
                // Each dynamic-table panel gets its own section, built from the same flow
                // projected onto that panel.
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
        // The last page's section properties belong directly at the end of the body. Earlier ones
        // were placed inside a paragraph by the next AddPageAsync call.
        if (previous != null)
            body.Append(previous);
        // Only reached when there were no pages. An empty paragraph keeps the body from having no
        // content.
        if (!body.HasChildren)
            body.Append(new Paragraph());
        mainPart.Document.Save();
        return stream.ToArray();

        async Task AddPageAsync(ReportPage page, List<BandOccurrence> flow,
            string? caption = null, Table? matrix = null,
            IEnumerable<PreparedLabel[]>? sheets = null, bool continuingSection = false)
        {
            var pageProperties = ReportPageLayoutMapper.Map(page.Size, page.Landscape);
            HeaderPart? headerPart = null;
            FooterPart? footerPart = null;
            // Because && short-circuits, a header part is created only for the first PageHeader
            // band. The != null test is always true.
            var header = page.Bands.FirstOrDefault(band => band.Kind == ReportBandKind.PageHeader &&
                                                           (headerPart = mainPart.AddNewPart<HeaderPart>()) != null);
            var footer = page.Bands.FirstOrDefault(band => band.Kind == ReportBandKind.PageFooter &&
                                                           (footerPart = mainPart.AddNewPart<FooterPart>()) != null);
            if (footer != null)
                footerPart!.Footer = new Footer(writer.BandParagraphs(footer, 1, 1));
            if (header != null)
                headerPart!.Header = new Header(writer.BandParagraphs(header, 1, 1));
            // Prepended so the header reference comes before the page setup elements.
            if (headerPart != null)
                pageProperties.PrependChild(
                    new HeaderReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerPart) }
                );
            if (footerPart != null)
                pageProperties.Append(
                    new FooterReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(footerPart) }
                );
            // Closes the previous page's section. This must happen before this page's content is
            // appended, so each section keeps its own size and header.
            if (previous != null)
                body.Append(
                    new Paragraph(new ParagraphProperties(previous.CloneNode(true)))
                );
            var firstContentBand = continuingSection
                ? null : page.Bands.FirstOrDefault(ReportPageLayout.IsContent);
            foreach (var band in page.Bands)
            {
                if ((ReportPageLayout.IsFixed(band) || ReportPageLayout.IsContent(band)) &&
                    data.BandVisible(band, exactContext: false))
                {
                    var targetPage = ReportBandProperties.TargetPage(band);
                    var targeted = targetPage.HasValue;
                    var wasPageRelative = targeted && ReportBandProperties.TargetsPage(band);
                    if (targeted && ReportPageLayout.IsPageRelativeTarget(band))
                        targetPage = ReportBandProperties.StartPage(band)!.Value + (wasPageRelative ? (int?)0 : 1);
                    if (targeted)
                    {
                        // Target pages are 1-based. Placement works with 0-based indexes.
                        var pageIndex = targetPage!.Value - 1;
                        var enclosing = ReportBandFlow.EnclosingSection(band);
                        if (enclosing != null && wasPageRelative)
                            pageIndex += ReportBandFlow.IterationOffset(report, flow, enclosing, data);
                        var placement = BandPageMapper.Page(flow, band, pageIndex);
                        // The band is dropped when it has no placement, or when its enclosing
                        // section has no instance on that page. It is never written inline.
                        if (placement != null && (enclosing == null || ReportBandFlow.HasInstance(flow, enclosing, pageIndex)))
                            await writer.WriteFloatingBandAsync(mainPart, body, band, page,
                                placement.Value, pageProperties, data.Culture, firstContentBand == band);
                        continue;
                    }
                    await writer.WriteBandAsync(mainPart, body, band, page, canSplit: false);
                }
            }
            if (matrix is not null)
            {
                body.Append(new Paragraph(new ParagraphProperties(
                    new ParagraphStyleId { Val = "Title" })));
                if (!string.IsNullOrWhiteSpace(caption)) body.Append(new Paragraph(new Run(new Text(caption!))));
                body.Append(matrix);
            }
            foreach (var sheet in sheets ?? [])
            {
                var table = new Table(
                    new TableProperties(
                        new TableLayout { Type = TableLayoutValues.Fixed },
                        new TableIndentation { Width = 55, Type = TableWidthUnitValues.Dxa }
                    ),
                    new TableGrid(
                        ReportLabelLayout.ColumnWidths(page).Select(width => new GridColumn
                        {
                            Width = Number(Twips(width))
                        })
                    )
                );
                foreach (var label in sheet)
                    await writer.WriteLabelAsync(mainPart, table, label, labelRaster);
                body.Append(table);
            }
            // Each child is cloned because the originals already have a parent. An OpenXml element
            // cannot be attached to a second tree.
            previous = new SectionProperties(pageProperties.Select(
                element => element.CloneNode(true)).ToArray());
        }
    }

}
