// Stands in for the pgsqlparser package (libpg_query's protobuf AST), written from its one caller,
// PostgreSqlSelect.cs: a recursive-descent parser for PostgreSQL's SELECT, building the raw parse tree
// gram.y builds (same node kinds, operator names and system type names). Other statements are kept whole
// under their libpg_query statement name, so a caller can see they are not a SELECT.
namespace PgSqlParser;

internal sealed class SqlParser(string sql)
{
    readonly List<Token> tokens = Lexer.Scan(sql);
    readonly HashSet<int> notSubquery = [];
    int at, depth;

    internal static readonly HashSet<string> Reserved = [.. "all analyse analyze and any array as asc asymmetric both case cast check collate column constraint create current_catalog current_date current_role current_time current_timestamp current_user default deferrable desc distinct do else end except false fetch for foreign from grant group having in initially intersect into lateral leading limit localtime localtimestamp not null offset on only or order placing primary references returning select session_user some symmetric system_user table then to trailing true union unique user using variadic when where window with".Split(' ')];
    /// <summary>Keywords that may name a function or type but not a column (gram.y type_func_name_keyword).</summary>
    internal static readonly HashSet<string> TypeFunc = [.. "authorization binary collation concurrently cross current_schema freeze full ilike inner is isnull join left like natural notnull outer overlaps right similar tablesample verbose".Split(' ')];
    /// <summary>Keywords that may name a column but not a function or type (gram.y col_name_keyword).</summary>
    internal static readonly HashSet<string> ColName = [.. "between bigint bit boolean char character coalesce dec decimal exists extract float greatest grouping inout int integer interval json json_array json_arrayagg json_object json_objectagg least national nchar none normalize nullif numeric out overlay position precision real row setof smallint substring time timestamp treat trim values varchar xmlattributes xmlconcat xmlelement xmlexists xmlforest xmlnamespaces xmlparse xmlpi xmlroot xmlserialize xmltable".Split(' ')];
    /// <summary>
    /// In PostgreSQL the statement name depends on what follows the first word: CREATE VIEW gives
    /// ViewStmt, CREATE INDEX gives IndexStmt, ALTER ROLE gives AlterRoleStmt and GRANT of a role
    /// gives GrantRoleStmt. Here the first word alone picks the name. Statements starting with any
    /// other word, such as COMMENT, CLUSTER or the TABLE shorthand for SELECT, fail as syntax
    /// errors.
    /// </summary>
    static readonly Dictionary<string, string> OtherStatements = new()
    {
        ["insert"] = "InsertStmt", ["update"] = "UpdateStmt", ["delete"] = "DeleteStmt", ["merge"] = "MergeStmt", ["create"] = "CreateStmt",
        ["drop"] = "DropStmt", ["alter"] = "AlterTableStmt", ["truncate"] = "TruncateStmt", ["grant"] = "GrantStmt", ["revoke"] = "GrantStmt",
        ["copy"] = "CopyStmt", ["set"] = "VariableSetStmt", ["reset"] = "VariableSetStmt", ["show"] = "VariableShowStmt", ["begin"] = "TransactionStmt",
        ["start"] = "TransactionStmt", ["commit"] = "TransactionStmt", ["rollback"] = "TransactionStmt", ["end"] = "TransactionStmt", ["explain"] = "ExplainStmt",
        ["do"] = "DoStmt", ["call"] = "CallStmt", ["lock"] = "LockStmt", ["vacuum"] = "VacuumStmt", ["analyze"] = "VacuumStmt", ["prepare"] = "PrepareStmt",
        ["execute"] = "ExecuteStmt", ["declare"] = "DeclareCursorStmt", ["listen"] = "ListenStmt", ["notify"] = "NotifyStmt", ["refresh"] = "RefreshMatViewStmt",
    };
    static readonly string[] Comparisons = ["<", ">", "=", "<=", ">=", "<>"];
    /// <summary>Operator levels above "other operators": + -, then * / %, then ^.</summary>
    static readonly string[][] Arithmetic = [["+", "-"], ["*", "/", "%"], ["^"]];

