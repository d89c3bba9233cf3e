// Stands in for the pgsqlparser package (libpg_query's protobuf AST), written from its one caller,
// PostgreSqlSelect.cs: turns a parse tree back into SQL that PostgreSQL reads as the same tree.
// Operands are parenthesized wherever PostgreSQL's precedence could read them otherwise.
using System.Globalization;

namespace PgSqlParser;

internal static class Deparser
{
    /// <summary>
    /// Only SELECT is rebuilt from its nodes in this stub; OtherStmt gives back its stored text and
    /// any other statement throws NotSupportedException. libpg_query's deparser instead rebuilds
    /// INSERT, UPDATE, DELETE and most other statement kinds from their nodes.
    /// </summary>
    public static string Statement(Message? statement) => statement switch
    {
        SelectStmt select => Select(select),
        OtherStmt other => other.Text,
        _ => throw new NotSupportedException("deparse: unsupported statement " + statement?.Descriptor.Name),
    };

    static string Select(SelectStmt s)
    {
        var parts = new List<string>();
        if (s.WithClause is { } with)
            parts.Add("WITH " + (with.Recursive ? "RECURSIVE " : "") + string.Join(", ", with.Ctes.Cast<CommonTableExpr>().Select(cte =>
                Ident(cte.Ctename) + Names(cte.Aliascolnames) + " AS " + cte.Ctematerialized switch { CTEMaterialize.CtematerializeAlways => "MATERIALIZED ", CTEMaterialize.CtematerializeNever => "NOT MATERIALIZED ", _ => "" } + "(" + Statement(cte.Ctequery) + ")")));
        if (s.Op != SetOperation.SetopNone)
            parts.Add($"({Select(s.Larg!)}) {s.Op.ToString()[5..].ToUpperInvariant()}{(s.All ? " ALL" : "")} ({Select(s.Rarg!)})");
        else if (s.ValuesLists.Count > 0)
            parts.Add("VALUES " + string.Join(", ", s.ValuesLists.Select(row => "(" + List(((List)row).Items) + ")")));
        else
        {
            parts.Add("SELECT");
            if (s.DistinctClause != null) parts.Add(s.DistinctClause.Count == 0 ? "DISTINCT" : $"DISTINCT ON ({List(s.DistinctClause)})");
            if (s.TargetList.Count > 0) parts.Add(string.Join(", ", s.TargetList.Cast<ResTarget>().Select(t => Expr(t.Val!) + (t.Name.Length > 0 ? " AS " + Ident(t.Name) : ""))));
            if (s.IntoClause != null) parts.Add("INTO " + From(s.IntoClause.Rel));
            if (s.FromClause.Count > 0) parts.Add("FROM " + string.Join(", ", s.FromClause.Select(From)));
            if (s.WhereClause != null) parts.Add("WHERE " + Expr(s.WhereClause));
            if (s.GroupClause.Count > 0) parts.Add("GROUP BY " + (s.GroupDistinct ? "DISTINCT " : "") + List(s.GroupClause));
            if (s.HavingClause != null) parts.Add("HAVING " + Expr(s.HavingClause));
        }
        if (s.SortClause.Count > 0) parts.Add("ORDER BY " + Sorts(s.SortClause));
        if (s.LimitCount != null) parts.Add("LIMIT " + Expr(s.LimitCount));
        if (s.LimitOffset != null) parts.Add("OFFSET " + Expr(s.LimitOffset));
        foreach (var locking in s.LockingClause.Cast<LockingClause>())
            parts.Add("FOR " + locking.Strength switch { LockClauseStrength.LcsForupdate => "UPDATE", LockClauseStrength.LcsFornokeyupdate => "NO KEY UPDATE", LockClauseStrength.LcsForshare => "SHARE", _ => "KEY SHARE" }
                + (locking.LockedRels.Count > 0 ? " OF " + string.Join(", ", locking.LockedRels.Select(From)) : "")
                + locking.WaitPolicy switch { LockWaitPolicy.LockWaitError => " NOWAIT", LockWaitPolicy.LockWaitSkip => " SKIP LOCKED", _ => "" });
        return string.Join(" ", parts);
    }

