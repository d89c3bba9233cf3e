namespace WebRaporMotoru;

/// <summary>Shared text measuring to keep Word pagination close to PDF.</summary>
public static partial class ReportWord
{
    /// <summary>Writes measured report pages into a Word body.</summary>
    sealed partial class WordWriter
    {
        /// <summary>Writes the complete prepared report flow into the target document body.</summary>
        /// <param name="body">OpenXML body that receives paragraphs and table rows.</param>
        /// <param name="part">OpenXML part used for resources such as barcodes.</param>
        /// <param name="flow">Prepared report bands after paging and expression processing.</param>
        /// <param name="cancellation">Cancellation token forwarded by public renderer API.</param>
        public async Task BodyAsync(DocumentFormat.OpenXml.Wordprocessing.Body body, DocumentFormat.OpenXml.Packaging.MainDocumentPart part, List<BandOccurrence> flow, CancellationToken cancellation)
        {
            DocumentFormat.OpenXml.Wordprocessing.Table? table = null;
            GridTableId? gridTableId = null;
            bool hasContentBefore = false;
            foreach ((BandOccurrence item, int index) in flow.Select((value, position) => (value, position)))
            {
                cancellation.ThrowIfCancellationRequested();
                MeasuredBand band = item.Layout;
                ReportBandKind kind = band.Definition.Kind;
                bool pageHeader = kind == ReportBandKind.PageHeader;
                if (pageHeader) continue;
                // A break is only emitted once a Data band has been written, so NewPageBefore on
                // leading bands never yields an empty first page.
                bool pageBreak = band.Definition.NewPageBefore && hasContentBefore;
                // Group headers get no separate break paragraph here; the break is passed to
                // ParagraphsAsync below instead.
                if (pageBreak && kind != ReportBandKind.GroupHeader)
                {
                    // Real page breaks must clear/restart the open table.
                    table = null;
                    body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Break { Type = DocumentFormat.OpenXml.Wordprocessing.BreakValues.Page })));
                }
                // Only Data bands count as content, so headers or footers alone never enable a
                // later page break.
                if (kind == ReportBandKind.Data) hasContentBefore = true;
                PreparedObject? tableObject = band.Objects.FirstOrDefault(o => o.Definition is ReportTableObject && o.Table is { });
                if (tableObject?.Definition is ReportTableObject cellTableObject && tableObject.Table is { } cells)
                {
                    // The index allows a look at the following band, which is needed to decide
                    // whether this table should stay with it.
                    MeasuredBand? nextBand = index + 1 < flow.Count ? flow[index + 1].Layout : null;
                    // The following band only counts when this table has grid widths and the next
                    // band is a group footer, data footer or report summary.
                    bool usesDataHeader = tableObject.GridWidths is not null && nextBand?.Definition.Kind is ReportBandKind.GroupFooter or ReportBandKind.DataFooter or ReportBandKind.ReportSummary;
                    bool keepHeaderTogether = usesDataHeader && nextBand!.Objects.Any(o => o.Definition is ReportTableObject);
                    AppendTableCells(cellTableObject, cells, kind == ReportBandKind.DataHeader, tableObject.GridWidths, keepHeaderTogether, band.Fill);
                    continue;
                }
                // This path takes Data and GroupFooter bands that have no check boxes or
                // checkmarks and either no text object or one text object that allows expressions.
                if ((kind is ReportBandKind.Data or ReportBandKind.GroupFooter) && !band.Objects.Any(o => o.Definition is ReportCheckBox) && !band.Objects.Any(o => o.Definition is ReportCheckmark) && band.Objects.Count(o => o.Definition is ReportTextObject) <= 1 && (band.Objects.All(o => o.Definition is not ReportTextObject) || band.Objects.All(o => o.Definition is ReportTextObject t && t.AllowExpressions)))
                {
                    PreparedObject? sourceObject = band.Objects.SingleOrDefault(o => o.Definition is ReportTextObject);
                    ReportObject? source = sourceObject?.Definition;
                    ReportTableObject? model = source as ReportTableObject;
                    if (model is not null)
                    {
                        decimal bottom = sourceObject!.Table!.Max(o => o.Top);
                        decimal[] rowCellWidths = sourceObject.Table.Where(o => o.Top == bottom).Select(o => o.Width).ToArray();
                        foreach (IGrouping<decimal, PreparedTableCell> row in sourceObject.Table.GroupBy(o => o.Left).OrderBy(g => g.Key))
                            AppendTable(row.Select(o => (o.Left, Text(o, part), o.Font)).ToArray(), kind == ReportBandKind.DataHeader, rowCellWidths);
                        continue;
                    }
                    List<(decimal Left, DocumentFormat.OpenXml.Wordprocessing.Paragraph Paragraph, string? Fill)> rowCells = [];
                    foreach (PreparedObject x in band.Objects.Where(o => o.Definition is ReportTextObject or ReportImage or ReportBarcode or ReportShape or ReportCheckBox or ReportCheckmark).OrderBy(o => o.Left).ToArray())
                    {
                        // Barcodes are rendered as table cells so report text and barcodes stay
                        // ordered by the same x coordinates.
                        rowCells.Add((x.Definition.Width, x.Definition is ReportCodeObject code ? new DocumentFormat.OpenXml.Wordprocessing.Paragraph(await BarcodeAsync(part, code, x.Code)) : Text(x, part, Indents), x.Definition.Fill ?? band.Fill));
                    }
                    // AppendTable reads cells[0], so it is only called with at least one cell.
                    if (rowCells.Count > 0) AppendTable(rowCells.ToArray(), kind == ReportBandKind.DataHeader, null);
                    // Bands with a fill but no value cells still need a frame.
                    else if (band.Fill is not null)
                    {
                        // Clearing the table makes the next row start a new table after this frame
                        // instead of joining one placed before it.
                        table = null;
                        await ParagraphsAsync(body, part, Array.Empty<PreparedObject>(), false, false, band.Fill);
                    }
                    continue;
                }
                // Any plain paragraph output closes the open table for the same reason.
                table = null;
                await ParagraphsAsync(body, part, band.Objects, kind == ReportBandKind.GroupHeader, pageBreak && kind == ReportBandKind.GroupHeader, band.Fill);
            }

            // Appends rows to the active table or begins a new one.
            void AppendTable((decimal Left, DocumentFormat.OpenXml.Wordprocessing.Paragraph Paragraph, string? Fill)[] cells, bool cloneHeader, decimal[]? columnWidths)
            {
                // The id decides whether a row continues the open table. Single-cell rows also key
                // on their paragraph and fill, while multi-cell rows key only on cell count and
                // column widths.
                GridTableId id = cells.Length < 2 ? new GridTableId("Single", cells[0].Paragraph, cells.Length, cells[0].Fill, columnWidths) : new GridTableId("ReportRow", default, cells.Length, null, columnWidths);
                // A header row always starts a new table, even when its id matches the open one.
                if (table is null || gridTableId != id || cloneHeader)
                {
                    table = new DocumentFormat.OpenXml.Wordprocessing.Table(AppendRow([.. cells.Select(x => x.Paragraph)], cloneHeader, columnWidths, part, cells[0].Fill), Properties(id.Workbook ? "REBAND" : "", id.Count, cells[0].Fill, columnWidths));
                    gridTableId = id;
                    body.Append(table);
                    return;
                }
                table.Append(AppendRow([.. cells.Select(x => x.Paragraph)], cloneHeader, columnWidths, part, cells[0].Fill));
            }

            // Writes measured table cells with source positions.
            void AppendTableCells(ReportTableObject model, IEnumerable<PreparedTableCell> cells, bool repeatHeader, decimal[]? columnWidths, bool keepWithNext, string? fill)
            {
                decimal bottom = cells.Max(c => c.Top), right = cells.Max(c => c.Left);
                // Widths come from the bottom row and the rightmost column, without duplicates.
                // For example, a bottom row of 40 and 60 with a right column of 60 gives [40, 60].
                decimal[] widths = [.. cells.Where(c => c.Top == bottom || c.Left == right).Select(c => c.Width).Distinct()];
                // Cells sharing a Top value form one row, ordered top to bottom and then left to
                // right.
                foreach (IGrouping<decimal, PreparedTableCell> row in cells.GroupBy(c => c.Top).OrderBy(g => g.Key))
                    AppendTable([.. row.OrderBy(o => o.Left).Select(o => ((container: o.Definition.Width, text: Text(o, part), o.Font)))], repeatHeader, widths);
            }
        }
    }
}
