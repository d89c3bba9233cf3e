/*
 * Turns a report table with dynamic-column settings into a pivot. Each visible row's value in one
 * source column picks a category, either the raw text or a year-month, and each category gets one
 * column per measure after the table's designed columns. The constructor does all the work up
 * front: it filters rows, maps rows to categories, sorts categories, splits them into panels,
 * builds the extended grid and enforces the limits. Detail, Subtotal and Total then fill pivot
 * cells from the shared row-to-category map.
 */
using System.Globalization;

namespace WebRaporMotoru;

internal sealed partial class ReportDynamicTable
{
    private const string HeaderColor = "#EAF0F7";
    private readonly Category[] _categories;
    /// <summary>
    /// Per data row, the index into _categories, or -1 for rows that are hidden.
    /// </summary>
    private readonly int[] _rowCategories;
    /// <summary>
    /// Source column index for each measure, in the same order as _settings.Measures.
    /// </summary>
    private readonly int[] _measureIndexes;
    private readonly IReadOnlyList<string[]> _rows;
    private readonly ReportDynamicColumns _settings;
    /// <summary>
    /// Index of the measure whose column equals GrandTotalColumn; Array.FindIndex gives -1 when
    /// none matches.
    /// </summary>
    private readonly int _grandMeasure;
    private readonly ReportDataContext _data;
    private readonly CancellationToken _cancellation;

    public ReportTableObject Table { get; }
    public ReportBand Band { get; }
    public ReportCellGrid Grid { get; }
    public bool[] Visible { get; }
    /// <summary>
    /// Designed columns come first, so pivot columns start at this index.
    /// </summary>
    public int FixedCount => Table.Grid.Weights.Length;
    public int Count => Grid.Weights.Length;
    public int VisibleCount { get; }
    public Panel[] Panels { get; }
    /// <summary>
    /// Subtotal values cached per row range, so each (start, count) range is bucketed only once.
    /// </summary>
    private readonly Dictionary<(int Start, int Count), GridValue[]> _subtotals = [];