    static string From(Message item) => item switch
    {
        RangeVar r => (r.Inh ? "" : "ONLY ") + string.Join(".", new[] { r.Catalogname, r.Schemaname, r.Relname }.Where(name => name.Length > 0).Select(Ident)) + Alias(r.Alias),
        RangeSubselect sub => (sub.Lateral ? "LATERAL (" : "(") + Select(sub.Subquery) + ")" + Alias(sub.Alias),
        RangeFunction function => (function.Lateral ? "LATERAL " : "") + string.Join(", ", function.Functions.Select(f => List(((List)f).Items))) + Alias(function.Alias),
        JoinExpr join => Join(join),
        _ => throw new NotSupportedException("deparse: unsupported FROM item " + item.Descriptor.Name),
    };

    static string Join(JoinExpr j)
    {
        var cross = j is { Jointype: JoinType.JoinInner, IsNatural: false, Quals: null, UsingClause.Count: 0 };
        var kind = (j.IsNatural ? "NATURAL " : "") + (cross ? "CROSS JOIN" : j.Jointype switch { JoinType.JoinLeft => "LEFT JOIN", JoinType.JoinRight => "RIGHT JOIN", JoinType.JoinFull => "FULL JOIN", _ => "JOIN" });
        var right = j.Rarg is JoinExpr { Alias: null } ? "(" + From(j.Rarg) + ")" : From(j.Rarg);
        var text = $"{From(j.Larg)} {kind} {right}" + (j.Quals != null ? " ON " + Expr(j.Quals) : "") + (j.UsingClause.Count > 0 ? " USING" + Names(j.UsingClause) : "");
        return j.Alias != null ? "(" + text + ")" + Alias(j.Alias) : text;
    }

    static string Alias(Alias? alias) => alias == null ? "" : " AS " + Ident(alias.Aliasname) + Names(alias.Colnames);
    static string Names(List<Message> names) => names.Count == 0 ? "" : "(" + string.Join(", ", names.Cast<String>().Select(name => Ident(name.Sval))) + ")";
    static string List(IEnumerable<Message> items) => string.Join(", ", items.Select(Expr));
    static string Sorts(List<Message> sorts) => string.Join(", ", sorts.Cast<SortBy>().Select(sort => Expr(sort.Node)
        + sort.SortbyDir switch { SortByDir.SortbyAsc => " ASC", SortByDir.SortbyDesc => " DESC", SortByDir.SortbyUsing => " USING " + Sval(sort.UseOp[^1]), _ => "" }
        + sort.SortbyNulls switch { SortByNulls.SortbyNullsFirst => " NULLS FIRST", SortByNulls.SortbyNullsLast => " NULLS LAST", _ => "" }));
    static string Sval(Node node) => node.String?.Sval ?? throw new NotSupportedException("deparse: name expected");

    /// <summary>Binding strength as in gram.y: OR 1, AND 2, NOT 3, IS 4, comparison 5, LIKE/BETWEEN/IN 6,
    /// other operators 7, + - 8, * / % 9, ^ 10, unary minus 12, :: 14; atoms 20.</summary>
    static int Strength(Message m) => m switch
    {
        BoolExpr b => b.Boolop switch { BoolExprType.OrExpr => 1, BoolExprType.AndExpr => 2, _ => 3 },
        NullTest or BooleanTest or A_Expr { Kind: A_Expr_Kind.AexprDistinct or A_Expr_Kind.AexprNotDistinct } => 4,
        A_Expr { Kind: A_Expr_Kind.AexprOpAny or A_Expr_Kind.AexprOpAll } or SubLink { SubLinkType: SubLinkType.AllSublink } or SubLink { SubLinkType: SubLinkType.AnySublink, OperName.Count: > 0 } => 5,
        A_Expr { Kind: A_Expr_Kind.AexprOp, Lexpr: null } => 12,
        A_Expr { Kind: A_Expr_Kind.AexprOp } a => Sval(a.Name[^1]) switch { "<" or ">" or "=" or "<=" or ">=" or "<>" => 5, "+" or "-" => 8, "*" or "/" or "%" => 9, "^" => 10, _ => 7 },
        A_Expr { Kind: A_Expr_Kind.AexprNullif } => 20,
        A_Expr or SubLink { SubLinkType: SubLinkType.AnySublink } => 6,
        A_Const { Val: Integer { Ival: < 0 } } => 12,
        A_Const { Val: Float f } when f.Fval.StartsWith('-') => 12,
        TypeCast => 14,
        _ => 20,
    };