    Token T => tokens[at];
    Token Peek(int n) => tokens[Math.Min(at + n, tokens.Count - 1)];
    bool Is(string word, int n = 0) => Peek(n) is { Kind: K.Word, Quoted: false } t && t.Text == word;
    bool IsPunct(string p, int n = 0) => Peek(n) is { Kind: K.Punct } t && t.Text == p;
    bool IsOp(params string[] ops) => T.Kind == K.Op && ops.Contains(T.Text);
    /// <summary>Reads the words if they all come next, in order.</summary>
    bool Accept(params string[] words)
    {
        for (var i = 0; i < words.Length; i++) if (!Is(words[i], i)) return false;
        at += words.Length;
        return true;
    }
    /// <summary>Reads an optional keyword pair such as ALL/DISTINCT; true only for the first.</summary>
    bool Either(string yes, string no) { if (Accept(yes)) return true; Accept(no); return false; }
    bool AcceptPunct(string p) { if (!IsPunct(p)) return false; at++; return true; }
    void Expect(params string[] words) { foreach (var word in words) if (!Accept(word)) throw Error(); }
    void ExpectPunct(string p) { if (!AcceptPunct(p)) throw Error(); }
    string Next() => tokens[at++].Text;
    SqlSyntaxException Error() => Lexer.Fail(T.Kind == K.End ? "syntax error at end of input" : $"syntax error at or near \"{sql.Substring(T.Pos, T.Len)}\"", T.Pos);
    /// <summary>Bounds recursion so deep nesting ends in an error, not a stack overflow.</summary>
    TResult Nest<TResult>(Func<TResult> parse)
    {
        // PostgreSQL limits recursion by stack size (max_stack_depth), not by a fixed count. Here
        // any nesting deeper than 200 levels raises its "stack depth limit exceeded" message.
        if (++depth > 200) throw Lexer.Fail("stack depth limit exceeded", T.Pos);
        try { return parse(); } finally { depth--; }
    }
    TResult Parens<TResult>(Func<TResult> parse) { ExpectPunct("("); var result = parse(); ExpectPunct(")"); return result; }
    List<TItem> Commas<TItem>(Func<TItem> parse) { var list = new List<TItem>(); do list.Add(parse()); while (AcceptPunct(",")); return list; }
    List<Message> ExprList() => Commas(Expr);
    SelectStmt Subquery() => Parens(() => SelectFull());
    List<Message> NameList() => Parens(() => Commas<Message>(() => new String { Sval = ColId() }));
    /// <summary>A column, table or alias name: an identifier or a keyword that is neither reserved nor type_func_name.</summary>
    bool IsColId(int n = 0) => Peek(n) is { Kind: K.Word } t && (t.Quoted || !Reserved.Contains(t.Text) && !TypeFunc.Contains(t.Text));
    string ColId() => IsColId() ? Next() : throw Error();
    static Node Str(string value) => new(new String { Sval = value });
    static A_Const Const(Message value) => new() { Val = value };
    static A_Expr Op(string name, Message? left, Message? right, A_Expr_Kind kind = A_Expr_Kind.AexprOp) => new() { Kind = kind, Name = [Str(name)], Lexpr = left, Rexpr = right };
    bool SelectAhead(int n = 0) { while (IsPunct("(", n)) n++; return Is("select", n) || Is("values", n) || Is("with", n); }

    public ParseResult Statements()
    {
        var result = new ParseResult();
        while (true)
        {
            while (AcceptPunct(";")) { }
            if (T.Kind == K.End) return result;
            result.stmts.Add(new RawStmt { Stmt = new Node(Statement()) });
            if (T.Kind != K.End && !IsPunct(";")) throw Error();
        }
    }

    Message Statement()
    {
        var start = at;
        var with = Is("with") ? With() : null;
        if (Is("select") || Is("values") || IsPunct("(")) return SelectFull(with);
        if (T.Kind != K.Word || T.Quoted || !OtherStatements.TryGetValue(T.Text, out var name)) throw Error();
        // The body of such a statement is skipped up to ';' without being checked, so errors that
        // PostgreSQL would report inside it are not reported here.
        SkipToClose(stopAtSemicolon: true);
        return new OtherStmt(name, Text(start, at));
    }

