// Stands in for the pgsqlparser package (libpg_query's protobuf AST), written from its one caller,
// PostgreSqlSelect.cs. Node classes carry libpg_query's protobuf message names and field names, but only
// for the SELECT subset this parser reads; Walk and Descendants visit them the way the protobuf tree does.
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace PgSqlParser;

/// <summary>The protobuf message name of a node, as libpg_query's pg_query.proto spells it.</summary>
public sealed record NodeDescriptor(string Name);

public abstract class Message
{
    /// <summary>
    /// In Google.Protobuf a message's Descriptor is a MessageDescriptor, while here it is a record
    /// that carries only the name.
    /// </summary>
    public NodeDescriptor Descriptor => new(DescriptorName);
    internal virtual string DescriptorName => GetType().Name;
}

/// <summary>The protobuf "Node" wrapper (a oneof over every node type).</summary>
public sealed class Node(Message? inner)
{
    /// <summary>
    /// The generated protobuf Node exposes a NodeCase and one typed property per message kind. This
    /// class types only String, and every other kind is reached through Unwrap.
    /// </summary>
    public Message? Unwrap() => inner;
    public String? String => inner as String;
}

public sealed record NodeVisit(int Depth, Message Node);

public sealed class ParseResult
{
    public IReadOnlyList<RawStmt> Stmts => stmts;
    internal readonly List<RawStmt> stmts = [];
    static readonly ConcurrentDictionary<Type, PropertyInfo[]> Fields = new();

    /// <summary>Every message under the root, depth first. Node wrappers and List containers are
    /// looked through, not returned.</summary>
    public IEnumerable<NodeVisit> Walk()
    {
        var visits = new List<NodeVisit>();
        var pending = new Stack<(object? Value, int Depth)>(stmts.AsEnumerable().Reverse().Select(stmt => ((object?)stmt, 0)));
        while (pending.TryPop(out var item))
            switch (item.Value)
            {
                case Node node: pending.Push((node.Unwrap(), item.Depth)); break;
                case List list: pending.Push((list.Items, item.Depth)); break;
                case Message message:
                    visits.Add(new(item.Depth, message));
                    foreach (var field in Fields.GetOrAdd(message.GetType(), type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.Name != nameof(Message.Descriptor) && !p.PropertyType.IsValueType && p.PropertyType != typeof(string)).ToArray()).Reverse())
                        pending.Push((field.GetValue(message), item.Depth + 1));
                    break;
                case IList items: for (var i = items.Count - 1; i >= 0; i--) pending.Push((items[i], item.Depth)); break;
            }
        return visits;
    }
    public IEnumerable<T> Descendants<T>() where T : Message => Walk().Select(visit => visit.Node).OfType<T>();
}

/// <summary>A parse error with libpg_query's cursor position (a character offset into the SQL).</summary>
public sealed class ParseError(string message, int position)
{
    public string Message => message;
    public int Position => position;
    public (int Line, int Column)? GetLineAndColumn(string sql)
    {
        if (position < 0 || position > sql.Length) return null;
        var lineStart = position == 0 ? 0 : sql.LastIndexOf('\n', position - 1) + 1;
        return (sql.AsSpan(0, position).Count('\n') + 1, position - lineStart + 1);
    }
    public override string ToString() => message;
}

public sealed class Result<T>
{
    readonly T? value;
    readonly ParseError? error;
    internal Result(T value) => this.value = value;
    internal Result(ParseError error) => this.error = error;
    public bool TryGetValue([MaybeNullWhen(false)] out T value, [MaybeNullWhen(true)] out ParseError error)
    {
        (value, error) = (this.value, this.error);
        return this.error == null;
    }
    public T GetValueOrThrow() => error == null ? value! : throw new InvalidOperationException(error.Message);
}

public static class Parser
{
    public static Result<ParseResult> Parse(string sql)
    {
        try
        {
            var tree = new SqlParser(sql).Statements();
            // Long operator chains nest without brackets; bound them so deparsing cannot exhaust the stack.
            return tree.Walk().Any(visit => visit.Depth > 200) ? new(new ParseError("stack depth limit exceeded", -1)) : new(tree);
        }
        catch (SqlSyntaxException e) { return new(e.Error); }
    }
    public static Result<string> Deparse(ParseResult tree)
    {
        try { return new(string.Join("; ", tree.Stmts.Select(stmt => Deparser.Statement(stmt.Stmt.Unwrap())))); }
        catch (NotSupportedException e) { return new(new ParseError(e.Message, -1)); }
    }
}

internal sealed class SqlSyntaxException(ParseError error) : Exception(error.Message)
{
    public ParseError Error => error;
}

