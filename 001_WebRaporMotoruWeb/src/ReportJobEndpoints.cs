/*
 * Exposes HTTP endpoints under a per-report-code jobs route that queue report renders, list and
 * inspect the caller's jobs, cancel or retry them, and download or explore their finished output.
 * Job lookups go through Find, which asks ReportJobs for the job by session user, report code and
 * id, so a job that comes back null reads as not found. StartAsync validates the format, an
 * optional Idempotency-Key, the license and the active publication. It then may rewrite the
 * request from a completed source job's action or link data before it prepares, pins and enqueues
 * a render plan. Missing and QueueFull supply the shared 404 and 429 responses.
 */
namespace WebRaporMotoru.Web;

internal static class ReportJobEndpoints
{
    /// <summary>
    /// GetLink fills both members from OpenReportLinkAsync results that may be null, so every
    /// reader treats Link and GroupLink as possibly absent.
    /// </summary>
    private sealed record OwnedLink(ReportLinkResult Link, ReportLinkResult GroupLink);

    public static void Map(WebApplication app)
    {
        // Every route below shares the {code} segment and the Office render permission applied to
        // this group.
        RouteGroupBuilder group = app.MapGroup("/api/v1/reports/{code}/jobs").Office(OfficePermission.Render);
        group.MapPost("", StartAsync);
        group.MapGet("", List);
        // Find returns null for an unknown job or one not returned for this user and code, which
        // becomes the shared 404.
        group.MapGet("/{id:guid}", static (string code, Guid id, HttpContext http, ReportJobs jobs) =>
            Find(code, id, http, jobs) is { } status ? Results.Ok(status) : Missing());
        // CancelAsync returning null is reported as the same 404 as an unknown job.
        group.MapPost("/{id:guid}/cancel", static async (string code, Guid id, HttpContext http, ReportJobs jobs) =>
            await jobs.CancelAsync(OfficePilot.Session(http).User, code, id) is { } status
                ? Results.Ok(status)
                : Missing());
        // Only the retry route carries OfficeLicensedRun metadata; StartAsync checks the license
        // itself through OfficeLicense.CanStart.
        group.MapPost("/{id:guid}/retry", Retry).WithMetadata(new OfficeLicensedRun());
        group.MapGet("/{id:guid}/result", ResultAsync);
        group.MapGet("/{id:guid}/matrix", MatrixAsync);
        // When the source job passes GetLink's checks but has no direct link, the response is an
        // empty array rather than a 404.
        group.MapGet("/{id:guid}/invoice-links", async static (string code, Guid id, HttpContext http,
            ReportJobs jobs, CancellationToken cancellation) =>
                await GetLink(code, id, http, jobs, cancellation) is { } owned
                    ? Results.Ok(owned.Link?.Values ?? [])
                    : Missing());
        // The response combines both public link shapes with the job's action entries; GetLink's
        // checks have already run before OpenActionsAsync is called here.
        group.MapGet("/{id:guid}/report-link", async static (string code, Guid id, HttpContext http,
            ReportJobs jobs, CancellationToken cancellation) =>
                await GetLink(code, id, http, jobs, cancellation) is var value and not null
                    ? Results.Ok(new
                    {
                        link = PublicLink(value.Link),
                        groupLink = PublicLink(value.GroupLink),
                        actions = ((await jobs.OpenActionsAsync(id, cancellation)) ?? []).Select(static entry =>
                            new { entry.Key, entry.TargetCode, entry.Names }),
                    })
                    : Missing());
    }

    private static IResult List(string code, long? fromMs, long? untilMs, string? state, HttpContext http,
        ReportJobs jobs)
    {
        // Lifted comparisons are false when either bound is null, so open-ended ranges pass; only
        // fromMs=2000 with untilMs=1000 or equal bounds are rejected, as is any state outside the
        // listed values.
        if (fromMs >= untilMs || state is not (null or "queued" or "failed" or "reading" or "writing"
            or "rendering" or "completed" or "cancelling" or "canceled"))
        {
            return Results.Problem(statusCode: 400, detail: "Geçerli bir tarih aralığı ve iş durumu seçin.");
        }

        // The history carries the retention window so clients can tell why older jobs are absent.
        return Results.Ok(new ReportJobHistory(jobs.RetentionHours,
            jobs.List(OfficePilot.Session(http).User, code, new ReportJobFilter(fromMs, untilMs, state))));
    }