    private ReportDynamicTable(ReportPage page, ReportBand band, ReportTableObject table,
        ReportDataContext data, CancellationToken cancellation)
    {
        Band = band;
        Table = table;
        _settings = table.DynamicColumns!;
        _data = data;
        _cancellation = cancellation;
        _rows = data.Rows(table.DataSourceId);
        // Name-to-index lookup; ToDictionary throws on duplicate column names, and the indexers
        // below throw when a configured column is absent.
        var indexes = data.Columns(table.DataSourceId)
            .Select((item, index) => (item.Name, index))
            .ToDictionary(item => item.Name, item => item.index, StringComparer.Ordinal);
        var columnIndex = indexes[_settings.Column];
        _measureIndexes = _settings.Measures.Select(measure => indexes[measure.Column]).ToArray();
        _grandMeasure = Array.FindIndex(_settings.Measures, measure => measure.Column == _settings.GrandTotalColumn);
        _rowCategories = new int[_rows.Count];
        Array.Fill(_rowCategories, -1);
        Visible = new bool[_rows.Count];
        var categories = new Dictionary<string, Category>(StringComparer.Ordinal);
        var keys = new string[_rows.Count];
        var missing = false;
        // Caps total measure columns at 32: with 3 measures at most 10 categories fit, counting
        // the unspecified bucket.
        var maximum = 32 / _settings.Measures.Length;
        int visible = 0;
        for (int row = 0; row < _rows.Count; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            // A row counts only if its band is shown and neither the table's visual style nor a
            // matching rule hides it.
            if (!data.BandVisible(band, row) || data.VisualStyle(band, table.Id, row)?.Hide == true
                || data.MatchingRule(table, table.DataSourceId, row)?.Hide == true)
                continue;
            Visible[row] = true;
            visible++;
            // Fails early on the designed columns alone, before all rows have been scanned.
            if ((long)visible * FixedCount > 50000L) CheckCellLimit(visible, FixedCount);
            var value = _rows[row][columnIndex];
            if (string.IsNullOrWhiteSpace(value))
                missing = true;
            else
            {
                var category = CategoryFor(value);
                // Blank values leave keys[row] null and set the missing flag instead.
                keys[row] = category.Key!;
                categories.TryAdd(category.Key!, category);
            }
            if (categories.Count + (missing ? 1 : 0) > maximum)
                throw new InvalidDataException($"Dinamik tablo {32} ölçü sütununu aşıyor. Tarih veya cari filtresini daraltın.");
        }
        VisibleCount = visible;
        // Month keys are "yyyy-MM", so ordinal order keeps them chronological.
        var comparer = _settings.Axis == ReportDynamicAxis.Month ? StringComparer.Ordinal
            : StringComparer.Create(ReportCulture.Current.Info, false);
        // The ordinal ThenBy orders keys that the culture comparer treats as equal.
        var sorted = categories.Values.OrderBy(item => item.Key, comparer).ThenBy(item => item.Key, StringComparer.Ordinal).ToArray();
        if (_settings.Descending) Array.Reverse(sorted);
        // The unspecified bucket is appended after any reversal, so it always stays last.
        _categories = missing ? [.. sorted, new Category(null, null, "Belirtilmemiş")] : sorted;
        var categoryIndex = sorted.Select((item, index) => (item.Key, index))
            .ToDictionary(item => item.Key!, item => item.index, StringComparer.Ordinal);
        for (int row = 0; row < Visible.Length; row++)
            if (Visible[row]) _rowCategories[row] = keys[row] is null ? sorted.Length : categoryIndex[keys[row]!];
        var measureWidth = _settings.Measures.Sum(measure => measure.Width);
        // Measure groups that fit beside the fixed columns: width 190, fixed weights 100 and
        // measures 20+25 give 2, never less than 1.
        int groupsPerPanel = Math.Max(1, (int)((table.Width - table.Grid.Weights.Sum()) / measureWidth));
        // Example: 3 fixed columns, 2 measures, 2 groups per panel and 3 categories give panels
        // starting at columns 3 and 7, with 4 and 2 columns.
        Panels = _categories.Length == 0 ? [new Panel(FixedCount, 0, [])] : _categories.Chunk(groupsPerPanel)
            .Select((block, index) => new Panel(FixedCount + index * groupsPerPanel * _settings.Measures.Length,
                block.Length * _settings.Measures.Length, [.. block.Select(item => item.Parent is null ? item.Label : $"{item.Parent} {item.Label}")])).ToArray();
        if (Panels.Length > 8) throw new InvalidDataException("Dinamik tablo sekiz yatay paneli aşıyor. Tabloyu genişletin veya filtreyi daraltın.");
        int pivotColumns = _categories.Length * _settings.Measures.Length;
        CheckCellLimit(VisibleCount, FixedCount + pivotColumns);
        var weights = new List<decimal>(table.Grid.Weights);
        weights.AddRange(Enumerable.Range(0, _categories.Length)
            .SelectMany(_ => _settings.Measures.Select(measure => measure.Width)));
        Grid = new ReportCellGrid([.. weights],
            Header(table.Grid.Header), Extend(table.Grid.Detail), [.. table.Grid.Footer.Select(Extend)]);
        // Estimates rendered rows as header rows plus one with no visible rows, otherwise detail,
        // footer and header rows, one extra row and each group's rows.
        CheckCellLimit(VisibleCount == 0 ? Grid.Header.Length + 1
            : VisibleCount + Grid.Footer.Length + Grid.Header.Length + 1
            + data.Groups(table.DataSourceId).Sum(scope => Cells(page, scope)), Count);
    }

    public static ReportDynamicTable? Create(ReportPage page, ReportDataContext data,
        CancellationToken cancellation)
    {
        // SingleOrDefault throws when more than one band holds a dynamic table, and Single throws
        // unless that band holds exactly one table object.
        var band = page.Bands.SingleOrDefault(item => item.Objects.OfType<ReportTableObject>()
            .Any(table => table.DynamicColumns is not null));
        return band is null ? null : new ReportDynamicTable(page, band,
            band.Objects.OfType<ReportTableObject>().Single(), data, cancellation);
    }

    private static void CheckCellLimit(int rows, int columns)
    {
        if ((long)rows * columns > 50000L) throw new InvalidDataException("Dinamik tablo 50.000 hücreyi aşıyor. Tarih veya cari filtresini daraltın.");
    }

    /// <summary>
    /// Rows a group scope adds: none without visible rows; otherwise its visible footer bands (1
    /// when none exist), plus header rows for a leaf or its children's counts.
    /// </summary>
    private int Cells(ReportPage section, ReportGroupScope scope)
    {
        if (!HasRows(scope.Start, scope.Count)) return 0;
        var footers = section.Bands.Where(item => item.Kind == ReportBandKind.GroupFooter
            && item.GroupId == scope.Definition.Id).ToArray();
        return (footers.Length == 0 ? 1 : footers.Count(footer => _data.BandVisible(footer, null, scope)))
            + (scope.Children.Length == 0 ? Grid.Header.Length : scope.Children.Sum(child => Cells(section, child)));
    }

