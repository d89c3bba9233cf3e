/*
 * Puts access control, licensing, throttling and run logging in front of the office pilot's report
 * endpoints, and maps its health, session, run-history and probe routes. Endpoints opt in through
 * metadata: `Office` attaches an `OfficeAccess` permission, and an `OfficeActivity` marks requests
 * to throttle and record. `Invoke` runs per request after routing. It resolves the actor (XRM
 * ticket, Windows identity or proxy headers), looks up the role in roles.json and stores the pair
 * in `HttpContext.Items`, where `Session` reads it back. Render work shares one
 * `ConcurrencyLimiter` sized by the worker count, and `RunAsync` appends one run record per
 * activity request, whatever its outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Playwright;

namespace WebRaporMotoru.Web;

/// <summary>
/// Endpoint metadata that makes `Invoke` route a request through `RunAsync`. `FixedFormat` replaces
/// the format taken from the Accept header, and `UsesRenderSlot` decides whether a limiter permit
/// must be held for the whole request.
/// </summary>
sealed record OfficeActivity(
    string Operation,
    string? FixedFormat = null,
    bool UsesRenderSlot = true);

static class OfficeEndpoints
{
    /// <summary>
    /// Adds the `OfficeAccess` metadata that `Invoke` reads; endpoints without it are not
    /// authenticated even when the pilot is enabled.
    /// </summary>
    public static T Office<T>(
        this T builder, OfficePermission permission)
        where T : IEndpointConventionBuilder
    {
        builder.Add(endpoint => endpoint.Metadata.Add(new OfficeAccess(permission)));
        return builder;
    }
}

sealed class OfficePilot : IDisposable
{
    /// <summary>
    /// User names start with a letter or digit and are 1 to 64 characters in total.
    /// </summary>
    static readonly Regex UserName = new(
        @"\A[A-Za-z0-9][A-Za-z0-9_.@-]{0,63}\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Lower-case segments joined by single hyphens: "sales-q1" matches, "Sales", "a--b" and "-a"
    /// do not.
    /// </summary>
    static readonly Regex ReportCode = new(
        @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Set only when the pilot is enabled; with the pilot disabled, `CanRender` returns before
    /// roles are read.
    /// </summary>
    readonly string _rolesFile = null!;
    /// <summary>
    /// Holds the 64 ASCII hex characters as bytes, compared in `AuthenticatedActor`; stays null in
    /// Windows-identity mode.
    /// </summary>
    readonly byte[]? _proxyKey;
    readonly bool _windowsIdentity;
    readonly ConcurrencyLimiter _limiter;
    readonly int _workers;
    readonly string _release;
    readonly long _started = Stopwatch.GetTimestamp();
    public bool Enabled { get; }

    public OfficePilot(IConfiguration configuration, OfficeLicense license)
    {
        Enabled = configuration.GetValue("OfficePilot:Enabled", false);
        License = license;
        // Defaults to 2 and is clamped to 1..8, so a configured 20 gives 8 and 0 gives 1.
        _workers = Math.Clamp(configuration.GetValue("OfficePilot:Workers", 2), 1, 8);
        // Up to 16 further requests wait, oldest first, before `AcquireAsync` returns an
        // unacquired lease.
        _limiter = new ConcurrencyLimiter(new ConcurrencyLimiterOptions
        {
            PermitLimit = _workers,
            QueueLimit = 16,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
        string versionFile = Path.Combine(AppContext.BaseDirectory, ".pilot-version");
        _release = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "geliştirme";
        // Evaluated even when the pilot is disabled, so a configured IisOrigin with the pilot off
        // makes `WindowsOrigin` throw and fails startup.
        _windowsIdentity = WindowsOrigin(configuration) is not null;
        if (!Enabled)
        {
            return;
        }
        string securityDirectory = configuration["OfficePilot:SecurityDirectory"] ??
            throw new InvalidOperationException("Ofis pilotu güvenlik dizini eksik.");
        if (!_windowsIdentity)
        {
            // Proxy header mode requires proxy.key to hold exactly 64 hex characters after
            // trimming.
            string proxyKey = File.ReadAllText(Path.Combine(securityDirectory, "proxy.key")).Trim();
            if (proxyKey.Length != 64 || !proxyKey.All(char.IsAsciiHexDigit))
            {
                throw new InvalidOperationException("Ofis vekil anahtarı geçersiz.");
            }
            _proxyKey = Encoding.ASCII.GetBytes(proxyKey);
        }
        _rolesFile = Path.Combine(securityDirectory, "roles.json");
        // Reads roles once at startup so a malformed or oversized roles.json stops the service
        // before any request arrives.
        ReadRoles();
    }
    internal OfficeLicense License { get; }

    internal static Uri? WindowsOrigin(IConfiguration configuration)
    {
        string? origin = configuration["OfficePilot:IisOrigin"];
        if (origin is null)
        {
            return null;
        }
        if (!OperatingSystem.IsWindows() ||
            !configuration.GetValue("OfficePilot:Enabled", false) ||
            !Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.AbsolutePath != "/" ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.UserInfo.Length != 0 || uri.HostNameType != UriHostNameType.Dns)
        {
            throw new InvalidOperationException(
                "IIS ofis adresi, Windows üzerinde etkin bir HTTPS DNS adresi olmalı.");
        }
        return uri;
    }

    string? AuthenticatedActor(HttpContext context)
    {
        if (_windowsIdentity && OperatingSystem.IsWindows())
        {
            if (context.User.Identity is not WindowsIdentity { IsAuthenticated: true } identity)
            {
                return null;
            }
            // Converts "DOMAIN\User" into "user@domain" so the name can match the user-name
            // pattern and the keys in roles.json; names without exactly one backslash are only
            // lower-cased.
            string[] parts = identity.Name.Split('\\');
            string name = parts.Length == 2
                ? (parts[1] + "@" + parts[0]).ToLowerInvariant()
                : identity.Name.ToLowerInvariant();
            return UserName.IsMatch(name) ? name : null;
        }
        StringValues key = context.Request.Headers["X-Office-Key"];
        StringValues user = context.Request.Headers["X-Office-User"];
        // Exactly one header of each is required. The key is compared byte for byte in fixed time,
        // so hex case must match proxy.key exactly.
        if (key.Count != 1 || user.Count != 1 || key[0] is not { Length: 64 } actualKey ||
            !CryptographicOperations.FixedTimeEquals(_proxyKey, Encoding.ASCII.GetBytes(actualKey)))
        {
            return null;
        }
        // Unlike the Windows path, the proxy user name is not lower-cased, so it must match a
        // roles.json key exactly.
        return user[0] is { Length: > 0 and <= 64 } actualUser && UserName.IsMatch(actualUser)
            ? actualUser
            : null;
    }

    public void Map(WebApplication app)
    {
        // Carries no `OfficeAccess` metadata, so it answers without authentication.
        app.MapGet("/health/live", () => Results.Ok(new { status = "ok", release = _release }));
        app.MapGet("/api/pilot/session", (HttpContext http) =>
        {
            var (user, role) = Session(http);
            return Results.Ok(new
            {
                management = Enabled,
                user,
                role,
                canView = Allows(role, OfficePermission.View),
                canDesign = Allows(role, OfficePermission.Design),
                canPublish = Allows(role, OfficePermission.Publish),
                canManageAccess = Allows(role, OfficePermission.Admin),
                canMonitor = Allows(role, OfficePermission.Monitor)
            });
        }).Office(OfficePermission.SignedIn);
        // Reports "degraded" with 503 only when SQLite fails; the limiter figures are still
        // returned.
        app.MapGet("/api/pilot/health", async (
            OfficeRunStore store,
            ReportJobs jobs,
            ILogger<OfficePilot> log,
            CancellationToken cancellation) =>
        {
            bool storage = true;
            OfficeRunEntry[] history = [];
            ReportQueueHealth? queue = null;
            try
            {
                history = await store.ReadAsync(200, cancellation);
                queue = jobs.Health();
            }
            catch (SqliteException error)
            {
                storage = false;
                log.LogWarning("Sağlık denetimi SQLite kodu {Code}.", error.SqliteErrorCode);
            }
            // With 2 workers and 0 available permits, activeReports is 2. queuedReports adds the
            // limiter's waiters to the job queue's count.
            RateLimiterStatistics? limiter = _limiter.GetStatistics();
            return Results.Json(new
            {
                status = storage ? "ok" : "degraded",
                storage,
                release = _release,
                uptimeSeconds = (long)Stopwatch.GetElapsedTime(_started).TotalSeconds,
                reportWorkers = _workers,
                activeReports = _workers - limiter.CurrentAvailablePermits,
                queuedReports = limiter.CurrentQueuedCount + (queue?.Queued ?? 0),
                queue,
                license = License.Status,
                lastPdf = history.FirstOrDefault(
                    run => run.Format == "PDF"),
                lastExcel = history.FirstOrDefault(
                    run => run.Format == "Excel")
            }, statusCode: storage ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable);
        }).Office(OfficePermission.Monitor);
        app.MapGet("/api/pilot/runs", async (
            int? limit, OfficeRunStore store, CancellationToken cancellation) =>
        {
            // A missing limit gives 100; values are clamped to 1..200, so 0 becomes 1 and 500
            // becomes 200.
            OfficeRunEntry[] runs = await store.ReadAsync(
                Math.Clamp(limit ?? 100, 1, 200), cancellation);
            return Results.Ok(runs);
        }).Office(OfficePermission.Monitor);
        app.MapPost("/api/pilot/probe", async (CancellationToken cancellation) =>
        {
            try
            {
                // Renders a one-band document to check the PDF engine end to end; a Playwright
                // failure becomes a 503 with a readable title.
                var render = await ReportPdfRenderer.RenderAsync(new ReportDefinition
                {
                    Title = "Servis denetimi",
                    Page = new ReportPage { Bands = [new ReportBand { Id = "probe", Kind = ReportBandKind.ReportTitle, MinHeight = 10 }] }
                }, cancellation, null, null);
                return Results.Ok(new { status = "ok", bytes = render.Pdf.Length });
            }
            catch (PlaywrightException error)
            {
                return Results.Problem(
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: PdfEngineMessage.For(error, "PDF motoru yanıt vermedi."));
            }
        }).Office(OfficePermission.Monitor)
        .WithMetadata(new OfficeActivity("Denetim", "PDF", UsesRenderSlot: true));
    }

    /// <summary>
    /// Runs after routing and reads the chosen endpoint's OfficeAccess, OfficeLicensedRun and
    /// OfficeActivity metadata. With the pilot disabled the session stays the local admin;
    /// enabled, the actor comes from the Windows identity or the proxy headers and the role from
    /// roles.json.
    /// </summary>
    internal async Task Invoke(HttpContext context, RequestDelegate next)
    {
        EndpointMetadataCollection? metadata = context.GetEndpoint()?.Metadata;
        // An XRM portal user (ticket checked by XrmOfficeAccess.Invoke) holds Render only.
        if (XrmOfficeAccess.Actor(context) is { } xrmActor)
        {
            // The role "xrm" passes `Allows` only for SignedIn and Render, so other permissions
            // get 403.
            if (metadata?.GetMetadata<OfficeAccess>() is not { } xrmAccess || !Allows("xrm", xrmAccess.Permission))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            context.Items[SessionKey] = (xrmActor, "xrm");
        }
        else if (Enabled && metadata?.GetMetadata<OfficeAccess>() is { } access)
        {
            if (AuthenticatedActor(context) is not { } actor)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // Roles are re-read on every request, so edits to roles.json apply without a restart.
            if (!ReadRoles().TryGetValue(actor, out string? role) || !Allows(role, access.Permission))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            context.Items[SessionKey] = (actor, role);
        }
        // Runs after authentication, so unauthenticated callers get 401 before any license
        // refusal.
        if (metadata?.GetMetadata<OfficeLicensedRun>() is not null && !License.CanStart)
        {
            await OfficeLicense.NewRunDenied().ExecuteAsync(context);
            return;
        }
        if (metadata?.GetMetadata<OfficeActivity>() is { } activity)
        {
            await RunAsync(context, next, activity);
            return;
        }
        await next(context);
    }

    async Task RunAsync(HttpContext context, RequestDelegate next, OfficeActivity activity)
    {
        DateTimeOffset started = DateTimeOffset.UtcNow;
        long elapsed = Stopwatch.GetTimestamp();
        // Uses the activity's fixed format, otherwise the label derived from the Accept header.
        string format = activity.FixedFormat
            ?? ReportExportFormat.FromAccept(context.Request.Headers.Accept.ToString()).Label;
        // An invalid or missing route code is logged as an empty string.
        if (context.Request.RouteValues["code"] is not string code ||
            code.Length is < 1 or > 64 || !ReportCode.IsMatch(code))
        {
            code = "";
        }
        // Stays 500 if `next` throws anything other than a cancellation caused by the client.
        int completion = 500;
        try
        {
            try
            {
                using RateLimitLease? permit = activity.UsesRenderSlot
                    ? await _limiter.AcquireAsync(1, context.RequestAborted)
                    : null;
                // A null lease means no slot was needed; an unacquired lease means the 16-place
                // queue is full.
                if (permit is { IsAcquired: false })
                {
                    context.Response.Headers.RetryAfter = "5";
                    await Results.Problem(
                        title: "Rapor kuyruğu dolu. Birkaç saniye sonra yeniden deneyin.",
                        statusCode: StatusCodes.Status429TooManyRequests).ExecuteAsync(context);
                }
                else
                {
                    await next(context);
                }
                // 499 marks a client abort even when the handler completed normally.
                completion = context.RequestAborted.IsCancellationRequested
                    ? 499 : context.Response.StatusCode;
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                completion = 499;
                // The finally block still records the run with status 499.
                return;
            }
        }
        finally
        {
            (string user, _) = Session(context);
            // Handlers may set X-Report-Version; a missing or non-numeric value is stored as null.
            int? storageVersion = int.TryParse(
                (string?)context.Response.Headers["X-Report-Version"], out int parsed)
                ? parsed : null;
            try
            {
                OfficeRunStore store = context.RequestServices.GetRequiredService<OfficeRunStore>();
                await store.AppendAsync(new OfficeRun(user, activity.Operation, code, format,
                    storageVersion, started,
                    (long)Stopwatch.GetElapsedTime(elapsed).TotalMilliseconds,
                    completion));
            }
            catch (Exception failure) when (failure is SqliteException or OperationCanceledException)
            {
                context.RequestServices.GetRequiredService<ILogger<OfficePilot>>()
                    .LogError("Rapor çalışma kaydı yazılamadı ({Failure}).",
                        failure.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Loads and validates the user-to-role map, for example {"user@domain": "designer"}. Deletion
    /// is allowed while the file is open, so it can be replaced without blocking on readers.
    /// </summary>
    Dictionary<string, string> ReadRoles()
    {
        using FileStream input = File.Open(_rolesFile, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        // Files over 64 KiB are rejected before deserialisation.
        if (input.Length > 65536)
        {
            throw new InvalidDataException("Ofis yetki dosyası çok büyük.");
        }
        Dictionary<string, string>? roles = JsonSerializer.Deserialize<Dictionary<string, string>>(input);
        // One bad key or a role outside the four known ones rejects the whole file.
        if (roles is null || roles.Any(pair => !UserName.IsMatch(pair.Key) ||
                pair.Value is not ("admin" or "designer" or "publisher" or "operator")))
        {
            throw new InvalidDataException("Ofis yetki dosyası geçersiz.");
        }
        return roles;
    }

    internal int Workers => _workers;
    static readonly object SessionKey = new();
    /// <summary>
    /// Always true when the pilot is disabled; otherwise the actor needs a roles.json entry, since
    /// `Allows` grants Render to any role.
    /// </summary>
    internal bool CanRender(string? actor) =>
        !Enabled || ReadRoles().TryGetValue(actor!, out string? role) &&
        Allows(role, OfficePermission.Render);
    /// <summary>
    /// Shares the limiter that `RunAsync` uses, so these permits count against the same worker
    /// total.
    /// </summary>
    internal ValueTask<RateLimitLease> AcquireReportAsync(CancellationToken cancellation) =>
        _limiter.AcquireAsync(1, cancellation);

    /// <summary>
    /// Returns the (user, role) pair stored by `Invoke`, or ("yerel", "admin") when none was
    /// stored.
    /// </summary>
    internal static (string User, string Role) Session(HttpContext context) =>
        context.Items.TryGetValue(SessionKey, out object? session) &&
        session is ValueTuple<string, string> actual
            ? actual : ("yerel", "admin");
    /// <summary>
    /// Operators, like any other role, get only SignedIn and Render; Monitor is shared by admin and
    /// publisher, and unknown permissions are refused.
    /// </summary>
    internal static bool Allows(string? role, OfficePermission permission) => permission switch
    {
        OfficePermission.SignedIn or OfficePermission.Render => true,
        OfficePermission.View => role is "admin" or "designer" or "publisher",
        OfficePermission.Design => role is "admin" or "designer",
        OfficePermission.Publish or OfficePermission.Monitor => role is "admin" or "publisher",
        OfficePermission.Admin => role == "admin",
        _ => false
    };
    public void Dispose()
    {
        // Releases the limiter; waiting acquisitions do not get a permit after this.
        _limiter.Dispose();
    }
}
