/*
 * Immutable filter criteria: an optional report and version, a state, and a from-until range.
 */
namespace WebRaporMotoru.Web;

internal sealed record AcceptanceCheckFilter(
    Guid? ReportId,
    int? Version,
    string State,
    long From,
    long Until
);
