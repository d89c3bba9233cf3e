using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WebRaporMotoru;

public static partial class ReportWord
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Emits one Word section for a report page. The section properties built here are only
        /// stored in `previous`. They are written out when the next section starts, so each
        /// section's settings close the content that belongs to it.
        /// </summary>
        internal async Task SectionAsync(ReportPage page, string? caption,
            IEnumerable<PreparedLabel[]>? sheets, Table? matrix, List<BandOccurrence>? flow,
            bool continuingSection)
        {
            // Word keeps a section's properties on that section's last paragraph. The prior
            // section is therefore closed with an empty paragraph before this section's content
            // begins.
            if (previous is not null)
                body.Append(new Paragraph(new ParagraphProperties(previous)));
            var header = main.AddNewPart<HeaderPart>();
            header.Header = new();
            if (page.Watermark is not null) header.Header.Append(writer.Watermark(page, header));
            var footer = main.AddNewPart<FooterPart>();
            footer.Footer = new();
            foreach (var band in page.Bands.Where(band => band.Kind is ReportBandKind.PageHeader
                or ReportBandKind.PageFooter))
            {
                // Hidden header and footer bands add nothing, not even an empty paragraph.
                if (!render.data.BandVisible(band, null, null))
                    continue;
                var measured = await measurer.MeasureAsync(band);
                await (band.Kind == ReportBandKind.PageHeader
                    ? writer.ParagraphsAsync(header.Header, header, measured.Objects,
                        false, false, measured.Fill)
                    : writer.ParagraphsAsync(footer.Footer, footer, measured.Objects,
                        false, false, measured.Fill));
            }
            // A Word header or footer must hold at least one block element. An empty part would
            // make the document invalid.
            if (!header.Header.HasChildren)
                header.Header.Append(new Paragraph());
            if (!footer.Footer.HasChildren)
                footer.Footer.Append(new Paragraph());
            if (caption is not null)
                body.Append(Paragraph(caption, new() { Bold = true, FontSizePt = 9 }));
            // Label sheets take priority over a matrix. The flow is used only when both are null,
            // so callers must pass it in that case.
            if (sheets is not null)
            {
                await writer.LabelSheetsAsync(body, main, page.Labels, sheets, labelRaster);
            }
            else if (matrix is null)
            {
                await writer.BodyAsync(body, main, flow!, render.cancellation);
            }
            else
            {
                body.Append(matrix);
            }
            // Header and footer sit halfway into their margins. A 20 mm top margin puts the header
            // at 10 mm.
            previous = new(new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = main.GetIdOfPart(header)
            }, new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = main.GetIdOfPart(footer)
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
            // Numbering restarts only on a fresh section, so a continued section keeps counting
            // on.
            if (!continuingSection && page.PageNumberStart is { } start)
                previous.Append(new PageNumberType { Start = start });
        }
    }
}
