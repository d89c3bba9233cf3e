/*
 * Builds the web host. It reads configuration to choose between a loopback-only local mode and an
 * office mode behind IIS, prepares an owner-only data directory and keeps Data Protection keys
 * there. Build registers stores (most of them point at one connections.db file, and the job stores
 * use a jobs subfolder), endpoint classes and hosted services, then initializes the stores once
 * the container exists. Each request passes an origin gate, the XRM and pilot middleware and a
 * rollout-pause check before it reaches static files and the mapped API routes.
 * PreparePrivateDirectory is the shared helper that stops startup when a directory is not limited
 * to the service account.
 */
using System.Security.Cryptography.X509Certificates;
using WebRaporMotoru.Web;
using System.Net;
using Microsoft.Extensions.FileProviders;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

internal static class ConnectionApplication {
    /// <summary>
    /// Returns a configured application that is not yet running; the caller starts it. The optional
    /// configure callback receives the service collection after all default registrations, so its
    /// registrations come later and take precedence when a single service is resolved.
    /// </summary>
    public static WebApplication Build(string[] args, Action<IServiceCollection>? configure = null) {
            var builder = WebApplication.CreateBuilder(args);
            // A null origin selects local mode. Key protection, demo seeding and the request gate
            // all branch on this value.
            var windowsOrigin = OfficePilot.WindowsOrigin(builder.Configuration);
            var officeNetworks = windowsOrigin is null ? [] : (builder.Configuration["OfficePilot:IisNetworks"]
                ?? throw new InvalidOperationException("IIS ofis ağları gerekli.")).Split(',', StringSplitOptions.TrimEntries)
                .Select(IPNetwork.Parse).ToArray();
            // Resolved to an absolute path, so every store and the key folder share one location
            // whatever the working directory is.
            var dataDirectory = Path.GetFullPath(
                builder.Configuration["ConnectionStorage:Directory"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebRaporMotoru"));
            PreparePrivateDirectory(dataDirectory);
            var keys = DirectoryInfoForKeys(dataDirectory);
            // The fixed application name is the Data Protection discriminator, so payloads
            // protected with keys from this folder stay readable across restarts.
            var protection = builder.Services.AddDataProtection()
                .SetApplicationName("WebRaporMotoru")
                .PersistKeysToFileSystem(keys);
            // Key encryption at rest is set up only on Windows: DPAPI in local mode, a
            // local-machine certificate in office mode.
            if (OperatingSystem.IsWindows()) {
                if (windowsOrigin is null) {
                    protection.ProtectKeysWithDpapi();
                }
                else {
                    using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.OpenExistingOnly);
                    var thumbprint = builder.Configuration["OfficePilot:DataProtectionThumbprint"];
                    // The certificate must be the only match in the machine's personal store and
                    // must carry its private key, or startup stops. The last argument to Find is
                    // false, so an expired or untrusted certificate still matches.
                    var matching = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint ?? "", false);
                    if (matching.Count != 1 || !matching[0].HasPrivateKey) {
                        throw new InvalidOperationException("Ofis veri koruma sertifikası ve özel anahtarı gerekli.");
                    }
                    protection.ProtectKeysWithCertificate(matching[0]);
                }
            }
            // Registered through a factory so the store receives the container's data protection
            // provider, which AddDataProtection above makes available.
            builder.Services.AddSingleton(services => new ConnectionStore(
                Path.Combine(dataDirectory, "connections.db"),
                services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>()));
            builder.Services.AddSingleton<ISqlServerCatalog, SqlServerCatalog>();
            // These stores are constructed eagerly with the same connections.db path, so they
            // share that file. Their schemas are created by the Initialize calls after Build.
            builder.Services.AddSingleton(new SavedQueryStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new SharedDatasetStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new ReportTemplateStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new ReportPublicationStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new ReportStyleLibrary(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new ReportComponentLibrary(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new ChartThemeLibraryStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new BaseTemplateLibrary(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new OfficeRunStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton<OfficeLicense>();
            builder.Services.AddSingleton<OfficePilot>();
            builder.Services.AddSingleton<ISqlQueryPreview, SqlQueryPreview>();
            builder.Services.AddSingleton<SourceRuntime>();
            builder.Services.AddSingleton<QueryEndpoints>();
            builder.Services.AddSingleton<DesignerDataLoader>();
            builder.Services.AddSingleton(TimeProvider.System);
            builder.Services.AddSingleton<DesignerReportEndpoints>();
            builder.Services.AddSingleton<ReportAcceptanceEndpoints>();
            builder.Services.AddSingleton<ReportAcceptanceEvaluator>();
            builder.Services.AddSingleton(new ReportAcceptanceStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton(new ReportAcceptanceOperationsStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddSingleton<ReportAcceptanceOperations>();
            builder.Services.AddSingleton<ReportPdfArchive>();
            builder.Services.AddSingleton<ReportPdfPreservation>();
            builder.Services.AddSingleton<PublishedReportRendering>();
            builder.Services.AddSingleton(new ReportPackageSigning(
                builder.Configuration["ReportPackages:SigningKeyPath"],
                builder.Configuration["ReportPackages:TrustedKeysDirectory"]));
            // An absent, unparsable or all-zero installation id becomes null. The installation
            // name falls back to "XRM" only when XrmOffice:Enabled is true, and is null otherwise.
            builder.Services.AddSingleton(new ReportPackageTrust(
                Path.Combine(dataDirectory, "connections.db"),
                Guid.TryParse(builder.Configuration["OfficePilot:InstallationId"], out var installationId)
                    && installationId != Guid.Empty ? installationId : null,
                builder.Configuration["OfficePilot:InstallationName"]
                    ?? (builder.Configuration.GetValue("XrmOffice:Enabled", false) ? "XRM" : null)));
            builder.Services.AddSingleton(new ReleaseAcceptanceSettings(
                builder.Configuration["OfficePilot:ReleaseAcceptancePublicKeyPath"],
                builder.Configuration["OfficePilot:ReleaseAcceptanceDirectory"],
                builder.Configuration["OfficePilot:ReleaseAcceptanceLegacyPath"]));
            builder.Services.AddSingleton(new ReleaseAcceptanceStore(Path.Combine(dataDirectory, "connections.db")));
            builder.Services.AddHostedService<ReleaseAcceptanceInbox>();
            builder.Services.AddSingleton(new PilotRolloutSettings(
                builder.Configuration["OfficePilot:RolloutDatabase"],
                builder.Configuration["OfficePilot:MaintenanceMarker"]));
            builder.Services.AddSingleton<PilotRollouts>();
            var jobsDirectory = Path.Combine(dataDirectory, "jobs");
            // Defaults to 24 hours. Values outside 1..720 stop startup (0 and 721 both throw), and
            // the check runs before the jobs folder is created.
            var retentionHours = builder.Configuration.GetValue("ReportJobs:RetentionHours", 24);
            if (retentionHours is < 1 or > 720) {
                throw new InvalidOperationException("ReportJobs:RetentionHours 1 ile 720 arasında olmalıdır.");
            }
            PreparePrivateDirectory(jobsDirectory);
            builder.Services.AddSingleton(new ReportJobSettings(jobsDirectory, retentionHours));
            // The ticket and job databases live under jobs rather than in connections.db.
            builder.Services.AddSingleton(new XrmTicketStore(Path.Combine(jobsDirectory, "xrm-tickets.db")));
            builder.Services.AddSingleton<IXrmReportSource, XrmReportSource>();
            builder.Services.AddSingleton<XrmOfficeAccess>();
            var delivery = ReportDeliverySettings.Read(builder.Configuration);
            // In XRM mode the record is copied with Host cleared, and every other delivery setting
            // keeps its configured value.
            builder.Services.AddSingleton(builder.Configuration.GetValue("XrmOffice:Enabled", false)
                ? delivery with { Host = null }
                : delivery);
            builder.Services.AddSingleton(new ReportJobStore(Path.Combine(jobsDirectory, "jobs.db")));
            builder.Services.AddSingleton<ReportSchedules>();
            builder.Services.AddSingleton<ReportDeliveries>();
            builder.Services.AddSingleton<ReportJobs>();
            // The factory gives the hosted-service runtime the same ReportJobs singleton that
            // endpoints resolve. AddHostedService<ReportJobs> would create a second instance.
            builder.Services.AddHostedService(services => services.GetRequiredService<ReportJobs>());
            builder.Services.AddSingleton<ReportPackageEndpoints>();
            // Demo data is seeded only in local mode and only when Demo:Seed is explicitly true.
            if (windowsOrigin is null && builder.Configuration.GetValue("Demo:Seed", false)) {
                builder.Services.AddSingleton(new FirstRunDemoOptions(dataDirectory));
                builder.Services.AddHostedService<FirstRunDemo>();
            }
            configure?.Invoke(builder.Services);
            var app = builder.Build();
            // Initialization runs once, synchronously, before any middleware or endpoint can use
            // the stores; if one throws, Build does not return an app.
            app.Services.GetRequiredService<ConnectionStore>().Initialize();
            app.Services.GetRequiredService<SavedQueryStore>().Initialize();
            app.Services.GetRequiredService<SharedDatasetStore>().Initialize();
            app.Services.GetRequiredService<ReportTemplateStore>().Initialize();
            app.Services.GetRequiredService<ReportPublicationStore>().Initialize();
            app.Services.GetRequiredService<ChartThemeLibraryStore>().Initialize();
            app.Services.GetRequiredService<ReportStyleLibrary>().Initialize();
            app.Services.GetRequiredService<ReportComponentLibrary>().Initialize();
            app.Services.GetRequiredService<BaseTemplateLibrary>().Initialize();
            app.Services.GetRequiredService<OfficeRunStore>().Initialize();
            app.Services.GetRequiredService<ReportPackageTrust>().Initialize();
            app.Services.GetRequiredService<ReleaseAcceptanceStore>().Initialize();
            app.Services.GetRequiredService<PilotRollouts>().Initialize();
            var pilot = app.Services.GetRequiredService<OfficePilot>();
            var xrmAccess = app.Services.GetRequiredService<XrmOfficeAccess>();
            // The ticket store is initialized only when XRM access is enabled; otherwise its
            // database is never opened here.
            if (xrmAccess.Enabled) {
                app.Services.GetRequiredService<XrmTicketStore>().Initialize();
            }
            // Every unhandled exception becomes the same generic 500 problem response, so no
            // exception detail reaches the client.
            app.UseExceptionHandler(handler => handler.Run(context => Results.Problem(
                    title: "Veri kaynağı işlemi tamamlanamadı.",
                    statusCode: StatusCodes.Status500InternalServerError)
                .ExecuteAsync(context)));
            // This is the first gate, registered ahead of every later middleware, static file and
            // endpoint.
            app.Use(async (context, next) => {
                var host = context.Request.Host.Host;
                var remote = context.Connection.RemoteIpAddress;
                // Dual-stack sockets report IPv4 clients as ::ffff:a.b.c.d. Mapping them back lets
                // IPv4 office networks and the loopback test match.
                if (remote?.IsIPv4MappedToIPv6 == true) {
                    remote = remote.MapToIPv4();
                }
                // The Host header must name this machine, either "localhost" in any case or a
                // literal loopback address such as 127.0.0.1. The port is ignored here.
                var originLocal = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);
                // Local mode needs a loopback peer and a local Host. Office mode needs a peer
                // inside a configured network, HTTPS, and a Host value, port included, equal to
                // the origin's Authority. Uri.Authority omits a default port, so a Host header
                // that spells out :443 does not match.
                var permitted = windowsOrigin is null
                    ? remote is not null && IPAddress.IsLoopback(remote) && originLocal
                    : remote is not null && officeNetworks.Any(network => network.Contains(remote))
                        && context.Request.IsHttps
                        && string.Equals(context.Request.Host.Value, windowsOrigin.Authority,
                            StringComparison.OrdinalIgnoreCase);
                // A rejected request gets a bare 403 with no body and never reaches later
                // middleware.
                if (!permitted) {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                if (context.Request.Path.StartsWithSegments("/api")) {
                    context.Response.Headers.CacheControl = "no-store";
                    var origin = context.Request.Headers.Origin.ToString();
                    if (origin.Length > 0 && !string.Equals(
                            origin, $"{context.Request.Scheme}://{context.Request.Host}", StringComparison.OrdinalIgnoreCase)) {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return;
                    }
                }
                await next();
            });
            // XRM access runs before routing. pilot.Invoke runs after UseRouting, so the matched
            // endpoint and its metadata are already selected when it runs.
            app.Use(xrmAccess.Invoke);
            app.UseRouting();
            app.Use(pilot.Invoke);
            app.Use(async (context, next) => {
                // The service is resolved per request, so Paused is read fresh on each call.
                var rollouts = context.RequestServices.GetRequiredService<PilotRollouts>();
                // Only writing API calls are held during a pause. GET and HEAD pass, and the
                // release-rollouts routes stay reachable. For example, a paused POST under /api
                // gets 503 unless AllowsAcceptanceAsync admits it.
                var api = rollouts.Paused
                    && context.Request.Path.StartsWithSegments("/api")
                    && !context.Request.Path.StartsWithSegments("/api/pilot/release-rollouts")
                    && (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method));
                if (api && !await rollouts.AllowsAcceptanceAsync(context)) {
                    // Clients are told to retry after 30 seconds.
                    context.Response.Headers.RetryAfter = "30";
                    await Results.Problem(
                        title: "Pilot bakım penceresinde. Mevcut işler korunuyor.",
                        statusCode: StatusCodes.Status503ServiceUnavailable).ExecuteAsync(context);
                    return;
                }
                await next();
            });
            // Static files come after the gates, so the UI itself is subject to the origin, XRM
            // and pilot checks.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            ConnectionEndpoints.Map(app);
            QueryEndpoints.Map(app);
            SharedDatasetEndpoints.Map(app);
            DesignerReportEndpoints.Map(app);
            ReportJobEndpoints.Map(app);
            ReportPdfArchive.Map(app);
            ReportPdfArchiveEndpoints.Map(app);
            // Without a user id the route answers 404. Page must be 1..10000 and the search at
            // most 200 characters, measured before trimming; otherwise it returns 400, so Page 0
            // and a 201-character search both fail. A null search is sent on as "".
            app.MapPost("/api/v1/reports/siparis-listesi/cariler",
                    static async (XrmCustomerSearch request, HttpContext context, IXrmReportSource source, CancellationToken cancellation)
                        => context.UserId() is { } firm
                            ? request.Page is >= 1 and <= 10000 && !(request.Search?.Length > 200)
                                ? Results.Ok(await source.CustomersAsync(
                                    firm, request.Search?.Trim() ?? "",
                                    request.Page, cancellation))
                                : Results.BadRequest()
                            : Results.NotFound())
                .Office(OfficePermission.Render);
            // A missing user, a non-positive id and denied access all give the same 404, so the
            // response does not show which check failed. The access check passes an empty first
            // list and only this customer id, and success echoes the id back.
            app.MapPost("/api/v1/reports/siparis-listesi/cari-yetki",
                    static async (XrmCustomerAccess request, HttpContext context, IXrmReportSource source, CancellationToken cancellation)
                        => context.UserId() is { } firm && request.CustomerId > 0
                            && await source.CanReadAsync(firm, [], [request.CustomerId], cancellation)
                            ? Results.Ok(new { request.CustomerId })
                            : Results.NotFound())
                .Office(OfficePermission.Render);
            ReportScheduleEndpoints.Map(app);
            ReportAcceptanceOperations.Map(app);
            ReportDeliveryEndpoints.Map(app);
            ReportPackageEndpoints.Map(app);
            ReportPackageTrustEndpoints.Map(app);
            ReleaseAcceptanceEndpoints.Map(app);
            PilotRolloutEndpoints.Map(app);
            DesignerEndpoints.Map(app);
            pilot.Map(app);
            // Only the /erp/yazdir path falls back to index.html; other unmatched paths keep the
            // default 404.
            app.MapFallbackToFile("/erp/yazdir", "index.html");
            return app;
    }

    /// <summary>
    /// Keys live in a keys subfolder held to the same owner-only rule as the data directory.
    /// </summary>
    private static DirectoryInfo DirectoryInfoForKeys(string dataDirectory) {
        var directory = Path.Combine(dataDirectory, "keys");
        PreparePrivateDirectory(directory);
        return new DirectoryInfo(directory);
    }

    /// <summary>
    /// On Windows the folder is only created, and no permission check runs.
    /// </summary>
    private static void PreparePrivateDirectory(string path) {
        if (OperatingSystem.IsWindows()) {
            Directory.CreateDirectory(path);
            return;
        }
        // The mode argument takes effect only when the directory is newly created, and the process
        // umask can reduce it. An existing folder keeps whatever mode it already has.
        Directory.CreateDirectory(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The mode must be exactly 0700, so an existing 0755 folder, or one with any group or
        // other bit set, stops startup.
        if (File.GetUnixFileMode(path) != (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)) {
            throw new InvalidOperationException(
                "Bağlantı deposunun dizinine yalnızca servis hesabı erişebilmeli (0700).");
        }
    }
}