    private static IResult Retry(string code, Guid id, HttpContext http, ReportJobs jobs)
    {
        string actor = OfficePilot.Session(http).User;
        // Retry returns null both when the job cannot be found and when it cannot be requeued, so
        // Find is consulted again to tell these apart.
        if (jobs.Retry(actor, code, id) is { } status)
        {
            return Results.Json(status, statusCode: StatusCodes.Status202Accepted);
        }

        // A job that is retryable yet was not requeued is treated as a full queue (429); a job
        // that is not retryable gives 409.
        return jobs.Find(actor, code, id) switch
        {
            null => Missing(),
            { CanRetry: true } => QueueFull(http),
            _ => Results.Problem(statusCode: StatusCodes.Status409Conflict,
                detail: "Bu iş yeniden çalıştırılamıyor."),
        };
    }

    private static async Task<IResult> StartAsync(string code, StartReportJob request,
        ReportPublicationStore publications, PublishedReportRendering rendering, ReportJobs jobs,
        OfficeLicense license, HttpContext http, CancellationToken cancellation)
    {
        ReportExportFormat? format = ReportExportFormat.Find(request.Format);
        if (format is null || request.Report is null)
        {
            return Results.Problem(statusCode: 400, detail: "Desteklenen bir rapor çıktı biçimi seçin.");
        }

        string actor = OfficePilot.Session(http).User;
        ReportJobRequestKey? requestKey = null;
        // The header must hold exactly one value of 1 to 128 characters drawn from ASCII letters,
        // digits, '-', '.' and '_'; two header values or an empty one give 400.
        if (http.Request.Headers.TryGetValue("Idempotency-Key", out Microsoft.Extensions.Primitives.StringValues keyValues))
        {
            if (keyValues is not [string key]
                || key is not { Length: > 0 and <= 128 } || !key.All(static character =>
                    char.IsAsciiLetterOrDigit(character)
                    || character is '-' or '.' or '_'))
            {
                return Results.Problem(statusCode: 400, detail: "Idempotency-Key geçersiz.");
            }

            // Parameters are rebuilt in ordinal key order before serializing, so requests
            // differing only in parameter order produce the same payload bytes and therefore the
            // same hash.
            StartReportJob normalized = request with
            {
                Report = request.Report with { Parameters = request.Report.Parameters?.OrderBy(
                    static pair => pair.Key, StringComparer.Ordinal).ToDictionary(
                        static pair => pair.Key, static pair => pair.Value, StringComparer.Ordinal) },
            };
            byte[] payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(normalized,
                System.Text.Json.JsonSerializerOptions.Web);
            // The request key pairs the client's key with the uppercase hex SHA-256 of the
            // normalized request, letting Replay detect the same key reused with a different body.
            requestKey = new ReportJobRequestKey(key, System.Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(payload)));
            // An idempotent retry returns its original queued job without starting another render.
            if (Replay() is { } replayed)
            {
                return replayed;
            }
        }

        // The license check comes after the replay attempt, so replaying an already queued job
        // still succeeds when new runs are no longer allowed.
        if (!license.CanStart)
        {
            return OfficeLicense.NewRunDenied();
        }

        // An invalid code skips the store read and falls through to the same 404 as an unpublished
        // one.
        PublishedReport? publication = DesignerReportEndpoints.ValidCode(code)
            ? await publications.ReadActiveAsync(code, cancellation)
            : null;
        if (publication is null)
        {
            return Results.Problem(statusCode: 404, detail: "Bu kodla yayımlanan bir rapor bulunamadı.");
        }

        // ExpectedVersion is optional; when given, it must equal the active publication's version
        // or the client gets 409.
        if (request.Report.ExpectedVersion is { } expectedVersion && publication.Version != expectedVersion)
        {
            return Results.Problem(statusCode: StatusCodes.Status409Conflict,
                detail: "Raporun etkin sürümü değişti. Önizlemeyi yeniden açın.");
        }