/// <summary>
/// Each enum in libpg_query's pg_query.proto starts with an _UNDEFINED value at 0, so the real
/// members are numbered one higher. Here the first member is 0, and it is the value an unset field
/// holds.
/// </summary>
public enum SetOperation { SetopNone, SetopUnion, SetopIntersect, SetopExcept }
public enum A_Expr_Kind { AexprOp, AexprOpAny, AexprOpAll, AexprDistinct, AexprNotDistinct, AexprNullif, AexprIn, AexprLike, AexprIlike, AexprBetween, AexprNotBetween, AexprBetweenSym, AexprNotBetweenSym }
public enum BoolExprType { AndExpr, OrExpr, NotExpr }
public enum NullTestType { IsNull, IsNotNull }
public enum BoolTestType { IsTrue, IsNotTrue, IsFalse, IsNotFalse, IsUnknown, IsNotUnknown }
public enum SortByDir { SortbyDefault, SortbyAsc, SortbyDesc, SortbyUsing }
public enum SortByNulls { SortbyNullsDefault, SortbyNullsFirst, SortbyNullsLast }
public enum JoinType { JoinInner, JoinLeft, JoinFull, JoinRight }
public enum SubLinkType { ExistsSublink, AllSublink, AnySublink, ExprSublink, ArraySublink }
public enum GroupingSetKind { GroupingSetEmpty, GroupingSetRollup, GroupingSetCube, GroupingSetSets }
public enum MinMaxOp { IsGreatest, IsLeast }
public enum CTEMaterialize { CtematerializeDefault, CtematerializeAlways, CtematerializeNever }
public enum LockClauseStrength { LcsForkeyshare, LcsForshare, LcsFornokeyupdate, LcsForupdate }
public enum LockWaitPolicy { LockWaitBlock, LockWaitSkip, LockWaitError }