    /// <summary>Moves to the next unmatched ')' (or ';'), leaving it unread.</summary>
    void SkipToClose(bool stopAtSemicolon)
    {
        for (var level = 0; T.Kind != K.End && !(level == 0 && (IsPunct(")") || stopAtSemicolon && IsPunct(";"))); at++)
            level += IsPunct("(") ? 1 : IsPunct(")") ? -1 : 0;
    }

    string Text(int from, int to) => to <= from ? "" : sql[tokens[from].Pos..(tokens[to - 1].Pos + tokens[to - 1].Len)];

    SelectStmt SelectFull(WithClause? with = null) => Nest(() =>
    {
        with ??= Is("with") ? With() : null;
        var select = SetExpr(0);
        if (with != null) select.WithClause = with;
        if (Accept("order", "by")) select.SortClause = select.SortClause.Count == 0 ? SortList() : throw Error();
        while (Is("limit") || Is("fetch") || Is("offset"))
        {
            if (Accept("offset"))
            {
                select.LimitOffset = select.LimitOffset == null ? Expr() : throw Error();
                if (!Accept("rows")) Accept("row");
                continue;
            }
            if (select.LimitCount != null) throw Error();
            if (Accept("limit")) { select.LimitCount = Accept("all") ? new A_Const { Isnull = true } : Expr(); continue; }
            at++;
            if (!Accept("first")) Expect("next");
            // PostgreSQL also accepts FETCH … WITH TIES, but that fails here because ONLY is
            // required at this point.
            select.LimitCount = Is("row") || Is("rows") ? Const(new Integer { Ival = 1 }) : Unary();
            if (!Accept("rows")) Expect("row");
            Expect("only");
        }
        while (Accept("for"))
        {
            var locking = new LockingClause
            {
                Strength = Accept("update") ? LockClauseStrength.LcsForupdate : Accept("share") ? LockClauseStrength.LcsForshare
                    : Accept("no", "key", "update") ? LockClauseStrength.LcsFornokeyupdate : Accept("key", "share") ? LockClauseStrength.LcsForkeyshare : throw Error(),
            };
            if (Accept("of")) locking.LockedRels = Commas<Message>(() => Relation(QualifiedName()));
            locking.WaitPolicy = Accept("nowait") ? LockWaitPolicy.LockWaitError : Accept("skip", "locked") ? LockWaitPolicy.LockWaitSkip : LockWaitPolicy.LockWaitBlock;
            select.LockingClause.Add(locking);
        }
        return select;
    });

    WithClause With()
    {
        Expect("with");
        var with = new WithClause { Recursive = Accept("recursive") };
        with.Ctes = Commas<Message>(() =>
        {
            var cte = new CommonTableExpr { Ctename = ColId() };
            if (IsPunct("(")) cte.Aliascolnames = NameList();
            Expect("as");
            cte.Ctematerialized = Accept("not", "materialized") ? CTEMaterialize.CtematerializeNever : Accept("materialized") ? CTEMaterialize.CtematerializeAlways : CTEMaterialize.CtematerializeDefault;
            cte.Ctequery = Parens(() => Nest(Statement));
            return cte;
        });
        return with;
    }

    /// <summary>UNION and EXCEPT bind alike and left to right; INTERSECT binds tighter.</summary>
    SelectStmt SetExpr(int min)
    {
        var left = SetPrimary();
        while (true)
        {
            var (op, level) = Is("union") ? (SetOperation.SetopUnion, 1) : Is("except") ? (SetOperation.SetopExcept, 1) : Is("intersect") ? (SetOperation.SetopIntersect, 2) : (SetOperation.SetopNone, 0);
            if (level == 0 || level < min) return left;
            at++;
            var all = Either("all", "distinct");
            left = new SelectStmt { Op = op, All = all, Larg = left, Rarg = SetExpr(level + 1) };
        }
    }

