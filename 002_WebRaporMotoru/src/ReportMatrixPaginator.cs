/*
 * Splits a matrix report object into printable pages along both axes. ColumnPanels groups column
 * keys into horizontal panels that fit the object's width, and PrepareAsync measures every header
 * and body cell for each panel, then fills pages greedily with body rows. Measurement context is
 * held in a Preparation instance shared by all helpers. For each slice of rows, one page is
 * emitted per column panel, with the page header, the repeated column headings and the page footer
 * on each.
 */
namespace WebRaporMotoru;

/// <summary>Paginates a matrix without dropping rows or column groups.</summary>
internal static class ReportMatrixPaginator
{
    /// <summary>
    /// Fixed width of each row-label column, used both when sizing panels and when placing label
    /// cells.
    /// </summary>
    internal const decimal LabelWidth = 27;

    internal static (int[] Columns, decimal CellWidth)[] ColumnPanels(
        ReportMatrixObject matrix, AdvancedMatrixGrid grid)
    {
        // Width left for measure cells once all row-label columns are subtracted.
        var remaining = matrix.Width - grid.RowNames.Length * LabelWidth;
        // Each column group needs at least 23 units per measure. Example: width 190 with two row
        // names leaves 136; with two measures 136 / 46 gives 2 groups per panel.
        var groups = (int)(remaining / (23 * grid.Measures.Length));
        if (groups < 1) throw new InvalidDataException($"'{matrix.Id}' için bir ölçü grubu ve satır başlıkları sayfaya sığmıyor. Nesneyi genişletin.");
        // Column indices are chunked into panels, and every panel, including a shorter final one,
        // gets the same cell width: the leftover width spread over a full panel. In the example
        // this is 136 / 4 = 34.
        return Enumerable.Range(0, grid.ColumnKeys.Length).Chunk(groups).Select(columns => (columns,
            remaining / (groups * grid.Measures.Length))).ToArray();
    }

