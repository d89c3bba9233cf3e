// Stands in for the pgsqlparser package (libpg_query's protobuf AST), written from its one caller,
// PostgreSqlSelect.cs: a recursive-descent parser for PostgreSQL's SELECT, building the raw parse tree
// gram.y builds (same node kinds, operator names and system type names). Other statements are kept whole
// under their libpg_query statement name, so a caller can see they are not a SELECT.
namespace PgSqlParser;

internal sealed class SqlParser(string sql)
{
    readonly List<Token> tokens = Lexer.Scan(sql);
    int at, depth;
    readonly HashSet<int> notSubquery = [];

    internal static readonly HashSet<string> Reserved = [.. "all analyse analyze and any array as asc asymmetric both case cast check collate column constraint create current_catalog current_date current_role current_time current_timestamp current_user default deferrable desc distinct do else end except false fetch for foreign from grant group having in initially intersect into lateral leading limit localtime localtimestamp not null offset on only or order placing primary references returning select session_user some symmetric system_user table then to trailing true union unique user using variadic when where window with".Split(' ')];
    /// <summary>Keywords that may name a function or type but not a column (gram.y type_func_name_keyword).</summary>
    internal static readonly HashSet<string> TypeFunc = [.. "authorization binary collation concurrently cross current_schema freeze full ilike inner is isnull join left like natural notnull outer overlaps right similar tablesample verbose".Split(' ')];
    /// <summary>Keywords that may name a column but not a function or type (gram.y col_name_keyword).</summary>
    internal static readonly HashSet<string> ColName = [.. "between bigint bit boolean char character coalesce dec decimal exists extract float greatest grouping inout int integer interval json json_array json_arrayagg json_object json_objectagg least national nchar none normalize nullif numeric out overlay position precision real row setof smallint substring time timestamp treat trim values varchar xmlattributes xmlconcat xmlelement xmlexists xmlforest xmlnamespaces xmlparse xmlpi xmlroot xmlserialize xmltable".Split(' ')];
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

