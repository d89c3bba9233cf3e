/*
 * Records one chain acceptance suite (scenario, per-code references, approval data, latest run)
 * and the result of a run.
 */
using System.Text.Json;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record ChainAcceptanceSuite(
    Guid Revision, ChainScenario Scenario, Dictionary<string, ChainReference> References,
    DateTimeOffset? ApprovedAt, string? ApprovedBy, ChainAcceptanceRun Run,
    bool ImportedReferencePending = false);

internal sealed record ChainAcceptanceRun(
    Guid Id, Guid? BatchId, string Actor, DateTimeOffset CheckedAt,
    ChainAcceptancePin[] Pins, ChainAcceptanceStep[] Steps, string? Error,
    string? FailedReport = null)
{
    /// <summary>
    /// Complete requires no error and one step for every pinned member.
    /// </summary>
    public bool Complete => Error is null && Steps.Length == Pins.Length;
    /// <summary>
    /// Passed additionally requires every step to pass.
    /// </summary>
    public bool Passed => Complete && Steps.All(step => step.Passed);
}
