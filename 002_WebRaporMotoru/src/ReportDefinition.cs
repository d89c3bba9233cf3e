/*
 * Holds a whole report definition as one record with init-only properties, which are set through
 * object initializers or deserialization, with Title and Page required. All of its collection
 * properties start as empty arrays. Because it is a record, Equals and with-expressions are
 * generated for it. Array members are compared by reference, so two definitions whose arrays hold
 * equal contents are still unequal.
 */
namespace WebRaporMotoru;

public sealed record ReportDefinition
{
    /// <summary>
    /// Both required members must be set in every object initializer, or the compiler rejects the
    /// construction.
    /// </summary>
    public required string Title { get; init; }
    public required ReportPage Page { get; init; }
    public bool VisibleTotalsOnly { get; init; }
    public bool ExcelVisibleDetailsOnly { get; init; }
    /// <summary>
    /// Culture falls back to the tr-TR culture name when not set.
    /// </summary>
    public string Culture { get; init; } = "tr-TR";
    /// <summary>
    /// Each array property defaults to Array.Empty, a shared empty instance, so an unset collection
    /// is empty rather than null.
    /// </summary>
    public ReportPage[] AdditionalPages { get; init; } = Array.Empty<ReportPage>();
    public ReportPage[] SubreportPages { get; init; } = Array.Empty<ReportPage>();
    public ReportDataSource[] DataSources { get; init; } = Array.Empty<ReportDataSource>();
    public ReportRelation[] Relations { get; init; } = Array.Empty<ReportRelation>();
    public ReportParameterDefinition[] Parameters { get; init; } = Array.Empty<ReportParameterDefinition>();
    /// <summary>
    /// Only these two properties carry this attribute, so only they are left out of serialized JSON
    /// when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReportInvoiceLink? InvoiceLink { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReportGroupLink? GroupLink { get; init; }
    public ReportConditionDefinition[] Conditions { get; init; } = Array.Empty<ReportConditionDefinition>();
    public ReportVisualEvent[] Events { get; init; } = Array.Empty<ReportVisualEvent>();
    public ReportBaseTemplate? BaseTemplate { get; init; }
    public ReportVariableDefinition[] Variables { get; init; } = Array.Empty<ReportVariableDefinition>();
    public ReportRunningField[] RunningFields { get; init; } = Array.Empty<ReportRunningField>();
    public ReportFilterProfile[] FilterProfiles { get; init; } = Array.Empty<ReportFilterProfile>();
    public string? DefaultFilterProfileId { get; init; }
    public ReportOutputProfile[] OutputProfiles { get; init; } = Array.Empty<ReportOutputProfile>();
    public string? DefaultOutputProfileId { get; init; }
    public ReportOutputColumnLayout OutputColumnLayout { get; init; }
    public ReportGroupDefinition[] Groups { get; init; } = Array.Empty<ReportGroupDefinition>();
    public ReportSortDefinition[] Sort { get; init; } = Array.Empty<ReportSortDefinition>();
    public ReportResource[] Resources { get; init; } = Array.Empty<ReportResource>();
    public ReportFontFace[] Fonts { get; init; } = Array.Empty<ReportFontFace>();
    public ReportChartThemeDefinition[] ChartThemes { get; init; } = Array.Empty<ReportChartThemeDefinition>();
    public ReportStyleVersion[] Styles { get; init; } = Array.Empty<ReportStyleVersion>();
    public ReportComponentPlacement[] Components { get; init; } = Array.Empty<ReportComponentPlacement>();
    /// <summary>
    /// Excel and OutputColumnLayout have no initializer, so when unset they hold their type's
    /// default value.
    /// </summary>
    public ReportExcelProfile Excel { get; init; }
    public ReportExcelProfile[] AdditionalExcel { get; init; } = Array.Empty<ReportExcelProfile>();

}
