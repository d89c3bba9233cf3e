using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO.Compression;
using D = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace WebRaporMotoru;

public static partial class ReportWord
{
    private sealed partial class WordWriter
    {
        private void AppendTableRows(ReportTableObject model, PreparedTableCell[] cells, bool header, decimal[] measuredWidths, bool keepWithTotal, string bandFill, ref WordWriter.xk state)
        {
            decimal[] widths = measuredWidths ?? ReportGridLayout.Widths(model);
            // Rows join the current table while calls keep the same model Id, so header and body
            // calls build one table. A new Id starts a new table whose grid comes from this call's
            // widths.
            if (state.table == null || state.gridTableId != model.Id)
            {
                state.gridTableId = model.Id;
                state.table = new Table(new TableProperties(new TableWidth { Type = TableWidthUnitValues.Dxa, Width = Number(Twips(model.Width)) }, new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 4, Color = "C1CAD6" }, new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "C1CAD6" }, new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "DCE3EC" }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "DCE3EC" }), new TableLayout { Type = TableLayoutValues.Fixed }), new TableGrid(widths.Select(width => new GridColumn { Width = Number(Twips(width)) })));
                state.body.Append(state.table);
            }
            // The row count is the furthest row any cell reaches. For example, a cell at GridRow 2
            // spanning 3 rows gives 5 rows. Max throws on an empty cells array.
            int rowCount = cells.Max(cell => cell.GridRow + cell.GridRows);
            for (int i = 0; i < rowCount; i++)
            {
                TableRowProperties rowProperties = new(new CantSplit());
                if (header)
                {
                    rowProperties.Append(new TableHeader());
                }
                TableRow row = new(rowProperties);
                // Each row gets every cell covering it, including cells merged down from earlier
                // rows. They are ordered by column because Word places cells left to right.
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
                        // A merged cell starts the merge on its first row and continues it on each
                        // later row it covers.
                        cellProperties.Append(new VerticalMerge { Val = firstRow ? MergedCellValues.Restart : MergedCellValues.Continue });
                    }
                    string? fill = gridCell.Fill ?? bandFill;
                    if (fill is not null)
                    {
                        cellProperties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = fill.TrimStart('#') });
                    }
                    // Only the first row of a merged cell carries the text, and continuation rows
                    // get an empty paragraph.
                    W.Paragraph paragraph = Paragraph(firstRow ? gridCell.Value : "", gridCell.GridStyle, fry.OfficeName(gridCell.GridStyle.FontFamily, "Arial"));
                    if (header || keepWithTotal)
                    {
                        // This keeps header rows, and rows marked keepWithTotal, on the same page
                        // as the row after them.
                        paragraph.ParagraphProperties!.PrependChild(new KeepNext());
                    }
                    if (firstRow && gridCell.ResourceId is string resourceId)
                    {
                        // The image is 2 units smaller than the cell each way, with a minimum of
                        // 1. For example, a width of 50 gives 48.
                        paragraph.Append(Image(state.part, new ReportImageObject { Id = "cellImage", ResourceId = resourceId, Width = Math.Max(1, gridCell.Width - 2), Height = Math.Max(1, (gridCell.Height ?? model.Height) - 2) }));
                    }
                    row.Append(new TableCell(cellProperties, paragraph));
                }
                state.table.Append(row);
            }
        }
        internal static void AppendParagraph(W.Paragraph paragraph, ref WordWriter.xp state)
        {
            if (state.pageBreakBefore || state.keepWithNext || state.fill != null)
            {
                W.ParagraphProperties properties = paragraph.ParagraphProperties ??= new W.ParagraphProperties();
                if (state.pageBreakBefore)
                {
                    properties.AddChild(new W.PageBreakBefore(), throwOnError: true);
                }
                if (state.keepWithNext)
                {
                    properties.AddChild(new W.KeepNext(), throwOnError: true);
                }
                if (state.fill != null && properties.Shading == null)
                {
                    properties.AddChild(new W.Shading { Val = W.ShadingPatternValues.Clear, Fill = state.fill.TrimStart('#') }, throwOnError: true);
                }
            }
            // A page break applies to one paragraph only, while keep-with-next and fill stay set
            // for later paragraphs.
            state.pageBreakBefore = false;
            state.target.Append(paragraph);
            state.written = true;
        }
        internal static decimal DecimalAttribute(string key, ref WordWriter.xt state)
        {
            // A missing attribute reads as 0.
            return (decimal?)state.element.Attribute(key) ?? 0;
        }
        internal static long EmuAttribute(string key, ref WordWriter.xt state)
        {
            return ReportOfficeShape.Emu(DecimalAttribute(key, ref state));
        }
        internal static string? ColorAttribute(string key, ref WordWriter.xt state)
        {
            string? output = (string?)state.element.Attribute(key);
            // "none" means no colour.
            return output is null or "none" ? null : output;
        }
    }
}
