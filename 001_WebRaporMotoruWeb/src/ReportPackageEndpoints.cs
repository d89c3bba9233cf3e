/*
 * Serves the report package HTTP API for one connection. Export bundles saved or published reports
 * with their queries, optional dataset history, themes, components and acceptance suites into a
 * ZIP that ReportPackageSigning signs. Inspect, validate and import read such a ZIP back.
 * TrackAsync wraps each of these actions, and a per-request Transfer gathers the actor, key id,
 * archive hash and reason for the audit trail. Import checks titles, base templates, targets and
 * query choices, plans datasets and components, and rebuilds each report against target ids before
 * a single SavePackageAsync call; validate runs the same steps, stops before saving and returns a
 * preview hash that import must echo.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;
// Report package API: export, inspect, validate and import. Every write
// validates the whole batch before it changes any report rows.
internal sealed partial class ReportPackageEndpoints(
    ReportTemplateStore templates, SavedQueryStore queries, ConnectionStore connections,
    SourceRuntime runtime, ChartThemeLibraryStore themeLibrary, ReportAcceptanceStore acceptance,
    DesignerDataLoader loader, ReportPublicationStore publications,
    ReportPackageSigning signing, ReportPackageTrust trust,
    SharedDatasetStore datasets, XrmOfficeAccess xrm, ILogger<ReportPackageEndpoints> log,
    BaseTemplateLibrary baseTemplates,
    ReportComponentLibrary components, ReportStyleLibrary styles)
{
    /// <summary>
    /// These readonly fields are initialised from the primary-constructor parameters of the same
    /// name, and the body reads the fields; templates, connections, baseTemplates, components and
    /// styles have no field and are used as captured parameters.
    /// </summary>
    private readonly SavedQueryStore queries = queries;
    private readonly SourceRuntime runtime = runtime;
    private readonly ChartThemeLibraryStore themeLibrary = themeLibrary;
    private readonly ReportAcceptanceStore acceptance = acceptance;
    private readonly DesignerDataLoader loader = loader;
    private readonly ReportPublicationStore publications = publications;
    private readonly ReportPackageSigning signing = signing;
    private readonly ReportPackageTrust trust = trust;
    private readonly SharedDatasetStore datasets = datasets;
    private readonly XrmOfficeAccess xrm = xrm;
    private readonly ILogger<ReportPackageEndpoints> log = log;

    /// <summary>
    /// Registers the package routes under one connection-scoped group marked with the Design office
    /// permission. The batch publication routes share this prefix under /batches.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/connections/{connectionId:guid}/reports/package")
            .Office(OfficePermission.Design);
        ReportPackagePublicationEndpoints.Map(group.MapGroup("/batches"));
        // Export binds a JSON body to PackageExportRequest. Because /export is a literal segment,
        // routing prefers it over the /{action} pattern below.
        group.MapPost("/export", (Guid connectionId, PackageExportRequest request, HttpContext context, ReportPackageEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.TrackAsync(connectionId, "export", context, transfer =>
                endpoint.ExportAsync(connectionId, request, transfer, cancellation)));
        // Only inspect, validate and import reach TrackAsync; any other segment returns 404 with
        // no audit entry. The body is read later as a multipart form inside ImportAsync. This
        // route carries a request size limit of 16 MiB plus 128 KiB, 16,777,216 + 131,072 =
        // 16,908,288 bytes, which export does not have.
        group.MapPost("/{action}", (Guid connectionId, string action, HttpRequest request,
                ReportPackageEndpoints endpoint, CancellationToken cancellation) =>
                    action is "inspect" or "validate" or "import"
                    ? endpoint.TrackAsync(connectionId, action, request.HttpContext,
                        transfer => endpoint.ImportAsync(connectionId, action, request, transfer, cancellation))
                    : Task.FromResult(Results.NotFound()))
            .WithMetadata(new RequestSizeLimitAttribute(16L * 1024 * 1024 + 128 * 1024));
    }

    /// <summary>
    /// Mutable audit state for one request. TrackAsync creates it, the export or import body fills
    /// it in as it learns the key id, hash and outcome, and TrackAsync reads it back to write the
    /// trail entry.
    /// </summary>
    private sealed class Transfer(string actor, bool admin)
    {
        internal string Actor { get; } = actor;
        /// <summary>
        /// True when the session role also passes the Admin permission. It gates PostgreSQL
        /// hand-written SQL both when exporting definitions and when creating queries from a
        /// package.
        /// </summary>
        internal bool Admin { get; } = admin;
        /// <summary>
        /// Set through the callback that ReportPackageArchive invokes while signing or reading. It
        /// stays null if that never runs, for example when the form is rejected first.
        /// </summary>
        internal string? KeyId { get; set; }
        /// <summary>
        /// On export this is the uppercase hex SHA-256 of the produced ZIP; on import it is the
        /// package's own ArchiveHash.
        /// </summary>
        internal string? PackageHash { get; set; }
        /// <summary>
        /// Explicit audit reason, such as signing-unavailable or the reason carried by a signature
        /// failure. When it is null, TrackAsync may substitute preview-only.
        /// </summary>
        internal string? Reason { get; set; }
        /// <summary>
        /// Set after SavePackageAsync returns. This tells TrackAsync not to append a second audit
        /// entry for the import.
        /// </summary>
        internal bool Recorded { get; set; }
        /// <summary>
        /// Marks a dry run whose package carried a dataset library or components, so the audit
        /// entry shows preview-only instead of an empty reason.
        /// </summary>
        internal bool PreviewOnly { get; set; }
    }

    /// <summary>
    /// Runs one package transfer for the signed-in user and audits its outcome, unless the body
    /// already recorded it with the saved import. A failed audit write is logged and does not
    /// change the response.
    /// </summary>
    private async Task<IResult> TrackAsync(Guid connectionId, string action, HttpContext context,
        Func<Transfer, Task<IResult>> body)
    {
        // The second element is the role. The Admin flag is derived once here and reused by both
        // the export and the import body.
        var (user, role) = OfficePilot.Session(context);
        var transfer = new Transfer(user, OfficePilot.Allows(role, OfficePermission.Admin));
        // An exception that escapes the body propagates out of this method before the audit step,
        // so only returned results are audited.
        var result = await body(transfer);
        // A saved import has already been recorded. Exports, previews, validations and rejected
        // requests get their entry here.
        if (!transfer.Recorded)
            try
            {
                // The status comes from the result when it exposes one, for example 400 from
                // Problem; otherwise it defaults to 200.
                await trust.AppendAsync(transfer.Actor, action,
                    (result as IStatusCodeHttpResult)?.StatusCode ?? StatusCodes.Status200OK,
                    transfer.KeyId, connectionId,
                    transfer.Reason ?? (transfer.PreviewOnly ? "preview-only" : null), transfer.PackageHash);
            }
            catch (Exception failure) when (failure is SqliteException or OperationCanceledException)
            {
                // Only SQLite and cancellation failures are caught here. The client still receives
                // the result computed above.
                log.LogError("Rapor paketi denetim kaydı yazılamadı ({Failure}).", failure.GetType().Name);
            }
        return result;
    }

    /// <summary>
    /// Builds the package in memory. Each selected report is read, its query references become
    /// deduplicated PackageQuery entries, and dataset history, themes, acceptance and components
    /// are optionally attached before the archive is written and signed. Known failures return a
    /// problem response instead of a file.
    /// </summary>
    private async Task<IResult> ExportAsync(Guid connectionId, PackageExportRequest request,
        Transfer transfer, CancellationToken cancellation)
    {
        var ids = request.ReportIds;
        // Rejects a null list, an empty list, more than 20 ids, or repeated ids. For example, [a,
        // a] has a Distinct count of 1 against a length of 2 and returns 400.
        if (ids is null || ids.Length is < 1 or > 20 || ids.Distinct().Count() != ids.Length)
            return Problem("Paketlemek için 1–20 farklı kayıtlı rapor seçin.", 400);
        try
        {
            var reports = new List<ReportDefinition>();
            var acceptances = new List<PackageReportAcceptance?>();
            // Keyed by query id, revision and a digest of design plus columns. The same query at
            // two revisions, or with differing designs, therefore yields two package entries.
            var captured = new Dictionary<(Guid Id, int? Revision, string Hash), PackageQuery>();
            // Query ids already used as package ids. A second lineage of the same query gets a
            // fresh Guid, so package ids do not repeat.
            var exportedIds = new HashSet<Guid>();
            // Case-insensitive, so 'Sales' and 'sales' count as the same package name.
            var exportedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // One package query per query, revision and definition; a name
            // already taken in the package gets a numbered suffix.
            PackageQuery Lineage(Guid queryId, string name, PublishedQuery snapshot)
            {
                // The check runs only when definitions are exported. Without IncludeQueries the
                // design is left out, so a non-admin can still package such a query by name and
                // columns.
                if (request.IncludeQueries && snapshot.Design.Mode == "postgres-sql" && !transfer.Admin)
                    throw new PackageSqlExportPermissionException();
                // The digest covers Design and Columns serialized with web defaults. QueryRevision
                // is a separate part of the key and may be null.
                var key = (queryId, snapshot.QueryRevision, ReportTemplateStore.Revision(
                    JsonSerializer.Serialize(new { snapshot.Design, snapshot.Columns }, JsonSerializerOptions.Web)));
                // A repeated lineage returns the first entry, so its name and id are not
                // recomputed.
                if (captured.TryGetValue(key, out var query)) return query;
                var unique = name;
                var suffix = 2;
                // Example: with 'Sales' taken, the next name is 'Sales · 2', then 'Sales · 3'. The
                // base name is cut to its first 65 characters before the suffix is added.
                while (!exportedNames.Add(unique))
                    unique = FormattableString.Invariant($"{name[..Math.Min(name.Length, 65)]} · {suffix++}");
                // The design is exported only with IncludeQueries. The columns are copied to an
                // array and the snapshot revision is kept.
                query = new PackageQuery(exportedIds.Add(queryId) ? queryId : Guid.NewGuid(), unique,
                    request.IncludeQueries ? snapshot.Design : null, snapshot.Columns.ToArray(),
                    snapshot.QueryRevision);
                captured.Add(key, query);
                return query;
            }

            foreach (var id in ids)
            {
                // A published export reads the active publication; otherwise
                // the current saved layout.
                PublishedReport? live = request.Published
                    ? await publications.ReadActiveAsync(connectionId, id, cancellation) : null;
                var xml = request.Published ? live?.Xml
                    : await templates.ReadAsync(connectionId, id, cancellation);
                // A published export answers 404 when the report has no active publication, even
                // if a saved layout exists.
                if (xml is null) return Problem(request.Published
                        ? "Seçilen raporun etkin yayını bulunamadı."
                        : "Seçilen rapor bu bağlantıda bulunamadı.", 404);
                var report = ReportXml.Read(xml);
                // The publication stores its query snapshots as JSON keyed by data source id.
                var liveQueries = live is null ? null
                    : JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(
                        live.Query, JsonSerializerOptions.Web);
                // Layouts bound to shared datasets without a published
                // snapshot capture the effective queries now.
                if (liveQueries is null && report.DataSources.Any(static source => source.SharedDataset is not null))
                    liveQueries = await loader.CaptureAsync(connectionId, report, cancellation);
                var sources = new Dictionary<string, PublishedQuery>(StringComparer.Ordinal);
                var sourceIds = new Dictionary<string, Guid>(StringComparer.Ordinal);
                // Each pair is a data source or lookup key and the saved query id it references.
                foreach (var (source, queryId) in ReportParameterLookups.QueryReferences(report))
                {
                    // The current saved query is read even when a snapshot exists, so its revision
                    // can be compared and its name reused.
                    var saved = await queries.ReadAsync(connectionId, queryId, cancellation);
                    var snapshot = liveQueries?.GetValueOrDefault(source);
                    // The id alone is not an export contract. A missing
                    // query or historical snapshot would otherwise export
                    // a placeholder that cannot be deployed later.
                    if (live is not null && snapshot is null || live is null && saved is null)
                        return Problem($"'{report.Title}' raporunun kayıtlı sorgusu bulunamadı.", 400);
                    // A draft export falls back to the saved query's design and columns at its
                    // current revision.
                    snapshot ??= new PublishedQuery(saved!.Design, saved.Columns, null, saved.Revision, null);
                    var snapshotRevision = snapshot.QueryRevision;
                    SavedQuery? pinned = null;
                    // Example: a publication pinned at revision 3 while the saved query is at 5
                    // looks up version 3. If the saved query is gone, saved?.Revision is null and
                    // the lookup also runs.
                    if (snapshotRevision is { } publishedRevision && saved?.Revision != publishedRevision)
                    {
                        // A publication may pin an older query revision; the
                        // packaged query takes that revision's name.
                        var version = await queries.VersionsAsync(
                            connectionId, queryId, publishedRevision, cancellation);
                        // SingleOrDefault leaves pinned null when that version no longer exists,
                        // and the name then falls back.
                        pinned = version.SingleOrDefault()?.Query;
                    }
                    // The name comes from the pinned version first, then the current saved query,
                    // then the source key itself.
                    sourceIds.Add(source, Lineage(queryId, pinned?.Name ?? saved?.Name ?? source, snapshot).Id);
                    sources.Add(source, snapshot);
                }
                DesignerDataLoader.DescribeInputs(report, sources);
                // Without dataset history, each shared-dataset field is resolved into its data
                // source and the dataset reference is removed, so no dataset library is exported
                // below. sources[source.Id] needs a collected snapshot for every data source; a
                // missing one raises KeyNotFoundException, which is answered as 404.
                if (!request.IncludeDatasetHistory)
                {
                    report = report with
                    {
                        DataSources = [.. report.DataSources.Select(source =>
                            DesignerDataLoader.ResolveSharedFields(report.Title, source, sources[source.Id])
                                with { SharedDataset = null })],
                    };
                }
                // The report now points at package query ids instead of ids on this connection.
                reports.Add(RemapQueries(report, sourceIds));
                if (request.IncludeAcceptance)
                {
                    // A published export carries its release baseline; a
                    // draft export carries the current acceptance suite.
                    var baseline = live is null ? null
                        : await acceptance.ReadBaselineAsync(
                            connectionId, id, live.Version, cancellation);
                    // One entry per report keeps acceptances index-aligned with reports. A
                    // published report without a baseline contributes null.
                    acceptances.Add(live is null
                        ? ReportPackageAcceptance.Capture(await acceptance.ReadAsync(connectionId, id, cancellation))
                        : baseline is null ? null : new PackageReportAcceptance(baseline.Cases, baseline.References));
                }
            }
            // Export every dataset version the packaged reports reference,
            // read from a single catalog snapshot.
            var datasetIdSet = reports.SelectMany(static report => report.DataSources)
                .Select(static source => source.SharedDataset?.Id).OfType<Guid>().ToHashSet();
            // Only references left after the history step count, so the dataset id set is empty
            // and no library is built whenever IncludeDatasetHistory is false.
            PackageDatasetLibrary? library = null;
            if (datasetIdSet.Count > 0)
            {
                var catalog = await datasets.CatalogAsync(connectionId, cancellation);
                // Every version of each referenced dataset is exported, not only the version a
                // report cites.
                var exported = catalog.Datasets.Where(version => datasetIdSet.Contains(version.Definition.Id)).ToArray();
                // The 512 cap applies separately to the selected dataset versions and to all
                // dictionary versions in the catalog.
                if (exported.Length > 512 || catalog.Dictionaries.Length > 512)
                    throw new InvalidDataException("Veri seti veya sözlük geçmişi tek paket sınırını aşıyor.");
                var datasetVersions = new List<PackageDatasetVersion>(exported.Length);
                // Sorting by dataset id, then version, makes the package order independent of
                // catalog order.
                foreach (var version in exported.OrderBy(static version => version.Definition.Id)
                    .ThenBy(static version => version.Version))
                {
                    // Each dataset version carries the saved query version
                    // it was built on.
                    var storedQuery = await queries.VersionsAsync(
                        connectionId, version.Definition.QueryId, version.Definition.QueryVersion, cancellation);
                    // A dataset version whose saved query version is missing aborts the export
                    // with 400.
                    var saved = storedQuery.SingleOrDefault()?.Query
                        ?? throw new InvalidDataException($"'{version.Definition.Name}' için kayıtlı sorgu sürümü bulunamadı.");
                    // The dataset's query goes through the same Lineage as report queries. A query
                    // used by both a report and a dataset at the same revision and design is
                    // therefore packaged once, and the admin check applies here too.
                    var query = Lineage(saved.Id, saved.Name,
                        new PublishedQuery(saved.Design, saved.Columns, null, saved.Revision, null));
                    datasetVersions.Add(new(version.Definition.Id, version.Version,
                        version.Definition.Name, query.Id, version.Definition.DictionaryVersion,
                        version.Definition.Columns));
                }
                // All catalog dictionary versions are packaged, ordered by version, whichever
                // datasets use them.
                library = new PackageDatasetLibrary(catalog.Dictionaries.OrderBy(static item => item.Version)
                    .Select(static item => new PackageDictionaryVersion(item.Version, item.Definition)).ToArray(),
                    datasetVersions.ToArray());
            }
            // Taken after the dataset loop, because Lineage may still add entries there.
            var resolvedCaptured = captured.Values.ToArray();
            // This local shadows the field of the same name, so the field is reached through
            // this.themeLibrary.
            ChartThemeLibraryPackage? themeLibrary = null;
            var idsOfThemes = ReportPackageThemes.Ids(reports);
            if (idsOfThemes.Length > 0)
            {
                // Capture the theme references after all reports have
                // been read and remapped into the package. Export only
                // themes that the selected reports still use.
                var exported = await this.themeLibrary.ExportAsync(cancellation);
                // Keeps the exported library record but replaces Themes with only the referenced
                // ones.
                themeLibrary = exported with { Themes = exported.Themes
                    .Where(theme => idsOfThemes.Contains(theme.Id)).ToArray() };
                ReportPackageThemes.Validate(reports, themeLibrary);
            }
            // Chain acceptance is captured only together with per-report acceptance, using the
            // original ids and the remapped reports.
            var chainAcceptance = request.IncludeAcceptance
                ? await publications.CapturePackageChainAsync(
                    connectionId, ids, reports, cancellation)
                : null;
            // Components are captured from the final report list, after remapping.
            var componentLibrary = await ReportComponentPackages.CaptureAsync(
                [.. reports], components, styles, cancellation);
            // The acceptances array is left out entirely when no report contributed a suite. The
            // signer reports its key id through the callback.
            var content = ReportPackageArchive.Write(new ReportPackage(
                [.. reports], resolvedCaptured, themeLibrary,
                acceptances.Any(suite => suite is not null) ? [.. acceptances] : null,
                Library: library, ChainAcceptance: chainAcceptance, Components: componentLibrary),
                signing, value => transfer.KeyId = value);
            // Hash of the exact bytes returned, so the audit entry identifies the downloaded file.
            transfer.PackageHash = Convert.ToHexString(SHA256.HashData(content));
            return Results.File(content, "application/zip", "rapor-paketi.zip");
        }
        catch (ReportPackageSigningUnavailableException ex)
        {
            // The audit records why signing failed while the client receives 503.
            transfer.Reason = "signing-unavailable";
            return Problem(ex.Message, 503);
        }
        catch (KeyNotFoundException ex) { return Problem(ex.Message, 404); }
        catch (PackageSqlExportPermissionException ex) { return Problem(ex.Message, 403); }
        catch (ReportChainConflict ex) { return Problem(ex.Message, 400); }
        catch (ComponentConflict ex) { return Problem(ex.Message, 409); }
        catch (InvalidDataException ex) { return Problem(ex.Message, 400); }
        // The PostgreSQL parser cannot shape an unusual query seen in a
        // live layout. Return a clear, input-specific response rather than
        // converting a portable package export into an unexpected 500.
        catch (QueryDesignException ex) { return Problem(ex.Message, 400); }
    }

    /// <summary>
    /// Raised from Lineage and turned into 403 by ExportAsync.
    /// </summary>
    private sealed class PackageSqlExportPermissionException()
        : Exception("PostgreSQL elle SQL tanımını yönetici dışa aktarabilir.");

    /// <summary>
    /// One path serves inspect, validate and import. Inspect returns right after reading the
    /// archive. Validate and import go through every check and rebuild each report, and only import
    /// saves; every rejection before SavePackageAsync returns a problem response.
    /// </summary>
    private async Task<IResult> ImportAsync(Guid connectionId, string action, HttpRequest request,
        Transfer transfer, CancellationToken cancellation)
    {
        // A body that is not a form, such as plain JSON, is rejected before anything is read.
        if (!request.HasFormContentType) return Problem("Bir rapor ZIP paketi gönderin.", 400);
        try
        {
            var form = await request.ReadFormAsync(cancellation);
            // Exactly one file is accepted and it must be under the 'package' field; an extra file
            // fails the count check.
            if (form.Files.Count != 1 || form.Files.GetFile("package") is not { } file)
                return Problem("Tek bir rapor ZIP paketi seçin.", 400);
            // Reading goes through signing and trust. A ReportPackageSignatureException keeps its
            // reason for the audit and is answered as 400.
            var package = await ReportPackageArchive.ReadAsync(
                file, cancellation, signing, trust, value => transfer.KeyId = value);
            transfer.PackageHash = package.ArchiveHash;
            // The installed theme library is loaded only when the package brings themes; otherwise
            // an empty history is used.
            var installedTheme = package.Themes is null ? Array.Empty<ChartThemeHistory>()
                : (await themeLibrary.ExportAsync(cancellation)).Themes;
            // Package query ids pinned by the packaged dataset library. Later, each of these must
            // be matched to an exact saved version.
            var pinnedQueryIds = ReportPackageDatasets.PinnedQueries(package);
            if (action == "inspect")
            {
                // Index-aligned with package.Reports; true marks a report whose base template
                // VerifyKnownAsync rejected.
                var conflicts = new bool[package.Reports.Length];
                for (var index = 0; index < conflicts.Length; index++)
                    // A missing or disabled base must still be previewable so
                    // the operator can import an explicitly frozen layout.
                    try { await baseTemplates.VerifyKnownAsync(package.Reports[index].BaseTemplate, cancellation); }
                    catch (BaseTemplateConflict) { conflicts[index] = true; }
                // This is the same target list that import later checks draft revisions against.
                var packageTargets = await templates.ListPackageTargetsAsync(connectionId, cancellation);
                // Components are planned with no choices. The plan's moves are shown here but not
                // applied.
                var componentMoves = package.Components is null ? []
                    : (await ReportComponentPackages.PlanAsync(package.Components,
                        package.Reports, null, package.ArchiveHash, components, cancellation,
                        true)).Plan.Moves;
                transfer.PreviewOnly = package.Library is not null || package.Components is not null;
                // In the queries list, a non-admin sees a PostgreSQL hand-written SQL query with
                // its name and columns but with its design removed.
                return Results.Ok(new
                {
                    reports = package.Reports.Select((report, index) =>
                        new
                        {
                            title = report.Title,
                            baseTemplate = report.BaseTemplate is { } baseTemplate
                                ? new
                                {
                                    id = baseTemplate.Id,
                                    version = baseTemplate.Version,
                                    name = baseTemplate.Name,
                                    conflict = conflicts[index],
                                } : null,
                            sharedSources = ReportParameterLookups.QueryReferences(report)
                                .Select(static reference => reference.Item2).Distinct(),
                            chartLibraryBindings = report.ChartThemes
                                .Where(static theme => theme.LibraryThemeId.HasValue)
                                .Select(static theme => new { id = theme.LibraryThemeId,
                                    version = theme.LibraryVersion })
                                .Distinct(),
                            sharedDatasetCitations = report.DataSources
                                .Where(static source => source.SharedDataset is not null)
                                .Select(source => new
                                {
                                    source = source.Id,
                                    dataset = source.SharedDataset!.Id,
                                    version = source.SharedDataset.Version,
                                }),
                            xrmColumns = report.DataSources
                                .SelectMany(static source => source.Columns
                                    .Where(static column => column.XrmColumn is not null)
                                    .Select(column => new
                                    {
                                        source = source.Id,
                                        column = column.Name,
                                        attribute = column.XrmColumn,
                                    })),
                            acceptanceScenarios = package.Acceptance?[index]?.Cases
                                .Select(scenario => new { id = scenario.Id, name = scenario.Name })
                                ?? [],
                            chainReferences = package.Acceptance?[index]?.References.Count ?? 0,
                        }),
                    queries = package.Queries.Select(query =>
                        transfer.Admin || query.Design?.Mode != "postgres-sql" ? query
                        : query with { Design = null }),
                    signedBy = package.SignedBy,
                    chain = package.ChainAcceptance is { } chainAcceptance
                        ? new
                        {
                            scenario = chainAcceptance.Scenario.Name,
                            members = chainAcceptance.Members,
                            approvedAt = chainAcceptance.ApprovedAt,
                            references = chainAcceptance.References.Count,
                        } : null,
                    themes = package.Themes?.Themes ?? [],
                    installedThemes = installedTheme,
                    chartLibrary = package.Library,
                    components = componentMoves,
                    packagedSharedSources = pinnedQueryIds,
                    targets = packageTargets,
                });
            }

            // Options arrive as a JSON form field. A missing field gives an empty string, which
            // JsonException rejects, and that is answered as 400.
            var options = form["options"].ToString();
            var importOptions = JsonSerializer.Deserialize<PackageImportOptions>(
                options, JsonSerializerOptions.Web);
            // Titles must be index-aligned with the packaged reports. A literal null options
            // object also fails here.
            var titles = importOptions?.Titles;
            // Each title is trimmed before the 100-character check, so surrounding spaces do not
            // count.
            if (titles is null || titles.Length != package.Reports.Length
                || titles.Any(static title => string.IsNullOrWhiteSpace(title) || title.Trim().Length > 100))
                return Problem("Her rapor için 1–100 karakterlik bir başlık girin.", 400);
            // Indices of reports whose base template link is dropped. Each must be in range, name
            // a report that has a base template, and appear only once.
            var detached = importOptions?.DetachBaseTemplates ?? [];
            if (detached.Any(index => index < 0 || index >= package.Reports.Length
                    || package.Reports[index].BaseTemplate is null)
                || detached.Distinct().Count() != detached.Length)
                return Problem("Bağı kaldırılacak geçerli paket raporlarını seçin.", 400);
            package = package with { Reports = package.Reports.Select((report, index) =>
                detached.Contains(index) ? ReportTemplateInheritance.Resolve(report) : report).ToArray() };
            // Unlike inspect, a base template conflict now throws BaseTemplateConflict and is
            // answered as 409.
            foreach (var report in package.Reports)
                await baseTemplates.VerifyKnownAsync(report.BaseTemplate, cancellation);
            // Choices map package query ids to targets. Equal counts, plus every key being a
            // package id, mean that each package query has an entry.
            var choices = importOptions?.Queries ?? new();
            if (choices.Count != package.Queries.Length
                || choices.Keys.Any(id => package.Queries.All(query => query.Id != id)))
                return Problem("Paketteki her sorgu için hedef sorgu veya yeni kayıt seçin.", 400);
            // Themes are resolved against the installed history loaded above.
            var plannedTheme = ReportPackageThemes.Resolve(package, importOptions?.Themes, installedTheme);
            ComponentPackagePlan? plannedComponents = null;
            if (package.Components is not null)
            {
                // The planned reports replace the packaged ones, so later steps see component
                // references as the plan rewrote them.
                var planned = await ReportComponentPackages.PlanAsync(package.Components,
                    package.Reports, importOptions?.Components, package.ArchiveHash, components, cancellation);
                plannedComponents = planned.Plan;
                package = package with { Reports = planned.Reports };
            }
            // Writing new library versions needs Publish, which is checked separately from the
            // route's Design permission.
            var writableLibrary = OfficePilot.Allows(
                OfficePilot.Session(request.HttpContext).Item2, OfficePermission.Publish);
            // Only a component move that adds versions is refused. Moves that add nothing go ahead
            // without Publish.
            if (!writableLibrary && plannedComponents?.Moves.Any(static item => item.Added > 0) == true)
                return Problem("Kitaplığa yeni sürüm aktarmak için yayıncı yetkisi gerekli.", 403);
            // The connection supplies the provider, schemas and file revision used by compilation
            // and dataset planning.
            var connection = await connections.ReadSourceAsync(connectionId, cancellation);
            if (connection is null) return Problem("Hedef bağlantı bulunamadı.", 404);

            // Without updates, every report is saved as new. An entry names the existing report to
            // overwrite and the revisions the client saw.
            var updates = importOptions?.Updates ?? new PackageUpdateTarget?[titles.Length];
            var targetIds = updates.OfType<PackageUpdateTarget>().Select(static update => update.ReportId)
                .ToArray();
            // Example: two packaged reports that both target the same report id give 1 distinct id
            // out of 2 and return 400.
            if (updates.Length != titles.Length || targetIds.Distinct().Count() != targetIds.Length)
                return Problem("Her paket raporu için farklı bir hedef rapor seçin.", 400);
            var targets = await templates.ListPackageTargetsAsync(connectionId, cancellation);
            // Case-insensitive lookup of existing report titles for the uniqueness check below.
            var targetNames = targets.ToLookup(
                static target => target.Title, StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var chain = package.ChainAcceptance;
            // A chain is either saved wholly new or mapped wholly onto existing reports; a partial
            // mapping is rejected.
            if (chain is not null && targetIds.Length is not 0 && targetIds.Length != titles.Length)
                return Problem("Zincirin üç raporunu birlikte yeni kaydedin veya etkin zincire eşleyin.", 400);
            for (var index = 0; index < titles.Length; index++)
            {
                var title = titles[index].Trim();
                var update = updates[index];
                // A target removed since the preview leaves target null, and the next check
                // answers 409.
                var target = update is null ? null : targets.SingleOrDefault(item => item.Id == update.ReportId);
                // DraftRevision works as an optimistic concurrency token: a draft saved after the
                // client read the targets no longer matches, and the import stops.
                if (update is not null && (target is null || target.DraftRevision != update.DraftRevision))
                    return Problem($"'{title}' hedef taslağı değişti veya bulunamadı. Paketi yeniden açın.", 409);
                // The acceptance revision is compared only when acceptance is imported and this
                // report carries a suite.
                if (importOptions?.IncludeAcceptance == true && package.Acceptance?[index] is not null
                    && update is not null && target?.AcceptanceRevision != update.AcceptanceRevision)
                    return Problem($"'{title}' hedef kabul senaryoları değişti. Paketi yeniden açın.", 409);
                // For a chain update, the target's code must equal the chain member's code at this
                // index, and its chain acceptance revision must be current.
                if (chain is not null && update is not null && (target?.Code
                        != chain.Members.Single(member => member.ReportIndex == index).Code
                    || target?.ChainAcceptanceRevision != update.ChainAcceptanceRevision))
                    return Problem($"'{title}' için ERP kodunu ve güncel zincir kabul kaydını doğrulayın.", 409);
                // Titles must be unique within the batch and not belong to another existing
                // report. Example: renaming the target 'Sales' to 'SALES' finds only the target
                // itself in the lookup, so it passes.
                if (!names.Add(title) || target?.Title != title
                    && targetNames[title].Any(existing => existing.Id != target?.Id))
                    return Problem($"'{title}' rapor adı kullanılıyor. Başka bir ad girin.", 409);
            }

            // The summaries supply existing query names, both for collision checks and for reusing
            // a matching query.
            var summaries = await queries.ListAsync(connectionId, cancellation);
            var existingNames = summaries
                .ToDictionary(static item => item.Name, StringComparer.OrdinalIgnoreCase);
            // New query names must not collide with saved queries or with
            // each other.
            var draftNames = new HashSet<string>(
                existingNames.Keys, StringComparer.OrdinalIgnoreCase);
            // Packaged queries by id, used for column mapping and dataset planning once the
            // choices are resolved.
            var sourceQueries = package.Queries.ToDictionary(static item => item.Id);
            // The target schema is loaded only when there are queries to compile.
            var connectionSchema = package.Queries.Length == 0
                ? []
                : await runtime.SchemaAsync(connection, cancellation);
            // Maps each package query id to the saved query it resolves to, whether existing,
            // reused or newly created.
            var resolved = new Dictionary<Guid, SavedQuery>();
            var createQueries = new List<SavedQuery>();
            // Each guard records an existing query the import relies on, its revision, and whether
            // the current revision is meant. Guards feed both the preview hash and the save.
            var queryGuards = new List<PackageQueryGuard>();
            foreach (var dependency in package.Queries)
            {
                // A key that is present with a null value is treated like a missing choice.
                if (!choices.TryGetValue(dependency.Id, out var choice) || choice is null)
                    return Problem($"'{dependency.Name}' için bir sorgu seçin.", 400);
                // Column mappings are bounded and may only relabel columns
                // that the packaged query has.
                if (choice.ExistingQueryVersion is < 1
                    || choice.Columns is { Count: > 100 }
                    || (choice.Columns?.Any(pair =>
                        !dependency.Columns.Any(column => column.Name == pair.Key)
                        || !SharedDatasetEndpoints.ValidLabel(pair.Value)) ?? false))
                    return Problem($"'{dependency.Name}' için geçerli bir sorgu sürümü ve kolon eşlemesi seçin.", 400);
                SavedQuery chosen;
                if (choice.ExistingQueryId is { } existingId)
                {
                    // A pinned query needs an exact saved version; any other
                    // target is read at its current revision.
                    if (!string.IsNullOrWhiteSpace(choice.NewName))
                        return Problem("Bir sorgu için tek aktarım seçeneği kullanın.", 400);
                    // direct means the client named a version and the package query is pinned.
                    // Only then is that exact stored version read.
                    var direct = choice.ExistingQueryVersion is not null
                        && pinnedQueryIds.Contains(dependency.Id);
                    SavedQuery? target;
                    if (direct)
                    {
                        var perVersion = await queries.VersionsAsync(
                            connectionId, existingId, choice.ExistingQueryVersion, cancellation);
                        target = perVersion.SingleOrDefault()?.Query;
                    }
                    else target = await queries.ReadAsync(connectionId, existingId, cancellation);
                    if (target is null)
                        return Problem($"'{dependency.Name}' için seçilen sorgu hedef bağlantıda bulunamadı.", 400);
                    // Example: a pinned query chosen without a version, or a version 3 choice for
                    // an unpinned query whose current revision is 4, answers 409.
                    if (pinnedQueryIds.Contains(dependency.Id) && !direct
                        || choice.ExistingQueryVersion is { } targetVersion && targetVersion != target.Revision)
                        return Problem($"'{dependency.Name}' için geçerli bir hedef sorgu sürümü seçin.", 409);
                    // The existing query is compiled against the target schema and provider. The
                    // result is discarded; only a thrown error matters.
                    QueryCompiler.Compile(target.Design, null, connectionSchema, false,
                        connection.Provider, connection.PostgreSqlSchemas);
                    chosen = target;
                    // Current is true for a query read at its present revision and false for an
                    // exact pinned version.
                    queryGuards.Add(new(chosen, !direct));
                }
                else
                {
                    if (choice.ExistingQueryVersion is not null)
                        return Problem("Yeni sorgu için mevcut bir sorgu sürümü seçmeyin.", 400);
                    var design = dependency.Design;
                    if (design is null) return Problem($"'{dependency.Name}' paketinde sorgu tanımı yok. Hedefte kayıtlı bir sorgu seçin.", 400);
                    if (design.Mode == "postgres-sql" && !transfer.Admin)
                        return Problem("Paketten PostgreSQL elle SQL sorgusunu yönetici oluşturabilir.", 403);
                    var name = choice.NewName?.Trim();
                    if (name is not { Length: > 0 and <= 80 }) return Problem($"'{dependency.Name}' için 1–80 karakterlik bir sorgu adı girin.", 400);
                    // Output columns from compilation take precedence over the packaged column
                    // list.
                    var preparedQuery = QueryCompiler.Compile(design, null, connectionSchema, false,
                        connection.Provider, connection.PostgreSqlSchemas);
                    var columns = preparedQuery.OutputColumns ?? dependency.Columns;
                    // draftNames holds the saved names plus names created earlier in this batch,
                    // so two packaged queries given the same new name collide.
                    if (draftNames.Add(name))
                    {
                        chosen = new SavedQuery(Guid.NewGuid(), name, design, preparedQuery.Sql,
                            columns, 1);
                        createQueries.Add(chosen);
                    }
                    else
                    {
                        // Repackaging an unchanged model must be idempotent.
                        // Only an exactly shape-compatible name is reused;
                        // a same-name different query remains a conflict.
                        var match = package.Library is null
                                || !existingNames.TryGetValue(name, out var existing)
                            ? null : await queries.ReadAsync(connectionId, existing.Id, cancellation);
                        // Reuse needs a dataset library in the package and an existing saved query
                        // with identical columns, SQL and serialized design. A name created
                        // earlier in this batch is not in existingNames, so it always ends in 409.
                        if (match is null || !match.Columns.SequenceEqual(columns)
                            || match.Sql != preparedQuery.Sql || JsonSerializer.Serialize(match.Design)
                            != JsonSerializer.Serialize(design))
                            return Problem($"'{name}' sorgu adı kullanılıyor. Yeniden adlandırın veya mevcut sorguyu seçin.", 409);
                        chosen = match;
                        // A reused query is guarded at its current revision.
                        queryGuards.Add(new(chosen, true));
                    }
                }
                // Each column mapping is run through MapColumn against the chosen query before the
                // choice is accepted.
                foreach (var mapping in choice.Columns ?? new Dictionary<string, string>())
                    ReportPackageDatasets.MapColumn(dependency, chosen, choice, mapping.Key);
                resolved.Add(dependency.Id, chosen);
            }
            // Plan the packaged shared datasets against the target catalog.
            PackageDatasetPlan? plannedLibrary = null;
            if (package.Library is { } packageLibrary)
            {
                // The catalog is read fresh and planned with the connection's file revision, the
                // packaged queries, the resolved queries and the choices.
                var catalog = await datasets.CatalogAsync(connectionId, cancellation);
                plannedLibrary = ReportPackageDatasets.Plan(packageLibrary, catalog,
                    connection.FileRevision, sourceQueries, resolved, choices);
            }
            // Keyed by packaged dataset id and version, matching the SharedDataset references
            // inside the packaged reports.
            var resolvedDatasets = plannedLibrary?.Datasets.ToDictionary(
                static item => (item.Move.Id, item.Move.SourceVersion));
            // Only targets actually being updated enter the preview hash. They are sorted by id,
            // so the order of updates does not change it.
            var selectedTargets = targets
                .Where(target => targetIds.Contains(target.Id))
                .OrderBy(static target => target.Id)
                .ToArray();
            // A dataset or component plan is bound to the exact preview the
            // validation returned; the import must present the same hash.
            var preview = plannedLibrary is not null || plannedComponents is not null
                ? ReportTemplateStore.Revision(JsonSerializer.Serialize(new
                {
                    package.ArchiveHash,
                    connectionId,
                    options = importOptions! with { Preview = null },
                    catalog = plannedLibrary?.CatalogStamp,
                    fileRevision = plannedLibrary?.FileRevision,
                    moves = plannedComponents?.Moves,
                    targets = selectedTargets,
                    guards = queryGuards.Select(static item => new { item.Query.Id, item.Query.Revision, item.Current }),
                }, JsonSerializerOptions.Web))
                : null;
            // Validate computes and returns the hash; import recomputes it from the same inputs
            // and must get the value echoed in options. Preview is nulled inside the hash, so the
            // hash does not include itself. A catalog change that alters CatalogStamp between the
            // two calls ends in 409.
            if (action == "import" && preview is not null && importOptions!.Preview != preview)
                return Problem("Paket önizlemesi değişti. Hedefi yeniden kontrol edin.", 409);

            // Translates a packaged column name into the chosen query's column through that
            // query's mapping.
            string MapQueryColumn(Guid queryId, string column)
                => ReportPackageDatasets.MapColumn(sourceQueries[queryId], resolved[queryId], choices[queryId], column);

            var drafts = new List<PackageDraft>();
            for (var index = 0; index < package.Reports.Length; index++)
            {
                var packaged = package.Reports[index];
                // Snapshots are built from the resolved target queries, not the packaged ones, so
                // inputs are described as the target will run them.
                var snapshots = ReportParameterLookups.QueryReferences(packaged).ToDictionary(
                    static reference => reference.Item1,
                    reference => new PublishedQuery(resolved[reference.Item2].Design,
                        resolved[reference.Item2].Columns, null, null, null));
                var queryIds = ReportParameterLookups.QueryReferences(packaged).ToDictionary(
                    static reference => reference.Item1, reference => resolved[reference.Item2].Id);
                // Titles are trimmed as in the checks above, and chart themes are pointed at the
                // resolved theme plan.
                var report = RemapQueries(packaged, queryIds) with
                {
                    Title = titles[index].Trim(),
                    ChartThemes = ReportPackageThemes.Remap(packaged, plannedTheme),
                };
                // This rebuild runs only when the package has a dataset library. It starts again
                // from packaged.DataSources, overwriting the RemapQueries result, and it is the
                // only place where report and lookup columns are renamed through the mappings.
                if (resolvedDatasets is not null)
                    report = report with
                    {
                        DataSources = [.. packaged.DataSources.Select(source =>
                        {
                            var query = resolved[source.SavedQueryId];
                            var mapped = source with { SavedQueryId = query.Id };
                            // A shared-dataset source takes the planned target dataset id and
                            // version, and its snapshot takes the dataset snapshot and the
                            // resolved query revision.
                            if (source.SharedDataset is { } reference)
                            {
                                var dataset = resolvedDatasets[(reference.Id, reference.Version)];
                                snapshots[source.Id] = snapshots[source.Id] with
                                {
                                    Dataset = dataset.Snapshot,
                                    QueryRevision = query.Revision,
                                };
                                mapped = mapped with
                                {
                                    SharedDataset = reference with
                                    {
                                        Id = dataset.Move.Id,
                                        Version = dataset.Move.TargetVersion,
                                    },
                                };
                            }
                            // Columns with an expression, or backed by a shared-dataset field,
                            // keep their names; every other column gets a mapped QueryColumn.
                            return mapped with
                            {
                                Columns = [.. source.Columns.Select(column =>
                                    column.Expression is null && source.SharedDataset?.Fields.ContainsKey(column.Name) != true
                                        ? column with
                                        {
                                            // Either a direct source name or
                                            // the source name behind a field.
                                            QueryColumn = MapQueryColumn(source.SavedQueryId,
                                                column.QueryColumn ?? column.Name),
                                        } : column)],
                            };
                        })],
                        Parameters = [.. packaged.Parameters.Select(parameter =>
                            parameter.Lookup is not { } lookup ? parameter : parameter with
                            {
                                Lookup = lookup with
                                {
                                    SavedQueryId = resolved[lookup.SavedQueryId].Id,
                                    ValueColumn = MapQueryColumn(lookup.SavedQueryId, lookup.ValueColumn),
                                    LabelColumn = MapQueryColumn(lookup.SavedQueryId, lookup.LabelColumn),
                                },
                            })],
                    };
                // The earlier loop already answered 409 when a target was missing, so Single finds
                // exactly one here.
                var update = updates[index];
                var target = update is null ? null
                    : targets.Single(item => item.Id == update.ReportId);
                // The chain member's code takes precedence over the target's code. Both may be
                // null for a plain new report.
                var sourceCode = chain?.Members.Single(member => member.ReportIndex == index).Code
                    ?? target?.Code;
                // XRM protection applies only when the integration is enabled and the code counts
                // as protected.
                var xrmProtected = xrm.Enabled && XrmOfficeAccess.Protected(sourceCode);
                // No document is saved until the complete batch and its
                // packaged query bindings pass. Validate the exact report
                // that would be stored, not just its standalone query.
                XrmReportColumns.Validate(report, xrmProtected);
                // Link routes are checked only for chain imports that have a code.
                if (chain is not null && sourceCode is not null)
                    ReportLinks.ValidateRoutes(sourceCode, report, xrmProtected);
                // Only the first chain member resolves its parameters against the chain scenario's
                // parameters.
                if (chain?.Members[0].ReportIndex == index)
                    loader.ResolveParameters(report, new DesignerDocumentRequest(
                        report, null, null, chain.Scenario.Parameters, null, "", null), null, false);
                DesignerDataLoader.DescribeInputs(report, snapshots);
                // Suites are checked only when the client asked to import acceptance. Each
                // scenario's parameters and output profile must resolve on the rebuilt report.
                var suite = importOptions?.IncludeAcceptance == true ? package.Acceptance?[index] : null;
                if (suite is not null) foreach (var scenario in suite.Cases)
                    {
                        loader.ResolveParameters(report, new DesignerDocumentRequest(
                            report, null, null, scenario.Parameters, null, "", null), null, false);
                        ReportOutputProfiles.Resolve(report, scenario.OutputProfileId);
                    }
                // An update keeps the target id and carries the expected draft and acceptance
                // revisions into the save; a new report gets a fresh id.
                drafts.Add(new(update?.ReportId ?? Guid.NewGuid(), report.Title,
                    ReportXml.Write(report), update?.DraftRevision, suite,
                    update?.AcceptanceRevision, target));
            }
            // Totals across all drafts, reported by both validate and import.
            var acceptanceCases = drafts.Sum(static draft => draft.Acceptance?.Cases.Length ?? 0);
            var chainReferences = drafts.Sum(static draft => draft.Acceptance?.References.Count ?? 0);

            // Inspect has already returned, so only validate reaches this branch.
            var dryRun = action is "validate" or "inspect";
            if (dryRun)
            {
                // The theme preview also uses writableLibrary, so it reflects what this user could
                // write.
                var chartLibraryPreview = plannedTheme.Library is null ? new ChartThemeLibraryImport(0, 0)
                    : await themeLibrary.PreviewImportAsync(plannedTheme.Library, writableLibrary, cancellation);
                transfer.PreviewOnly = plannedLibrary is not null || plannedComponents is not null;
                return Results.Ok(new
                {
                    reports = drafts.Count,
                    updates = targetIds.Length,
                    savedQueries = createQueries.Count,
                    chartLibrary = chartLibraryPreview,
                    chartThemeBindings = plannedTheme.Bindings.Count,
                    materialized = acceptanceCases,
                    references = chainReferences,
                    preview,
                    chignoreMoves = plannedLibrary?.Preview,
                    components = plannedComponents?.Moves,
                    chainReferences = chain?.References.Count ?? 0,
                });
            }

            // The only call that writes. Guards are deduplicated by query id, revision and
            // Current, because several package queries may resolve to the same saved query.
            var result = await templates.SavePackageAsync(
                connectionId, drafts, createQueries, [.. queryGuards.DistinctBy(
                    static item => (item.Query.Id, item.Query.Revision, item.Current))],
                plannedTheme.Library, writableLibrary, package.SignedBy,
                transfer.Actor, cancellation, plannedLibrary, package.ArchiveHash,
                chain, plannedComponents);
            transfer.Recorded = true;
            // Answers 201 with the new report and query summaries; newly created queries are
            // reported at revision 1.
            return Results.Json(new
            {
                reports = drafts.Select(static draft => new ReportSummary(draft.Id, draft.Title)),
                savedQueries = createQueries.Select(static query => new SavedQuerySummary(
                    query.Id, query.Name, query.Design.Mode, 1)),
                chartLibrary = result.Themes,
                batchId = result.BatchId,
                chainRootId = result.ChainRootId,
                chainReferences = chain?.References.Count ?? 0,
                updates = targetIds.Length,
                materialized = acceptanceCases,
                references = chainReferences,
                chignoreMoves = plannedLibrary?.Preview,
                components = plannedComponents?.Moves,
            }, statusCode: 201);
        }
        catch (BadHttpRequestException packageSize)
        {
            // Form reading failures, such as an oversized body, carry their own status code, which
            // is passed through.
            return Problem("Paket isteği geçersiz veya boyut sınırını aşıyor.", packageSize.StatusCode);
        }
        catch (ReportPackageSignatureException ex) { transfer.Reason = ex.Reason; return Problem(ex.Message, 400); }
        catch (InvalidDataException ex) { return Problem(ex.Message, 400); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.Text.DecoderFallbackException
            or IOException or NotSupportedException)
        {
            // Malformed JSON, undecodable text, IO failures and unsupported content all collapse
            // into one 400.
            return Problem("Rapor paketi veya aktarım seçenekleri okunamadı.", 400);
        }
        catch (QueryDesignException ex) { return Problem(ex.Message, 400); }
        catch (PackageConflictException ex) { return Problem(ex.Message, 409); }
        catch (ComponentConflict ex) { return Problem(ex.Message, 409); }
        catch (BaseTemplateConflict ex) { return Problem(ex.Message, 409); }
        catch (ChartThemePackageConflictException ex) { return Problem(ex.Message, 409); }
        catch (ChartThemePackagePermissionException ex) { return Problem(ex.Message, 403); }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
        {
            // A concurrent save can still claim a name after the checks
            // above; report it as a conflict rather than a 500.
            return Problem("Bir rapor veya sorgu adı işlem sırasında kullanılmış. Seçimleri yeniden kontrol edin.", 409);
        }
        catch (SqlException ex) { return ConnectionEndpoints.SqlError(ex, ""); }
    }

    // Point data sources and parameter lookups at the mapped query ids.
    private static ReportDefinition RemapQueries(ReportDefinition report, IReadOnlyDictionary<string, Guid> ids)
        => report with
        {
            DataSources = [.. report.DataSources.Select(source => source with { SavedQueryId = ids[source.Id] })],
            Parameters = [.. report.Parameters.Select(parameter =>
                parameter.Lookup is not { } lookup ? parameter : parameter with
                {
                    Lookup = lookup with { SavedQueryId = ids[ReportParameterLookups.Key(parameter.Name)] },
                })],
        };

    /// <summary>
    /// Returns a problem-details response whose title carries the message.
    /// </summary>
    private static IResult Problem(string message, int status)
        => Results.Problem(statusCode: status, title: message);

}
