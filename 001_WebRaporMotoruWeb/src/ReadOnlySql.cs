/*
 * Checks a user-written SELECT and rewrites it into normalized query text. ParseSelect admits one
 * plain SELECT. One visitor pass then binds each @input through QueryInputBindings. In Compile,
 * the same pass also checks tables against the catalog and functions against an allowlist,
 * rewriting table names in place. The returned text is printed from the altered tree, not copied
 * from the input. DiscoverInputs runs only the binding pass, with no table or function checks.
 */
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace WebRaporMotoru.Web;

internal static class ReadOnlySql
{
    public static PreparedQuery Compile(string sql, QueryInputBindings bindings, IReadOnlyList<CatalogObject> catalog, bool lookupSource)
    {
        var script = ParseSelect(sql);
        var validator = new SelectValidator(catalog, bindings);
        script.Accept(validator);
        // TableCount counts named tables in every query block visited, subqueries included, so a
        // SELECT with no named source anywhere, such as SELECT 1, is refused.
        if (validator.TableCount == 0)
        {
            throw new QueryDesignException("Bağlantıdaki bir tablo veya görünümden veri seçin.");
        }
        // Seçim alanı arama sırası ancak TOP ile seçilen kaynağın belli bir sırası olduğunda anlamlıdır.
        if (lookupSource && script.QueryExpression.OffsetClause is null)
        {
            // Only a plain query block with TOP keeps its ORDER BY; a UNION or other set
            // expression loses it here, since the pattern matches only QuerySpecification.
            if (script.QueryExpression is not QuerySpecification { TopRowFilter: not null })
            {
                script.QueryExpression.OrderByClause = null;
            }
        }
        var generator = new Sql160ScriptGenerator();
        string normalized;
        generator.GenerateScript(script, out normalized);
        return new PreparedQuery(normalized, bindings.Parameters, bindings.Inputs, null, false);
    }

    // Henüz doğrulanmamış SQL modunda da giriş adları bağlantı SQL'inde çakışmayacak şekilde rezerve edilir.
    public static void DiscoverInputs(string sql, QueryInputBindings bindings)
    {
        ParseSelect(sql).Accept(new InputVisitor(bindings));
    }