    SelectStmt SetPrimary()
    {
        if (IsPunct("(")) return Subquery();
        if (Accept("values")) return new SelectStmt { ValuesLists = Commas<Message>(() => new List { Items = Parens(ExprList) }) };
        Expect("select");
        var select = new SelectStmt();
        if (Accept("distinct")) select.DistinctClause = Accept("on") ? Parens(ExprList) : [];
        else Accept("all");
        if (!(T.Kind == K.End || IsPunct(";") || IsPunct(")") || new[] { "from", "where", "group", "having", "window", "order", "limit", "offset", "fetch", "for", "into", "union", "intersect", "except" }.Any(word => Is(word))))
            select.TargetList = Commas<Message>(Target);
        if (Accept("into"))
        {
            if (!Accept("temporary") && !Accept("temp")) Accept("unlogged");
            Accept("table");
            select.IntoClause = new IntoClause { Rel = Relation(QualifiedName()) };
        }
        if (Accept("from")) select.FromClause = Commas(FromItem);
        if (Accept("where")) select.WhereClause = Expr();
        if (Accept("group", "by"))
        {
            select.GroupDistinct = Either("distinct", "all");
            select.GroupClause = Commas(GroupItem);
        }
        // PostgreSQL accepts a WINDOW clause after HAVING, but this parser does not read one, so a
        // statement containing it fails.
        if (Accept("having")) select.HavingClause = Expr();
        return select;
    }

    ResTarget Target()
    {
        var target = new ResTarget();
        if (IsOp("*")) { at++; target.Val = new ColumnRef { Fields = [new A_Star()] }; }
        else target.Val = Expr();
        if (Accept("as")) target.Name = T.Kind == K.Word ? Next() : throw Error();
        else if (IsColId()) target.Name = Next();
        return target;
    }

    Message GroupItem()
    {
        if (IsPunct("(") && IsPunct(")", 1)) { at += 2; return new GroupingSet { Kind = GroupingSetKind.GroupingSetEmpty }; }
        if ((Is("rollup") || Is("cube")) && IsPunct("(", 1))
            return new GroupingSet { Kind = Next() == "rollup" ? GroupingSetKind.GroupingSetRollup : GroupingSetKind.GroupingSetCube, Content = Parens(ExprList) };
        if (Accept("grouping", "sets")) return new GroupingSet { Kind = GroupingSetKind.GroupingSetSets, Content = Parens(() => Commas(GroupItem)) };
        return Expr();
    }

    Message FromItem() => Nest(() =>
    {
        var left = TableRef();
        while (true)
        {
            var natural = Accept("natural");
            var cross = !natural && Accept("cross");
            JoinType? type = cross || Is("join") || Accept("inner") ? JoinType.JoinInner : Accept("left") ? JoinType.JoinLeft
                : Accept("right") ? JoinType.JoinRight : Accept("full") ? JoinType.JoinFull : null;
            if (type == null) return natural ? throw Error() : left;
            if (type is not JoinType.JoinInner) Accept("outer");
            Expect("join");
            var join = new JoinExpr { Jointype = type.Value, IsNatural = natural, Larg = left, Rarg = TableRef() };
            if (!cross && !natural)
            {
                if (Accept("on")) join.Quals = Expr();
                else join.UsingClause = Accept("using") ? NameList() : throw Error();
            }
            left = join;
        }
    });

    Message TableRef()
    {
        var lateral = Accept("lateral");
        if (IsPunct("("))
        {
            if (SelectAhead(1)) return new RangeSubselect { Lateral = lateral, Subquery = Subquery(), Alias = OptAlias() };
            var inner = lateral ? throw Error() : Parens(FromItem);
            if (inner is JoinExpr join) join.Alias = OptAlias();
            return inner;
        }
        var only = Accept("only");
        var names = QualifiedName();
        if (IsPunct("(") && !only)
            return new RangeFunction { Lateral = lateral, Functions = [new List { Items = [Function(names)] }], Alias = OptAlias() };
        if (lateral) throw Error();
        if (!only && IsOp("*")) at++;
        var range = Relation(names);
        range.Inh = !only;
        range.Alias = OptAlias();
        return range;
    }

    RangeVar Relation(List<string> names) => names.Count switch
    {
        1 => new() { Relname = names[0] },
        2 => new() { Schemaname = names[0], Relname = names[1] },
        3 => new() { Catalogname = names[0], Schemaname = names[1], Relname = names[2] },
        _ => throw Lexer.Fail("improper qualified name (too many dotted names)", T.Pos),
    };

