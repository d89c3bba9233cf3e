/*
 * Turns a saved query design into a parameterized SQL statement, together with the parameter
 * values and input definitions needed to run it. Compile sends PostgreSQL raw SQL to
 * PostgreSqlSelect and SQL Server raw SQL to ReadOnlySql. It builds visual designs itself,
 * checking each table and column against the supplied catalog before emitting quoted identifiers.
 * Parameters and input definitions pile up in one QueryInputBindings instance as filters are
 * bound. DescribeInputs walks the same binding path, built from the design's parameters alone, so
 * the inputs it lists line up with what Compile binds.
 */
using WebRaporMotoru;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// OutputColumns is filled by CompileVisual only for providers other than "sqlserver".
/// </summary>
internal sealed record PreparedQuery(
    string Sql,
    IReadOnlyList<QueryParameter> Parameters,
    IReadOnlyList<QueryInputDefinition> Inputs,
    QueryResultColumn[]? OutputColumns = null,
    bool Positional = false)
{
    public QueryImageSelection? Images { get; init; }
}
internal sealed record QueryRequest(
    string Name,
    QueryDesign Design,
    int? SiparisId,
    Dictionary<string, JsonElement>? Parameters = null,
    int? ExpectedRevision = null);
internal sealed record RestoreQueryRequest(int ExpectedRevision);

internal static class QueryCompiler
{
    /// <summary>
    /// A visual design with a null Visual falls through to the default error. Raw "sql" mode is
    /// accepted only for "sqlserver" and "postgres-sql" only for "postgresql"; any other pairing
    /// throws.
    /// </summary>
    public static PreparedQuery Compile(QueryDesign design, QueryInputValues values, IReadOnlyList<CatalogObject> catalog,
        bool lookupSource = false, string provider = "sqlserver",
        IReadOnlyList<string>? postgresSchemas = null)
    {
        // The PostgreSQL path takes the raw input values, so it returns before any
        // QueryInputBindings is built.
        if (design.Mode == "postgres-sql") return provider == "postgresql"
            ? PostgreSqlSelect.Compile(design, values, catalog, postgresSchemas)
            : throw new QueryDesignException("Bu sorgu PostgreSQL bağlantısı gerektirir.");
        var bindings = new QueryInputBindings(design.Parameters, values);
        return design.Mode switch
        {
            "visual" when design.Visual is not null => CompileVisual(design.Visual, bindings, catalog, provider),
            "sql" when provider == "sqlserver" => ReadOnlySql.Compile(design.Sql, bindings, catalog, lookupSource),
            "sql" => throw new QueryDesignException("Bu kaynakta görsel sorgu tasarımını kullanın."),
            _ => throw new QueryDesignException("Görsel veya SQL sorgu tasarımı seçin.")
        };
    }
    public static IReadOnlyList<QueryInputDefinition> DescribeInputs(QueryDesign design)
    {
        if (design.Mode == "postgres-sql")
            return PostgreSqlSelect.DescribeInputs(design);
        var bindings = new QueryInputBindings(design.Parameters);
        // Outside "sql" mode, only filters whose value comes from siparisId or a named parameter
        // produce inputs. Literal integer or text filters never do.
        if (design.Mode == "sql") ReadOnlySql.DiscoverInputs(design.Sql, bindings);
        else foreach (var filter in design.Visual?.Filters ?? Array.Empty<VisualFilter>())
            if (filter?.ValueKind is "siparisId" or "parameter")
            {
                if (filter.Operator == "in") BindList(filter, bindings);
                else BindFilter(filter, bindings);
            }
        return bindings.Inputs;
    }