    /// <summary>The operand, in parentheses unless it binds tighter than its parent.</summary>
    static string Operand(Message m, int parent) => Strength(m) <= parent ? "(" + Expr(m) + ")" : Expr(m);

    /// <summary>
    /// Expression nodes missing from this switch throw NotSupportedException here, whereas
    /// libpg_query's deparser turns many more node kinds back into SQL.
    /// </summary>
    public static string Expr(Message m) => m switch
    {
        ColumnRef c => string.Join(".", c.Fields.Select(f => f is String name ? Ident(name.Sval) : "*")),
        A_Const { Isnull: true } => "NULL",
        A_Const { Val: Integer i } => i.Ival.ToString(CultureInfo.InvariantCulture),
        A_Const { Val: Float f } => f.Fval,
        A_Const { Val: Boolean b } => b.Boolval ? "TRUE" : "FALSE",
        A_Const { Val: String s } => Literal(s.Sval),
        ParamRef p => "$" + p.Number.ToString(CultureInfo.InvariantCulture),
        A_Expr a => AExpr(a),
        BoolExpr { Boolop: BoolExprType.NotExpr } b => "NOT " + Operand(b.Args[0], 3),
        BoolExpr b => string.Join(b.Boolop == BoolExprType.AndExpr ? " AND " : " OR ", b.Args.Select(arg => Operand(arg, Strength(b)))),
        NullTest n => Operand(n.Arg, 4) + (n.Nulltesttype == NullTestType.IsNull ? " IS NULL" : " IS NOT NULL"),
        BooleanTest t => Operand(t.Arg, 4) + " IS " + t.Booltesttype switch
        {
            BoolTestType.IsTrue => "TRUE", BoolTestType.IsNotTrue => "NOT TRUE", BoolTestType.IsFalse => "FALSE",
            BoolTestType.IsNotFalse => "NOT FALSE", BoolTestType.IsUnknown => "UNKNOWN", _ => "NOT UNKNOWN",
        },
        TypeCast t => Operand(t.Arg, 14) + "::" + Type(t.TypeName),
        FuncCall f => Function(f),
        CoalesceExpr c => "COALESCE(" + List(c.Args) + ")",
        MinMaxExpr x => (x.Op == MinMaxOp.IsGreatest ? "GREATEST(" : "LEAST(") + List(x.Args) + ")",
        CaseExpr c => "CASE" + (c.Arg != null ? " " + Expr(c.Arg) : "") + string.Concat(c.Args.Cast<CaseWhen>().Select(w => $" WHEN {Expr(w.Expr)} THEN {Expr(w.Result)}"))
            + (c.Defresult != null ? " ELSE " + Expr(c.Defresult) : "") + " END",
        SubLink s => s.SubLinkType switch
        {
            SubLinkType.ExistsSublink => "EXISTS (" + Select(s.Subselect) + ")",
            SubLinkType.ArraySublink => "ARRAY(" + Select(s.Subselect) + ")",
            SubLinkType.ExprSublink => "(" + Select(s.Subselect) + ")",
            _ when s.OperName.Count == 0 => Operand(s.Testexpr!, 6) + " IN (" + Select(s.Subselect) + ")",
            _ => Operand(s.Testexpr!, 5) + " " + Sval(s.OperName[^1]) + (s.SubLinkType == SubLinkType.AllSublink ? " ALL (" : " ANY (") + Select(s.Subselect) + ")",
        },
        RowExpr r => (r.Explicit ? "ROW(" : "(") + List(r.Args) + ")",
        A_ArrayExpr a => "ARRAY[" + List(a.Elements) + "]",
        SQLValueFunction v => v.Op.ToUpperInvariant(),
        GroupingSet g => g.Kind switch
        {
            GroupingSetKind.GroupingSetEmpty => "()",
            GroupingSetKind.GroupingSetRollup => "ROLLUP (" + List(g.Content) + ")",
            GroupingSetKind.GroupingSetCube => "CUBE (" + List(g.Content) + ")",
            _ => "GROUPING SETS (" + List(g.Content) + ")",
        },
        _ => throw new NotSupportedException("deparse: unsupported expression " + m.Descriptor.Name),
    };