    Alias? OptAlias()
    {
        if (!Accept("as") && !IsColId()) return null;
        var alias = new Alias { Aliasname = ColId() };
        if (IsPunct("(")) alias.Colnames = NameList();
        return alias;
    }

    /// <summary>name { . name }: the first part must be an identifier; later parts may be any keyword.</summary>
    List<string> QualifiedName()
    {
        var names = new List<string> { ColId() };
        while (IsPunct(".") && Peek(1).Kind == K.Word) { names.Add(Peek(1).Text); at += 2; }
        return names;
    }

    List<Message> SortList() => Commas<Message>(() =>
    {
        var sort = new SortBy { Node = Expr() };
        if (Accept("asc")) sort.SortbyDir = SortByDir.SortbyAsc;
        else if (Accept("desc")) sort.SortbyDir = SortByDir.SortbyDesc;
        else if (Accept("using")) (sort.SortbyDir, sort.UseOp) = (SortByDir.SortbyUsing, T.Kind == K.Op ? [Str(Next())] : throw Error());
        if (Accept("nulls")) sort.SortbyNulls = Accept("first") ? SortByNulls.SortbyNullsFirst : Accept("last") ? SortByNulls.SortbyNullsLast : throw Error();
        return sort;
    });

    // Expressions, lowest precedence first: OR, AND, NOT, IS, comparison, LIKE/BETWEEN/IN, other operators,
    // + -, * / %, ^, unary minus, ::.
    Message Expr() => Nest(() => Bool("or"));

    /// <summary>Like gram.y's makeAndExpr/makeOrExpr: "a AND b AND c" becomes one BoolExpr.</summary>
    Message Bool(string word)
    {
        var type = word == "or" ? BoolExprType.OrExpr : BoolExprType.AndExpr;
        var left = word == "or" ? Bool("and") : Not();
        while (Accept(word))
        {
            var right = word == "or" ? Bool("and") : Not();
            if (left is BoolExpr chain && chain.Boolop == type) chain.Args.Add(right);
            else left = new BoolExpr { Boolop = type, Args = [left, right] };
        }
        return left;
    }

    Message Not()
    {
        var count = 0;
        while (Accept("not")) count++;
        var expr = IsTest();
        for (; count > 0; count--) expr = new BoolExpr { Boolop = BoolExprType.NotExpr, Args = [expr] };
        return expr;
    }

    Message IsTest()
    {
        var expr = Comparison();
        while (true)
        {
            if (Is("isnull") || Is("notnull")) expr = new NullTest { Arg = expr, Nulltesttype = Next() == "isnull" ? NullTestType.IsNull : NullTestType.IsNotNull };
            else if (!Accept("is")) return expr;
            else
            {
                var not = Accept("not");
                var test = Array.FindIndex(new[] { "true", "false", "unknown" }, word => Is(word));
                if (Accept("null")) expr = new NullTest { Arg = expr, Nulltesttype = not ? NullTestType.IsNotNull : NullTestType.IsNull };
                else if (test >= 0) { at++; expr = new BooleanTest { Arg = expr, Booltesttype = (BoolTestType)(test * 2 + (not ? 1 : 0)) }; }
                else if (Accept("distinct", "from")) expr = Op("=", expr, Comparison(), not ? A_Expr_Kind.AexprNotDistinct : A_Expr_Kind.AexprDistinct);
                else throw Error();
            }
        }
    }

    Message Comparison()
    {
        var left = Predicate();
        return IsOp(Comparisons) ? Operator(left, Predicate) : left;
    }

    /// <summary>left op right, left op ANY/SOME/ALL (subquery), or left op ANY/ALL (array expression).</summary>
    Message Operator(Message left, Func<Message> right)
    {
        var op = Next();
        if (!((Is("any") || Is("some") || Is("all")) && IsPunct("(", 1))) return Op(op, left, right());
        var all = Next() == "all";
        if (SelectAhead(1)) return new SubLink { SubLinkType = all ? SubLinkType.AllSublink : SubLinkType.AnySublink, Testexpr = left, OperName = [Str(op)], Subselect = Subquery() };
        return Op(op, left, Parens(Expr), all ? A_Expr_Kind.AexprOpAll : A_Expr_Kind.AexprOpAny);
    }

