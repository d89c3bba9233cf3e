/*
 * Immutable records that together describe a report component packet: its objects, resources and
 * chart themes, what it depends on (contexts, sources, parameters, groups, styles, pages and
 * more), and an optional band list.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru.Web;

/// <summary>
/// Binary is false unless the caller sets it.
/// </summary>
internal sealed record ComponentField(string Name, ReportValueType Type, bool Binary = false);

internal sealed record ComponentSource(
    string Id,
    string Label,
    ComponentField[] Fields);

internal sealed record ComponentParameter(string Name, ReportValueType Type, string InputType);

internal sealed record ComponentDependencies(
    string[] Contexts,
    ComponentSource[] Sources,
    ComponentParameter[] Parameters,
    ReportGroupDefinition[] Groups,
    ReportVariableDefinition[] Variables,
    ReportRunningField[] RunningFields,
    ReportConditionDefinition[] Conditions,
    ReportFontFace[] Fonts,
    ReportStyleVersion[] Styles,
    ReportPage[] Pages);

internal sealed record ComponentBand(ReportBandKind Kind, int Count);

/// <summary>
/// System.Text.Json omits Bands from the output whenever it is null, which is its default value.
/// </summary>
internal sealed record ComponentPacket(
    string Format,
    int Version,
    ReportObject[] Objects,
    ReportResource[] Resources,
    ReportChartThemeDefinition[] ChartThemes,
    ComponentDependencies Dependencies,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ComponentBand[]? Bands = null);