        try
        {
            PrintReportRequest source = request.Report;
            string[]? callbackNames = null;
            // The pattern binds before &&, so either of these two codes without a source job id
            // returns 404.
            if (code is "cari-hareketleri" or "musteri-cari-hareketleri" && source.InvoiceSourceJobId is null)
            {
                return ReportJobEndpoints.Missing();
            }

            if (request.Report.LinkedFromCode is not null && request.Report.InvoiceSourceJobId is null)
            {
                return ReportJobEndpoints.Missing();
            }

            // The action path needs a source job id and a valid source code different from this
            // code, then accepts only an action from that completed source job whose key and
            // target code both match.
            if (request.Report.ActionKey is { } actionKey)
            {
                string? actionSource = request.Report.LinkedFromCode;
                if (request.Report.InvoiceSourceJobId is not { } actionSourceId
                    || !DesignerReportEndpoints.ValidCode(actionSource) || actionSource == code)
                {
                    return ReportJobEndpoints.Missing();
                }

                ReportActionEntry[]? sourceActions = await GetActions(actionSource, actionSourceId, http, jobs,
                    cancellation);
                ReportActionEntry? action = sourceActions?.FirstOrDefault(entry => entry.Key == actionKey
                    && entry.TargetCode == code);
                if (action is null)
                {
                    return ReportJobEndpoints.Missing();
                }

                // The action is applied against this publication's parsed XML; a null result means
                // it cannot be applied and is reported as 404.
                PrintReportRequest? actionRequest = ReportActions.Apply(action, ReportXml.Read(publication.Xml),
                    source);
                if (actionRequest is null)
                {
                    return ReportJobEndpoints.Missing();
                }

                source = actionRequest;
                callbackNames = action.Names;
            }
            else if (request.Report.InvoiceSourceJobId is { } sourceJobId)
            {
                // Without LinkedFromCode the source code comes from
                // ReportLinks.LegacySource(code), and it must still be valid and differ from the
                // target code.
                string sourceCode = request.Report.LinkedFromCode ?? ReportLinks.LegacySource(code);
                if (!DesignerReportEndpoints.ValidCode(sourceCode) || sourceCode == code)
                {
                    return ReportJobEndpoints.Missing();
                }

                OwnedLink? owned = await GetLink(sourceCode, sourceJobId, http, jobs, cancellation);
                if (owned is null)
                {
                    return ReportJobEndpoints.Missing();
                }

                // The group link wins when it targets this code; otherwise the direct link is used
                // and must itself target this code, or the request gets 404.
                ReportLinkResult? link = owned.GroupLink?.TargetCode == code ? owned.GroupLink :
                    owned.Link;
                if (link?.TargetCode != code)
                {
                    return ReportJobEndpoints.Missing();
                }
                // The stored link's target parameter, names and types are checked against the
                // current publication so a changed target report gives 409 instead of a wrong
                // render.
                if (!ReportLinks.Matches(ReportXml.Read(publication.Xml),
                    link.TargetParameter, link.ParameterNames, link.ParameterTypes))
                {
                    return Results.Problem(statusCode: StatusCodes.Status409Conflict,
                        detail: "Hedef raporun parametreleri değişti.");
                }

                PrintReportRequest? linkedRequest = ReportLinks.Apply(link, source);
                if (linkedRequest is null)
                {
                    return ReportJobEndpoints.Missing();
                }

                source = linkedRequest;
                callbackNames = link.ParameterNames;
            }

            // callbackNames stays null unless an action or link rewrote the request, in which case
            // it carries that action's or link's parameter names.
            PublishedRenderPlan plan = rendering.Prepare(code, publication, source, null,
                XrmOfficeAccess.UserId(http), callbackNames);
            // ZPL output is allowed only when the plan's output profile is one of the document's
            // ZPL profiles; otherwise 422.
            if (format == ReportExportFormat.Zpl && !ReportZpl.Profiles(plan.Request.Document)
                .Contains(plan.OutputProfileId))
            {
                return Results.Problem(statusCode: StatusCodes.Status422UnprocessableEntity,
                    detail: "ZPL için tek etiketli bir rulo sayfasını seçen 203 veya 300 dpi termal çıktı profili gerekir.");
            }

            plan = await rendering.PinArchiveAsync(plan, format, cancellation);
            // Checking cancellation after pinning keeps an aborted request from enqueuing a job.
            cancellation.ThrowIfCancellationRequested();
            // When Enqueue returns null, a job already stored under the same request key, such as
            // one from a concurrent request, is replayed or rejected; without one the queue is
            // treated as full.
            if (jobs.Enqueue(actor, plan, format.Code, requestKey) is { } job)
            {
                return Results.Json(job, statusCode: StatusCodes.Status202Accepted);
            }

            return Replay() ?? QueueFull(http);
        }
        catch (InvalidDataException exception)
        {
            return Results.Problem(statusCode: StatusCodes.Status422UnprocessableEntity, detail: exception.Message);
        }
        catch (QueryDesignException exception)
        {
            return Results.Problem(statusCode: exception is QueryInputException ? 400 : 422,
                detail: exception.Message);
        }