    Message Predicate()
    {
        var left = OtherOperators();
        var not = Is("not") && (Is("like", 1) || Is("ilike", 1) || Is("between", 1) || Is("in", 1));
        if (not) at++;
        // PostgreSQL also accepts SIMILAR TO and the ESCAPE clause of LIKE, but neither is parsed
        // here.
        if (Is("like") || Is("ilike"))
        {
            var ilike = Next() == "ilike";
            return Op((not ? "!~~" : "~~") + (ilike ? "*" : ""), left, OtherOperators(), ilike ? A_Expr_Kind.AexprIlike : A_Expr_Kind.AexprLike);
        }
        if (Accept("between"))
        {
            var symmetric = Either("symmetric", "asymmetric");
            var low = OtherOperators();
            Expect("and");
            var kind = (not, symmetric) switch { (false, false) => A_Expr_Kind.AexprBetween, (true, false) => A_Expr_Kind.AexprNotBetween, (false, true) => A_Expr_Kind.AexprBetweenSym, _ => A_Expr_Kind.AexprNotBetweenSym };
            return Op((not ? "NOT BETWEEN" : "BETWEEN") + (symmetric ? " SYMMETRIC" : ""), left, new List { Items = [low, OtherOperators()] }, kind);
        }
        if (!Accept("in")) return left;
        if (!SelectAhead(1)) return Op(not ? "<>" : "=", left, new List { Items = Parens(ExprList) }, A_Expr_Kind.AexprIn);
        // IN (subquery) is ANY with no operator name; NOT IN wraps it in NOT.
        Message sublink = new SubLink { SubLinkType = SubLinkType.AnySublink, Testexpr = left, Subselect = Subquery() };
        return not ? new BoolExpr { Boolop = BoolExprType.NotExpr, Args = [sublink] } : sublink;
    }

    Message OtherOperators()
    {
        var left = Arith(0);
        while (T.Kind == K.Op && !IsOp(Comparisons) && !Arithmetic.Any(IsOp)) left = Operator(left, () => Arith(0));
        return left;
    }

    Message Arith(int level)
    {
        var left = level < Arithmetic.Length ? Arith(level + 1) : Unary();
        while (level < Arithmetic.Length && IsOp(Arithmetic[level])) left = Op(Next(), left, Arith(level + 1));
        return left;
    }

    /// <summary>Unary minus on a numeric constant folds into the constant, as gram.y's doNegate does.</summary>
    Message Unary()
    {
        // Only the - and + prefixes are read. PostgreSQL also accepts other prefix operators such
        // as ~ and @, as well as the OPERATOR(…) syntax, all of which fail here.
        var signs = new Stack<string>();
        while (IsOp("-", "+")) signs.Push(Next());
        // Array subscripts (a[1]), field selection ((x).f), COLLATE and AT TIME ZONE are not
        // parsed after a primary, unlike in PostgreSQL.
        var expr = Primary();
        while (AcceptPunct("::")) expr = new TypeCast { Arg = expr, TypeName = TypeName() };
        while (signs.TryPop(out var sign))
            expr = (sign, expr) switch
            {
                ("-", A_Const { Val: Integer number }) => Const(new Integer { Ival = -number.Ival }),
                ("-", A_Const { Val: Float number }) => Const(new Float { Fval = number.Fval.StartsWith('-') ? number.Fval[1..] : "-" + number.Fval }),
                _ => Op(sign, null, expr),
            };
        return expr;
    }

    Message Primary()
    {
        var token = T;
        switch (token.Kind)
        {
            case K.Int: at++; return Const(new Integer { Ival = int.Parse(token.Text) });
            case K.Num: at++; return Const(new Float { Fval = token.Text });
            case K.Str: at++; return Const(new String { Sval = token.Text });
            case K.Param: at++; return new ParamRef { Number = int.Parse(token.Text) };
            case K.Punct when token.Text == "(":
                // "((SELECT …) + 1)" starts like a subquery: on failure, read it again as an expression.
                if (SelectAhead(1) && !notSubquery.Contains(at))
                {
                    var save = at;
                    try { return new SubLink { SubLinkType = SubLinkType.ExprSublink, Subselect = Subquery() }; }
                    catch (SqlSyntaxException) when (tokens[save + 1] is { Kind: K.Punct, Text: "(" }) { at = save; notSubquery.Add(at); }
                }
                var items = Parens(ExprList);
                return items.Count == 1 ? items[0] : new RowExpr { Args = items };
            case K.Word when !token.Quoted:
                return Keyword(token.Text) ?? Name();
            case K.Word:
                return Name();
        }
        throw Error();
    }

