/*
 * One immutable record per scheduled output, carrying status, error text and an optional job id
 * that defaults to null.
 */
namespace WebRaporMotoru.Web;

internal sealed record ScheduledOutput(
    Guid ScheduleId,
    long Due,
    string Actor,
    string ProfileName,
    string Format,
    int Version,
    string State,
    string Error,
    Guid? JobId = null);
