/*
 * Immutable report-definition records: dynamic-column settings, band events, template slots, base
 * templates, and a table object that binds a data source to columns.
 */
namespace WebRaporMotoru;

/// <summary>
/// Descending and CompactHeaders default to false, so callers may pass only the first four values.
/// </summary>
public sealed record ReportDynamicColumns(
    string Column,
    ReportDynamicAxis Axis,
    ReportDynamicMeasure[] Measures,
    string GrandTotalColumn,
    bool Descending = false,
    bool CompactHeaders = false);

public sealed record ReportVisualEvent(
    ReportEventTrigger Trigger,
    string BandId,
    string Condition,
    ReportEventAction Action,
    string Target,
    string? Value = null);

public sealed record ReportTemplateSlot(
    string ObjectId,
    string? Text = null,
    string? ResourceId = null);

public sealed record ReportBaseTemplate(
    Guid Id,
    int Version,
    string Name,
    ReportBand[] Bands,
    ReportResource[] Resources,
    string[] Slots,
    ReportTemplateSlot[] Overrides);

/// <summary>
/// An initializer must set DataSourceId and Columns; otherwise the header shows, text is 9 pt and
/// Headings starts empty.
/// </summary>
public sealed record ReportTableObject : ReportObject
{
    public required string DataSourceId { get; init; }
    public required ReportTableColumn[] Columns { get; init; }
    public bool ShowHeader { get; init; } = true;
    public decimal FontSizePt { get; init; } = 9;
    public string AlternateFill { get; init; }
    public ReportTableHeading[] Headings { get; init; } = [];
    public ReportCellGrid Grid { get; init; }
    public ReportDynamicColumns DynamicColumns { get; init; }
}