    Token T => tokens[at];
    Token Peek(int n) => tokens[Math.Min(at + n, tokens.Count - 1)];
    bool Is(string word, int n = 0) => Peek(n) is { Kind: K.Word, Quoted: false } t && t.Text == word;
    bool IsPunct(string p, int n = 0) => Peek(n) is { Kind: K.Punct } t && t.Text == p;
    bool IsOp(string op) => T is { Kind: K.Op } t && t.Text == op;
    bool Accept(string word) { if (!Is(word)) return false; at++; return true; }
    bool AcceptPunct(string p) { if (!IsPunct(p)) return false; at++; return true; }
    void Expect(string word) { if (!Accept(word)) throw Error(); }
    void ExpectPunct(string p) { if (!AcceptPunct(p)) throw Error(); }
    SqlSyntaxException Error() => Lexer.Fail(T.Kind == K.End ? "syntax error at end of input" : $"syntax error at or near \"{sql.Substring(T.Pos, T.Len)}\"", T.Pos);
    /// <summary>Bounds recursion so deep nesting ends in an error, not a stack overflow.</summary>
    TResult Nest<TResult>(Func<TResult> parse)
    {
        if (++depth > 200) throw Lexer.Fail("stack depth limit exceeded", T.Pos);
        try { return parse(); } finally { depth--; }
    }
    /// <summary>A column, table or alias name: an identifier or a keyword that is neither reserved nor type_func_name.</summary>
    bool IsColId(int n = 0) => Peek(n) is { Kind: K.Word } t && (t.Quoted || !Reserved.Contains(t.Text) && !TypeFunc.Contains(t.Text));
    string ColId() { if (!IsColId()) throw Error(); return tokens[at++].Text; }
    static Node Str(string value) => new(new String { Sval = value });
    static A_Const Const(Message value) => new() { Val = value };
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
        if (Is("order") && Is("by", 1))
        {
            if (select.SortClause.Count > 0) throw Error();
            at += 2;
            select.SortClause = SortList();
        }
        while (true)
        {
            if (Is("limit") || Is("fetch"))
            {
                if (select.LimitCount != null) throw Error();
                if (Accept("limit")) select.LimitCount = Accept("all") ? new A_Const { Isnull = true } : Expr();
                else
                {
                    at++;
                    if (!Accept("first")) Expect("next");
                    select.LimitCount = Is("row") || Is("rows") ? Const(new Integer { Ival = 1 }) : Unary();
                    if (!Accept("rows")) Expect("row");
                    Expect("only");
                }
            }
            else if (Is("offset"))
            {
                if (select.LimitOffset != null) throw Error();
                at++;
                select.LimitOffset = Expr();
                if (!Accept("rows")) Accept("row");
            }
            else break;
        }
        while (Accept("for"))
        {
            var locking = new LockingClause();
            if (Accept("update")) locking.Strength = LockClauseStrength.LcsForupdate;
            else if (Accept("share")) locking.Strength = LockClauseStrength.LcsForshare;
            else if (Accept("no")) { Expect("key"); Expect("update"); locking.Strength = LockClauseStrength.LcsFornokeyupdate; }
            else { Expect("key"); Expect("share"); locking.Strength = LockClauseStrength.LcsForkeyshare; }
            if (Accept("of")) do locking.LockedRels.Add(Relation(QualifiedName())); while (AcceptPunct(","));
            if (Accept("nowait")) locking.WaitPolicy = LockWaitPolicy.LockWaitError;
            else if (Accept("skip")) { Expect("locked"); locking.WaitPolicy = LockWaitPolicy.LockWaitSkip; }
            select.LockingClause.Add(locking);
        }
        return select;
    });

    WithClause With()
    {
        Expect("with");
        var with = new WithClause { Recursive = Accept("recursive") };
        do
        {
            var cte = new CommonTableExpr { Ctename = ColId() };
            if (IsPunct("(")) cte.Aliascolnames = NameList();
            Expect("as");
            if (Accept("not")) { Expect("materialized"); cte.Ctematerialized = CTEMaterialize.CtematerializeNever; }
            else if (Accept("materialized")) cte.Ctematerialized = CTEMaterialize.CtematerializeAlways;
            ExpectPunct("(");
            cte.Ctequery = Nest(Statement);
            ExpectPunct(")");
            with.Ctes.Add(cte);
        } while (AcceptPunct(","));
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
            var all = Accept("all");
            if (!all) Accept("distinct");
            left = new SelectStmt { Op = op, All = all, Larg = left, Rarg = SetExpr(level + 1) };
        }
    }

    SelectStmt SetPrimary()
    {
        if (AcceptPunct("("))
        {
            var inner = SelectFull();
            ExpectPunct(")");
            return inner;
        }
        if (Accept("values"))
        {
            var values = new SelectStmt();
            do { ExpectPunct("("); values.ValuesLists.Add(new List { Items = ExprList() }); ExpectPunct(")"); } while (AcceptPunct(","));
            return values;
        }
        Expect("select");
        var select = new SelectStmt();
        if (Accept("distinct"))
        {
            select.DistinctClause = [];
            if (Accept("on")) { ExpectPunct("("); select.DistinctClause = ExprList(); ExpectPunct(")"); }
        }
        else Accept("all");
        if (!(T.Kind == K.End || IsPunct(";") || IsPunct(")") || new[] { "from", "where", "group", "having", "window", "order", "limit", "offset", "fetch", "for", "into", "union", "intersect", "except" }.Any(word => Is(word))))
            do select.TargetList.Add(Target()); while (AcceptPunct(","));
        if (Accept("into"))
        {
            if (!Accept("temporary") && !Accept("temp")) Accept("unlogged");
            Accept("table");
            select.IntoClause = new IntoClause { Rel = Relation(QualifiedName()) };
        }
        if (Accept("from")) do select.FromClause.Add(FromItem()); while (AcceptPunct(","));
        if (Accept("where")) select.WhereClause = Expr();
        if (Is("group") && Is("by", 1))
        {
            at += 2;
            if (Accept("distinct")) select.GroupDistinct = true;
            else Accept("all");
            do select.GroupClause.Add(GroupItem()); while (AcceptPunct(","));
        }
        if (Accept("having")) select.HavingClause = Expr();
        return select;
    }

    ResTarget Target()
    {
        var target = new ResTarget();
        if (IsOp("*")) { at++; target.Val = new ColumnRef { Fields = [new A_Star()] }; }
        else target.Val = Expr();
        if (Accept("as")) target.Name = T.Kind == K.Word ? tokens[at++].Text : throw Error();
        else if (IsColId()) target.Name = tokens[at++].Text;
        return target;
    }

    Message GroupItem()
    {
        if (IsPunct("(") && IsPunct(")", 1)) { at += 2; return new GroupingSet { Kind = GroupingSetKind.GroupingSetEmpty }; }
        if ((Is("rollup") || Is("cube")) && IsPunct("(", 1))
        {
            var set = new GroupingSet { Kind = Is("rollup") ? GroupingSetKind.GroupingSetRollup : GroupingSetKind.GroupingSetCube };
            at += 2;
            set.Content = ExprList();
            ExpectPunct(")");
            return set;
        }
        if (Is("grouping") && Is("sets", 1))
        {
            at += 2;
            ExpectPunct("(");
            var set = new GroupingSet { Kind = GroupingSetKind.GroupingSetSets };
            do set.Content.Add(GroupItem()); while (AcceptPunct(","));
            ExpectPunct(")");
            return set;
        }
        return Expr();
    }

    Message FromItem() => Nest(() =>
    {
        var left = TableRef();
        while (true)
        {
            var natural = Accept("natural");
            JoinType? type = null;
            var cross = !natural && Accept("cross");
            if (cross || Is("join") || Accept("inner")) type = JoinType.JoinInner;
            else if (Accept("left")) type = JoinType.JoinLeft;
            else if (Accept("right")) type = JoinType.JoinRight;
            else if (Accept("full")) type = JoinType.JoinFull;
            if (type == null) return natural ? throw Error() : left;
            if (type is not JoinType.JoinInner) Accept("outer");
            Expect("join");
            var join = new JoinExpr { Jointype = type.Value, IsNatural = natural, Larg = left, Rarg = TableRef() };
            if (!cross && !natural)
            {
                if (Accept("on")) join.Quals = Expr();
                else if (Accept("using")) join.UsingClause = NameList();
                else throw Error();
            }
            left = join;
        }
    });

    Message TableRef()
    {
        var lateral = Accept("lateral");
        if (IsPunct("("))
        {
            if (SelectAhead(1)) return new RangeSubselect { Lateral = lateral, Subquery = Parenthesized(), Alias = OptAlias() };
            if (lateral) throw Error();
            at++;
            var inner = FromItem();
            ExpectPunct(")");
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

    List<Message> NameList()
    {
        ExpectPunct("(");
        var names = new List<Message>();
        do names.Add(new String { Sval = ColId() }); while (AcceptPunct(","));
        ExpectPunct(")");
        return names;
    }

    /// <summary>name { . name }: the first part must be an identifier; later parts may be any keyword.</summary>
    List<string> QualifiedName()
    {
        var names = new List<string> { ColId() };
        while (IsPunct(".") && Peek(1).Kind == K.Word) { names.Add(Peek(1).Text); at += 2; }
        return names;
    }

    SelectStmt Parenthesized()
    {
        ExpectPunct("(");
        var select = SelectFull();
        ExpectPunct(")");
        return select;
    }

    List<Message> ExprList()
    {
        var list = new List<Message>();
        do list.Add(Expr()); while (AcceptPunct(","));
        return list;
    }

    List<Message> SortList()
    {
        var list = new List<Message>();
        do
        {
            var sort = new SortBy { Node = Expr() };
            if (Accept("asc")) sort.SortbyDir = SortByDir.SortbyAsc;
            else if (Accept("desc")) sort.SortbyDir = SortByDir.SortbyDesc;
            else if (Accept("using"))
            {
                if (T.Kind != K.Op) throw Error();
                sort.SortbyDir = SortByDir.SortbyUsing;
                sort.UseOp = [Str(tokens[at++].Text)];
            }
            if (Accept("nulls"))
                sort.SortbyNulls = Accept("first") ? SortByNulls.SortbyNullsFirst : Accept("last") ? SortByNulls.SortbyNullsLast : throw Error();
            list.Add(sort);
        } while (AcceptPunct(","));
        return list;
    }

    // Expressions, lowest precedence first: OR, AND, NOT, IS, comparison, LIKE/BETWEEN/IN, other operators,
    // + -, * / %, ^, unary minus, ::.
    Message Expr() => Nest(Or);

    Message Or()
    {
        var left = And();
        while (Accept("or")) left = Flatten(BoolExprType.OrExpr, left, And());
        return left;
    }

    Message And()
    {
        var left = Not();
        while (Accept("and")) left = Flatten(BoolExprType.AndExpr, left, Not());
        return left;
    }

    /// <summary>Like gram.y's makeAndExpr/makeOrExpr: "a AND b AND c" becomes one BoolExpr.</summary>
    static BoolExpr Flatten(BoolExprType type, Message left, Message right)
    {
        if (left is BoolExpr bool_ && bool_.Boolop == type) { bool_.Args.Add(right); return bool_; }
        return new BoolExpr { Boolop = type, Args = [left, right] };
    }

    Message Not()
    {
        var count = 0;
        while (Accept("not")) count++;
        var expr = Is_();
        for (; count > 0; count--) expr = new BoolExpr { Boolop = BoolExprType.NotExpr, Args = [expr] };
        return expr;
    }

    Message Is_()
    {
        var expr = Comparison();
        while (true)
        {
            if (Accept("isnull") || Accept("notnull"))
                expr = new NullTest { Arg = expr, Nulltesttype = Peek(-1).Text == "isnull" ? NullTestType.IsNull : NullTestType.IsNotNull };
            else if (Accept("is"))
            {
                var not = Accept("not");
                if (Accept("null")) expr = new NullTest { Arg = expr, Nulltesttype = not ? NullTestType.IsNotNull : NullTestType.IsNull };
                else if (Accept("true")) expr = new BooleanTest { Arg = expr, Booltesttype = not ? BoolTestType.IsNotTrue : BoolTestType.IsTrue };
                else if (Accept("false")) expr = new BooleanTest { Arg = expr, Booltesttype = not ? BoolTestType.IsNotFalse : BoolTestType.IsFalse };
                else if (Accept("unknown")) expr = new BooleanTest { Arg = expr, Booltesttype = not ? BoolTestType.IsNotUnknown : BoolTestType.IsUnknown };
                else if (Accept("distinct"))
                {
                    Expect("from");
                    expr = new A_Expr { Kind = not ? A_Expr_Kind.AexprNotDistinct : A_Expr_Kind.AexprDistinct, Name = [Str("=")], Lexpr = expr, Rexpr = Comparison() };
                }
                else throw Error();
            }
            else return expr;
        }
    }

    Message Comparison()
    {
        var left = Predicate();
        return T.Kind == K.Op && Comparisons.Contains(T.Text) ? Operator(left, Predicate) : left;
    }

    /// <summary>left op right, left op ANY/SOME/ALL (subquery), or left op ANY/ALL (array expression).</summary>
    Message Operator(Message left, Func<Message> right)
    {
        var op = tokens[at++].Text;
        if ((Is("any") || Is("some") || Is("all")) && IsPunct("(", 1))
        {
            var all = Is("all");
            at++;
            if (SelectAhead(1))
                return new SubLink { SubLinkType = all ? SubLinkType.AllSublink : SubLinkType.AnySublink, Testexpr = left, OperName = [Str(op)], Subselect = Parenthesized() };
            at++;
            var array = Expr();
            ExpectPunct(")");
            return new A_Expr { Kind = all ? A_Expr_Kind.AexprOpAll : A_Expr_Kind.AexprOpAny, Name = [Str(op)], Lexpr = left, Rexpr = array };
        }
        return new A_Expr { Name = [Str(op)], Lexpr = left, Rexpr = right() };
    }

    Message Predicate()
    {
        var left = OtherOperators();
        var not = Is("not") && (Is("like", 1) || Is("ilike", 1) || Is("between", 1) || Is("in", 1));
        if (not) at++;
        if (Is("like") || Is("ilike"))
        {
            var ilike = Accept("ilike") || !Accept("like");
            var name = (not ? "!~~" : "~~") + (ilike ? "*" : "");
            return new A_Expr { Kind = ilike ? A_Expr_Kind.AexprIlike : A_Expr_Kind.AexprLike, Name = [Str(name)], Lexpr = left, Rexpr = OtherOperators() };
        }
        if (Accept("between"))
        {
            var symmetric = Accept("symmetric");
            if (!symmetric) Accept("asymmetric");
            var low = OtherOperators();
            Expect("and");
            var kind = (not, symmetric) switch { (false, false) => A_Expr_Kind.AexprBetween, (true, false) => A_Expr_Kind.AexprNotBetween, (false, true) => A_Expr_Kind.AexprBetweenSym, _ => A_Expr_Kind.AexprNotBetweenSym };
            var name = (not ? "NOT BETWEEN" : "BETWEEN") + (symmetric ? " SYMMETRIC" : "");
            return new A_Expr { Kind = kind, Name = [Str(name)], Lexpr = left, Rexpr = new List { Items = [low, OtherOperators()] } };
        }
        if (Accept("in"))
        {
            if (SelectAhead(1))
            {
                // IN (subquery) is ANY with no operator name; NOT IN wraps it in NOT.
                Message sublink = new SubLink { SubLinkType = SubLinkType.AnySublink, Testexpr = left, Subselect = Parenthesized() };
                return not ? new BoolExpr { Boolop = BoolExprType.NotExpr, Args = [sublink] } : sublink;
            }
            ExpectPunct("(");
            var items = ExprList();
            ExpectPunct(")");
            return new A_Expr { Kind = A_Expr_Kind.AexprIn, Name = [Str(not ? "<>" : "=")], Lexpr = left, Rexpr = new List { Items = items } };
        }
        return left;
    }

    Message OtherOperators()
    {
        var left = Additive();
        while (T.Kind == K.Op && !Comparisons.Contains(T.Text) && T.Text is not ("+" or "-" or "*" or "/" or "%" or "^")) left = Operator(left, Additive);
        return left;
    }

    Message Additive()
    {
        var left = Multiplicative();
        while (IsOp("+") || IsOp("-")) left = new A_Expr { Name = [Str(tokens[at++].Text)], Lexpr = left, Rexpr = Multiplicative() };
        return left;
    }

    Message Multiplicative()
    {
        var left = Power();
        while (IsOp("*") || IsOp("/") || IsOp("%")) left = new A_Expr { Name = [Str(tokens[at++].Text)], Lexpr = left, Rexpr = Power() };
        return left;
    }

    Message Power()
    {
        var left = Unary();
        while (IsOp("^")) left = new A_Expr { Name = [Str(tokens[at++].Text)], Lexpr = left, Rexpr = Unary() };
        return left;
    }

    /// <summary>Unary minus on a numeric constant folds into the constant, as gram.y's doNegate does.</summary>
    Message Unary()
    {
        var signs = new Stack<string>();
        while (IsOp("-") || IsOp("+")) signs.Push(tokens[at++].Text);
        var expr = Postfix();
        while (signs.TryPop(out var sign))
            expr = (sign, expr) switch
            {
                ("-", A_Const { Val: Integer number }) => Const(new Integer { Ival = -number.Ival }),
                ("-", A_Const { Val: Float number }) => Const(new Float { Fval = number.Fval.StartsWith('-') ? number.Fval[1..] : "-" + number.Fval }),
                _ => new A_Expr { Name = [Str(sign)], Rexpr = expr },
            };
        return expr;
    }

    Message Postfix()
    {
        var expr = Primary();
        while (AcceptPunct("::")) expr = new TypeCast { Arg = expr, TypeName = TypeName() };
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
                    try { return new SubLink { SubLinkType = SubLinkType.ExprSublink, Subselect = Parenthesized() }; }
                    catch (SqlSyntaxException) when (tokens[save + 1] is { Kind: K.Punct, Text: "(" }) { at = save; notSubquery.Add(at); }
                }
                at++;
                var first = Expr();
                if (IsPunct(","))
                {
                    var row = new RowExpr { Args = [first] };
                    while (AcceptPunct(",")) row.Args.Add(Expr());
                    first = row;
                }
                ExpectPunct(")");
                return first;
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
                ExpectPunct("(");
                var cast = new TypeCast { Arg = Expr() };
                Expect("as");
                cast.TypeName = TypeName();
                ExpectPunct(")");
                return cast;
            case "exists" when call:
                at++;
                return new SubLink { SubLinkType = SubLinkType.ExistsSublink, Subselect = Parenthesized() };
            case "array" when call:
                at++;
                return new SubLink { SubLinkType = SubLinkType.ArraySublink, Subselect = Parenthesized() };
            case "array" when IsPunct("[", 1):
                at += 2;
                var array = new A_ArrayExpr { Elements = IsPunct("]") ? [] : ExprList() };
                ExpectPunct("]");
                return array;
            case "coalesce" or "greatest" or "least" or "nullif" or "row" when call:
                at += 2;
                var args = word == "row" && IsPunct(")") ? [] : ExprList();
                ExpectPunct(")");
                return word switch
                {
                    "coalesce" => new CoalesceExpr { Args = args },
                    "row" => new RowExpr { Args = args, Explicit = true },
                    "nullif" when args.Count == 2 => new A_Expr { Kind = A_Expr_Kind.AexprNullif, Name = [Str("=")], Lexpr = args[0], Rexpr = args[1] },
                    "nullif" => throw Error(),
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
        var token = T;
        if (!token.Quoted && (Reserved.Contains(token.Text) || TypeFunc.Contains(token.Text) && !IsPunct("(", 1))) throw Error();
        at++;
        var fields = new List<Message> { new String { Sval = token.Text } };
        while (IsPunct("."))
        {
            if (Peek(1).Kind == K.Word) { fields.Add(new String { Sval = Peek(1).Text }); at += 2; }
            else if (Peek(1) is { Kind: K.Op, Text: "*" }) { fields.Add(new A_Star()); at += 2; break; }
            else { at++; throw Error(); }
        }
        var names = fields.OfType<String>().Select(name => name.Sval).ToList();
        if (IsPunct("(") && fields[^1] is String) return Function(names);
        if (T.Kind == K.Str && fields[^1] is String) return new TypeCast { TypeName = new TypeName { Names = [.. names.Select(Str)] }, Arg = Primary() };
        return new ColumnRef { Fields = fields };
    }

    FuncCall Function(List<string> names)
    {
        ExpectPunct("(");
        var call = new FuncCall { Funcname = [.. names.Select(Str)] };
        if (IsOp("*")) { at++; call.AggStar = true; }
        else if (!IsPunct(")"))
        {
            if (Accept("distinct")) call.AggDistinct = true;
            else Accept("all");
            call.Args = ExprList();
            if (Is("order") && Is("by", 1)) { at += 2; call.AggOrder = SortList(); }
        }
        ExpectPunct(")");
        if (Is("filter") && IsPunct("(", 1))
        {
            at += 2;
            Expect("where");
            call.AggFilter = Expr();
            ExpectPunct(")");
        }
        if (Accept("over"))
        {
            var window = new WindowDef();
            call.Over = window;
            if (!AcceptPunct("(")) { window.Name = ColId(); return call; }
            if (IsColId() && !Is("partition") && !Is("order") && !Is("rows") && !Is("range") && !Is("groups")) window.Name = ColId();
            if (Is("partition") && Is("by", 1)) { at += 2; window.PartitionClause = ExprList(); }
            if (Is("order") && Is("by", 1)) { at += 2; window.OrderClause = SortList(); }
            var start = at;
            SkipToClose(stopAtSemicolon: false);
            window.Frame = Text(start, at);
            ExpectPunct(")");
        }
        return call;
    }

    /// <summary>A type name; SQL-standard type keywords become pg_catalog names, as gram.y's SystemTypeName makes them.</summary>
    TypeName TypeName()
    {
        var type = new TypeName();
        string? system = null;
        var modifiers = true;
        if (T is { Kind: K.Word, Quoted: false })
        {
            var word = T.Text;
            switch (word)
            {
                case "int" or "integer" or "smallint" or "bigint" or "real" or "boolean":
                    at++;
                    (system, modifiers) = (word switch { "smallint" => "int2", "bigint" => "int8", "real" => "float4", "boolean" => "bool", _ => "int4" }, false);
                    break;
                case "double":
                    at++;
                    Expect("precision");
                    (system, modifiers) = ("float8", false);
                    break;
                case "float":
                    at++;
                    (system, modifiers) = ("float8", false);
                    if (AcceptPunct("("))
                    {
                        if (T.Kind != K.Int) throw Error();
                        system = int.Parse(tokens[at++].Text) <= 24 ? "float4" : "float8";
                        ExpectPunct(")");
                    }
                    break;
                case "decimal" or "dec" or "numeric": at++; system = "numeric"; break;
                case "varchar": at++; system = "varchar"; break;
                case "char" or "character":
                    at++;
                    system = Accept("varying") ? "varchar" : "bpchar";
                    if (system == "bpchar" && !IsPunct("(")) type.Typmods = [Const(new Integer { Ival = 1 })];
                    break;
                case "bit":
                    at++;
                    system = Accept("varying") ? "varbit" : "bit";
                    if (system == "bit" && !IsPunct("(")) type.Typmods = [Const(new Integer { Ival = 1 })];
                    break;
                case "timestamp" or "time":
                    at++;
                    if (AcceptPunct("(")) { type.Typmods = [Expr()]; ExpectPunct(")"); }
                    var zone = Accept("with") ? true : Accept("without") ? false : (bool?)null;
                    if (zone != null) { Expect("time"); Expect("zone"); }
                    (system, modifiers) = (word + (zone == true ? "tz" : ""), false);
                    break;
                case "interval": at++; system = "interval"; break;
            }
        }
        type.Names = system != null ? [Str("pg_catalog"), Str(system)] : [.. QualifiedName().Select(Str)];
        if (modifiers && AcceptPunct("(")) { type.Typmods = ExprList(); ExpectPunct(")"); }
        while (AcceptPunct("["))
        {
            type.ArrayBounds.Add(new Integer { Ival = T.Kind == K.Int ? int.Parse(tokens[at++].Text) : -1 });
            ExpectPunct("]");
        }
        return type;
    }
}
