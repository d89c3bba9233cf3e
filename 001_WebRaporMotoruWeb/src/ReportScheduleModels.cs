/*
 * Declares immutable records for report schedules: the schedule itself, a stored schedule paired
 * with an actor, the incoming request, and a calendar entry listing its outputs.
 */
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// As a record, two schedules with the same field values, Revision included, compare equal.
/// </summary>
internal sealed record ReportSchedule(
    Guid Id,
    string ProfileId,
    string ProfileName,
    int? Weekday,
    TimeOnly Time,
    long NextRunAt,
    bool Enabled,
    long Revision = 0,
    string? Actor = null,
    Guid? RecipientGroupId = null);

internal sealed record StoredReportSchedule(ReportSchedule Schedule, string? Actor);

/// <summary>
/// Frequency and Time are plain strings here, while ReportSchedule holds a TimeOnly and has no
/// Frequency field.
/// </summary>
internal sealed record ReportScheduleRequest(string ProfileId, string Frequency, int? Weekday, string Time, long? Revision = null, Guid? RecipientGroupId = null);

internal sealed record ScheduleCalendarEntry(
    Guid Id,
    string ProfileName,
    string? Actor,
    long Due,
    DateOnly Day,
    int? Version,
    bool Overdue,
    ScheduledOutput[] Outputs);
