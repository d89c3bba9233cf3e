/*
 * Stored-query records, in summary and full form, each with a revision number, plus an exception
 * for revision conflicts.
 */
namespace WebRaporMotoru.Web;

internal sealed record SavedQuerySummary(Guid Id, string Name, string Mode, int Revision = 1);

internal sealed record SavedQuery(
    Guid Id,
    string Name,
    QueryDesign Design,
    string Sql,
    IReadOnlyList<QueryResultColumn> Columns,
    int Revision = 1)
{
    /// <summary>
    /// Derived from Design on each access, not stored.
    /// </summary>
    public IReadOnlyList<QueryInputDefinition> Inputs => QueryCompiler.DescribeInputs(Design);
}

internal sealed class QueryRevisionConflict : Exception
{
    public QueryRevisionConflict() : base("Sorgu başka bir oturumda değişti. Güncel sürümü yeniden açın.") { }
}