    /// <summary>
    /// Date axis: the key is the year-month, the parent is the year and the label is the month name
    /// in the report culture.
    /// </summary>
    private Category CategoryFor(string value) => _settings.Axis switch
    {
        ReportDynamicAxis.Category => value.Length <= 120 ? new Category(value, null, value)
            : throw new InvalidDataException("Dinamik sütun kategorisi 120 karakteri aşıyor."),
        _ => ReportDates.Date(value) is { } date ? new Category(date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            date.ToString("yyyy", CultureInfo.InvariantCulture),
            date.ToString("MMMM", ReportCulture.Current.Info))
            : throw new InvalidDataException("Dinamik sütunun tarih değeri geçersiz.")
    };

    /// <summary>
    /// Appends one empty cell per pivot column, whose format cycles through the measures in order.
    /// </summary>
    private ReportGridRow Extend(ReportGridRow row) => row with
    {
        Cells = [.. row.Cells, .. Enumerable.Range(FixedCount, _categories.Length * _settings.Measures.Length)
        .Select(index => new ReportGridCell(index, null, null, 1, 1, _settings.Measures[(index - FixedCount) % _settings.Measures.Length].Format))]
    };
    /// <summary>
    /// Adds the group headings to the header rows. With one measure or compact headers each pivot
    /// column gets its group (and measure) in the last header row; otherwise the group label spans
    /// its measures above a row of measure headings, and a one-row header grows that second row.
    /// </summary>
    private ReportGridRow[] Header(ReportGridRow[] header)
    {
        // With no header rows there is nowhere to put group headings.
        if (header.Length == 0) return header;
        int measures = _settings.Measures.Length;
        // Month categories show year then month name; text categories show only the label.
        string Group(int index) => _categories[index].Parent is null ? _categories[index].Label : $"{_categories[index].Parent} {_categories[index].Label}";
        if (_settings.CompactHeaders || measures == 1)
            return [.. header[..^1], header[^1] with { Cells = [.. header[^1].Cells, .. Enumerable.Range(0, _categories.Length * measures)
                .Select(column => Label(FixedCount + column, measures == 1 ? Group(column) : $"{Group(column / measures)} {_settings.Measures[column % measures].Heading}"))] }];
        // Each group label starts at its first measure column and spans all its measures.
        ReportGridCell[] groups = [.. Enumerable.Range(0, _categories.Length).Select(index => Label(FixedCount + index * measures, Group(index), measures))];
        ReportGridCell[] headings = [.. Enumerable.Range(0, _categories.Length * measures).Select(column => Label(FixedCount + column, _settings.Measures[column % measures].Heading))];
        // A one-row header keeps its fixed headings over both rows.
        if (header.Length == 1)
            return [header[0] with { Cells = [.. header[0].Cells.Select(cell => cell with { RowSpan = cell.RowSpan + 1 }), .. groups] }, new(header[0].Height, headings)];
        // Groups go into the second-to-last header row and measure headings into the last.
        return [.. header[..^2], header[^2] with { Cells = [.. header[^2].Cells, .. groups] }, header[^1] with { Cells = [.. header[^1].Cells, .. headings] }];
    }
    private static ReportGridCell Label(int index, string text, int span = 1) => new(index,
        new ReportValueBinding { Kind = ReportValueKind.Literal, Text = text }, null, span, 1,
        ReportTextFormat.General, null, HeaderColor);

    public GridValue? Detail(ReportGridCell cell, int? row)
    {
        // Designed columns and rows without an index are left to the caller.
        if (cell.Column < FixedCount || row is null) return null;
        // Column minus FixedCount is category × measures + measure: with FixedCount 3 and 2
        // measures, column 8 gives category 2, measure 1.
        var (category, measure) = Math.DivRem(cell.Column - FixedCount, _settings.Measures.Length);
        // Rows from another category still get a formatted empty value, so each row fills only its
        // own category's columns.
        return Numeric(_rowCategories[row.Value] == category ? _rows[row.Value][_measureIndexes[measure]] : null,
            _settings.Measures[measure].Format);
    }

    /// <summary>
    /// Throws when the range goes past the row count.
    /// </summary>
    public bool HasRows(int start, int length) => Visible.AsSpan(start, length).Contains(true);

