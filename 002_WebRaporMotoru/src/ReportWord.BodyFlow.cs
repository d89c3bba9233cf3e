/*
 * Walks the prepared band list in order and turns each band into Word body content: grid tables
 * from table objects, one-row layout tables for simple data and group-footer bands, or free object
 * output through AddObjectsAsync. The local functions AppendTable and AppendTableCells share two
 * variables with the loop, the open table and the id of the grid table it was built for, so
 * consecutive bands can keep adding rows to one table. Any step that writes other content or a
 * page break first clears the open table, so the next row starts a new table below that content.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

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
            // The table that new rows go into; null means the next row starts a new table.
            DocumentFormat.OpenXml.Wordprocessing.Table? table = null;
            // Set only while the open table was created by AppendTableCells, and holds that table
            // model's id; AppendTable drops such a table instead of adding its own rows to it.
            string? gridTableId = null;
            // Becomes true only after a data band, so NewPageBefore on bands ahead of the first
            // data band never emits a break.
            bool hasContentBefore = false;
            foreach ((BandOccurrence item, int index) in flow.Select((value, position) => (value, position)))
            {
                cancellation.ThrowIfCancellationRequested();
                MeasuredBand band = item.Layout;
                ReportBandKind kind = band.Definition.Kind;
                bool pageHeader = kind == ReportBandKind.PageHeader;
                // Page headers produce nothing in the body.
                if (pageHeader) continue;
                bool pageBreak = band.Definition.NewPageBefore && hasContentBefore;
                // Group headers get no break paragraph here; if they reach AddObjectsAsync below,
                // the break flag is passed along with them.
                if (pageBreak && kind != ReportBandKind.GroupHeader)
                {
                    // Real page breaks must clear/restart the open table.
                    table = null;
                    body.Append(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Break { Type = DocumentFormat.OpenXml.Wordprocessing.BreakValues.Page })));
                }
                if (kind == ReportBandKind.Data) hasContentBefore = true;
                // Only the first table object with prepared cells is written, and the band's other
                // objects are skipped in this branch.
                PreparedObject? tableObject = band.Objects.FirstOrDefault(o => o.Definition is ReportTableObject && o.Table is { });
                if (tableObject?.Definition is ReportTableObject cellTableObject && tableObject.Table is { } cells)
                {
                    MeasuredBand? nextBand = index + 1 < flow.Count ? flow[index + 1].Layout : null;
                    // When measured grid widths exist and the next band is a group footer, data
                    // footer or report summary, the rows get KeepNext only if that next band also
                    // carries a table, so this table's last rows stay on the page with that table.
                    bool usesDataHeader = tableObject.GridWidths is not null && nextBand?.Definition.Kind is ReportBandKind.GroupFooter or ReportBandKind.DataFooter or ReportBandKind.ReportSummary;
                    bool keepHeaderTogether = usesDataHeader && nextBand!.Objects.Any(o => o.Definition is ReportTableObject);
                    // Rows of a data header band are written as repeating header rows.
                    AppendTableCells(cellTableObject, cells, kind == ReportBandKind.DataHeader, tableObject.GridWidths, keepHeaderTogether, band.Fill);
                    continue;
                }
                // Takes data and group-footer bands with no checkbox, at most one text object, and
                // either no text at all or only expression text, and writes them as a single
                // layout table row.
                if ((kind is ReportBandKind.Data or ReportBandKind.GroupFooter) && !band.Objects.Any(o => o.Definition is ReportCheckBoxObject) && !band.Objects.Any(o => o.Definition is ReportTextObject { Checkbox: true }) && band.Objects.Count(o => o.Definition is ReportTextObject) <= 1 && (band.Objects.All(o => o.Definition is not ReportTextObject) || band.Objects.All(o => o.Definition is ReportTextObject t && t.Value.Kind == ReportValueKind.Expression)))
                {
                    PreparedObject? sourceObject = band.Objects.SingleOrDefault(o => o.Definition is ReportTextObject);
                    ReportObject? source = sourceObject?.Definition;
                    ReportTableObject? model = source as ReportTableObject;
                    if (model is not null)
                    {
                        // Grid widths come from the cells on the largest Y; cells are then grouped
                        // by X and each group, in ascending X order, becomes one row. Max requires
                        // the cell list to be non-empty.
                        decimal bottom = sourceObject!.Table!.Max(o => o.Y);
                        decimal[] rowCellWidths = sourceObject.Table.Where(o => o.Y == bottom).Select(o => o.Width).ToArray();
                        foreach (IGrouping<decimal, PreparedTableCell> row in sourceObject.Table.GroupBy(o => o.X).OrderBy(g => g.Key))
                            AppendTable(row.Select(o => (o.X, Paragraph(o.Value, o.GridStyle, fonts.OfficeName(o.GridStyle.FontFamily, "Arial")), o.Fill)).ToArray(), kind == ReportBandKind.DataHeader, rowCellWidths);
                        continue;
                    }
                    List<(decimal Left, DocumentFormat.OpenXml.Wordprocessing.Paragraph Paragraph, string? Fill)> rowCells = [];
                    // Sorting by X keeps cells left to right; each cell takes its object's
                    // definition width, and its fill falls back to the band fill.
                    foreach (PreparedObject x in band.Objects.Where(o => o.Definition is ReportTextObject or ReportImageObject or ReportCodeObject or ReportShapeObject or ReportCheckBoxObject).OrderBy(o => o.X).ToArray())
                    {
                        // Barcodes are rendered as table cells so report text and barcodes stay
                        // ordered by the same x coordinates.
                        rowCells.Add((x.Definition.Width, x.Definition is ReportCodeObject code ? new DocumentFormat.OpenXml.Wordprocessing.Paragraph(await BarcodeAsync(part, code, x.Code))
                            : x.Definition is ReportImageObject image ? new DocumentFormat.OpenXml.Wordprocessing.Paragraph(Image(part, image))
                            : x.Definition is ReportShapeObject shape ? new DocumentFormat.OpenXml.Wordprocessing.Paragraph(NativeShape(shape)) : Text(x, part, fonts), x.Definition.Fill ?? band.Fill));
                    }
                    // With no grid passed, AppendTable uses these cell widths as the grid, so in a
                    // newly started table each cell maps to exactly one column.
                    if (rowCells.Count > 0) AppendTable(rowCells.ToArray(), kind == ReportBandKind.DataHeader, null);
                    // Bands with a fill but no value cells still need a frame.
                    else if (band.Fill is not null)
                    {
                        // Clearing the open table makes the next row start a new table after this
                        // frame.
                        table = null;
                        await AddObjectsAsync(body, Array.Empty<PreparedObject>(), false, false, band.Fill, part);
                    }
                    continue;
                }
                // Free objects are not table rows, so later rows must begin a new table after
                // them.
                table = null;
                await AddObjectsAsync(body, band.Objects, pageBreak && kind == ReportBandKind.GroupHeader, kind == ReportBandKind.GroupHeader, band.Fill, part);
            }

            // Appends rows to the active table or begins a new one.
            void AppendTable((decimal Width, Paragraph Content, string? Fill)[] cells, bool isHeader, decimal[]? grid = null)
            {
                // A table created by AppendTableCells is abandoned so layout rows never land in a
                // grid table.
                if (gridTableId is not null)
                {
                    table = null;
                    gridTableId = null;
                }
                // Without an explicit grid, each cell's width becomes its own grid column.
                grid ??= cells.Select(cell => cell.Width).ToArray();
                if (table is null)
                {
                    // New layout tables size themselves automatically and draw only bottom and
                    // inside horizontal borders.
                    table = new Table(new TableProperties(
                        new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" },
                        new TableBorders(
                            new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "C1CAD6" },
                            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "DCE3EC" })),
                        new TableGrid(grid.Select(width => new GridColumn { Width = Number(Twips(width)) })));
                    body.Append(table);
                }
                var row = new TableRow();
                // Header rows are marked so Word repeats them at the top of each page.
                if (isHeader) row.Append(new TableRowProperties(new TableHeader()));
                int columnIndex = 0;
                foreach ((decimal width, Paragraph content, string? fill) in cells)
                {
                    var cellProperties = new TableCellProperties(new TableCellWidth
                    {
                        Width = Number(Twips(width)),
                        Type = TableWidthUnitValues.Dxa
                    });
                    // Each cell consumes grid columns from left to right until their widths reach
                    // the cell width, within a small tolerance. Example: grid [50, 50, 100] with
                    // cells 100 and 100 gives spans 2 and 1. A zero width consumes no column, and
                    // columns stop at the end of the grid.
                    int start = columnIndex;
                    decimal consumed = 0;
                    while (columnIndex < grid.Length && consumed + .00001M < width) consumed += grid[columnIndex++];
                    // The span is counted against this call's grid, even when the rows go into a
                    // table that was opened earlier.
                    if (columnIndex - start > 1) cellProperties.Append(new GridSpan { Val = columnIndex - start });
                    // Word shading expects the hex colour without a leading '#'.
                    if (fill is not null) cellProperties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = fill.TrimStart('#') });
                    row.Append(new TableCell(cellProperties, content));
                }
                table.Append(row);
            }

            // Writes measured table cells with source positions.
            void AppendTableCells(ReportTableObject model, PreparedTableCell[] cells, bool header, decimal[]? measuredWidths, bool keepWithTotal, string? bandFill)
            {
                // Measured widths take priority; otherwise column widths come from the table
                // model.
                decimal[] widths = measuredWidths ?? ReportGridLayout.Widths(model);
                // A new table starts when none is open or the open one belongs to another model,
                // so successive bands of the same model share one table.
                if (table == null || gridTableId != model.Id)
                {
                    gridTableId = model.Id;
                    // Fixed layout with a table width taken from the model keeps Word from
                    // resizing the measured columns.
                    table = new Table(new TableProperties(new TableWidth { Type = TableWidthUnitValues.Dxa, Width = Number(Twips(model.Width)) }, new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 4, Color = "C1CAD6" }, new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "C1CAD6" }, new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "DCE3EC" }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "DCE3EC" }), new TableLayout { Type = TableLayoutValues.Fixed }), new TableGrid(widths.Select(width => new GridColumn { Width = Number(Twips(width)) })));
                    body.Append(table);
                }
                // The row count is the furthest row any cell reaches, e.g. a cell at GridRow 1
                // spanning 2 rows needs 3 rows; cells must be non-empty for Max.
                int rowCount = cells.Max(cell => cell.GridRow + cell.GridRows);
                for (int i = 0; i < rowCount; i++)
                {
                    // Rows may not split across pages, so a multi-line row moves whole to the next
                    // page.
                    TableRowProperties rowProperties = new(new CantSplit());
                    if (header)
                    {
                        rowProperties.Append(new TableHeader());
                    }
                    TableRow row = new(rowProperties);
                    // Every cell that covers row i appears in that row, ordered by column,
                    // including cells that began in an earlier row.
                    foreach (var gridCell in cells.Where(cell => cell.GridRow <= i && cell.GridRow + cell.GridRows > i).OrderBy(cell => cell.GridColumn))
                    {
                        bool firstRow = gridCell.GridRow == i;
                        TableCellProperties cellProperties = new(new TableCellWidth { Width = Number(Twips(gridCell.Width)), Type = TableWidthUnitValues.Dxa });
                        if (gridCell.GridColumns > 1)
                        {
                            cellProperties.Append(new GridSpan { Val = gridCell.GridColumns });
                        }
                        if (gridCell.GridRows > 1)
                        {
                            // A vertically merged cell opens the merge in its first row and
                            // continues it in each row below.
                            cellProperties.Append(new VerticalMerge { Val = firstRow ? MergedCellValues.Restart : MergedCellValues.Continue });
                        }
                        string? fill = gridCell.Fill ?? bandFill;
                        if (fill is not null)
                        {
                            cellProperties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = fill.TrimStart('#') });
                        }
                        // Only the first row of a merged cell carries its value; continuation rows
                        // get an empty paragraph in the same style.
                        W.Paragraph paragraph = Paragraph(firstRow ? gridCell.Value : "", gridCell.GridStyle, fonts.OfficeName(gridCell.GridStyle.FontFamily, "Arial"));
                        if (header || keepWithTotal)
                        {
                            // KeepNext holds each header or pre-total row on the same page as the
                            // following row.
                            paragraph.ParagraphProperties!.PrependChild(new KeepNext());
                        }
                        if (firstRow && gridCell.ResourceId is string resourceId)
                        {
                            // The image is shrunk by 2 on each axis to fit inside the cell, never
                            // below 1, and uses the model height when the cell has none.
                            paragraph.Append(Image(part, new ReportImageObject { Id = "cellImage", ResourceId = resourceId, Width = Math.Max(1, gridCell.Width - 2), Height = Math.Max(1, (gridCell.Height ?? model.Height) - 2) }));
                        }
                        row.Append(new TableCell(cellProperties, paragraph));
                    }
                    table.Append(row);
                }
            }
        }
    }
}
