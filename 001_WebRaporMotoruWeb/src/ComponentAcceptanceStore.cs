/*
 * Declares immutable records that group reports into a batch tied to one item version, each member
 * keeping its source version, XML and snapshot.
 */
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed record ComponentComparison(Guid ReportId, string Title, PublicationComparisonResult Result, string[] Errors);

/// <summary>
/// ToVersion defaults to null, so a member can be built without a target version.
/// </summary>
internal sealed record ComponentBatchMember(Guid ConnectionId, Guid ReportId, string Title, string Code, int FromVersion, string Xml, string Snapshot, Guid? SuiteRevision, AcceptanceVersionBaseline Baseline, int? ToVersion = null);

/// <summary>
/// The publish and rollback fields default to null, so a batch can be created from comparison data
/// alone.
/// </summary>
internal sealed record ComponentBatch(
    Guid Id,
    string Kind,
    Guid ItemId,
    int ItemVersion,
    string ItemDigest,
    ComponentBatchMember[] Reports,
    DateTimeOffset ComparedAt,
    string ComparedBy,
    DateTimeOffset? PublishedAt = null,
    string? Publisher = null,
    DateTimeOffset? RolledBackAt = null,
    string? RolledBackBy = null);
