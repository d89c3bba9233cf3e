/*
 * Resolves report parameters whose choices come from a saved lookup query, and reads those
 * choices. QueryReferences lists every saved query a report needs, giving lookups an alias built
 * by Key. Describe expects the published queries keyed by those same aliases; it checks each
 * lookup's columns and inputs and rejects lookups that depend on each other in a cycle. ReadAsync
 * and ReadSelectedAsync compile the lookup with the caller's current parameter values through
 * Prepare, wrap it with ReportLookupQuery and parse the rows in ReadChoicesAsync. Selected turns a
 * submitted parameter value into integer ids.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal static class ReportParameterLookups
{
    /// <summary>
    /// QueryReferences emits this alias next to data source ids, and Describe looks up the
    /// published lookup query by the same alias.
    /// </summary>
    public static string Key(string parameter) => "lookup:" + parameter;

    public static IEnumerable<(string Alias, Guid Query)> QueryReferences(
        ReportDefinition report)
        => report.DataSources.Select(source => (source.Id, source.SavedQueryId))
           .Concat(report.Parameters.Where(parameter => parameter.Lookup is not null)
               .Select(parameter => (Key(parameter.Name), parameter.Lookup!.SavedQueryId)));

    public static Dictionary<string, ReportLookupBinding> Describe(
        ReportDefinition report, IReadOnlyDictionary<string, PublishedQuery> queries)
    {
        var declared = report.Parameters.ToDictionary(
            parameter => parameter.Name, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, ReportLookupBinding>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in report.Parameters.Where(parameter =>
            parameter.Lookup is not null))
        {
            var lookup = parameter.Lookup!;
            if (!queries.TryGetValue(Key(parameter.Name), out var published))
                throw new InvalidDataException(
                    parameter.Name + " için kayıtlı seçenek sorgusu bulunamadı.");
            // The value column must appear exactly once and map to a Number type, and the label
            // column must also appear exactly once, so a duplicated column name fails here.
            var value = published.Columns.Where(column => column.Name == lookup.ValueColumn)
                .ToArray();
            if (value.Length != 1 || DesignerDataLoader.ColumnType(value[0].Type)
                != ReportValueType.Number || published.Columns.Count(column =>
                    column.Name == lookup.LabelColumn) != 1)
                throw new InvalidDataException(
                    parameter.Name + " için sayısal değer ve etiket kolonlarını seçin.");
            // Each @input of the lookup query must match a declared report parameter by name
            // (case-insensitively) and by input type, because Prepare later fills it from the
            // report's parameter values.
            var inputs = QueryCompiler.DescribeInputs(published.Design);
            foreach (var input in inputs)
            {
                if (!declared.TryGetValue(input.Name, out var owner)
                    || owner.InputType != input.Type)
                    throw new InvalidDataException(parameter.Name + " seçenek sorgusundaki @"
                        + input.Name + " aynı adlı ve aynı türde bir rapor parametresi gerektirir.");
            }
            result.Add(parameter.Name, new ReportLookupBinding(
                parameter, published, inputs.ToArray()));
        }

        // This is a depth-first search. stack holds the names on the current path and visited
        // holds names already cleared. Reaching a name that is already on the path means a cycle,
        // for example when lookup A takes @B and lookup B takes @A. Inputs that are not lookup
        // parameters stop at the TryGetValue check.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Visit(string name)
        {
            if (visited.Contains(name) || !result.TryGetValue(name, out var binding)) return;
            if (!stack.Add(name))
                throw new InvalidDataException(
                    "Seçenek sorguları birbirine döngüsel olarak bağlı.");
            foreach (var input in binding.Inputs) Visit(input.Name);
            stack.Remove(name);
            visited.Add(name);
        }
        foreach (var name in result.Keys) Visit(name);
        return result;
    }

    public static async Task<ReportParameterOptions> ReadAsync(
        ReportLookupBinding binding,
        IReadOnlyDictionary<string, JsonElement> values,
        ReportOptionWindow window,
        SourceConnection connection,
        IReadOnlyList<CatalogObject> schema,
        SourceRuntime runtime,
        CancellationToken cancellation)
    {
        var search = window.Search?.Trim() ?? "";
        // The accepted window is page 1 to 1,000,000 and page size 1 to 100. The search text,
        // after trimming, may have up to 128 characters and no control characters, and at most
        // 1000 selected ids are allowed.
        if (window.Page is < 1 or > 1000000 || window.PageSize is < 1 or > 100
            || search.Length > 128 || search.Any(char.IsControl)
            || window.Selected is { Length: > 1000 })
            throw new QueryInputException("Seçenek araması, sayfa veya seçim uzunluğu geçersiz.");
        var prepared = Prepare(binding, values, schema, connection);
        // A required input still has no value, so no query runs and the result has no rows and its
        // second flag set.
        if (prepared is null)
            return new ReportParameterOptions([], true, false, null);
        var lookup = binding.Parameter.Lookup!;
        // The offset skips earlier pages, so page 3 with size 20 skips 40 rows. The return below
        // trims the rows to PageSize and sets the has-more flag when more rows came back.
        var page = ReportLookupQuery.Page(
            prepared, lookup, search, (window.Page - 1) * window.PageSize,
            window.PageSize, connection.Provider);
        var pageRows = await ReadChoicesAsync(page, connection, runtime, cancellation);
        // Duplicate ids are removed before they go into the selected-rows query.
        var selected = window.Selected is null ? Array.Empty<int>()
            : window.Selected.Distinct().ToArray();
        var selectedRows = selected.Length == 0 ? Array.Empty<ReportParameterOption>()
            : await ReadChoicesAsync(ReportLookupQuery.Selected(
                prepared, lookup, selected, connection.Provider),
                connection, runtime, cancellation);
        return new ReportParameterOptions(pageRows.Take(window.PageSize).ToArray(),
            false, pageRows.Length > window.PageSize, selectedRows);
    }

    public static async Task<ReportParameterOption[]> ReadSelectedAsync(
        ReportLookupBinding binding,
        IReadOnlyDictionary<string, JsonElement> values,
        int[] selected,
        SourceConnection connection,
        IReadOnlyList<CatalogObject> schema,
        SourceRuntime runtime,
        CancellationToken cancellation)
    {
        var prepared = Prepare(binding, values, schema, connection);
        if (prepared is null || selected.Length == 0) return Array.Empty<ReportParameterOption>();
        var query = ReportLookupQuery.Selected(
            prepared, binding.Parameter.Lookup!, selected.Distinct().ToArray(), connection.Provider);
        return await ReadChoicesAsync(query, connection, runtime, cancellation);
    }

    private static PreparedQuery? Prepare(
        ReportLookupBinding binding,
        IReadOnlyDictionary<string, JsonElement> values,
        IReadOnlyList<CatalogObject> schema,
        SourceConnection connection)
    {
        var inputs = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in binding.Inputs)
        {
            var value = values.GetValueOrDefault(input.Name);
            // A required input that is missing or null stops preparation. An optional input is
            // forwarded only when present, so an explicit null is still passed on.
            if (!input.Optional && value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return null;
            if (value.ValueKind != JsonValueKind.Undefined) inputs[input.Name] = value;
        }
        return QueryCompiler.Compile(binding.Query.Design, new QueryInputValues(null, inputs), schema,
            lookupSource: true, connection.Provider, connection.PostgreSqlSchemas);
    }

    private static async Task<ReportParameterOption[]> ReadChoicesAsync(
        PreparedQuery query, SourceConnection connection,
        SourceRuntime runtime, CancellationToken cancellation)
    {
        // A truncated result is rejected instead of showing only part of the choices.
        var result = await runtime.ReadAsync(connection, query, cancellation, true);
        if (result.Truncated)
            throw new InvalidDataException("Seçenek sorgusunun sonucu kayıt sınırını aştı.");
        var rows = new List<ReportParameterOption>(result.Rows.Count);
        foreach (var row in result.Rows)
        {
            // Expected row layout: column 0 is an integer value and column 1 is a non-blank label
            // of at most 256 characters with no control characters. Column 3 must be "0". Column 2
            // differing from column 1 is reported as one value having several labels.
            if (!int.TryParse(row[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                    out var value) || row[1] is not { Length: > 0 and <= 256 }
                || row[1].Any(char.IsControl) || string.IsNullOrWhiteSpace(row[1])
                || row[3] != "0") throw new InvalidDataException(
                "Seçenek sorgusu geçerli tamsayı ve etiket döndürmeli.");
            if (row[2] != row[1])
                throw new InvalidDataException(
                    "Seçenek sorgusu bir değere birden fazla etiket döndürdü.");
            rows.Add(new(value, row[1]));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Null or undefined gives no ids. "integer" accepts a single Int32, and "integer-list" accepts
    /// an array of up to 1000 Int32 numbers, so [3,5] gives {3,5}. Anything else throws, including
    /// 3.5 or a mismatched kind.
    /// </summary>
    public static int[] Selected(ReportParameterDefinition parameter, JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return [];
        if (parameter.InputType == "integer" && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var one)) return [one];
        if (parameter.InputType == "integer-list" && value.ValueKind == JsonValueKind.Array
            && value.GetArrayLength() <= 1000
            && value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.Number
                && item.TryGetInt32(out _)))
            return value.EnumerateArray().Select(item => item.GetInt32()).ToArray();
        throw new QueryInputException(
            (parameter.Label ?? parameter.Name) + " için listeden geçerli bir seçenek belirleyin.");
    }
}
