/*
 * Immutable records for a report package event: actor, action, status, package hash, each report's
 * previous and active versions, and optional acceptance-run evidence.
 */
using System;

namespace WebRaporMotoru.Web;

internal sealed record PackageAuditReport(Guid ReportId, string Title, string Code, int? PreviousVersion, int? ActiveVersion);
/// <summary>
/// Acceptance is optional and defaults to null, so callers may omit it.
/// </summary>
internal sealed record ReportPackageEvent(long Id, string Actor, string Action, int Status, string? KeyId, Guid? ConnectionId, Guid? BatchId, string? Reason, string At, string PackageHash, PackageAuditReport[] Reports, PackageAcceptanceEvidence? Acceptance = null);
internal sealed record PackageInstallation(Guid Id, string Name);
/// <summary>
/// FailedReport defaults to null when not given.
/// </summary>
internal sealed record PackageAcceptanceEvidence(
    Guid RunId,
    string Scenario,
    string Result,
    bool Draft,
    DateTimeOffset CheckedAt,
    PackageAcceptanceStep[] Steps,
    string? FailedReport = null);
