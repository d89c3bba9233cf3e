/*
 * Answers two kinds of lookup against a report's data sources: a keyed fetch returning one column
 * of the first row whose key matches, and a filtered scan that counts matching rows and sums one
 * numeric column. The constructor reorders every source into its definition's column order, so
 * definition column numbers index rows directly. Fetches use per-column indexes built on first
 * use; scan results are memoised, under one row budget shared by all uncached scans.
 */
using System.Linq.Expressions;

namespace WebRaporMotoru;

/// <summary>
/// The data source definitions of one report, keyed by id, together with its parameter definitions.
/// </summary>
internal sealed record ReportLookupCatalog(IReadOnlyDictionary<string, ReportDataSource> Sources, ReportParameterDefinition[] Parameters)
{
    /// <summary>
    /// ToDictionary throws on a repeated source id, so ids must be unique; they are compared
    /// case-sensitively.
    /// </summary>
    public static ReportLookupCatalog From(ReportDefinition report)
        => new(report.DataSources.ToDictionary(source => source.Id, StringComparer.Ordinal), report.Parameters);
}

/// <summary>
/// One aggregate call site: the source it scans, the filter each row must pass, the column to sum
/// (negative to only count matches) and how many source columns precede the parameters in the
/// filter's row.
/// </summary>
internal sealed class ReportLookupSite(string sourceId, Func<ReportExpressions.Evaluation, bool> filter, int valueColumn, int columnCount)
{
    public string SourceId { get; } = sourceId;
    public Func<ReportExpressions.Evaluation, bool> Filter { get; } = filter;
    public int ValueColumn { get; } = valueColumn;
    public int ColumnCount { get; } = columnCount;
}

internal sealed class ReportLookupSet
{
    internal const long MaxScannedRows = 50_000_000;
    private const int MaxCachedTotals = 100_000;
    private readonly Dictionary<string, ReportDataSet> _data = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Source, int Column), Dictionary<object, int>> _indexes = [];
    private readonly Dictionary<(ReportLookupSite Site, string Keys), Totals> _totals = [];
    private readonly string[] _parameters;
    /// <summary>
    /// Grows with every uncached Scan of this set and never resets.
    /// </summary>
    private long _scanned;

    public ReportLookupSet(ReportDefinition report, IReadOnlyDictionary<string, ReportDataSet> data, string[] parameters)
    {
        _parameters = parameters;
        foreach (var definition in report.DataSources)
            _data.Add(definition.Id, Align(definition, data[definition.Id]));
    }

    // The evaluator cannot coerce a referenced column per type, so canonical keys are computed here as
    // the tagged runtime value — type plus payload, so equal decimals in two types stay apart.
    internal (bool Found, string? Value) Find(string sourceId, int keyColumn, ReportValueType keyType, string key, int valueColumn)
    {
        if (Canonical(key, keyType) is not { } canonical)
            return (false, null);
        // A null key never matches, and a found row still yields null when that cell is null.
        return Index(sourceId, keyColumn, keyType).TryGetValue(canonical, out var row)
            ? (true, _data[sourceId].Rows[row][valueColumn])
            : (false, null);
    }

    internal Totals Scan(ReportLookupSite site, string[] keys)
    {
        // Each key is prefixed so that a null key and an empty one stay apart in the cache key.
        var memo = (site, string.Join('\u0001', keys.Select(key => key is null ? "\0" : '=' + key)));
        // A cached result is not charged to the row budget.
        if (_totals.TryGetValue(memo, out var cached)) return cached;
        var rows = _data[site.SourceId].Rows;
        // The budget is charged before scanning, so the scan that crosses it is counted and
        // rejected whole.
        _scanned += rows.Count;
        if (_scanned > MaxScannedRows)
            throw new InvalidDataException("Arama işlevleri en fazla 50 milyon satır tarayabilir; süzgeci daraltın veya LOOKUP kullanın.");
        // The filter sees the source row's columns first, then the parameters and the reference keys.
        var row = new string?[site.ColumnCount + _parameters.Length + keys.Length];
        _parameters.CopyTo(row, site.ColumnCount);
        keys.CopyTo(row, site.ColumnCount + _parameters.Length);
        decimal sum = 0;
        var matched = 0;
        var counted = 0;
        foreach (var source in rows)
        {
            // The buffer is reused: each source row overwrites only the leading columns, leaving
            // parameters and keys in place.
            source.CopyTo(row, 0);
            if (!site.Filter(new(row, null, null, null, null))) continue;
            matched++;
            // Matched counts every row passing the filter; Counted only rows whose value cell is
            // non-null and summed.
            if (site.ValueColumn < 0) continue;
            if (source[site.ValueColumn] is not { } value) continue;
            // Like SUM(), a non-empty value that is not a number poisons the result.
            if (ReportNumber.Parse(value) is not { } number)
                throw new InvalidDataException("Arama işlevinin özetlediği alan sayısal aralık dışında.");
            try { sum += number; }
            catch (OverflowException exception) { throw new InvalidDataException("Arama işlevi toplamı ondalık sayı aralığı dışında.", exception); }
            counted++;
        }
        var totals = new Totals(sum, matched, counted);
        // Past MaxCachedTotals entries, results are still returned but no longer stored.
        if (_totals.Count < MaxCachedTotals) _totals.Add(memo, totals);
        return totals;
    }

    private Dictionary<object, int> Index(string sourceId, int column, ReportValueType type)
    {
        if (_indexes.TryGetValue((sourceId, column), out var index)) return index;
        index = [];
        var rows = _data[sourceId].Rows;
        for (var row = 0; row < rows.Count; row++)
            if (Canonical(rows[row][column], type) is { } key)
                index.TryAdd(key, row);
        _indexes.Add((sourceId, column), index);
        return index;
    }

    private static object? Canonical(string? value, ReportValueType type)
        => value is null ? null : type is ReportValueType.Date or ReportValueType.DateTime ? ReportDates.Ticks(value) : ReportExpressions.TypedValue(value, type);

    private static ReportDataSet Align(ReportDataSource definition, ReportDataSet data)
    {
        if (data.Columns.Select(column => column.Name).SequenceEqual(definition.Columns.Select(column => column.Name)))
            return data;
        // E.g. definition [A, B] over data [B, A, C] gives map [1, 0], so each row becomes
        // [row[1], row[0]] and C is dropped.
        var map = definition.Columns.Select(column => Array.FindIndex(data.Columns, actual => actual.Name == column.Name)).ToArray();
        return data with
        {
            Columns = definition.Columns,
            Rows = [.. data.Rows.Select(row => map.Select(index => row[index]).ToArray())],
        };
    }

    internal readonly record struct Totals(decimal Sum, int Matched, int Counted);
}
