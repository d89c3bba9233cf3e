/*
 * Checks hand-written PostgreSQL SELECT text against fixed allow-lists and turns it into a
 * prepared query with positional parameters. Compile needs at least one permitted schema. It runs
 * Validate on the SQL and binds the design's parameter list to the $n placeholders. It then
 * deparses the checked parse tree, so the executed text is rebuilt from that tree rather than
 * copied from the input. DescribeInputs runs the same parse and placeholder checks without catalog
 * or schemas, so inputs can be listed without connection data.
 */
using PgSqlParser;
using Google.Protobuf.Reflection;

namespace WebRaporMotoru.Web;

internal static class PostgreSqlSelect
{
    public const string Mode = "postgres-sql";

    public static PreparedQuery Compile(QueryDesign design, QueryInputValues values, IReadOnlyList<CatalogObject>? catalog, IReadOnlyList<string>? schemas)
    {
        if (schemas == null || schemas.Count <= 0)
            throw new PostgreSqlQueryException("Bu PostgreSQL bağlantısında elle SQL için izinli şema seçin.");
        var tree = Validate(design.Sql, catalog, schemas);
        var bindings = Bind(design, values, tree);
        // GetValueOrThrow turns a deparse failure into an exception instead of returning partial
        // SQL.
        return new(Parser.Deparse(tree).GetValueOrThrow(), bindings.Parameters, bindings.Inputs, null, true);
    }
    /// <summary>
    /// With null catalog and schemas, Validate skips the permission lookup for each table, but the
    /// other syntax, node-kind and table rules still apply.
    /// </summary>
    public static IReadOnlyList<QueryInputDefinition> DescribeInputs(QueryDesign design) => Bind(design, null, Validate(design.Sql, null, null)).Inputs;
    private static QueryInputBindings Bind(QueryDesign design, QueryInputValues? values, ParseResult tree)
    {
        var inputs = design.Parameters ?? [];
        var bindings = new QueryInputBindings(inputs, values, true);
        // Placeholder numbers are gathered into a set, so using $1 twice counts once.
        var placeholders = tree.Descendants<ParamRef>().Select(param => param.Number).ToHashSet();
        // The set must equal exactly 1..N for N parameters: with two parameters, SQL using $1 and
        // $3 gives {1,3} against {1,2} and fails. With no parameters and no placeholders, both
        // sets are empty and the check passes.
        if (!placeholders.SetEquals(Enumerable.Range(1, inputs.Length))) throw new QueryInputException("SQL yer tutucularını $1 ile başlayarak parametre listesindeki sırayla tanımlayın.");
        // Binding in list order makes the i-th parameter fill $i.
        foreach (var input in inputs) bindings.BindPositional(input.Name);
        return bindings;
    }

    /// <summary>
    /// Descriptor names of the parse-node kinds a report query may contain; Validate rejects any
    /// node whose kind is absent here.
    /// </summary>
    private static readonly HashSet<string> Nodes = new(StringComparer.Ordinal) { "RawStmt", "SelectStmt", "ResTarget", "ColumnRef", "A_Star", "RangeVar", "RangeSubselect", "Alias", "JoinExpr", "A_Expr", "A_Const", "Integer", "Float", "Boolean", "String", "ParamRef", "BoolExpr", "NullTest", "BooleanTest", "SortBy", "TypeCast", "TypeName", "FuncCall", "CoalesceExpr", "CaseExpr", "CaseWhen", "SubLink", "GroupingSet" };
    private static readonly HashSet<string> Functions = new(StringComparer.Ordinal) { "abs", "avg", "count", "date_trunc", "lower", "max", "min", "round", "sum", "upper" };
    /// <summary>
    /// ~~, !~~, ~~* and !~~* are PostgreSQL's internal names for LIKE, NOT LIKE, ILIKE and NOT
    /// ILIKE.
    /// </summary>
    private static readonly HashSet<string> Operators = new(StringComparer.Ordinal) { "=", "<>", "!=", "<", "<=", ">", ">=", "+", "-", "*", "/", "%", "~~", "!~~", "~~*", "!~~*" };
    /// <summary>
    /// Internal type names, so a cast such as ::integer arrives as pg_catalog.int4 and passes
    /// through AllowedName's two-part branch.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal) { "bool", "date", "int2", "int4", "int8", "numeric", "text", "varchar", "timestamp", "timestamptz" };

