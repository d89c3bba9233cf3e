/*
 * Immutable records hold a query design as a visual model of source table, joins, selected columns
 * and filters, next to SQL text, a mode string and optional inputs, plus named parameter values.
 */
namespace WebRaporMotoru.Web;

internal sealed record CatalogName(string Schema, string Name);

internal sealed record QueryColumnRef(int Slot, string Name);

internal sealed record VisualJoin(int Slot, CatalogName Source, string Kind, QueryColumnRef Left, string Right);

internal sealed record VisualColumn(QueryColumnRef Column, string Alias);

internal sealed record VisualFilter(QueryColumnRef Column, string Operator, string ValueKind, string Value);

internal sealed record VisualQuery(
    CatalogName Source,
    VisualJoin[] Joins,
    VisualColumn[] Columns,
    VisualFilter[] Filters);

/// <summary>
/// Parameters is omitted by System.Text.Json when null, so designs without inputs serialize no
/// Parameters property at all.
/// </summary>
internal sealed record QueryDesign(
    string Mode,
    VisualQuery Visual,
    string Sql,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    QueryInputDefinition[]? Parameters = null);

internal sealed record QueryParameter(
    string Name,
    object Value,
    string? Type = null);
