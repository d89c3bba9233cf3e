/*
 * Builds a cross-tab grid from a report data source. Each visible row is keyed on one or two
 * row-axis values and one or two column-axis values, and is added to the bucket of every ancestor
 * key pair, so subtotal and grand-total buckets hold the same rows as their leaves. Axis keys are
 * sorted with subtotals after their children and the grand total last; they may be re-sorted by a
 * measure's row total. Each cell's measures are aggregated lazily and cached, optionally turned
 * into a share of a row, column or grand total, and given an order-id list. Colour legends are
 * then added.
 */
using System.Globalization;
using System.Numerics;

namespace WebRaporMotoru;

internal static class ReportAdvancedMatrix
{
    /// <summary>
    /// Upper bound on row keys × column keys × measures, with subtotal and grand-total keys
    /// counted.
    /// </summary>
    private const int CellLimit = 20_000;

    internal static AdvancedMatrixGrid Create(
        ReportMatrixObject matrix,
        ReportDataContext data,
        bool[] visibility,
        CancellationToken cancellation)
    {
        ReportMatrixLayout layout = matrix.Layout;
        ReportColumnDefinition[] columns = data.Columns(matrix.DataSourceId);
        // Maps each column name to its column and position. ToDictionary throws on duplicate
        // names, and the lookups below throw KeyNotFoundException for any axis, measure or order
        // column that is not in the source.
        var catalog = columns.Select((column, index) => (Column: column, Index: index)).ToDictionary(entry => entry.Column.Name, StringComparer.Ordinal);
        var rowAxes = layout.Rows.Select(axis => (Axis: axis, Index: catalog[axis.Column].Index, Type: catalog[axis.Column].Column.Type)).ToArray();
        var columnAxes = layout.Columns.Select(axis => (Axis: axis, Index: catalog[axis.Column].Index, Type: catalog[axis.Column].Column.Type)).ToArray();
        // Count measures get index -1 because they count bucket rows and read no column.
        int[] measures = layout.Measures.Select(measure => measure.Aggregation == ReportChartAggregation.Count ? -1 : catalog[measure.Column].Index).ToArray();
        IReadOnlyList<string[]> sourceRows = data.RowsInScope(matrix.DataSourceId, 0, data.Rows(matrix.DataSourceId).Count, visibility);
        // Each record keeps its full row so that buckets can aggregate any measure column later.
        var records = sourceRows.Select(row => (Row: GetKey(row, rowAxes), Column: GetKey(row, columnAxes), Values: row)).ToArray();
        Key[] rowKeys = Sorted(records.Select(record => record.Row), rowAxes);
        Key[] columnKeys = Sorted(records.Select(record => record.Column), columnAxes);
        // The product is computed in long so it cannot overflow int. For example, 100 row keys ×
        // 50 column keys × 5 measures = 25,000 throws.
        if ((long)rowKeys.Length * columnKeys.Length * measures.Length > CellLimit) throw new InvalidDataException($"'{matrix.Id}' çapraz tablosu {CellLimit:N0} ölçü hücresini aştı. Tarih veya cari filtresini daraltın.");
        var buckets = new Dictionary<(Key, Key), List<string[]>>();
        foreach (var record in records)
        {
            cancellation.ThrowIfCancellationRequested();
            // A record with a two-level row key and a two-level column key lands in 3 × 3 = 9
            // buckets: leaf, subtotal and grand total on each axis.
            foreach (Key row in record.Row.Parents()) foreach (Key column in record.Column.Parents())
            {
                if (!buckets.TryGetValue((row, column), out List<string[]>? rows)) buckets.Add((row, column), rows = []);
                rows.Add(record.Values);
            }
        }
        var aggregates = new Dictionary<(Key, Key, int), ReportAggregate?>();
        // Memoised per (row, column, measure), so percentage totals and the measure sort reuse
        // values. A missing bucket gives null, which marks an empty cell.
        ReportAggregate? Aggregate(Key row, Key column, int index)
        {
            var key = (row, column, index); if (aggregates.TryGetValue(key, out ReportAggregate? existing)) return existing;
            ReportChartAggregation aggregation = layout.Measures[index].Aggregation;
            ReportAggregate? value = buckets.TryGetValue((row, column), out List<string[]>? bucket)
                ? aggregation switch { ReportChartAggregation.Average => ReportAggregation.Calculate(bucket, measures[index], "average", null, ReportValueType.Number), ReportChartAggregation.Count => ReportAggregation.Scalar(bucket.Count), _ => ReportAggregation.Calculate(bucket, measures[index], "sum", null, ReportValueType.Number) }
                : null;
            aggregates.Add(key, value); return value;
        }
        // Descending order multiplies values by -1, so the ascending sort in Sorted yields the
        // largest totals first. Null values still sort last.
        string? sort = layout.SortMeasure; int measure = Array.FindIndex(layout.Measures, item => item.Label == sort); int direction = layout.SortDescending ? -1 : 1;
        // Rows are ranked by their total across all columns, which is the aggregate against the
        // default column key.
        if (sort is not null) rowKeys = Sorted(records.Select(record => record.Row), rowAxes, key => Aggregate(key, default, measure)?.Number * direction);
        var orderIds = new Dictionary<string, int[]>(StringComparer.Ordinal);
        int orderIndex = layout.OrderColumn is null ? -1 : catalog[layout.OrderColumn].Index;
        var cells = new AdvancedMatrixCell[rowKeys.Length][];
        for (int rowIndex = 0; rowIndex < rowKeys.Length; rowIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Cells for one row are flattened column-major: the measure m of column c sits at c ×
            // measureCount + m.
            var line = cells[rowIndex] = new AdvancedMatrixCell[columnKeys.Length * measures.Length];
            for (int columnIndex = 0; columnIndex < columnKeys.Length; columnIndex++)
            {
                _ = buckets.TryGetValue((rowKeys[rowIndex], columnKeys[columnIndex]), out List<string[]>? bucket);
                string? orderId = null;
                if (orderIndex >= 0 && bucket is not null)
                {
                    // Distinct order ids in ascending order. The id is the flat cell index, so it
                    // is unique within the grid.
                    int[] ids = bucket.Select(record => OrderId(record[orderIndex])).Distinct().Order().ToArray();
                    if (ids.Length > 0) { orderId = (rowIndex * columnKeys.Length + columnIndex).ToString(CultureInfo.InvariantCulture); orderIds.Add(orderId, ids); }
                }
                for (int measureIndex = 0; measureIndex < measures.Length; measureIndex++)
                {
                    ReportChartAggregation aggregation = layout.Measures[measureIndex].Aggregation;
                    ReportMatrixMeasure measureDefinition = layout.Measures[measureIndex];
                    ReportAggregate? cell = Aggregate(rowKeys[rowIndex], columnKeys[columnIndex], measureIndex);
                    if (measureDefinition.Percent != ReportMatrixPercent.None)
                    {
                        // A Row percentage divides by this row's grand-total-column cell, and a
                        // Column percentage divides by the grand-total-row cell of this column.
                        // Any other mode divides by the grand total.
                        ReportAggregate? total = Aggregate(measureDefinition.Percent == ReportMatrixPercent.Row ? rowKeys[rowIndex] : default, measureDefinition.Percent == ReportMatrixPercent.Column ? columnKeys[columnIndex] : default, measureIndex);
                        if (cell is not null && total is not null)
                        {
                            if (total.Numerator.IsZero) cell = null;
                            else
                            {
                                // The ratio cell/total is kept exact. The total's sign moves into
                                // the numerator so the denominator stays positive. For example,
                                // cell 25/1 and total -100/1 give -25/100, which is -0.25. The
                                // result is a fraction, not a value scaled by 100.
                                BigInteger numerator = cell.Numerator * total.Denominator * total.Numerator.Sign;
                                BigInteger denominator = cell.Denominator * BigInteger.Abs(total.Numerator);
                                // The ratio is rounded to 12 decimal places, and the code throws
                                // when the result does not fit in a decimal.
                                decimal? percent = ReportAggregation.TryDecimal(ReportAggregation.Round(numerator, denominator, 12), 12);
                                if (!percent.HasValue) throw new InvalidDataException("Çapraz tablo yüzdesi sayısal aralığı aştı.");
                                cell = ReportAggregation.Scalar(percent.Value);
                            }
                        }
                        else cell = null;
                    }
                    line[columnIndex * measures.Length + measureIndex] = new AdvancedMatrixCell(cell, aggregation == ReportChartAggregation.Count, orderId, measureDefinition.Percent != ReportMatrixPercent.None);
                }
            }
        }
        var grid = new AdvancedMatrixGrid(matrix.Id, layout.Rows.Select(axis => axis.Column).ToArray(), rowKeys.Select(key => Heading(key, rowAxes.Length)).ToArray(), columnKeys.Select(key => Heading(key, columnAxes.Length)).ToArray(), layout.Measures, cells, sourceRows.Count, orderIds);
        // The grid is passed to ReportMatrixColors.Apply first, and the returned legends are set
        // on a copy.
        return grid with { Legends = ReportMatrixColors.Apply(grid, cancellation) };

        static int OrderId(string value)
        {
            // NumberStyles.None accepts digits only, with no sign, whitespace or separators. Zero
            // is also rejected.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0) throw new InvalidDataException("Çapraz tablonun sipariş detay alanında geçersiz sipariş kimliği var.");
            return id;
        }
        // A one-axis key has depth 1 and a null child, and a two-axis key has depth 2.
        static Key GetKey(string[] row, (ReportMatrixAxis Axis, int Index, ReportValueType Type)[] axes) => new(Value(row[axes[0].Index], axes[0].Axis.Group), axes.Length == 2 ? Value(row[axes[1].Index], axes[1].Axis.Group) : null, axes.Length);
        // Blank values become null so they group together and later show as "(Boş)". Date grouping
        // truncates to month or day, and the resulting strings sort chronologically in ordinal
        // order.
        static string? Value(string value, ReportMatrixDateGroup group)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (group == ReportMatrixDateGroup.Value) return value;
            return ReportDates.Date(value) is DateTime date ? date.ToString(group == ReportMatrixDateGroup.Month ? "yyyy-MM" : "yyyy-MM-dd", CultureInfo.InvariantCulture) : throw new InvalidDataException("Çapraz tablonun tarih grubu için geçersiz tarih var.");
        }
        static Key[] Sorted(IEnumerable<Key> keys, (ReportMatrixAxis Axis, int Index, ReportValueType Type)[] axes, Func<Key, decimal?>? measure = null)
        {
            var parentComparer = Comparer<string>.Create((a, b) => Compare(a, b, axes[0].Type, axes[0].Axis.Group));
            // Parent groups are ordered by the measure on their subtotal key when one is given,
            // with nulls last, and otherwise by the first axis's comparer.
            IEnumerable<(IGrouping<string, Key> Group, decimal? Value)> parentRows = keys.Distinct().GroupBy(key => key.Parent).Select(group => (Group: group, Value: measure?.Invoke(new(group.Key, null, 1)))).OrderBy(group => group.Value is null).ThenBy(group => group.Value).ThenBy(group => group.Group.Key, parentComparer);
            var ordered = new List<Key>();
            // For two-level axes, children are sorted the same way and their parent's subtotal key
            // is appended after them. On a one-level axis each group already is that single
            // depth-1 key.
            ordered.AddRange(parentRows.SelectMany(group => axes.Length != 1 ? group.Group.Select(key => (Key: key, Value: measure?.Invoke(key))).OrderBy(item => item.Value is null).ThenBy(item => item.Value).ThenBy(item => item.Key.Child, Comparer<string>.Create((a, b) => Compare(a, b, axes[1].Type, axes[1].Axis.Group))).Select(item => item.Key).Append(new Key(group.Group.Key, null, 1)) : group.Group));
            // The default key, depth 0, is the grand total and always comes last.
            ordered.Add(default);
            return ordered.ToArray();
        }
        static int Compare(string? a, string? b, ReportValueType type, ReportMatrixDateGroup group)
        {
            // A null (blank) value sorts before any text in ordinal comparison.
            if (a is null || b is null) return StringComparer.Ordinal.Compare(a, b);
            int result = group != ReportMatrixDateGroup.Value ? StringComparer.Ordinal.Compare(a, b) : type switch
            {
                ReportValueType.Number => Nullable.Compare(ReportNumber.Parse(a), ReportNumber.Parse(b)),
                ReportValueType.Date or ReportValueType.DateTime => Nullable.Compare(ReportDates.Date(a), ReportDates.Date(b)),
                _ => ReportCulture.Current.Info.CompareInfo.Compare(a, b)
            };
            // Ties such as "1" and "1.0" under numeric comparison are broken ordinally, so the
            // ordering is deterministic.
            return result == 0 ? StringComparer.Ordinal.Compare(a, b) : result;
        }
        static AdvancedMatrixAxisKey Heading(Key key, int depth)
        {
            // Depth 0 is labelled as the grand total. The second label is "Ara toplam" for a
            // subtotal and stays empty for the grand total.
            var labels = new string[depth]; Array.Fill(labels, string.Empty); labels[0] = key.Depth == 0 ? "Genel toplam" : key.Parent ?? "(Boş)";
            if (depth == 2 && key.Depth != 0) labels[1] = key.Depth == 1 ? "Ara toplam" : key.Child ?? "(Boş)";
            return new(labels, key.Depth == 0, key.Depth == 1 && depth == 2);
        }
    }

    /// <summary>
    /// Parent holds the first-level axis value and Child the second-level value. The default value,
    /// with both null and depth 0, stands for the grand total.
    /// </summary>
    private readonly record struct Key(string? Parent, string? Child, int Depth)
    {
        internal IEnumerable<Key> Parents()
        {
            // The yield order is self, then the subtotal (only from depth 2), then the grand
            // total, and each of these receives the record.
            yield return this;
            if (Depth == 2) yield return new Key(Parent, null, 1);
            yield return default;
        }
    }
}