    internal static async Task<PreparedPage[]> PrepareAsync(
        ReportPage page, ReportMatrixObject matrix, AdvancedMatrixGrid grid,
        ReportBandMeasurer measurer, ReportDataContext data, CancellationToken cancellation)
    {
        var context = new Preparation { matrix = matrix, grid = grid, page = page, data = data, measurer = measurer };
        var header = await context.MeasureAsync(ReportBandKind.PageHeader);
        var footer = await context.MeasureAsync(ReportBandKind.PageFooter);
        // Single throws unless exactly one band on the page holds the matrix object.
        var band = page.Bands.Single(context.Belongs);
        // Body rows start below the top margin, the measured page header and the matrix's own
        // offset in its band; end is the top of the footer.
        var start = page.Margins.Top + (header?.Height ?? 0) + matrix.Y;
        var end = page.Height - page.Margins.Bottom - (footer?.Height ?? 0);
        context.levels = matrix.Layout.Columns.Length;
        context.labels = grid.RowNames.Length;
        context.blocks = [];
        foreach (var panel in ColumnPanels(matrix, grid))
        {
            // Column heading rows: one per column layout level plus a final row of measure
            // headings. Row names appear only on that final row, and earlier levels get blank
            // label cells so the columns line up.
            var header2 = new Cell[context.levels + 1][];
            for (var level = 0; level <= context.levels; level++)
            {
                var names = panel.Columns.SelectMany(index => Enumerable.Select(grid.Measures, (_, measure) =>
                    level == context.levels ? grid.MeasureHeading(measure) : grid.ColumnKeys[index].Labels[level])).ToArray();
                header2[level] = await context.CellsAsync(level == context.levels ? grid.RowNames : Enumerable.Repeat("", context.labels).ToArray(),
                    names, panel.CellWidth, true);
            }
            var rows = new Cell[grid.RowKeys.Length][];
            for (var row = 0; row < rows.Length; row++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Cells of a row are stored flat, one run of Measures.Length per column key, so
                // each key's slice starts at index * Measures.Length.
                var cells = panel.Columns.SelectMany(index => grid.Cells[row].Skip(index * grid.Measures.Length)
                    .Take(grid.Measures.Length)).ToArray();
                // With no source rows, a placeholder label fills the first label column and the
                // rest stay blank.
                var labels2 = grid.SourceRows > 0 ? grid.RowKeys[row].Labels :
                    (["Veri yok", .. Enumerable.Repeat("", context.labels - 1)]);
                rows[row] = await context.CellsAsync(labels2, cells.Select(cell => cell.Display).ToArray(), panel.CellWidth,
                    grid.RowKeys[row].Grand || grid.RowKeys[row].Subtotal, cells.Select(cell => cell.Colors).ToArray());
            }
            context.blocks.Add(new Block(header2, rows, panel.CellWidth));
        }
        // Heights are taken as the maximum over all panels, so a given row has the same height on
        // every panel page and the panels line up.
        var fixedHeights = Enumerable.Range(0, context.levels + 1).Select(context.MaxHeader).ToArray();
        var bodyHeights = Enumerable.Range(0, grid.RowKeys.Length).Select(context.MaxBody).ToArray();
        // Space left for body rows after the repeated column headings.
        var available = end - start - fixedHeights.Sum();
        var pages = new List<PreparedPage>();

        for (var index = 0; index < bodyHeights.Length; )
        {
            cancellation.ThrowIfCancellationRequested();
            var count = 0;
            decimal height = 0;
            // Adds rows while the running height still fits the available space.
            while (index + count < bodyHeights.Length && height + bodyHeights[index + count] <= available)
                height += bodyHeights[index + count++];
            // A row that cannot fit even on an empty page would stop the loop from advancing, so
            // it is reported as an error.
            if (count == 0) throw new InvalidDataException($"'{matrix.Id}' başlığı ve bir matris satırı sayfaya sığmıyor.");
            // Pages are ordered by row slice first, then by panel within the slice.
            foreach (var block in context.blocks)
            {
                var cells = new List<PreparedMatrixCell>();
                var objects = new List<PreparedObject>();
                context.Header(header, page.Margins.Top, "header", objects);
                var y = 0m;
                for (var level = 0; level < block.Header.Length; level++)
                    context.Row(block, block.Header[level], fixedHeights[level], ref y, cells);
                for (var row = index; row < index + count; row++) context.Row(block, block.Rows[row], bodyHeights[row], ref y, cells);
                // The band background starts at the band top (start minus the matrix offset) and
                // is at least the band's minimum height, but never extends past the footer.
                if (band.Fill is { } fill) objects.Add(PreparedObject.Background(band.Id, fill, page.Margins.Left, start - matrix.Y,
                    page.ContentWidth, Math.Min(end - start + matrix.Y, Math.Max(band.MinHeight, matrix.Y + y))));
                // Instance ids carry the page count so every emitted page has a distinct matrix
                // instance.
                objects.Add(new PreparedObject(matrix with { Height = y }, page.Margins.Left + matrix.X, start,
                    null, $"matrix_{matrix.Id}_{pages.Count}", null, null, null, null, null, false, null, null, null, [.. cells]));
                context.Header(footer, end, "footer", objects);
                pages.Add(new PreparedPage(page.Width, page.Height, [.. objects]));
            }
            index += count;
        }
        return [.. pages];
    }

    private sealed record Cell(PreparedTextLayout Text, bool Heading, MatrixCellColors? Colors);
    private sealed record Block(Cell[][] Header, Cell[][] Rows, decimal CellWidth);

    private sealed class Preparation
    {
        public ReportMatrixObject matrix = null!;
        public AdvancedMatrixGrid grid = null!;
        public int levels, labels;
        public List<Block> blocks = null!;
        public ReportPage page = null!;
        public ReportDataContext data = null!;
        public ReportBandMeasurer measurer = null!;

