/*
 * Manages weekly or daily scheduled runs of one published report: it validates and stores schedule
 * definitions, builds a one-week calendar for display, and hands due schedules to the job store
 * for rendering. All times are Unix milliseconds in UTC, and the provider's local time zone turns
 * them into wall-clock days and run times. NextRun and ResolveLocal are the shared core. They turn
 * a weekday and time into the next instant strictly after a given moment, and they handle clock
 * gaps and repeats. DispatchNextAsync is meant to be called repeatedly and handles at most one due
 * schedule per call.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace WebRaporMotoru.Web;

internal sealed record ReportScheduleList(
    string TimeZone,
    ReportSchedule[] Schedules,
    DateOnly From,
    ScheduleCalendarEntry[] Calendar,
    ScheduledOutput[] Alerts,
    RecipientGroupOption[] RecipientGroups);

internal sealed record ScheduleEnabledRequest(bool? Enabled);

internal sealed class ReportSchedules(
    ReportJobStore store,
    ReportPublicationStore publications,
    PublishedReportRendering rendering,
    OfficePilot pilot,
    TimeProvider clock,
    ILogger<ReportSchedules> log,
    XrmOfficeAccess xrm,
    IXrmReportSource xrmSource)
{
    /// <summary>
    /// Publication code used both to load the active published report and to prepare its render
    /// plan.
    /// </summary>
    public const string Code = "siparis-listesi";

    /// <summary>
    /// Length of the look-back window for failed scheduled outputs in List.
    /// </summary>
    public static readonly TimeSpan ActivityRetention = TimeSpan.FromDays(30);

    private TimeZoneInfo Zone => clock.LocalTimeZone;

    private long Now => clock.GetUtcNow().ToUnixTimeMilliseconds();

    public ReportScheduleList List(string actor, DateOnly? from = null)
    {
        // Reports the zone as an IANA id when the provider's id converts from a Windows id,
        // otherwise as the id unchanged.
        var zone = TimeZoneInfo.TryConvertWindowsIdToIanaId(
            Zone.Id,
            out var iana)
            ? iana
            : Zone.Id;
        var schedules = store.ListSchedules(actor);
        var today = LocalDay(Now);
        // Steps back to Monday of the current local week, for example Sunday gives (7 + 0 - 1) % 7
        // = 6 days back and Wednesday gives 2.
        var monday = today.AddDays(-((7 + (int)today.DayOfWeek - 1) % 7));
        var window = from ?? monday;
        // The window spans seven local days converted to UTC milliseconds, so a week with a
        // daylight-saving change is not exactly 7 × 24 hours long.
        var start = Resolve(window.ToDateTime(TimeOnly.MinValue));
        var end = Resolve(window.AddDays(7).ToDateTime(TimeOnly.MinValue));
        // Outputs already recorded for the window are keyed by schedule and due time, and they
        // take priority over projected runs added below. When several outputs share a key, the
        // first one supplies the entry's metadata and all of them are attached.
        var planned = store.ReadScheduledOutputs(
                actor,
                start,
                end,
                failuresOnly: false)
            .GroupBy(output => (output.ScheduleId, output.Due))
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var output = group.First();
                    return new ScheduleCalendarEntry(
                        output.ScheduleId,
                        output.ProfileName,
                        output.Actor,
                        output.Due,
                        LocalDay(output.Due),
                        output.Version,
                        false,
                        group.ToArray());
                });
        var now = Now;
        foreach (var schedule in schedules.Where(schedule => schedule.Enabled))
        {
            // A stale NextRunAt is replaced by the first occurrence at or after start, because
            // NextRun returns a time strictly after its argument, so start - 1 keeps an occurrence
            // exactly at start.
            var occurrence = schedule.NextRunAt < start
                ? NextRun(schedule.Weekday, schedule.Time, start - 1)
                : schedule.NextRunAt;
            while (occurrence < end)
            {
                // TryAdd leaves a recorded entry in place, so only runs with no output yet are
                // projected. The flag marks projected times that are already past.
                planned.TryAdd(
                    (schedule.Id, occurrence),
                    new ScheduleCalendarEntry(
                        schedule.Id,
                        schedule.ProfileName,
                        schedule.Actor,
                        occurrence,
                        LocalDay(occurrence),
                        null,
                        occurrence <= now,
                        []));
                // Feeding the occurrence back in yields the next one, since NextRun needs a
                // strictly later time.
                occurrence = NextRun(schedule.Weekday, schedule.Time, occurrence);
            }
        }

        // Alerts cover the last 30 days with no upper bound, and hold only failed outputs.
        var alertFrom = (clock.GetUtcNow() - ActivityRetention).ToUnixTimeMilliseconds();
        var alerts = store.ReadScheduledOutputs(
            actor,
            alertFrom,
            long.MaxValue,
            failuresOnly: true);
        // Calendar entries are sorted by due time, with profile name breaking ties for runs at the
        // same instant.
        var calendar = planned.Values
            .OrderBy(entry => entry.Due)
            .ThenBy(entry => entry.ProfileName)
            .ToArray();
        var groups = store.ListRecipientGroups()
            .Select(group => new RecipientGroupOption(group.Id, group.Name))
            .ToArray();
        return new(
            zone,
            schedules,
            window,
            calendar,
            alerts.OrderByDescending(item => item.Due).ToArray(),
            groups);
    }

    public ReportSchedule? Find(string actor, Guid id)
        => store.FindSchedule(actor, id);

    /// <summary>
    /// Seeds a new enabled schedule with a fresh id and the caller as actor. ValidateAsync then
    /// fills in the profile, timing, first run and recipient group before the store saves it.
    /// </summary>
    public async Task<ReportSchedule> CreateAsync(
        string actor,
        ReportScheduleRequest request,
        CancellationToken cancellation)
        => store.CreateSchedule(
            actor,
            await ValidateAsync(
                new(
                    Guid.NewGuid(),
                    "",
                    "",
                    null,
                    default,
                    0,
                    true,
                    0,
                    actor,
                    null),
                request,
                cancellation));

    public async Task<ReportSchedule> EditAsync(
        string actor,
        ReportSchedule schedule,
        ReportScheduleRequest request,
        CancellationToken cancellation)
        => store.EditSchedule(actor, await ValidateAsync(schedule, request, cancellation));

    private async Task<ReportSchedule> ValidateAsync(
        ReportSchedule schedule,
        ReportScheduleRequest request,
        CancellationToken cancellation)
    {
        // The equality test rejects both mismatches: a weekly request without a weekday and a
        // daily request with one. Weekday uses DayOfWeek numbering (0 is Sunday), and time must be
        // 24-hour HH:mm.
        if (request.Frequency is not ("daily" or "weekly")
            || (request.Frequency == "weekly") == (request.Weekday is null)
            || request.Weekday is < 0 or > 6
            || !TimeOnly.TryParseExact(
                request.Time,
                "HH:mm",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
            throw new InvalidDataException("Günlük saat veya haftanın günü ve saatini seçin.");
        var published = await publications.ReadActiveAsync(Code, cancellation)
            ?? throw new InvalidDataException("Sipariş Listesi yayımlanmamış.");
        var document = ReportXml.Read(published.Xml);
        // SingleOrDefault needs the profile id to match at most one profile in the active
        // published report.
        var profile = document.FilterProfiles.SingleOrDefault(profile
            => profile.Id == request.ProfileId)
            ?? throw new InvalidDataException("Yayımlanmış bir filtre profili seçin.");
        if (request.RecipientGroupId is { } groupId
            && !store.RecipientGroupExists(groupId))
            throw new InvalidDataException("Kayıtlı bir alıcı grubu seçin.");
        // When XRM office access is on, email delivery through recipient groups is refused.
        if (xrm.Enabled && request.RecipientGroupId is not null)
            throw new InvalidDataException("XRM zamanlamalarında e-posta teslimatı kapalı.");
        var next = NextRun(request.Weekday, time, Now);
        // Runs as a dry run so that a profile missing required parameter values is rejected when
        // it is saved. The plan itself is discarded.
        Prepare(profile.Id, published, next, XrmOfficeAccess.UserId(schedule.Actor ?? ""));
        cancellation.ThrowIfCancellationRequested();
        return schedule with
        {
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            Weekday = request.Weekday,
            Time = time,
            NextRunAt = next,
            RecipientGroupId = request.RecipientGroupId
        };
    }

    /// <summary>
    /// Recomputes the next run from the current time whether the schedule is being enabled or
    /// disabled, so a re-enabled schedule does not fire for occurrences it missed.
    /// </summary>
    public ReportSchedule? SetEnabled(string actor, Guid id, bool enabled)
    {
        var schedule = store.FindSchedule(actor, id);
        return schedule is null
            ? null
            : store.SetScheduleEnabled(
                actor,
                id,
                enabled,
                NextRun(schedule.Weekday, schedule.Time, Now));
    }

    /// <summary>
    /// Returns false when nothing is due, when permissions cannot be read, or when the queue is
    /// full, so callers can stop polling for now. A schedule whose actor lost access is disabled
    /// and counts as handled.
    /// </summary>
    public async Task<bool> DispatchNextAsync(CancellationToken cancellation)
    {
        var now = Now;
        var entry = store.DueSchedule(now);
        if (entry is null) return false;
        try
        {
            var xrmUser = XrmOfficeAccess.UserId(entry.Actor);
            // In XRM mode the actor needs an XRM user id, no recipient group, and read access.
            // Otherwise the actor must have no XRM id and be allowed to render by the pilot.
            var canDispatch = xrm.Enabled
                ? xrmUser is { } userId
                    && entry.Schedule.RecipientGroupId is null
                    && await xrmSource.CanReadAsync(userId, [], [], cancellation)
                : xrmUser is null && pilot.CanRender(entry.Actor);
            if (!canDispatch)
            {
                // NextRunAt is kept unchanged so the schedule resumes from the same due time if it
                // is re-enabled through the store.
                store.SetScheduleEnabled(
                    entry.Actor,
                    entry.Schedule.Id,
                    false,
                    entry.Schedule.NextRunAt);
                return true;
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException or SqlException)
        {
            // Only the exception type is logged. The schedule stays due and is retried on a later
            // call.
            log.LogWarning(
                "Zamanlanmış rapor için ofis yetkileri okunamadı ({Failure}).",
                error.GetType().Name);
            return false;
        }
        var schedule = entry.Schedule;
        // Backpressure: with more than 14 queued jobs the due schedule is left untouched for a
        // later call.
        if (store.Queued() > 14) return false;
        var published = await publications.ReadActiveAsync(Code, cancellation);
        var due = schedule.NextRunAt;
        // The next run follows the missed due time rather than the current time, so after downtime
        // the occurrences are dispatched one per call.
        var next = NextRun(schedule.Weekday, schedule.Time, due);
        PublishedRenderPlan? plan = null;
        string? failure = null;
        try
        {
            if (published is null)
                throw new InvalidDataException("Sipariş Listesi yayımlanmamış.");
            plan = Prepare(
                schedule.ProfileId,
                published,
                due,
                XrmOfficeAccess.UserId(entry.Actor));
        }
        catch (Exception error) when (error is InvalidDataException or QueryDesignException)
        {
            // Preparation errors are recorded with the dispatch as a failure message with no plan,
            // rather than aborting it. Version 0 stands in when nothing is published.
            failure = error.Message;
        }
        cancellation.ThrowIfCancellationRequested();
        return store.DispatchSchedule(entry, next, now, published?.Version ?? 0, plan, failure);
    }

    private PublishedRenderPlan Prepare(
        string profile,
        PublishedReport published,
        long due,
        int? xrmUserId)
    {
        // The report date passed to rendering is the local calendar day of the due instant, not of
        // the dispatch time.
        var plan = rendering.Prepare(
            Code,
            published,
            new PrintReportRequest(
                SiparisId: null,
                Parameters: null,
                FilterProfileId: profile),
            LocalDay(due),
            xrmUserId,
            null);
        var parameters = plan.Request.Parameters;
        // Every required document parameter must end up with a non-null value after the profile is
        // applied. The error names the parameter's label, or its name when it has no label.
        foreach (var parameter in plan.Request.Document.Parameters.Where(parameter
            => parameter.Required))
            if (!parameters.TryGetValue(parameter.Name, out var value)
                || value.ValueKind == JsonValueKind.Null)
                throw new InvalidDataException(
                    "Filtre profilinde "
                    + (parameter.Label ?? parameter.Name) + " için değer belirleyin.");
        return plan;
    }

    private DateOnly LocalDay(long instant)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(instant),
            Zone).DateTime);

    private long NextRun(int? weekday, TimeOnly time, long after)
        => NextRun(Zone, weekday, time, after);

    internal static long NextRun(
        TimeZoneInfo zone,
        int? weekday,
        TimeOnly time,
        long after)
    {
        // Example: weekly Monday (1) at 09:00 after a Wednesday (3) 10:00 local time moves (1 - 3
        // + 7) % 7 = 5 days to the next Monday. If the moment is exactly Monday 09:00, the
        // candidate is not later, so 7 days are added.
        var day = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(after),
            zone).Date;
        if (weekday is { } target) day = day.AddDays((target - (int)day.DayOfWeek + 7) % 7);
        var candidate = ResolveLocal(zone, day.Add(time.ToTimeSpan()));
        return candidate > after
            ? candidate
            : ResolveLocal(
                zone,
                day.AddDays(weekday is null ? 1 : 7).Add(time.ToTimeSpan()));
    }

    private long Resolve(DateTime local) => ResolveLocal(Zone, local);

    /// <summary>
    /// Converts a local wall-clock time to Unix milliseconds. A time inside a spring-forward gap
    /// moves forward minute by minute to the first valid minute, for example 02:30 in a 02:00–03:00
    /// gap becomes 03:00. For a repeated fall-back time, the largest offset picks the earlier of
    /// the two instants.
    /// </summary>
    internal static long ResolveLocal(TimeZoneInfo zone, DateTime local)
    {
        while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
        var offset = zone.IsAmbiguousTime(local)
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUnixTimeMilliseconds();
    }
}