    /// <summary>
    /// Uses the first non-empty literal text in the band, else the group column name with a
    /// subtotal suffix.
    /// </summary>
    public string SubtotalLabel(ReportBand? band, ReportGroupScope scope)
        => band?.Objects.OfType<ReportTextObject>().FirstOrDefault(item => item.Value is
            { Kind: ReportValueKind.Literal, Text.Length: > 0 })?.Value.Text
        ?? scope.Definition.Column + " Ara Toplamı";

    public ReportGridRow SubtotalRow(string label)
    {
        var style = ReportGridLayout.DefaultStyle(Table, true);
        const decimal height = 7;
        // The label spans all designed columns; each pivot column gets an empty right-aligned
        // value cell.
        List<ReportGridCell> cells = [Label(0, label, FixedCount)];
        cells.AddRange(Enumerable.Range(FixedCount, Count - FixedCount).Select(column => new ReportGridCell(column, null,
            null, 1, 1, ReportTextFormat.General, style with { Alignment = ReportHorizontalAlignment.Right }, HeaderColor)));
        return new ReportGridRow(height, [.. cells]);
    }

    public GridValue? Subtotal(ReportGridCell cell, int start, int count)
    {
        if (cell.Column < FixedCount) return null;
        if (!_subtotals.TryGetValue((start, count), out var values))
        {
            var buckets = _categories.Select(_ => new List<string[]>()).ToArray();
            for (int row = start; row < start + count; row++)
            {
                _cancellation.ThrowIfCancellationRequested();
                // Hidden rows carry -1 and are left out of every bucket.
                if (_rowCategories[row] >= 0) buckets[_rowCategories[row]].Add(_rows[row]);
            }
            // Values are laid out category by category, measure by measure, matching the column
            // order, so column minus FixedCount indexes them.
            values = [.. buckets.SelectMany(bucket => _settings.Measures.Select((measure, index) => Sum(bucket, index)))];
            _subtotals.Add((start, count), values);
        }
        return values[cell.Column - FixedCount];
    }

    public ReportGridRow TotalRow(int valueColumn)
    {
        var style = ReportGridLayout.DefaultStyle(Table, true);
        // The label spans every column before valueColumn, followed by a single value cell.
        return new ReportGridRow(8, [Label(0, "Genel Toplam", valueColumn) with { Style = style },
            new ReportGridCell(valueColumn, null, null, 1, 1, ReportTextFormat.General,
                style with { Alignment = ReportHorizontalAlignment.Right }, HeaderColor)]);
    }

    public ReportGridRow EmptyRow() => new(8, [Label(0, "Veri yok", FixedCount)]);

    /// <summary>
    /// Sums the grand-total measure over the rows that RowsInScope returns for all rows and the
    /// Visible flags.
    /// </summary>
    public GridValue Total() => Sum(_data.RowsInScope(Table.DataSourceId, 0, _rows.Count, Visible), _grandMeasure);

    private GridValue Sum(IReadOnlyList<string[]> items, int measure)
    {
        var index = _measureIndexes[measure];
        var format = _settings.Measures[measure].Format;
        // When every value in the measure column is null, no aggregate is computed and the raw
        // value stays null.
        var aggregate = items.Any(row => row[index] is not null)
            ? ReportAggregation.Calculate(items, index, "sum", null, ReportValueType.Number) : null;
        return new(aggregate?.Number.ToString(CultureInfo.InvariantCulture),
            ReportValueType.Number, ReportDataContext.FormatAggregate(aggregate, format), format);
    }

    private static GridValue Numeric(string? raw, ReportTextFormat format) => new(raw, ReportValueType.Number,
        ReportDataContext.Format(raw, ReportValueType.Number, format), format);

    /// <summary>
    /// A copy of the table sized to the grid's total width.
    /// </summary>
    public ReportTableObject MeasurementTable(ReportCellGrid grid) =>
        Table with { Width = grid.Weights.Sum(), Grid = grid };

    /// <summary>
    /// Panel numbers are 1-based and shown with the panel count and its category labels.
    /// </summary>
    public string PanelLabel(int index) => $"Sütun bölümü {index + 1}/{Panels.Length} · {string.Join(" · ", Panels[index].Categories)}";

    private ReportGridCell Cell(int index) => new(index, null, null, 1, 1,
        _settings.Measures[(index - FixedCount) % _settings.Measures.Length].Format);

    /// <summary>
    /// First is the panel's first pivot column, Count its pivot column count and Categories its
    /// group labels.
    /// </summary>
    internal sealed record Panel(int First, int Count, string[] Categories);
    /// <summary>
    /// Key is null only for the unspecified bucket; Parent is set only on the month axis.
    /// </summary>
    private sealed record Category(string? Key, string? Parent, string Label);
}