        /// <summary>
        /// Identifies the band that contains this matrix object.
        /// </summary>
        public bool Belongs(ReportBand band) => band.Objects.Contains(matrix);
        public decimal MaxHeader(int index) => blocks.Max(block => Height(block.Header[index]));
        public decimal MaxBody(int index) => blocks.Max(block => Height(block.Rows[index]));

        /// <summary>
        /// Places cells left to right: the first labels cells take LabelWidth and the rest take the
        /// panel's cell width. The shared y cursor then advances by the row height.
        /// </summary>
        public void Row(Block block, Cell[] values, decimal height, ref decimal y, ICollection<PreparedMatrixCell> cells)
        {
            decimal offset = 0;
            for (var index = 0; index < values.Length; index++)
            {
                var width = index < labels ? LabelWidth : block.CellWidth;
                cells.Add(new PreparedMatrixCell(offset, y, width, height, values[index].Heading, values[index].Text)
                    { Colors = values[index].Colors });
                offset += width;
            }
            y += height;
        }

        /// <summary>
        /// Copies a measured page band onto the page, shifted by the left margin and the band's
        /// vertical position. Ids are suffixed with the side so header and footer objects stay
        /// distinct.
        /// </summary>
        public void Header(MeasuredBand? band, decimal bandY, string side, List<PreparedObject> objects)
        {
            if (band is null) return;
            if (band.Fill is { } fill)
                objects.Add(PreparedObject.Background(band.Definition.Id, fill, page.Margins.Left, bandY,
                    page.ContentWidth, band.Height));
            objects.AddRange(band.Objects.Select(item => item with
            {
                X = item.X + page.Margins.Left,
                Y = item.Y + bandY,
                InstanceId = $"matrix_{matrix.Id}_{side}_{item.Definition.Id}"
            }));
        }

        public async Task<MeasuredBand?> MeasureAsync(ReportBandKind kind)
        {
            // SingleOrDefault throws if the page has more than one band of this kind. A missing or
            // hidden band yields null, which callers treat as zero height.
            var definition = page.Bands.SingleOrDefault(item => item.Kind == kind);
            return definition is not null && data.BandVisible(definition)
                ? await measurer.MeasureAsync(definition) : null;
        }

        public async Task<Cell[]> CellsAsync(string[] names, string[] values, decimal width, bool heading,
            MatrixCellColors?[]? colors = null)
        {
            // Label cells come first, followed by value cells, so value indices and colours are
            // offset by names.Length.
            var result = new Cell[names.Length + values.Length];
            for (var index = 0; index < result.Length; index++)
            {
                var label = index < names.Length;
                var definition = new ReportTextObject
                {
                    Id = matrix.Id, Width = label ? LabelWidth : width, Height = 5,
                    Style = new ReportTextStyle
                    {
                        FontSizePt = 8, Bold = heading || label,
                        Padding = new ReportInsets(.9m, .7m, .9m, .7m),
                        Alignment = label || heading ? ReportHorizontalAlignment.Left : ReportHorizontalAlignment.Right
                    },
                    Value = new ReportValueBinding
                    {
                        Kind = ReportValueKind.Literal, Text = label ? names[index] : values[index - names.Length]
                    }
                };
                var style = matrix.ResolvedStyle;
                // The matrix's resolved style is applied on top of the default eight-point cell
                // style.
                if (style is not null) definition = definition with { Style = ReportStyles.Text(definition.Style, style) };
                result[index] = new Cell(await measurer.TextAsync(definition, definition.Value.Text),
                    heading || label, label ? null : colors?[index - names.Length]);
            }
            return result;
        }
    }

    /// <summary>
    /// A row is as tall as its tallest cell text, but never under 5.
    /// </summary>
    private static decimal Height(Cell[] values) => Math.Max(5, values.Max(cell => cell.Text.RequiredHeight));
}
