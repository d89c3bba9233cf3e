/*
 * Immutable record of an alert for one report version and case, with first and last times and an
 * occurrence count.
 */
namespace WebRaporMotoru.Web;

internal sealed record AcceptanceAlert(
    Guid ReportId,
    string Title,
    int Version,
    string CaseName,
    string Kind,
    long FirstAt,
    long LastAt,
    int Occurrences,
    Guid LastCheckId
);