    /// <summary>Constants and expressions that start with a keyword; null when the word is just a name.</summary>
    Message? Keyword(string word)
    {
        var call = IsPunct("(", 1);
        switch (word)
        {
            case "true" or "false": at++; return Const(new Boolean { Boolval = word == "true" });
            case "null": at++; return new A_Const { Isnull = true };
            case "case":
                at++;
                var @case = new CaseExpr { Arg = Is("when") ? null : Expr() };
                while (Accept("when"))
                {
                    var when = new CaseWhen { Expr = Expr() };
                    Expect("then");
                    when.Result = Expr();
                    @case.Args.Add(when);
                }
                if (@case.Args.Count == 0) throw Error();
                if (Accept("else")) @case.Defresult = Expr();
                Expect("end");
                return @case;
            case "cast":
                at++;
                return Parens(() => { var cast = new TypeCast { Arg = Expr() }; Expect("as"); cast.TypeName = TypeName(); return cast; });
            case "exists" or "array" when call:
                at++;
                return new SubLink { SubLinkType = word == "exists" ? SubLinkType.ExistsSublink : SubLinkType.ArraySublink, Subselect = Subquery() };
            case "array" when IsPunct("[", 1):
                at += 2;
                var array = new A_ArrayExpr { Elements = IsPunct("]") ? [] : ExprList() };
                ExpectPunct("]");
                return array;
            case "coalesce" or "greatest" or "least" or "nullif" or "row" when call:
                at++;
                var args = word == "row" && IsPunct(")", 1) ? Parens(() => new List<Message>()) : Parens(ExprList);
                return word switch
                {
                    "coalesce" => new CoalesceExpr { Args = args },
                    "row" => new RowExpr { Args = args, Explicit = true },
                    "nullif" => args.Count == 2 ? Op("=", args[0], args[1], A_Expr_Kind.AexprNullif) : throw Error(),
                    _ => new MinMaxExpr { Op = word == "greatest" ? MinMaxOp.IsGreatest : MinMaxOp.IsLeast, Args = args },
                };
            case "current_date" or "current_time" or "current_timestamp" or "localtime" or "localtimestamp":
                at++;
                return new SQLValueFunction { Op = word };
            case "current_user" or "session_user" or "user" or "current_role" or "current_catalog" or "current_schema" or "system_user":
                at++;
                return new FuncCall { Funcname = [Str("pg_catalog"), Str(word == "current_catalog" ? "current_database" : word)], Keyword = word.ToUpperInvariant() };
        }
        if (!ColName.Contains(word) || call) return null;
        // A type keyword before a string literal is a typed constant: TIMESTAMP '2024-01-01'.
        var save = at;
        try
        {
            var type = TypeName();
            if (T.Kind == K.Str) return new TypeCast { Arg = Primary(), TypeName = type };
        }
        catch (SqlSyntaxException) { }
        at = save;
        return null;
    }

    /// <summary>A column reference (a, t.a, t.*), a function call, or a generic typed constant (date '…').</summary>
    Message Name()
    {
        if (!T.Quoted && (Reserved.Contains(T.Text) || TypeFunc.Contains(T.Text) && !IsPunct("(", 1))) throw Error();
        var fields = new List<Message> { new String { Sval = Next() } };
        while (IsPunct(".") && fields[^1] is String)
        {
            at++;
            fields.Add(T.Kind == K.Word ? new String { Sval = Next() } : IsOp("*") ? new A_Star() : throw Error());
            if (fields[^1] is A_Star) at++;
        }
        if (fields[^1] is A_Star) return new ColumnRef { Fields = fields };
        var names = fields.Cast<String>().Select(name => name.Sval).ToList();
        if (IsPunct("(")) return Function(names);
        if (T.Kind == K.Str) return new TypeCast { TypeName = new TypeName { Names = [.. names.Select(Str)] }, Arg = Primary() };
        return new ColumnRef { Fields = fields };
    }

