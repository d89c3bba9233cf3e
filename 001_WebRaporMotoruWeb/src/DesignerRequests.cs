using System.Text.Json;
using System.Data.Common;
using System.Security.Claims;
using System.Text.Json.Nodes;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Shared dictionary update request.</summary>
internal sealed record SharedDictionaryRequest(int ExpectedVersion, SharedField[] Fields);

/// <summary>
/// Update carrying the dataset version the caller expects, plus the query and dictionary versions
/// its column mapping targets.
/// </summary>
internal sealed record SharedDatasetRequest(
    int ExpectedVersion,
    string Name,
    Guid QueryId,
    int QueryVersion,
    int DictionaryVersion,
    Dictionary<string, string> Columns);

internal sealed record SharedBatchRequest(Guid[] ReportIds);

/// <summary>
/// Describes one report that uses a shared dataset, and which dataset version it uses.
/// </summary>
internal sealed record SharedDatasetUsage(
    Guid ReportId,
    string Title,
    int? PublicationVersion,
    int DatasetVersion);

/// <summary>Saved-query run history rows.</summary>
internal sealed record QueryRun(
    Guid? QueryId,
    int? Revision,
    string Actor,
    DateTimeOffset RanAt,
    long DurationMs,
    string State,
    int? Rows,
    bool Truncated);

/// <summary>
/// A design XML to import, with the mappings that point its sources at this connection's queries,
/// its columns at their query columns and its parameters at the queries' inputs.
/// </summary>
internal sealed record DesignerImportRequest(
    string? Xml,
    bool DetachBaseTemplate = false,
    Dictionary<string, Guid>? QueryMappings = null,
    Dictionary<string, Dictionary<string, string>>? ColumnMappings = null,
    Dictionary<string, Dictionary<string, string>?>? ParameterBindings = null,
    string? Title = null,
    Guid? ReportId = null,
    string? DraftRevision = null);

internal sealed record ReportChainRequest(string? Code, string? DraftRevision);

internal sealed record CompareReportDesignRequest(ReportDefinition? Document, int? Version);

internal sealed record PublishedOptionsRequest(
    string? Name,
    Dictionary<string, JsonElement>? Parameters,
    int ExpectedVersion,
    string? Search = null,
    int Page = 1,
    int PageSize = 25,
    int[]? Selected = null);