    static string AExpr(A_Expr a)
    {
        var op = Sval(a.Name[^1]);
        var strength = Strength(a);
        var bounds = (a.Rexpr as List)?.Items;
        return a.Kind switch
        {
            A_Expr_Kind.AexprOp when a.Lexpr == null => op + " " + Operand(a.Rexpr!, 12),
            A_Expr_Kind.AexprOp => $"{Operand(a.Lexpr!, strength)} {op} {Operand(a.Rexpr!, strength)}",
            A_Expr_Kind.AexprOpAny or A_Expr_Kind.AexprOpAll => $"{Operand(a.Lexpr!, 5)} {op} {(a.Kind == A_Expr_Kind.AexprOpAny ? "ANY" : "ALL")} ({Expr(a.Rexpr!)})",
            A_Expr_Kind.AexprDistinct or A_Expr_Kind.AexprNotDistinct => $"{Operand(a.Lexpr!, 4)} IS {(a.Kind == A_Expr_Kind.AexprNotDistinct ? "NOT " : "")}DISTINCT FROM {Operand(a.Rexpr!, 4)}",
            A_Expr_Kind.AexprNullif => $"NULLIF({Expr(a.Lexpr!)}, {Expr(a.Rexpr!)})",
            A_Expr_Kind.AexprIn => $"{Operand(a.Lexpr!, 6)} {(op == "=" ? "IN" : "NOT IN")} ({List(bounds!)})",
            A_Expr_Kind.AexprLike or A_Expr_Kind.AexprIlike => $"{Operand(a.Lexpr!, 6)} {(op.StartsWith('!') ? "NOT " : "")}{(a.Kind == A_Expr_Kind.AexprIlike ? "ILIKE" : "LIKE")} {Operand(a.Rexpr!, 6)}",
            _ => $"{Operand(a.Lexpr!, 6)} {op} {Operand(bounds![0], 6)} AND {Operand(bounds[1], 6)}",
        };
    }

    static string Function(FuncCall f)
    {
        if (f.Keyword != null) return f.Keyword;
        var text = string.Join(".", f.Funcname.Select(name => Ident(Sval(name)))) + "("
            + (f.AggStar ? "*" : (f.AggDistinct ? "DISTINCT " : "") + List(f.Args) + (f.AggOrder.Count > 0 ? " ORDER BY " + Sorts(f.AggOrder) : "")) + ")";
        if (f.AggFilter != null) text += " FILTER (WHERE " + Expr(f.AggFilter) + ")";
        if (f.Over is { } w)
            text += " OVER " + (w.PartitionClause.Count == 0 && w.OrderClause.Count == 0 && w.Frame.Length == 0 && w.Name.Length > 0 ? Ident(w.Name)
                : "(" + string.Join(" ", new[] { w.Name.Length > 0 ? Ident(w.Name) : "", w.PartitionClause.Count > 0 ? "PARTITION BY " + List(w.PartitionClause) : "",
                    w.OrderClause.Count > 0 ? "ORDER BY " + Sorts(w.OrderClause) : "", w.Frame }.Where(part => part.Length > 0)) + ")");
        return text;
    }

    static string Type(TypeName t) => string.Join(".", t.Names.Select(name => Ident(Sval(name))))
        + (t.Typmods.Count > 0 ? "(" + List(t.Typmods) + ")" : "")
        + string.Concat(t.ArrayBounds.Cast<Integer>().Select(b => b.Ival < 0 ? "[]" : $"[{b.Ival}]"));

    /// <summary>A string constant; with a backslash, an E'' string so the text holds whatever standard_conforming_strings is.</summary>
    static string Literal(string value) => value.Contains('\\') ? "E'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'" : "'" + value.Replace("'", "''") + "'";

    /// <summary>An identifier, double-quoted unless it is a plain lower-case name that is not a keyword.</summary>
    static string Ident(string name) =>
        name.Length > 0 && (char.IsAsciiLetterLower(name[0]) || name[0] == '_') && name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '$')
        && !SqlParser.Reserved.Contains(name) && !SqlParser.TypeFunc.Contains(name) && !SqlParser.ColName.Contains(name)
            ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
}
