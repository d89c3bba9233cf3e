/*
 * Records for a signed release acceptance result: a run with its archives, checks and per-target
 * outcomes, and an envelope pairing a payload with its signature and key id.
 */
namespace WebRaporMotoru.Web;

internal sealed record ReleaseAcceptanceRun(
    int SchemaVersion,
    string Kind,
    string RunId,
    string Version,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    Dictionary<string, string> Archives,
    Dictionary<string, string> Checks,
    Dictionary<string, ReleaseAcceptanceTarget> Targets);

internal sealed record ReleaseAcceptanceTarget(
    string Status,
    PackageInstallation Installation,
    ReleaseAcceptancePhase[] Phases,
    string? Failure);

internal sealed record ReleaseAcceptanceEnvelope(string KeyId, string Payload, string Signature);
