namespace WebRaporMotoru;

/// <summary>
/// Builds the simple matrix: one row per RowColumn value, one column per ColumnColumn value, each
/// cell the Aggregation of ValueColumn over the rows of that pair, with totals in the last row and
/// column. Row 0 holds the column headings and column 0 the row headings.
/// </summary>
internal static class ReportMatrixData
{
    private const int CellLimit = 20_000;
    private const string Blank = "(Boş)";

    internal static ReportMatrixValue[][] Create(ReportMatrixObject matrix, ReportDataContext data, bool[]? visibility)
    {
        ReportColumnDefinition[] columns = data.Columns(matrix.DataSourceId);
        int Index(string name) => Array.FindIndex(columns, column => column.Name == name) is >= 0 and var index ? index
            : throw new InvalidDataException($"'{matrix.Id}' çapraz tablosunun '{name}' alanı veri kaynağında yok.");
        int rowIndex = Index(matrix.RowColumn), columnIndex = Index(matrix.ColumnColumn);
        // Count reads no value column; sum and average need one.
        int valueIndex = matrix.Aggregation == ReportChartAggregation.Count ? -1
            : Index(matrix.ValueColumn ?? throw new InvalidDataException($"'{matrix.Id}' çapraz tablosu için sayısal bir değer alanı seçin."));
        IReadOnlyList<string?[]> rows = data.RowsInScope(matrix.DataSourceId, 0, data.Rows(matrix.DataSourceId).Count, visibility);
        string?[] rowKeys = Keys(rows, rowIndex, columns[rowIndex].Type);
        string?[] columnKeys = Keys(rows, columnIndex, columns[columnIndex].Type);
        if ((long)(rowKeys.Length + 2) * (columnKeys.Length + 2) > CellLimit)
            throw new InvalidDataException($"'{matrix.Id}' çapraz tablosu {CellLimit:N0} hücreyi aştı. Rapor filtresini daraltın.");
        // Buckets are keyed by row and column position; -1 stands for "every row" or "every
        // column", so totals come from the raw rows and an average is never an average of averages.
        Dictionary<string, int> rowPositions = Positions(rowKeys), columnPositions = Positions(columnKeys);
        Dictionary<(int Row, int Column), List<string?[]>> buckets = [];
        foreach (string?[] row in rows)
        {
            int r = rowPositions[Key(row[rowIndex])], c = columnPositions[Key(row[columnIndex])];
            foreach (var key in new[] { (r, c), (r, -1), (-1, c), (-1, -1) })
            {
                if (!buckets.TryGetValue(key, out List<string?[]>? bucket)) buckets.Add(key, bucket = []);
                bucket.Add(row);
            }
        }
        ReportMatrixValue Cell(int row, int column, bool total) => new(null, buckets.TryGetValue((row, column), out List<string?[]>? bucket)
            ? matrix.Aggregation switch
            {
                ReportChartAggregation.Count => ReportAggregation.Scalar(bucket.Count),
                ReportChartAggregation.Average => ReportAggregation.Calculate(bucket!, valueIndex, "average"),
                _ => ReportAggregation.Calculate(bucket!, valueIndex, "sum")
            }
            : null, total);
        string Heading(string? key, ReportColumnDefinition column) => key is null ? Blank : ReportDataContext.Format(key, column.Type, column.DefaultFormat);
        var result = new ReportMatrixValue[rowKeys.Length + 2][];
        result[0] = [new(matrix.RowColumn, null, true), .. columnKeys.Select(key => new ReportMatrixValue(Heading(key, columns[columnIndex]), null, true)), new("Toplam", null, true)];
        for (int row = 0; row <= rowKeys.Length; row++)
        {
            // The last line is the column totals, whose row position is -1.
            int position = row == rowKeys.Length ? -1 : row;
            result[row + 1] = [new(position < 0 ? "Toplam" : Heading(rowKeys[row], columns[rowIndex]), null, true),
                .. Enumerable.Range(0, columnKeys.Length).Select(column => Cell(position, column, position < 0)), Cell(position, -1, true)];
        }
        return result;
    }

    /// <summary>A heading shows its label; a number shows whole for counts and with two decimals otherwise.</summary>
    internal static string Display(ReportMatrixObject matrix, ReportMatrixValue value)
        => value.Label ?? value.Number?.Display(matrix.Aggregation == ReportChartAggregation.Count) ?? "";

    /// <summary>Blank text is one key, shown as "(Boş)" and sorted last.</summary>
    private static string Key(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value;

    private static Dictionary<string, int> Positions(string?[] keys)
        => keys.Select((key, index) => (Key: key ?? "", index)).ToDictionary(item => item.Key, item => item.index, StringComparer.Ordinal);

    private static string?[] Keys(IReadOnlyList<string?[]> rows, int index, ReportValueType type)
    {
        List<string> keys = rows.Select(row => Key(row[index])).Where(key => key.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        keys.Sort((a, b) =>
        {
            int result = type switch
            {
                ReportValueType.Number => Nullable.Compare(ReportNumber.Parse(a), ReportNumber.Parse(b)),
                ReportValueType.Date or ReportValueType.DateTime => Nullable.Compare(ReportDates.Date(a), ReportDates.Date(b)),
                _ => ReportCulture.Current.Info.CompareInfo.Compare(a, b)
            };
            // An ordinal tie-break keeps the order the same when values compare equal.
            return result != 0 ? result : StringComparer.Ordinal.Compare(a, b);
        });
        return rows.Any(row => Key(row[index]).Length == 0) ? [.. keys, null] : [.. keys];
    }
}