    private static ParseResult Validate(string sql, IReadOnlyList<CatalogObject>? catalog, IReadOnlyList<string>? schemas)
    {
        if (string.IsNullOrWhiteSpace(sql) || sql.Length > 20_000 || sql.Contains('\0')) throw new PostgreSqlQueryException("1 ile 20.000 karakter arasında bir PostgreSQL SELECT sorgusu girin.");
        var parsed = Parser.Parse(sql);
        if (!parsed.TryGetValue(out var tree, out var error))
        {
            var position = error.GetLineAndColumn(sql) ?? (Line: sql.Count(character => character == '\n') + 1, Column: sql.Length - sql.LastIndexOf('\n'));
            throw new PostgreSqlQueryException("PostgreSQL SQL sözdizimi geçersiz.", position.Line, position.Column);
        }
        // A count of exactly one statement rejects stacked input such as "SELECT 1; SELECT 2".
        if (tree.Stmts.Count != 1 || tree.Stmts[0].Stmt.Unwrap() is not SelectStmt)
            throw new PostgreSqlQueryException("PostgreSQL için tek bir salt okunur SELECT sorgusu girin.");
        var tables = 0;
        foreach (var visit in tree.Walk())
        {
            // Each visited node must be shallower than depth 51 and of an allowed kind.
            if (visit.Depth > 50 || !Nodes.Contains(visit.Node.Descriptor.Name))
                throw new PostgreSqlQueryException("Sorgu salt okunur raporlama kapsamı dışında bir ifade içeriyor.");
            switch (visit.Node)
            {
                case RangeVar range:
                    // A table needs a schema and no database prefix: sales.orders passes, while
                    // orders and db.sales.orders fail.
                    if (range.Schemaname.Length == 0 || range.Catalogname.Length != 0) throw new PostgreSqlQueryException("Tablo ve görünümler için şema adı belirtin.");
                    // When a catalog is given, the schema must be in the permitted list and the
                    // exact schema and name pair must appear in the catalog, compared
                    // case-sensitively.
                    if (catalog != null && (schemas == null || !schemas.Contains(range.Schemaname, StringComparer.Ordinal) || !catalog.Any(item => item.Schema == range.Schemaname && item.Name == range.Relname))) throw new PostgreSqlQueryException("Sorgudaki tablo veya görünüm bu bağlantıda elle SQL için izinli değil.");
                    tables++;
                    break;
                // These labels share one throw; a function or type name passes only if it is bare
                // or pg_catalog-qualified and in its set.
                case FuncCall call when !AllowedName(call.Funcname, Functions):
                case TypeName type when !AllowedName(type.Names, Types):
                // An A_Expr with an empty Name list does not match this case.
                case A_Expr expr when expr.Name.Count > 0 && !AllowedOperator(expr.Name):
                // Rejects ORDER BY ... USING with an operator.
                case SortBy { UseOp.Count: not 0 }:
                    throw new PostgreSqlQueryException("Sorguda izinli karşılaştırma, tür ve rapor fonksiyonlarını kullanın.");
            }
        }
        // A query reading no table, such as SELECT 1, is refused.
        return tables == 0 ? throw new PostgreSqlQueryException("Bağlantıdaki bir tablo veya görünümden veri seçin.") : tree;
    }
    /// <summary>
    /// Three or more name parts always fail.
    /// </summary>
    private static bool AllowedName(IReadOnlyList<Node> names, HashSet<string> allowed) => names.Count switch { 1 => allowed.Contains(Name(names[0])), 2 => Name(names[0]) == "pg_catalog" && allowed.Contains(Name(names[1])), _ => false };
    private static bool AllowedOperator(IReadOnlyList<Node> names) => names.Count == 1 && (Operators.Contains(Name(names[0])) || Name(names[0]) is "BETWEEN" or "NOT BETWEEN");
    /// <summary>
    /// A node without a String value yields "", which matches no allow-list entry.
    /// </summary>
    private static string Name(Node node) => node.String?.Sval ?? "";
}

/// <summary>
/// A distinct type lets callers tell a timeout apart from other query errors; Error maps SQLSTATE
/// 57014 and inner TimeoutExceptions to it.
/// </summary>
internal sealed class PostgreSqlQueryTimeoutException : QueryDesignException
{
    public PostgreSqlQueryTimeoutException() : base("PostgreSQL sorgusu zaman sınırını aştı.") { }
}