        // Returns null when no key was sent or no job is stored for it; the same hash returns the
        // original job with 202, a different hash gives 409.
        IResult? Replay()
        {
            if (requestKey is null || jobs.FindRequest(actor, code, requestKey.Key) is not { } found)
            {
                return null;
            }

            var (existing, keyHash) = found;
            return keyHash == requestKey.Hash
                ? Results.Json(existing, statusCode: StatusCodes.Status202Accepted)
                : Results.Problem(statusCode: StatusCodes.Status409Conflict,
                    detail: "Bu istek anahtarı farklı bir rapor isteğiyle kullanılmış.");
        }
    }

    private static async Task<IResult> ResultAsync(string code, Guid id, HttpContext http, ReportJobs jobs,
        CancellationToken cancellation)
    {
        ReportJobStatus? status = Find(code, id, http, jobs);
        if (status is null)
        {
            return Missing();
        }

        // Only completed jobs can be downloaded; any other state gives 409 rather than 404.
        if (status.State != "completed")
        {
            return Results.Problem(statusCode: StatusCodes.Status409Conflict,
                detail: "Rapor dosyası indirilmeye hazır değil.");
        }

        ReportExportFormat? format = ReportExportFormat.Find(status.Format);
        if (format is null)
        {
            return Missing();
        }

        // Requests that carry an XRM user id must also pass CanOpenXrmResultAsync, and a denial
        // looks like a missing job.
        if (XrmOfficeAccess.UserId(http) is { } xrmUserId
            && !await jobs.CanOpenXrmResultAsync(xrmUserId, id, cancellation))
        {
            return Missing();
        }

        bool preview = format == ReportExportFormat.Pdf
            && http.Request.Headers.Accept == "application/json";
        bool htmlPreview = format == ReportExportFormat.Pdf && http.Request.Headers.Accept == "text/html";
        Stream? stream = jobs.OpenResult(id, preview, htmlPreview);
        if (stream is null)
        {
            return Missing();
        }

        if (htmlPreview)
        {
            // The HTML preview allows only inline styles and data: images and fonts, blocks all
            // other loading, allows framing only from the same origin, and is never cached.
            http.Response.Headers.ContentSecurityPolicy =
                "default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:; frame-ancestors 'self'";
            http.Response.Headers.CacheControl = "no-store, private";
            http.Response.Headers.XContentTypeOptions = "nosniff";
            return Results.File(stream, "text/html; charset=utf-8");
        }

        // Archive outputs are hashed in full and compared with the stored lowercase hex digest;
        // the stream must be seekable because it is rewound to position 0 before being sent.
        if (format.IsArchive)
        {
            try
            {
                string hash = System.Convert.ToHexString(await System.Security.Cryptography.SHA256
                    .HashDataAsync(stream, cancellation)).ToLowerInvariant();
                if (hash != status.Sha256)
                {
                    await stream.DisposeAsync();
                    return Results.Problem(statusCode: StatusCodes.Status409Conflict,
                        detail: "Arşiv dosyasının bütünlüğü doğrulanamadı.");
                }

                stream.Position = 0;
                http.Response.Headers["X-Report-File-SHA256"] = hash;
            }
            catch
            {
                await stream.DisposeAsync();
                throw;
            }
        }

        // Version and job id headers use invariant formatting so clients parse them the same way
        // everywhere.
        http.Response.Headers["X-Report-Version"] = status.Version.ToString(System.Globalization.CultureInfo
            .InvariantCulture);
        http.Response.Headers["X-Report-Job-Id"] = id.ToString("D");
        // JSON previews are sent without a download name; other outputs are named as the report
        // code followed by the format's extension.
        return Results.File(stream, preview ? "application/json" : format.ContentType,
            preview ? null : code + format.Extension);
    }

    private static ReportJobStatus? Find(string code, Guid id, HttpContext http, ReportJobs jobs) =>
        jobs.Find(OfficePilot.Session(http).User, code, id);

    /// <summary>
    /// A null link stays null so clients can tell an absent direct or group link apart from an
    /// empty one.
    /// </summary>
    private static object? PublicLink(ReportLinkResult? link) => link is null ? null : new
    {
        code = link.TargetCode,
        parameter = link.TargetParameter,
        values = link.Values,
        names = link.ParameterNames,
        hasRowLinks = link.HasRowLinks,
    };

    private static async Task<ReportActionEntry[]?> GetActions(string code, Guid id, HttpContext http,
        ReportJobs jobs, CancellationToken cancellation)
    {
        // Actions are served only from completed PDF jobs found for this user and code, with the
        // XRM access check added when the request carries an XRM user id.
        if (Find(code, id, http, jobs) is not { State: "completed", Format: "pdf" }
            || (XrmOfficeAccess.UserId(http) is { } xrmUserId
                && !await jobs.CanOpenXrmResultAsync(xrmUserId, id, cancellation)))
        {
            return null;
        }

        return await jobs.OpenActionsAsync(id, cancellation);
    }

    private static async Task<OwnedLink?> GetLink(string code, Guid id, HttpContext http, ReportJobs jobs,
        CancellationToken cancellation)
    {
        if (Find(code, id, http, jobs) is not { State: "completed", Format: "pdf" }
            || (XrmOfficeAccess.UserId(http) is { } xrmUserId
                && !await jobs.CanOpenXrmResultAsync(xrmUserId, id, cancellation)))
        {
            return null;
        }

        // The false and true flags read the direct and group links respectively; both reads happen
        // even if the first returns null.
        ReportLinkResult? direct = await jobs.OpenReportLinkAsync(code, id, cancellation, false);
        ReportLinkResult? group = await jobs.OpenReportLinkAsync(code, id, cancellation, true);
        return new OwnedLink(direct, group);
    }

    private static async Task<IResult> MatrixAsync(string code, Guid id, string? matrixId, string? cell,
        int? page, HttpContext http, ReportJobs jobs, CancellationToken cancellation)
    {
        // The same completed-PDF and XRM access gate as GetLink and GetActions applies before any
        // matrix data is read.
        if (Find(code, id, http, jobs) is not { State: "completed", Format: "pdf" }
            || (XrmOfficeAccess.UserId(http) is { } xrmUserId
                && !await jobs.CanOpenXrmResultAsync(xrmUserId, id, cancellation)))
        {
            return Missing();
        }

        ReportMatrixResult[]? matrices = await jobs.OpenMatricesAsync(id, cancellation);
        // Without matrixId and cell the endpoint lists matrix views, returning an empty array when
        // none are stored.
        if (matrixId is null && cell is null)
        {
            return Results.Ok(matrices?.Select(static matrix => matrix.View) ?? []);
        }

        // Cell lookups need both values: matrixId 1 to 80 characters, cell 1 to 8, and page 1 to
        // 200, with page defaulting to 1.
        int pageNumber = page ?? 1;
        if (matrixId is not { Length: >= 1 and <= 80 } || cell is not { Length: >= 1 and <= 8 }
            || pageNumber is < 1 or > 200)
        {
            return Missing();
        }

        ReportMatrixResult? matrix = matrices?.FirstOrDefault(value => value.View.Id == matrixId);
        if (matrix?.Orders.TryGetValue(cell, out int[]? orders) != true)
        {
            return Missing();
        }
        // Pages hold 25 order numbers; page 3 skips 50 and returns entries 51 to 75, while total
        // always reports the full count.
        return Results.Ok(new
        {
            total = orders.Length,
            page = pageNumber,
            pageSize = 25,
            orders = orders.Skip((pageNumber - 1) * 25).Take(25),
        });
    }

    private static IResult QueueFull(HttpContext http)
    {
        // Clients are told to wait five seconds before retrying.
        http.Response.Headers.RetryAfter = "5";
        return Results.Problem(statusCode: StatusCodes.Status429TooManyRequests,
            detail: "Rapor kuyruğu dolu. Birkaç saniye sonra yeniden deneyin.");
    }

    /// <summary>
    /// One 404 covers unknown, expired, foreign and denied jobs as well as malformed link and
    /// matrix input, so callers cannot tell these cases apart.
    /// </summary>
    private static IResult Missing() => Results.Problem(statusCode: StatusCodes.Status404NotFound,
        detail: "Rapor işi bulunamadı veya indirme süresi doldu.");
}