/// <summary>
/// pg_query.proto's RawStmt also carries StmtLocation and StmtLen, and most expression nodes there
/// carry a Location. None of these node types records a source position.
/// </summary>
public sealed class RawStmt : Message { public Node Stmt { get; set; } = new(null); }
/// <summary>
/// The real SelectStmt also has WindowClause and LimitOption, and its lists hold repeated Node
/// wrappers rather than plain messages.
/// </summary>
public sealed class SelectStmt : Message
{
    /// <summary>null: no DISTINCT; empty: plain DISTINCT; otherwise DISTINCT ON.</summary>
    public List<Message>? DistinctClause { get; set; }
    public IntoClause? IntoClause { get; set; }
    public List<Message> TargetList { get; set; } = [];
    public List<Message> FromClause { get; set; } = [];
    public Message? WhereClause { get; set; }
    public List<Message> GroupClause { get; set; } = [];
    public bool GroupDistinct { get; set; }
    public Message? HavingClause { get; set; }
    public List<Message> ValuesLists { get; set; } = [];
    public List<Message> SortClause { get; set; } = [];
    public Message? LimitOffset { get; set; }
    public Message? LimitCount { get; set; }
    public List<Message> LockingClause { get; set; } = [];
    public WithClause? WithClause { get; set; }
    public SetOperation Op { get; set; }
    public bool All { get; set; }
    public SelectStmt? Larg { get; set; }
    public SelectStmt? Rarg { get; set; }
}
/// <summary>A statement other than SELECT, kept as its text under the statement's libpg_query name.</summary>
internal sealed class OtherStmt(string name, string text) : Message
{
    /// <summary>
    /// libpg_query parses such statements into full node trees, but here a statement is only a name
    /// plus its source text, with no child nodes.
    /// </summary>
    internal override string DescriptorName => name;
    public string Text => text;
}
public sealed class IntoClause : Message { public RangeVar Rel { get; set; } = new(); }
public sealed class ResTarget : Message { public string Name { get; set; } = ""; public Message? Val { get; set; } }
public sealed class ColumnRef : Message { public List<Message> Fields { get; set; } = []; }
public sealed class A_Star : Message;
public sealed class RangeVar : Message
{
    public string Catalogname { get; set; } = "";
    public string Schemaname { get; set; } = "";
    public string Relname { get; set; } = "";
    public bool Inh { get; set; } = true;
    public Alias? Alias { get; set; }
}
public sealed class Alias : Message { public string Aliasname { get; set; } = ""; public List<Message> Colnames { get; set; } = []; }
public sealed class RangeSubselect : Message { public bool Lateral { get; set; } public SelectStmt Subquery { get; set; } = new(); public Alias? Alias { get; set; } }
public sealed class RangeFunction : Message { public bool Lateral { get; set; } public List<Message> Functions { get; set; } = []; public Alias? Alias { get; set; } }
public sealed class JoinExpr : Message
{
    public JoinType Jointype { get; set; }
    public bool IsNatural { get; set; }
    public Message Larg { get; set; } = null!;
    public Message Rarg { get; set; } = null!;
    public List<Message> UsingClause { get; set; } = [];
    public Message? Quals { get; set; }
    public Alias? Alias { get; set; }
}
public sealed class A_Expr : Message
{
    public A_Expr_Kind Kind { get; set; }
    public List<Node> Name { get; set; } = [];
    public Message? Lexpr { get; set; }
    public Message? Rexpr { get; set; }
}
/// <summary>A_Const holds one of Integer, Float, Boolean or String, or is NULL.</summary>
public sealed class A_Const : Message { public Message? Val { get; set; } public bool Isnull { get; set; } }
public sealed class Integer : Message { public int Ival { get; set; } }
public sealed class Float : Message { public string Fval { get; set; } = ""; }
public sealed class Boolean : Message { public bool Boolval { get; set; } }
public sealed class String : Message { public string Sval { get; set; } = ""; }
/// <summary>pg_query's List node: IN lists, BETWEEN bounds, VALUES rows and FROM functions.</summary>
public sealed class List : Message { public List<Message> Items { get; set; } = []; }
public sealed class ParamRef : Message { public int Number { get; set; } }
public sealed class BoolExpr : Message { public BoolExprType Boolop { get; set; } public List<Message> Args { get; set; } = []; }
public sealed class NullTest : Message { public Message Arg { get; set; } = null!; public NullTestType Nulltesttype { get; set; } }
public sealed class BooleanTest : Message { public Message Arg { get; set; } = null!; public BoolTestType Booltesttype { get; set; } }
public sealed class SortBy : Message
{
    public Message Node { get; set; } = null!;
    public SortByDir SortbyDir { get; set; }
    public SortByNulls SortbyNulls { get; set; }
    public List<Node> UseOp { get; set; } = [];
}
public sealed class TypeCast : Message { public Message Arg { get; set; } = null!; public TypeName TypeName { get; set; } = new(); }
public sealed class TypeName : Message
{
    public List<Node> Names { get; set; } = [];
    public List<Message> Typmods { get; set; } = [];
    public List<Message> ArrayBounds { get; set; } = [];
}
public sealed class FuncCall : Message
{
    public List<Node> Funcname { get; set; } = [];
    public List<Message> Args { get; set; } = [];
    public List<Message> AggOrder { get; set; } = [];
    public Message? AggFilter { get; set; }
    public WindowDef? Over { get; set; }
    public bool AggStar { get; set; }
    public bool AggDistinct { get; set; }
    /// <summary>Set for SQL-syntax calls such as CURRENT_USER (COERCE_SQL_SYNTAX): the keyword written.</summary>
    internal string? Keyword { get; set; }
}
/// <summary>
/// libpg_query's WindowDef holds the frame as FrameOptions flags plus StartOffset and EndOffset
/// nodes. Here the frame clause is only a string, so Walk never reaches its contents.
/// </summary>
public sealed class WindowDef : Message
{
    public string Name { get; set; } = "";
    public List<Message> PartitionClause { get; set; } = [];
    public List<Message> OrderClause { get; set; } = [];
    /// <summary>ROWS/RANGE/GROUPS frame, kept as written.</summary>
    internal string Frame { get; set; } = "";
}
public sealed class CoalesceExpr : Message { public List<Message> Args { get; set; } = []; }
public sealed class MinMaxExpr : Message { public MinMaxOp Op { get; set; } public List<Message> Args { get; set; } = []; }
public sealed class CaseExpr : Message { public Message? Arg { get; set; } public List<Message> Args { get; set; } = []; public Message? Defresult { get; set; } }
public sealed class CaseWhen : Message { public Message Expr { get; set; } = null!; public Message Result { get; set; } = null!; }
public sealed class SubLink : Message
{
    public SubLinkType SubLinkType { get; set; }
    public Message? Testexpr { get; set; }
    /// <summary>Empty for IN (subquery); the operator for op ANY/ALL (subquery).</summary>
    public List<Node> OperName { get; set; } = [];
    public SelectStmt Subselect { get; set; } = new();
}
public sealed class GroupingSet : Message { public GroupingSetKind Kind { get; set; } public List<Message> Content { get; set; } = []; }
public sealed class RowExpr : Message { public List<Message> Args { get; set; } = []; internal bool Explicit { get; set; } }
public sealed class A_ArrayExpr : Message { public List<Message> Elements { get; set; } = []; }
/// <summary>CURRENT_DATE, CURRENT_TIMESTAMP, LOCALTIME and the like; Op keeps the keyword.</summary>
public sealed class SQLValueFunction : Message { internal string Op { get; set; } = ""; }
public sealed class WithClause : Message { public List<Message> Ctes { get; set; } = []; public bool Recursive { get; set; } }
public sealed class CommonTableExpr : Message
{
    public string Ctename { get; set; } = "";
    public List<Message> Aliascolnames { get; set; } = [];
    public CTEMaterialize Ctematerialized { get; set; }
    public Message Ctequery { get; set; } = null!;
}
public sealed class LockingClause : Message
{
    public List<Message> LockedRels { get; set; } = [];
    public LockClauseStrength Strength { get; set; }
    public LockWaitPolicy WaitPolicy { get; set; }
}