    FuncCall Function(List<string> names)
    {
        var call = new FuncCall { Funcname = [.. names.Select(Str)] };
        ExpectPunct("(");
        if (IsOp("*")) { at++; call.AggStar = true; }
        else if (!IsPunct(")"))
        {
            call.AggDistinct = Either("distinct", "all");
            // A named argument (name => value) comes back as an A_Expr with the operator "=>"
            // rather than PostgreSQL's NamedArgExpr. VARIADIC is not accepted.
            call.Args = ExprList();
            if (Accept("order", "by")) call.AggOrder = SortList();
        }
        ExpectPunct(")");
        // PostgreSQL accepts WITHIN GROUP (ORDER BY …) after the arguments of ordered-set
        // aggregates, but it is not read here.
        if (Is("filter") && IsPunct("(", 1)) { at++; call.AggFilter = Parens(() => { Expect("where"); return Expr(); }); }
        if (!Accept("over")) return call;
        var window = call.Over = new WindowDef();
        if (!AcceptPunct("(")) { window.Name = ColId(); return call; }
        if (IsColId() && !Is("partition") && !Is("order") && !Is("rows") && !Is("range") && !Is("groups")) window.Name = ColId();
        if (Accept("partition", "by")) window.PartitionClause = ExprList();
        if (Accept("order", "by")) window.OrderClause = SortList();
        var start = at;
        SkipToClose(stopAtSemicolon: false);
        window.Frame = Text(start, at);
        ExpectPunct(")");
        return call;
    }

    /// <summary>A type name; SQL-standard type keywords become pg_catalog names, as gram.y's SystemTypeName makes them.</summary>
    TypeName TypeName()
    {
        var type = new TypeName();
        var word = T is { Kind: K.Word, Quoted: false } ? T.Text : "";
        string? system = null;
        var modifiers = true;
        switch (word)
        {
            case "int" or "integer" or "smallint" or "bigint" or "real" or "boolean" or "double":
                at++;
                if (word == "double") Expect("precision");
                (system, modifiers) = (word switch { "smallint" => "int2", "bigint" => "int8", "real" => "float4", "boolean" => "bool", "double" => "float8", _ => "int4" }, false);
                break;
            case "float":
                at++;
                // PostgreSQL rejects float precisions below 1 or above 53. Here any value of 24 or
                // less gives float4, and any larger value gives float8.
                var precision = IsPunct("(") ? Parens(() => T.Kind == K.Int ? int.Parse(Next()) : throw Error()) : 53;
                (system, modifiers) = (precision <= 24 ? "float4" : "float8", false);
                break;
            // PostgreSQL accepts INTERVAL field qualifiers such as YEAR TO MONTH, but they are not
            // read here.
            case "decimal" or "dec" or "numeric" or "varchar" or "interval": at++; system = word is "dec" or "decimal" ? "numeric" : word; break;
            case "char" or "character" or "bit":
                at++;
                system = Accept("varying") ? (word == "bit" ? "varbit" : "varchar") : (word == "bit" ? "bit" : "bpchar");
                if (system is "bit" or "bpchar" && !IsPunct("(")) type.Typmods = [Const(new Integer { Ival = 1 })];
                break;
            case "timestamp" or "time":
                at++;
                if (IsPunct("(")) type.Typmods = [Parens(Expr)];
                var zone = Accept("with", "time", "zone");
                if (!zone) Accept("without", "time", "zone");
                (system, modifiers) = (word + (zone ? "tz" : ""), false);
                break;
        }
        type.Names = system != null ? [Str("pg_catalog"), Str(system)] : [.. QualifiedName().Select(Str)];
        if (modifiers && IsPunct("(")) type.Typmods = Parens(ExprList);
        while (AcceptPunct("["))
        {
            type.ArrayBounds.Add(new Integer { Ival = T.Kind == K.Int ? int.Parse(Next()) : -1 });
            ExpectPunct("]");
        }
        return type;
    }
}
