using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

/// <summary>
/// Package import/publication status DTO. ActiveVersion is null when that chain has no published version.
/// </summary>
internal sealed record PublicationStatus(string Code, int? ActiveVersion, IReadOnlyList<ReportVersion> Versions);

internal sealed record ReportVersion(
    int Number,
    string Title,
    DateTimeOffset PublishedAt,
    string Note,
    AcceptancePublication? Acceptance);

internal enum PublishResult
{
    Published,
    Unchanged,
    DraftChanged,
    CodeChanged,
    Missing
}

/// <summary>
/// Immutable query definition + column metadata stored alongside a report version.
/// FileRevision, QueryRevision and Dataset are left out of the JSON when null.
/// </summary>
internal sealed record PublishedQuery(
    QueryDesign Design,
    IReadOnlyList<QueryResultColumn> Columns,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? FileRevision = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? QueryRevision = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SharedDatasetSnapshot? Dataset = null);

/// <summary>
/// One published report version.
/// </summary>
internal sealed record PublishedReport(Guid ConnectionId, int Version, string Xml, JsonElement Query);

/// <summary>
/// A report that references a shared query; QueryRevision is null when no revision was recorded.
/// </summary>
internal sealed record PublishedQueryUsage(Guid ReportId, string Title, string Code, int Version, int? QueryRevision);

/// <summary>
/// One member of a package chain: Code is the object code, RootId its root report id.
/// </summary>
internal sealed record PackageChainMemberStatus(string Code, Guid RootId);

/// <summary>
/// A single shared-dataset transition to publish: the dataset now at (Id, Version), and the latest
/// already-published version, if any.
/// </summary>
internal sealed record DatasetPublicationChange(Guid Id, int Version, int? PreviousVersion);
