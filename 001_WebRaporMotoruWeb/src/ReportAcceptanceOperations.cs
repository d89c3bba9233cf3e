/*
 * Runs scheduled and manual acceptance checks for published reports and serves their history over
 * HTTP. The endpoints validate input, hand persistence to the store, and let Respond turn
 * validation and conflict exceptions into 400 and 409 problems. RunAsync is a polling loop: while
 * the license allows starting, it moves due schedules into the queue, then claims one queued check
 * when no foreground work is waiting. It evaluates that check case by case, holding a report lease
 * from the pilot for each case, and records the result. Retention, alerts and filter bounds share
 * a 30-day cutoff taken from the injected clock.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed class ReportAcceptanceOperations(
    ReportAcceptanceOperationsStore store,
    ReportAcceptanceEvaluator evaluator,
    OfficePilot pilot,
    TimeProvider clock,
    ILogger<ReportAcceptanceOperations> log)
{
    /// <summary>
    /// Schedule times and date filters are read in this zone; the lookup throws during type
    /// initialization if the host lacks this time zone ID.
    /// </summary>
    internal static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    /// <summary>
    /// The store receives this one-day window, subtracted from the current time, together with the
    /// current time when dispatching due schedules.
    /// </summary>
    private static readonly TimeSpan CatchUp = TimeSpan.FromDays(1);
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);
    private static readonly string[] States = ["queued", "running", "passed", "difference", "missing-reference", "technical-error"];
    private const int PageSize = 25;
    /// <summary>
    /// Sentinel limit that Export passes to History in place of a page size; List never uses it.
    /// </summary>
    private const int UnlimitedPageSize = -1;
    private const int MaximumDispatch = 16;
    private long Now => clock.GetUtcNow().ToUnixTimeMilliseconds();
    /// <summary>
    /// Unix milliseconds 30 days before now, shared by Purge, Alerts and the lower bound in Filter,
    /// so a from date can never reach past retention.
    /// </summary>
    private long Cutoff => (clock.GetUtcNow() - Retention).ToUnixTimeMilliseconds();
    public void Recover() => store.Recover();
    public void Purge() => store.Purge(Cutoff);

    internal static void Map(WebApplication app)
    {
        // Reads need Monitor permission; the write endpoints below additionally attach Admin and
        // licensed-run metadata.
        var group = app.MapGroup("/api/pilot/acceptance").Office(OfficePermission.Monitor);
        group.MapGet("", (Guid? reportId, int? version, string? state, DateOnly? from, DateOnly? to, int? page, ReportAcceptanceOperations operation) =>
            Respond(() => operation.List(reportId, version, state, from, to, page)));
        group.MapGet("/export", (Guid? reportId, int? version, string? state, DateOnly? from, DateOnly? to, ReportAcceptanceOperations operation) =>
            Respond(() => operation.Export(reportId, version, state, from, to)));
        group.MapPut("/{reportId:guid}/schedule", (Guid reportId, SaveAcceptanceSchedule request, ReportAcceptanceOperations operation) =>
            Respond(() => Results.Ok(operation.Save(reportId, request))))
            .Office(OfficePermission.Admin);
        // The first item of the session tuple is recorded as the actor; retry differs only by
        // passing the earlier run id as retryOf.
        group.MapPost("/{reportId:guid}/run", (Guid reportId, HttpContext http, ReportAcceptanceOperations operation) =>
            Respond(() => operation.Queue(reportId, OfficePilot.Session(http).Item1, null)))
            .Office(OfficePermission.Admin)
            .WithMetadata(new OfficeLicensedRun());
        group.MapPost("/{reportId:guid}/runs/{runId:guid}/retry", (Guid reportId, Guid runId, HttpContext http, ReportAcceptanceOperations operation) =>
            Respond(() => operation.Queue(reportId, OfficePilot.Session(http).Item1, runId)))
            .Office(OfficePermission.Admin)
            .WithMetadata(new OfficeLicensedRun());
    }

    /// <summary>
    /// Answers 202 with the new queue id; the check itself runs later in RunAsync.
    /// </summary>
    private IResult Queue(Guid reportId, string actor, Guid? retryOf) =>
        Results.Json(new { id = store.Queue(reportId, Now, actor, retryOf) }, statusCode: StatusCodes.Status202Accepted);
    private AcceptanceSchedule Save(Guid reportId, SaveAcceptanceSchedule request)
    {
        // The middle condition requires a weekday for weekly and none for daily; "09:30" parses
        // but "9:30" does not, and a missing Enabled is rejected rather than defaulted.
        if (request.Frequency is not ("daily" or "weekly") || request.Frequency == "weekly" == (request.Weekday is null) || request.Weekday is < 0 or > 6 ||
            request.Enabled is not { } enabled || request.Revision < 0 ||
            !TimeOnly.TryParseExact(request.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            throw new InvalidDataException("Günlük veya haftalık gün ve saat seçin.");
        // A null weekday produces a daily next run, computed from the current instant.
        var next = ReportSchedules.NextRun(Zone, request.Weekday, time, Now);
        return store.SaveSchedule(new(reportId, request.Weekday, time.ToString("HH:mm", CultureInfo.InvariantCulture), enabled, next, request.Revision));
    }

    private IResult List(Guid? reportId, int? version, string? state, DateOnly? from, DateOnly? to, int? page)
    {
        var filter = Filter(reportId, version, state, from, to);
        // A null page becomes 1. One extra row is fetched only to detect a further page: page 3
        // reads 26 rows at offset 50, and if 26 arrive, 25 are returned with hasMore true.
        var safePage = Math.Clamp(page ?? 1, 1, 10_000);
        var checks = store.History(filter, PageSize + 1, (safePage - 1) * PageSize);
        return Results.Ok(new
        {
            zone = Zone.Id,
            reports = store.ReadReports(),
            schedules = store.ReadSchedules(),
            history = checks.Take(PageSize),
            alerts = store.Alerts(Cutoff),
            page = safePage,
            hasMore = checks.Length > PageSize
        });
    }

    private IResult Export(Guid? reportId, int? version, string? state, DateOnly? from, DateOnly? to)
    {
        var filter = Filter(reportId, version, state, from, to);
        var checks = store.History(filter, UnlimitedPageSize, 0);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(checks.Select(check => new
        {
            id = check.Id,
            reportId = check.ReportId,
            title = check.Title,
            version = check.Version,
            dueAt = check.DueAt,
            createdAt = check.CreatedAt,
            finishedAt = check.FinishedAt,
            state = check.State,
            retryOf = check.RetryOf,
            actor = check.Actor,
            cases = check.Cases.Select(item => new
            {
                id = item.Id,
                name = item.Name,
                state = item.State,
                pdfPages = item.PdfPages,
                excelParts = item.ExcelParts,
                excelCells = item.ExcelCells,
                excelCellCount = item.ExcelCellCount,
                observation = item.Observation
            })
        }), JsonSerializerOptions.Web);
        return Results.File(bytes, "application/json", "rapor-kabul-gecmisi.json");
    }

    private AcceptanceCheckFilter Filter(Guid? reportId, int? version, string? state, DateOnly? from, DateOnly? to)
    {
        // The to year stays below 9999 because of AddDays(1) below, which would overflow past
        // 9999-12-31; from after to is rejected.
        if (version is < 1 || state is not (null or "queued" or "running" or "passed" or "difference" or "missing-reference" or "technical-error") ||
            from is { Year: < 1970 } || to is { Year: < 1970 or >= 9999 } || from is { } start && to is { } end && start > end)
            throw new InvalidDataException("Geçerli bir tarih aralığı, sürüm ve durum seçin.");
        // From maps to local midnight of that day, but never earlier than the retention cutoff; to
        // maps to the local midnight that ends its day, so that whole day is covered.
        var since = from is { } day ? Math.Max(Cutoff, ReportSchedules.ResolveLocal(Zone, day.ToDateTime(TimeOnly.MinValue))) : Cutoff;
        var until = to is { } lastDay ? ReportSchedules.ResolveLocal(Zone, lastDay.AddDays(1).ToDateTime(TimeOnly.MinValue)) : long.MaxValue;
        return new(reportId, version, state, since, until);
    }

    /// <summary>
    /// Other exceptions are not caught and propagate to the hosting pipeline.
    /// </summary>
    private static IResult Respond(Func<IResult> action)
    {
        try { return action(); }
        catch (InvalidDataException failure) { return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: failure.Message); }
        catch (ReportAcceptanceConflict failure) { return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: failure.Message); }
    }

    internal async Task RunAsync(Func<bool> foregroundWaiting, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // While the license cannot start a run, nothing is dispatched or claimed and the
                // loop just sleeps.
                if (pilot.License.CanStart)
                {
                    var current = Now;
                    // The loop has an empty body: it calls DispatchNext up to 16 times per pass
                    // and stops at the first false.
                    for (var count = 0; count < MaximumDispatch && !cancellation.IsCancellationRequested &&
                        store.DispatchNext(current, current - (long)CatchUp.TotalMilliseconds, NextAt); count++) ;
                    // Foreground demand is checked first so that background checks yield to it;
                    // continue skips the delay, so the next queued check is tried at once.
                    if (!foregroundWaiting() && store.HasQueued() && store.Claim() is { } work)
                    {
                        store.Finish(work.Id, await CheckAsync(work, foregroundWaiting, cancellation), Now);
                        continue;
                    }
                }
            }
            catch (SqliteException failure)
            {
                // Only the exception type name is logged before a recovery attempt; a failed
                // recovery is logged and the loop still waits and retries.
                log.LogWarning("Kabul kuyruğuna erişilemedi ({Failure}).", failure.GetType().Name);
                try { store.Recover(); }
                catch (SqliteException inner) { log.LogWarning("Kabul kuyruğu toparlanamadı ({Failure}).", inner.GetType().Name); }
            }
            // Cancellation makes this delay throw, which ends the loop by exception rather than
            // through the while condition.
            await Task.Delay(Poll, clock, cancellation);
        }
    }

    private async Task<AcceptanceCheckResult> CheckAsync(AcceptanceCheckWork work, Func<bool> foregroundWaiting, CancellationToken cancellation)
    {
        // Without a baseline, no query runs and the check ends with no cases.
        if (work.Baseline is not { } baseline) return new("missing-reference", []);
        try
        {
            var document = ReportXml.Read(work.Xml);
            var queries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(work.Queries, JsonSerializerOptions.Web)!;
            var cases = new List<AcceptanceCheckCase>();
            foreach (var item in baseline.Cases)
            {
                // Each case waits for its own lease, and the lease is released at the end of that
                // iteration.
                using var turn = await AcquireAsync(foregroundWaiting, cancellation);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // Each case gets two minutes; the catch filter treats only this timeout as a case
                // failure, so host cancellation still propagates.
                linked.CancelAfter(TimeSpan.FromMinutes(2));
                AcceptanceCaseResult result;
                try { result = await evaluator.CheckAsync(work.ConnectionId, document, queries, item, baseline.References.GetValueOrDefault(item.Id), linked.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested && linked.IsCancellationRequested)
                {
                    cases.Add(new(item.Id, item.Name, "technical-error", ["PDF ve Excel denetimi zaman aşımına uğradı."], [], [], [], 0, null));
                    continue;
                }
                // A technical failure outranks a missing reference, which outranks pass or
                // difference.
                var state = result.TechnicalFailure ? "technical-error"
                    : !result.HasReference ? "missing-reference"
                    : result.Passed ? "passed" : "difference";
                cases.Add(new(item.Id, item.Name, state, result.TechnicalFailure ? ["Rapor motoru veya veri kaynağı denetimi tamamlayamadı."] : result.Errors,
                    result.ChangedPages, result.ChangedExcel, result.ExcelCells ?? [], result.ExcelCellCount ?? 0, result.Observation));
            }
            // The worst state wins in the order listed: cases passed, difference and
            // missing-reference give missing-reference, and zero cases give passed.
            var final = new[] { "technical-error", "missing-reference", "difference" }.FirstOrDefault(state => cases.Any(item => item.State == state)) ?? "passed";
            return new(final, [.. cases]);
        }
        catch (Exception failure) when (failure is not OperationCanceledException and not SqliteException)
        {
            log.LogError("Yayımlanan rapor denetlenemedi ({Failure}).", failure.GetType().Name);
            return new("technical-error", []);
        }
    }

    private async Task<System.Threading.RateLimiting.RateLimitLease> AcquireAsync(Func<bool> foregroundWaiting, CancellationToken cancellation)
    {
        while (true)
        {
            if (!foregroundWaiting())
            {
                var lease = await pilot.AcquireReportAsync(cancellation);
                // Foreground work may have arrived while waiting, so it is checked again and the
                // lease is released if so.
                if (lease.IsAcquired && !foregroundWaiting()) return lease;
                lease.Dispose();
            }
            await Task.Delay(Poll, clock, cancellation);
        }
    }

    /// <summary>
    /// DispatchNext calls this to advance a schedule; ParseExact throws if a stored time is not in
    /// HH:mm form.
    /// </summary>
    private static long NextAt(AcceptanceSchedule schedule, long after) =>
        ReportSchedules.NextRun(Zone, schedule.Weekday, TimeOnly.ParseExact(schedule.Time, "HH:mm", CultureInfo.InvariantCulture), after);
}

/// <summary>
/// NextAt holds Unix milliseconds, as produced by Now in Save.
/// </summary>
internal sealed record AcceptanceSchedule(Guid ReportId, int? Weekday, string Time, bool Enabled, long NextAt, long Revision);