    private static PreparedQuery CompileVisual(VisualQuery design, QueryInputBindings bindings, IReadOnlyList<CatalogObject> catalog, string provider)
    {
        var joins = design.Joins ?? [];
        var columns = design.Columns ?? [];
        var filters = design.Filters ?? [];
        // For example, zero or 101 result columns, 13 joins or 25 filters are all rejected before
        // any table is resolved.
        if (joins.Length > 12 || filters.Length > 24 || columns.Length is < 1 or > 100) throw new QueryDesignException("1–100 sonuç kolonu, en fazla 12 JOIN ve 24 filtre kullanabilirsiniz.");
        // File-backed providers allow only a single table, so any join is refused.
        if (joins.Length > 0 && SourceProvider.IsFile(provider)) throw new QueryDesignException("Dosya kaynağında tek tablo seçin.");
        var primary = ResolveTable(design.Source, catalog);
        // Slot 0 always holds the primary table, aliased t0. Joins must use unused slots of 1 or
        // more.
        var tables = new Dictionary<int, CatalogObject> { [0] = primary };
        var joinSql = new List<string>();
        foreach (var join in joins)
        {
            if (join is null || join.Slot < 1 || tables.ContainsKey(join.Slot) || join.Kind is not ("inner" or "left"))
                throw new QueryDesignException("Geçerli bir JOIN türü ve tablo seçin.");
            var joined = ResolveTable(join.Source, catalog);
            // The left side is resolved before the joined table is added to tables. It may
            // therefore point only at t0 or earlier joins, while the right side always refers to
            // the slot being added.
            var left = Reference(join.Left);
            tables.Add(join.Slot, joined);
            var right = Reference(new QueryColumnRef(join.Slot, join.Right));
            joinSql.Add($"{join.Kind.ToUpperInvariant()} JOIN {Table(joined)} AS {TableAlias(join.Slot)} ON {left} = {right}");
        }
        // Output names are compared case-insensitively, so "Total" and "total" collide.
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var select = new List<string>();
        var resultColumns = new List<QueryResultColumn>();
        foreach (var column in columns)
        {
            var source = Reference(column?.Column);
            // Reference has already thrown if the column or its Column is null, which makes the
            // null-forgiving access safe to reach. A blank alias falls back to the catalog column
            // name.
            var name = string.IsNullOrWhiteSpace(column!.Alias) ? column.Column.Name : column.Alias.Trim();
            // PostgreSQL identifiers are limited by UTF-8 bytes, so a name with multi-byte letters
            // can fail well under 63 characters.
            if (name.Length > 128 || name.Any(char.IsControl) || !selected.Add(name) || provider == "postgresql" && Encoding.UTF8.GetByteCount(name) > 63) throw new QueryDesignException("Her sonuç kolonu için benzersiz, geçerli bir çıkış adı kullanın.");
            select.Add($"{source} AS {Quote(name, provider)}");
            resultColumns.Add(new(name, ResolveColumn(tables, column.Column).Type));
        }
        var whereSql = new List<string>();
        foreach (var filter in filters)
        {
            var column = Reference(filter?.Column);
            if (filter!.Operator == "in")
            {
                // List filters require a numeric column. A null value in the list's own parameter
                // turns the whole IN predicate off.
                if (DesignerDataLoader.ColumnType(ResolveColumn(tables, filter.Column).Type) != ReportValueType.Number) throw new QueryDesignException("Liste filtresi için sayısal kolon seçin.");
                var (enabled, names) = BindList(filter, bindings);
                whereSql.Add($"({enabled} IS NULL OR {column} IN ({string.Join(", ", names)}))");
                continue;
            }
            if (filter.Operator is not ("=" or "<>" or ">" or ">=" or "<" or "<=")) throw new QueryDesignException("Geçerli bir filtre karşılaştırması seçin.");
            string pname;
            if (filter.ValueKind is "siparisId" or "parameter") pname = BindFilter(filter, bindings);
            else
            {
                // The name is numbered by the predicate's position, so the third WHERE predicate
                // gets @Filtre3. Every loop iteration adds one predicate, which keeps these names
                // distinct.
                pname = System.FormattableString.Invariant($"@Filtre{whereSql.Count + 1}");
                object value;
                // Integers are parsed with the invariant culture. Text may be empty but not null
                // or longer than 512 characters.
                value = filter.ValueKind switch
                {
                    "integer" when
                    int.TryParse(filter.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
                    "text" when
                    filter.Value is { Length: <= 512 } text => text,
                    _ => throw new QueryDesignException("Filtre için geçerli bir tamsayı veya metin girin.")
                };
                bindings.Parameters.Add(new(pname, value, null));
            }
            var predicate = $"{column} {filter.Operator} {pname}";
            // An optional parameter becomes "(p IS NULL OR predicate)", so omitting its value
            // drops the condition instead of comparing against NULL.
            whereSql.Add(filter.ValueKind == "parameter" && bindings.IsOptional(filter.Value ?? "") ? $"({pname} IS NULL OR {predicate})" : predicate);
        }
        var lines = new List<string> { "SELECT " + string.Join(",\n       ", select), $"FROM {Table(primary)} AS t0" };
        lines.AddRange(joinSql);
        if (whereSql.Count > 0) lines.Add("WHERE " + string.Join("\n  AND ", whereSql));
        // Statements end with a semicolon. Column metadata is returned only for non-SQL Server
        // providers.
        return new(string.Join("\n", lines) + ";", bindings.Parameters, bindings.Inputs, provider == "sqlserver" ? null : resultColumns.ToArray());

        string Table(CatalogObject table) => Quote(table.Schema, provider) + "." + Quote(table.Name, provider);
        string Reference(QueryColumnRef? reference)
        {
            // ResolveColumn is called here only to validate, throwing for an unknown slot or
            // column name.
            ResolveColumn(tables, reference);
            return TableAlias(reference!.Slot) + "." + Quote(reference.Name, provider);
        }
    }
    private static (string Name, IReadOnlyList<string> Places) BindList(VisualFilter filter, QueryInputBindings bindings)
    {
        if (filter.ValueKind != "parameter" || filter.Value is not
        { } list || !bindings.IsList(list))
            throw new QueryDesignException("Liste filtresi için bir tamsayı listesi parametresi seçin.");
        var places = bindings.BindList(list);
        // The list input is also bound whole (a list is allowed here), and its own parameter acts
        // as the on/off switch for the IN predicate.
        return (bindings.Bind(list, allowList: true), places);
    }
    /// <summary>
    /// A siparisId filter always binds the fixed input name "SiparisId". A null parameter name
    /// becomes an empty string.
    /// </summary>
    private static string BindFilter(VisualFilter filter, QueryInputBindings bindings) => bindings.Bind(filter.ValueKind == "siparisId" ? "SiparisId" : filter.Value ?? "");
    /// <summary>
    /// Schema and name must match exactly and case-sensitively. A null name matches only catalog
    /// entries with null parts.
    /// </summary>
    private static CatalogObject ResolveTable(CatalogName? name, IReadOnlyList<CatalogObject> catalog) =>
        catalog.FirstOrDefault(table => table.Schema == name?.Schema && table.Name == name?.Name) ??
        throw new QueryDesignException("Kayıtlı bağlantıdan erişilebilen bir tablo veya görünüm seçin.");
    private static CatalogColumn ResolveColumn(Dictionary<int, CatalogObject> tables, QueryColumnRef? column) =>
        column is not null && tables.TryGetValue(column.Slot, out var table) &&
            table.Columns.FirstOrDefault(item => item.Name == column.Name) is { } match
            ? match
            : throw new QueryDesignException("Seçilen tablo veya JOIN için geçerli bir kolon seçin.");
    private static string TableAlias(int slot) => System.FormattableString.Invariant($"t{slot}");
    /// <summary>
    /// Escaping doubles the closing delimiter, so a]b becomes [a]]b] for SQL Server and a"b becomes
    /// "a""b" elsewhere.
    /// </summary>
    internal static string Quote(string identifier, string provider) => provider == "sqlserver"
        ? "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]"
        : "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
/// <summary>
/// Every validation failure in this compiler is raised as this type, carrying a user-facing
/// message.
/// </summary>
internal class QueryDesignException(string message) : Exception(message);
