/*
 * Immutable records model a report definition serialized with System.Text.Json: data sources bound
 * to saved queries with their columns, relations between sources, parameter lookups and
 * conditions, conditional formatting, named conditions and variables. Optional members default to
 * null, so constructor calls can leave them out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportRunningField(
    string Id,
    string Name,
    string DataSourceId,
    ReportRunningFunction Function,
    string? Column = null,
    string? ResetGroupId = null
);

/// <summary>
/// Record equality compares the Fields dictionary by reference, so two bindings with the same
/// mappings held in separate dictionaries are not equal.
/// </summary>
public sealed record SharedDatasetBinding(
    Guid Id,
    int Version,
    Dictionary<string, string> Fields
);

/// <summary>
/// Record equality compares the Columns array and ParameterBindings by reference, not by their
/// contents.
/// </summary>
public sealed record ReportDataSource(
    string Id,
    Guid SavedQueryId,
    ReportColumnDefinition[] Columns,
    Dictionary<string, string>? ParameterBindings = null,
    string? Label = null,
    // Paylaşılan dataset bağlantısı — sorgu dökümanda kopyalanmaz; kaynağa sadece bu referans girer.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SharedDatasetBinding? SharedDataset = null
);

public sealed record ReportRelation(
    string MasterSourceId,
    string MasterColumn,
    string DetailSourceId,
    string DetailColumn
);

public sealed record ReportParameterLookup(
    Guid SavedQueryId,
    string ValueColumn,
    string LabelColumn
);

public sealed record ReportParameterCondition(
    string Controller,
    string EqualsValue,
    bool Required = false
);

public sealed record ReportLinkMapping(
    string Column,
    string TargetParameter
);

public sealed record ReportColumnDefinition(
    string Name,
    ReportValueType Type,
    string? QueryColumn,
    string? Expression
)
{
    /// <summary>
    /// Defaults to General when an object initializer leaves it unset.
    /// </summary>
    public ReportTextFormat DefaultFormat { get; init; } = ReportTextFormat.General;
    public string? XrmColumn { get; init; }
    public bool Binary { get; init; }
}

public sealed record ReportConditionalFormat(
    string? Condition,
    bool Hide,
    string? TextColor,
    string? FillColor,
    string? ConditionId = null
);

public sealed record ReportGridCellRule(
    string? Condition,
    string? ConditionId,
    bool Hide,
    string? TextColor,
    string? FillColor,
    bool? Bold,
    bool? Italic,
    Guid? StyleId
)
{
    /// <summary>
    /// System.Text.Json skips this internal property by default, so a resolved style is not written
    /// to or read from JSON.
    /// </summary>
    internal ReportStyleVersion? ResolvedStyle { get; init; }
}

public sealed record ReportConditionDefinition(
    string Id,
    string Name,
    string Expression,
    string? DataSourceId
);

public sealed record ReportVariableDefinition(
    string Name,
    ReportVariableScope Scope,
    string Formula,
    string? DataSourceId,
    string? GroupId
);
