/*
 * Builds OpenXML Word tables for pivot-style matrix reports, and allocates numbering definitions
 * for bullet and numbered lists. AdvancedMatrixTable lays out one header row per column level,
 * then a row of row-name and measure headings, then one row per row key. It gets its table shell
 * from MatrixTable, its rows from MatrixRow and its cells from MatrixCell. WordWriter keeps
 * per-document counters; NewList reuses one shared abstract definition per list kind and hands out
 * a fresh numbering instance id on each call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TableCellProperties = DocumentFormat.OpenXml.Wordprocessing.TableCellProperties;
using TableProperties = DocumentFormat.OpenXml.Wordprocessing.TableProperties;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TableRowProperties = DocumentFormat.OpenXml.Wordprocessing.TableRowProperties;

namespace WebRaporMotoru;

public static partial class ReportWord
{
    /// <summary>
    /// The table has one label column of 27 for each row level, then one data column of width for
    /// each (selected column, measure) pair. Each entry in columns indexes into grid.ColumnKeys.
    /// </summary>
    static Table AdvancedMatrixTable(ReportMatrixObject matrix, AdvancedMatrixGrid grid, int[] columns, decimal width, CancellationToken cancellation)
    {
        int width0 = matrix.Layout.Columns.Length, height0 = grid.RowNames.Length, measureCount = grid.Measures.Length;
        decimal rowLabels = 27; var result = MatrixTable([.. Enumerable.Repeat(rowLabels, height0), .. Enumerable.Repeat(width, columns.Length * measureCount)]);
        // Consecutive columns that share the same first level+1 labels merge into one header cell.
        // For labels [A,x],[A,y],[B,x] with two measures, level 0 gives A spanning 4 and B
        // spanning 2. Level 1 gives three cells spanning 2 each.
        for (int level = 0; level < width0; level++)
        {
            // This blank corner cell spans every row-label column, so the column groups start
            // under the data area.
            List<TableCell> row = [MatrixCell("", rowLabels * height0, true, height0, false, matrix.ResolvedStyle, null)];
            for (int start = 0; start < columns.Length;)
            {
                string[] labels = grid.ColumnKeys[columns[start]].Labels; int end = start + 1;
                while (end < columns.Length && grid.ColumnKeys[columns[end]].Labels.Take(level + 1).SequenceEqual(labels.Take(level + 1))) end++;
                // The group's span counts grid columns, so it is multiplied by measureCount. The
                // cell width follows the same span.
                int span = (end - start) * measureCount; row.Add(MatrixCell(labels[level], span * width, true, span, false, matrix.ResolvedStyle, null)); start = end;
            }
            result.Append(MatrixRow(true, row));
        }
        result.Append(MatrixRow(true, [.. grid.RowNames.Select(label => MatrixCell(label, rowLabels, true, 1, false, matrix.ResolvedStyle)), .. columns.SelectMany(column => grid.Measures.Select((_, measure) => MatrixCell(grid.MeasureHeading(measure), width, true, 1, false, matrix.ResolvedStyle)))]));
        for (int r = 0; r < grid.RowKeys.Length; r++)
        {
            // With no source rows, the first label column reads "Veri yok" and the other label
            // columns and all values stay empty.
            cancellation.ThrowIfCancellationRequested(); AdvancedMatrixAxisKey key = grid.RowKeys[r]; var labels = grid.SourceRows == 0 ? Enumerable.Repeat("Veri yok", 1).Concat(Enumerable.Repeat("", height0 - 1)) : key.Labels;
            bool emphasis = key.Grand || key.Subtotal;
            // grid.Cells[r] holds measureCount entries per column in column-key order. Skipping
            // column*measureCount picks out that column's block of measures.
            result.Append(MatrixRow(false, [.. labels.Select(label => MatrixCell(label, rowLabels, emphasis, 1, false, matrix.ResolvedStyle)), .. columns.SelectMany(column => grid.Cells[r].Skip(column * measureCount).Take(measureCount).Select(cell => MatrixCell(grid.SourceRows == 0 ? "" : cell.Display, width, emphasis, 1, true, matrix.ResolvedStyle, cell.Colors)))]));
        }
        return result;
    }
    /// <summary>
    /// Widths are given in the report's own unit and converted by Twips. The fixed layout stops
    /// Word from resizing columns to fit their content.
    /// </summary>
    static Table MatrixTable(decimal[] widths) => new(new TableProperties(new TableWidth { Type = TableWidthUnitValues.Dxa, Width = Number(Twips(widths.Sum())) }, new TableBorders(new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "AAB9CF" }, new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "CDD7E3" }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "CDD7E3" }), new TableLayout { Type = TableLayoutValues.Fixed }), new TableGrid(widths.Select(width => new GridColumn { Width = Number(Twips(width)) })));
    static TableRow MatrixRow(bool header, IEnumerable<TableCell> cells)
    {
        // CantSplit keeps each row on one page. TableHeader makes header rows repeat at the top of
        // each page the table crosses.
        var properties = new TableRowProperties(new CantSplit()); if (header) properties.Append(new TableHeader()); var row = new TableRow(properties); row.Append(cells); return row;
    }
    static TableCell MatrixCell(string value, decimal width, bool heading, int span = 1, bool numeric = false, ReportStyleVersion? style = null, MatrixCellColors? colors = null)
    {
        var properties = new TableCellProperties(new TableCellWidth { Width = Number(Twips(width)), Type = TableWidthUnitValues.Dxa });
        if (span > 1) properties.Append(new GridSpan { Val = span });
        // The fill comes from the cell's own colors first, then the style's fill, with any leading
        // '#' removed. Without either, headings get a pale default fill and other cells get no
        // shading.
        string? fill = (colors?.Fill ?? style?.FillColor)?.TrimStart('#') ?? (heading ? "EAF0F7" : null); if (fill is not null) properties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = fill });
        var textStyle = new ReportTextStyle { FontSizePt = 8, Bold = heading, Alignment = numeric ? ReportHorizontalAlignment.Right : ReportHorizontalAlignment.Left };
        // The report style is applied on top of the 8 pt base. Cell colors then override only the
        // text color.
        if (style is not null) textStyle = ReportStyles.Text(textStyle, style); if (colors is not null) textStyle = textStyle with { Color = colors.Text };
        return new TableCell(properties, Paragraph(value, textStyle, "Arial"));
    }

    /// <summary>
    /// These are XML namespace constants used with LINQ to XML.
    /// </summary>
    static readonly XNamespace WordGroupNs = "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup";
    static readonly XNamespace ChartNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    static readonly XNamespace DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace OfficeNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace SvgNs = "http://www.w3.org/2000/svg";
    static readonly XNamespace WordDrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    static readonly XNamespace WordShapeNs = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape";
    sealed partial class WordWriter(ReportResource[] resources, MainDocumentPart document, ReportFontSet fonts, WordBarcodes barcodes, ReportDataContext data, IReadOnlyDictionary<string, bool[]> visibility)
    {
        readonly ReportResource[] resources = resources; readonly MainDocumentPart document = document; readonly ReportFontSet fonts = fonts; readonly WordBarcodes barcodes = barcodes; readonly ReportDataContext data = data; readonly IReadOnlyDictionary<string, bool[]> visibility = visibility;
        /// <summary>
        /// _pictures maps a (part, identity) pair to an ImagePart. _imageId and _listId are running
        /// counters for this writer.
        /// </summary>
        readonly Dictionary<(OpenXmlPart Part, string Identity),ImagePart> _pictures = new(); uint _imageId = 0; int _listId = 0;
        int NewList(ReportParagraphKind kind)
        {
            // The numbering part and its root are created on first use. Abstract definition 1 is
            // used for bullets and 2 for every other kind.
            DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart numbering=document.NumberingDefinitionsPart??document.AddNewPart<NumberingDefinitionsPart>();numbering.Numbering??=new Numbering();int key=kind==ReportParagraphKind.Bullet?1:2;NumberFormatValues format=kind==ReportParagraphKind.Bullet?NumberFormatValues.Bullet:NumberFormatValues.Decimal;
            // Each abstract definition is added once and inserted at the front, because the
            // numbering schema requires abstractNum elements before num elements.
            if(!numbering.Numbering!.Elements<AbstractNum>().Any(x=>x.AbstractNumberId?.Value==key))
                numbering.Numbering.InsertAt(new AbstractNum(new MultiLevelType{Val=MultiLevelValues.SingleLevel},new Level(new StartNumberingValue{Val=1},new NumberingFormat{Val=format},new LevelText{Val=key==1?"•":"%1."},new LevelJustification{Val=LevelJustificationValues.Left},new PreviousParagraphProperties(new Indentation{Left="397",Hanging="397"}))
                {LevelIndex=0}){AbstractNumberId=key},0);
            // Each call returns a new instance id whose level override restarts numbering at 1.
            // Two numbered lists therefore never continue each other's count.
            int id=++_listId; numbering.Numbering.Append(new NumberingInstance(new AbstractNumId{Val=key},new LevelOverride(new StartOverrideNumberingValue{Val=1}){LevelIndex=0}){NumberID=id});return id;
        }
    }
}