    private static SelectStatement ParseSelect(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql) || sql.Length > 20_000)
        {
            throw new QueryDesignException("1 ile 20.000 karakter arasında bir SELECT sorgusu girin.");
        }
        using var reader = new StringReader(sql);
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        var tree = parser.Parse(reader, out var errors);
        if (errors.Count > 0)
        {
            throw new QueryDesignException($"SQL sözdizimi geçersiz (satır {errors[0].Line}, kolon {errors[0].Column}).");
        }
        // Exactly one batch holding exactly one SelectStatement passes, so text such as "SELECT 1;
        // DELETE ..." fails here; SELECT INTO, a WITH prefix (CTEs or XML namespaces) and OPTION
        // hints are also refused.
        if (tree is not TSqlScript { Batches: [ { Statements: [SelectStatement select] } ] } ||
            select.Into is not null || select.WithCtesAndXmlNamespaces is not null || select.OptimizerHints.Count > 0)
        {
            throw new QueryDesignException("SQL modunda tek bir salt okunur SELECT çalıştırabilirsiniz.");
        }
        return select;
    }

    private class InputVisitor(QueryInputBindings bindings) : TSqlFragmentVisitor
    {
        public override void ExplicitVisit(VariableReference node)
        {
            node.Name = bindings.Bind(node.Name[1..], false);
        }

        public override void ExplicitVisit(BooleanIsNullExpression node)
        {
            // Kullanıcı değeri boş bırakırsa o koşulu yok say; dolu sihirbaz koşulu korunur.
            if (node.Expression is VariableReference variable && bindings.IsList(variable.Name[1..]))
            {
                // Binding with true and returning skips the base walk, so the VariableReference
                // override does not bind this variable a second time as a plain input.
                variable.Name = bindings.Bind(variable.Name[1..], true);
                return;
            }
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(InPredicate node)
        {
            // Çok seçimli alanlar boşken IN () üretmek yerine koşulu kaldırırız.
            if (node.Values is [VariableReference list] && bindings.IsList(list.Name[1..]))
            {
                // The left side is still walked by this visitor, so its variables are bound and,
                // under SelectValidator, its functions are checked; returning afterwards keeps the
                // new references from being rebound.
                node.Expression.Accept(this);
                var parameters = bindings.BindList(list.Name[1..]);
                node.Values.Clear();
                foreach (var parameter in parameters)
                {
                    node.Values.Add(new VariableReference { Name = parameter });
                }
                return;
            }
            base.ExplicitVisit(node);
        }
    }

    private sealed class SelectValidator(IReadOnlyList<CatalogObject> catalog, QueryInputBindings bindings) : InputVisitor(bindings)
    {
        private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            "ABS", "AVG", "COUNT", "COUNT_BIG", "CONCAT", "ISNULL", "LEFT", "LEN", "LOWER", "LTRIM", "MAX", "MIN",
            "REPLACE", "RIGHT", "ROUND", "RTRIM", "SUBSTRING", "SUM", "TRIM", "UPPER"
        };

        public int TableCount { get; private set; }

        public override void ExplicitVisit(QuerySpecification node)
        {
            if (node.ForClause is not null)
            {
                // FOR clauses (XML, JSON, BROWSE) change the result shape and are refused in every
                // query block, nested ones included.
                throw new QueryDesignException("Önizlemede tablo biçiminde sonuç döndüren SELECT kullanın.");
            }
            if (node.FromClause is not null)
            {
                foreach (var table in node.FromClause.TableReferences)
                {
                    // Only this block's own FROM list is checked here; a derived table passes
                    // ValidateTable, and its inner block is checked when base visits it.
                    ValidateTable(table);
                }
            }
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(SelectSetVariable node) => throw new QueryDesignException("SELECT içinde değişken ataması desteklenmiyor.");
        public override void ExplicitVisit(NextValueForExpression node) => throw new QueryDesignException("Sıra değerini değiştiren ifadeler çalıştırılamaz.");

        public override void ExplicitVisit(FunctionCall node)
        {
            // A call with a call target, such as a schema-qualified or method-style call, is
            // refused even if its name is on the list.
            if (node.CallTarget is not null || !Functions.Contains(node.FunctionName.Value))
            {
                throw new QueryDesignException("Bu fonksiyon SQL önizlemesinde desteklenmiyor.");
            }
            base.ExplicitVisit(node);
        }

        private void ValidateTable(TableReference table)
        {
            switch (table)
            {
                case NamedTableReference { TableHints.Count: 0 } named:
                    var names = named.SchemaObject.Identifiers;
                    // One- or two-part names are matched ignoring case, and Take(2) is enough to
                    // tell a single match from an ambiguous one. For example, "orders" with
                    // dbo.Orders and sales.Orders in the catalog gives two matches and fails.
                    // Three-part names get no match at all.
                    var match = names.Count is 1 or 2
                        ? catalog.Where(item => Matches(item.Name, names[names.Count - 1].Value) && (names.Count == 1 || Matches(item.Schema, names[0].Value))).Take(2).ToArray()
                        : [];
                    if (match.Length != 1)
                    {
                        throw new QueryDesignException("Yalnızca bağlantıdaki erişilebilir tablo ve görünümleri kullanın. Gerekirse şema adını belirtin.");
                    }
                    // The identifiers become the catalog's own schema and name in brackets, so
                    // "sales.orders" is emitted as [sales].[Orders].
                    names.Clear();
                    names.Add(new Identifier { Value = match[0].Schema, QuoteType = QuoteType.SquareBracket });
                    names.Add(new Identifier { Value = match[0].Name, QuoteType = QuoteType.SquareBracket });
                    TableCount++;
                    break;
                // Joins with a join hint fall to the default case; CROSS JOIN and APPLY forms are
                // UnqualifiedJoin and recurse the same way.
                case QualifiedJoin { JoinHint: JoinHint.None } join:
                    ValidateTable(join.FirstTableReference);
                    ValidateTable(join.SecondTableReference);
                    break;
                case UnqualifiedJoin join:
                    ValidateTable(join.FirstTableReference);
                    ValidateTable(join.SecondTableReference);
                    break;
                case QueryDerivedTable:
                    break;
                // Any other source ends the check, such as a table-valued function, a table
                // variable or a table with hints.
                default:
                    throw new QueryDesignException("Bu tablo kaynağı veya sorgu ipucu SQL önizlemesinde desteklenmiyor.");
            }
        }

        private static bool Matches(string expected, string actual) => string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }
}
