/*
 * Exposes HTTP endpoints for report designs stored per connection: reading, saving, importing,
 * comparing and publishing drafts, and rendering published reports by their ERP code. Every draft
 * write or publish reads the stored XML and compares its revision with the one the client sent, so
 * a stale editor gets 409 instead of overwriting newer work. Drafts flow from ReportXml through
 * validation and the data loader into the template store, and publishing adds a query snapshot in
 * the publication store. The render-side routes load the active publication by code and rebuild
 * the report from its stored XML and query JSON. Errors become problem responses through one
 * shared helper.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Playwright;

namespace WebRaporMotoru.Web;

/// <summary>Rapor tasarımlarını ve yayın sürümlerini yönetir.</summary>
internal sealed class DesignerReportEndpoints(
    ReportTemplateStore templates,
    ReportPublicationStore publications,
    DesignerDataLoader loader,
    PublishedReportRendering rendering,
    XrmOfficeAccess xrm,
    BaseTemplateLibrary baseTemplates)
{
    /// <summary>
    /// Registers every route; the static method only maps paths, while the handlers ask for a
    /// DesignerReportEndpoints parameter so an instance with its stores and loader is resolved from
    /// the request's services.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Routes under this group share the connection id segment and the View permission, and
        // individual routes add a stricter permission where they change data.
        var group = app.MapGroup("/api/connections/{connectionId:guid}/reports")
            .Office(OfficePermission.View);
        ReportAcceptanceEndpoints.Map(group);
        // The chain-batch routes get their own nested group under a chain root id, so their paths
        // sit beside the per-report publication routes.
        ReportPackagePublicationEndpoints.Map(group.MapGroup("/{chainRoot:guid}/publication/chain-batches"), true);
        app.MapGet("/api/designer/report-link-targets", async (ReportPublicationStore store, CancellationToken cancellation) =>
                Results.Ok(await store.ReportLinkTargetsAsync(cancellation)))
            .Office(OfficePermission.View);
        group.MapGet("", async (Guid connectionId, ReportTemplateStore store, CancellationToken cancellation) =>
            Results.Ok(await store.ListAsync(connectionId, cancellation)));
        group.MapGet("/{reportId:guid}", async (Guid connectionId, Guid reportId, ReportTemplateStore store, CancellationToken cancellation) =>
        {
            var xml = await store.ReadAsync(connectionId, reportId, cancellation);
            // Draft wraps the parsed report together with its current revision, which the client
            // must send back on the next save or publish.
            return xml is null ? Error("Rapor bulunamadı.", 404) : Results.Ok(Draft(reportId, xml));
        });
        group.MapGet("/{reportId:guid}/xml", async (Guid connectionId, Guid reportId, ReportTemplateStore store, CancellationToken cancellation) =>
        {
            var xml = await store.ReadAsync(connectionId, reportId, cancellation);
            // Returns the raw stored XML unchanged as a UTF-8 download instead of the parsed
            // draft, so nothing in it is rewritten.
            return xml is null ? Error("Rapor bulunamadı.", 404) : Results.File(Encoding.UTF8.GetBytes(xml), "application/xml", "tasarim.rapor.xml");
        });
        group.MapPost("", (Guid connectionId, DesignerDocumentRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.SaveAsync(connectionId, null, request, cancellation)).Office(OfficePermission.Design);
        group.MapPut("/{reportId:guid}", (Guid connectionId, Guid reportId, DesignerDocumentRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.SaveAsync(connectionId, reportId, request, cancellation)).Office(OfficePermission.Design);
        // The validate route has no Design permission because it passes save as false and only
        // returns the mapped report without storing it.
        group.MapPost("/import/validate", (Guid connectionId, DesignerImportRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.ImportAsync(connectionId, request, false, cancellation));
        group.MapPost("/import", (Guid connectionId, DesignerImportRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.ImportAsync(connectionId, request, true, cancellation)).Office(OfficePermission.Design);
        group.MapGet("/{reportId:guid}/publication", (Guid connectionId, Guid reportId, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.StatusAsync(connectionId, reportId, cancellation));
        group.MapPost("/{reportId:guid}/publication/chain", (Guid connectionId, Guid reportId, ReportChainRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.ChainAsync(connectionId, reportId, request, cancellation));
        // The session user is passed as the actor recorded with the publish.
        group.MapPost("/{reportId:guid}/publication", (Guid connectionId, Guid reportId, PublishReportRequest request, HttpContext http, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.PublishAsync(connectionId, reportId, request, OfficePilot.Session(http).User, cancellation)).Office(OfficePermission.Publish);
        group.MapPost("/{reportId:guid}/publication/compare", (Guid connectionId, Guid reportId, DesignerDocumentRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
                endpoint.CompareAsync(connectionId, reportId, request, cancellation))
            .WithMetadata(new OfficeActivity("Karşılaştırma", "PDF + Excel + Word"));
        group.MapPost("/{reportId:guid}/publication/compare-design", (Guid connectionId, Guid reportId, CompareReportDesignRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.CompareDesignAsync(connectionId, reportId, request, cancellation));
        group.MapPost("/{reportId:guid}/publication/activate", (Guid connectionId, Guid reportId, ActivateReportRequest request, HttpContext http, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
                endpoint.ActivateAsync(connectionId, reportId, request.Version, OfficePilot.Session(http).User, cancellation))
            .Office(OfficePermission.Publish);
        app.MapGet("/api/v1/reports/{code}/parameters", (string code, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.ParametersAsync(code, cancellation)).Office(OfficePermission.Render);
        app.MapPost("/api/v1/reports/{code}/options", (string code, PublishedOptionsRequest request, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
            endpoint.OptionsAsync(code, request, cancellation)).Office(OfficePermission.Render);
        app.MapPost("/api/v1/reports/{code}/render", (string code, PrintReportRequest request, HttpContext http, DesignerReportEndpoints endpoint, CancellationToken cancellation) =>
                endpoint.RenderAsync(code, request, http, cancellation))
            .Office(OfficePermission.Render)
            .WithMetadata(new OfficeActivity("ERP"), new OfficeLicensedRun());
    }

    /// <summary>
    /// Creates a report when reportId is null (201) and updates it otherwise (200); each failure
    /// path ends as a problem response, and SQLite errors other than 2067 are not caught here.
    /// </summary>
    private async Task<IResult> SaveAsync(Guid connectionId, Guid? reportId, DesignerDocumentRequest request, CancellationToken cancellation)
    {
        if (request.Document is not { } report) return Error("Bir rapor tasarımı gönderin.", 400);
        try
        {
            // Serialising first means a design that cannot be written as XML fails with 400 before
            // any store or query work starts.
            var xml = ReportXml.Write(report);
            await baseTemplates.VerifyKnownAsync(report.BaseTemplate, cancellation);
            XrmReportColumns.Validate(report);
            string? expectedXml = null;
            // The optimistic check runs only when both the id and the revision are present; an
            // update without a revision skips it and leaves expectedXml null.
            if (reportId is not null && request.DraftRevision is not null)
            {
                expectedXml = await templates.ReadAsync(connectionId, reportId.Value, cancellation);
                if (expectedXml is null) return Error("Rapor bulunamadı.", 404);
                // Example: the client loaded revision A, someone else saved and the stored XML now
                // yields revision B, so the mismatch returns Changed and nothing is written.
                if (ReportTemplateStore.Revision(expectedXml) != request.DraftRevision)
                    return Changed();
            }
            // Runs the report's queries through the loader before storing; its result is unused
            // here, so this only lets query or SQL errors stop the save.
            await loader.CaptureAsync(connectionId, report, cancellation);
            var id = reportId ?? Guid.NewGuid();
            // expectedXml is handed to the store as well, so a change between this read and the
            // write can still make the save return false.
            var saved = await templates.SaveAsync(
                connectionId,
                id,
                report.Title.Trim(),
                xml,
                reportId is not null,
                cancellation,
                expectedXml);
            // A false result maps to 404 when no expected XML was read, which covers an update
            // without a revision, and to Changed when the concurrency check failed inside the
            // store.
            return saved
                ? Results.Json(Draft(id, xml), statusCode: reportId is null ? 201 : 200)
                : expectedXml is null ? Error("Rapor bulunamadı.", 404) : Changed();
        }
        catch (BaseTemplateConflict ex)
        {
            return Error(ex.Message, 409);
        }
        catch (ComponentConflict ex)
        {
            return Error(ex.Message, 409);
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 400);
        }
        catch (QueryDesignException ex)
        {
            return Error(ex.Message, 400);
        }
        catch (SqlException ex)
        {
            return ConnectionEndpoints.SqlError(ex, "");
        }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
        {
            return Error("Bu bağlantıda aynı başlıkla bir rapor zaten kayıtlı.", 409);
        }
    }

    /// <summary>
    /// Rewrites an uploaded report XML onto this connection's saved queries, columns and parameter
    /// bindings; with save it stores the result through SaveAsync, otherwise it returns the
    /// rewritten report for review.
    /// </summary>
    private async Task<IResult> ImportAsync(
        Guid connectionId,
        DesignerImportRequest request,
        bool save,
        CancellationToken cancellation)
    {
        try
        {
            // A null XML is read as an empty string, so a missing body fails in ReportXml.Read
            // with its own error instead of a null reference.
            var report = ReportXml.Read(request.Xml ?? "");
            // Detaching resolves the inherited base template into the report itself before the
            // base-template check below.
            if (request.DetachBaseTemplate) report = ReportTemplateInheritance.Resolve(report);
            await baseTemplates.VerifyKnownAsync(report.BaseTemplate, cancellation);
            var mappings = request.QueryMappings ?? [];
            // Every query mapping key must name an existing data source; one unknown id rejects
            // the whole import.
            if (mappings.Keys.Any(id => !report.DataSources.Any(source => source.Id == id)))
                return Error("Eşleştirmede raporda bulunmayan bir veri kaynağı var.", 400);
            var columns = request.ColumnMappings ?? [];
            // Each mapped template field must be a plain column of that source with no Expression,
            // and every mapped query column must be non-blank.
            foreach (var (sourceId, names) in columns)
            {
                var source = report.DataSources.SingleOrDefault(c => c.Id == sourceId);
                if (source is null || names is null ||
                    names.Keys.Any(name => !source.Columns.Any(column => column.Name == name && column.Expression is null)))
                    return Error("Alan eşleştirmesinde tanımsız bir kaynak veya şablon alanı var.", 400);
                if (names.Values.Any(string.IsNullOrWhiteSpace)) return Error("Her şablon alanı için bir sorgu kolonu seçin.", 400);
            }
            var bindings = request.ParameterBindings ?? [];
            if (bindings.Any(binding => !report.DataSources.Any(source => source.Id == binding.Key) || binding.Value is null))
                return Error("Parametre eşleştirmesinde tanımsız bir kaynak var.", 400);
            // Parameter types are fetched from the connection only when at least one binding is
            // supplied.
            if (bindings.Count > 0) report = await loader.ResolveParameterTypesAsync(connectionId, report, cancellation);
            // Unmapped sources keep their SavedQueryId and bindings, and unmapped columns are left
            // unchanged.
            report = report with
            {
                Title = (request.Title ?? report.Title).Trim(),
                DataSources = report.DataSources.Select(source => source with
                {
                    SavedQueryId = mappings.GetValueOrDefault(source.Id, source.SavedQueryId),
                    ParameterBindings = bindings.TryGetValue(source.Id, out var binding) ? binding : source.ParameterBindings,
                    Columns = source.Columns.Select(column =>
                            columns.TryGetValue(source.Id, out var names) &&
                            names.TryGetValue(column.Name, out var queryColumn)
                                ? column with { QueryColumn = queryColumn == column.Name ? null : queryColumn }
                                : column)
                        .ToArray()
                }).ToArray()
            };
            // For an existing target with XRM enabled, the code already published for that report
            // decides whether the stricter protected column check applies; otherwise Protected
            // receives null.
            var protectedCode = request.ReportId is { } importedReportId && xrm.Enabled
                ? (await publications.ReadStatusAsync(connectionId, importedReportId, cancellation))?.Code
                : null;
            XrmReportColumns.Validate(report, XrmOfficeAccess.Protected(protectedCode));
            if (save)
            {
                // Overwriting an existing report needs the target's revision, so an import cannot
                // replace a draft blindly; a null ReportId creates a new report instead.
                if (request.ReportId is not null && string.IsNullOrEmpty(request.DraftRevision))
                    return Error("Güncellemek için hedef taslağın güncel revizyonunu açın.", 400);
                // SaveAsync repeats serialisation and validation and handles its own conflicts,
                // including ComponentConflict and the duplicate-title error that this method does
                // not catch.
                return await SaveAsync(
                    connectionId,
                    request.ReportId,
                    new DesignerDocumentRequest(
                        report,
                        null,
                        null,
                        null,
                        request.DraftRevision,
                        null,
                        null),
                    cancellation);
            }
            // The validate-only path still runs the queries so mapping mistakes surface before the
            // user confirms the import.
            await loader.CaptureAsync(connectionId, report, cancellation);
            return Results.Ok(report);
        }
        catch (BaseTemplateConflict ex)
        {
            return Error(ex.Message, 409);
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 400);
        }
        catch (QueryDesignException ex)
        {
            return Error(ex.Message, 400);
        }
        catch (SqlException ex)
        {
            return ConnectionEndpoints.SqlError(ex, "");
        }
    }

    /// <summary>
    /// Warnings are filled in only by PublishAsync, so the status read alone always returns an
    /// empty list.
    /// </summary>
    private async Task<IResult> StatusAsync(Guid connectionId, Guid reportId, CancellationToken cancellation, DesignerFinding[]? warnings = null)
    {
        return await publications.ReadStatusAsync(connectionId, reportId, cancellation) is { } status
            ? Results.Ok(new
            {
                status.Code,
                status.ActiveVersion,
                status.Versions,
                Warnings = warnings ?? [],
                Chain = await publications.PackageChainStatusAsync(reportId, cancellation)
            })
            : Error("Rapor bulunamadı.", 404);
    }

    private async Task<IResult> ActivateAsync(Guid connectionId, Guid reportId, int version, string actor, CancellationToken cancellation)
    {
        try
        {
            // A false result from the store, meaning no such published version, maps to 404; a
            // chain conflict maps to 422.
            return await publications.ActivateAsync(connectionId, reportId, version, cancellation, actor)
                ? await StatusAsync(connectionId, reportId, cancellation)
                : Error("Yayımlanan sürüm bulunamadı.", 404);
        }
        catch (ReportChainConflict ex)
        {
            return Error(ex.Message, 422);
        }
    }

    /// <summary>
    /// Previews the package chain the current draft would produce, without publishing anything.
    /// </summary>
    private async Task<IResult> ChainAsync(Guid connectionId, Guid reportId, ReportChainRequest request, CancellationToken cancellation)
    {
        var xml = await templates.ReadAsync(connectionId, reportId, cancellation);
        if (xml is null) return Error("Rapor bulunamadı.", 404);
        // Unlike publishing, the revision check here is skipped when the request has no revision.
        if (request.DraftRevision is not null && request.DraftRevision != ReportTemplateStore.Revision(xml))
            return Changed();
        var status = await publications.ReadStatusAsync(connectionId, reportId, cancellation);
        // A report that is already published keeps its stored code, and the request's code is used
        // only before the first publish.
        var code = status?.Code ?? request.Code;
        if (!ValidCode(code)) return Error("Zinciri denetlemek için geçerli bir ERP rapor kodu girin.", 400);
        try
        {
            var report = ReportXml.Read(xml);
            var snapshot = await loader.CaptureQuerySnapshotAsync(connectionId, report, cancellation);
            // code is non-null here because ValidCode rejects null.
            return Results.Ok(await publications.PreviewChainAsync(
                reportId,
                code!,
                xml,
                report.Title,
                snapshot,
                xrm.Enabled,
                cancellation));
        }
        catch (ReportChainConflict ex)
        {
            return Error(ex.Message, 422);
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 422);
        }
        catch (QueryDesignException ex)
        {
            return Error(ex.Message, 422);
        }
    }

    private async Task<IResult> PublishAsync(Guid connectionId, Guid reportId, PublishReportRequest request, string actor, CancellationToken cancellation)
    {
        // The code is checked before any store read, so a bad code costs no database work.
        if (!ValidCode(request.Code)) return Error("Geçerli bir ERP rapor kodu girin: küçük harf, rakam ve tire; en fazla 64 karakter.", 400);
        // The note is trimmed first, so surrounding whitespace does not count toward the
        // 500-character limit.
        var note = request.Note?.Trim() ?? "";
        if (note.Length > 500) return Error("Yayın notu en fazla 500 karakter olabilir.", 400);
        var xml = await templates.ReadAsync(connectionId, reportId, cancellation);
        if (xml is null) return Error("Rapor bulunamadı.", 404);
        // Here the sent revision must equal the stored one; a null revision is not treated as
        // skip, unlike ChainAsync.
        if (request.DraftRevision != ReportTemplateStore.Revision(xml)) return Changed();
        try
        {
            var report = ReportXml.Read(xml);
            // The protected rules apply only when XRM is enabled and the chosen code is a
            // protected destination.
            var protectedDestination = xrm.Enabled && XrmOfficeAccess.Protected(request.Code);
            XrmReportColumns.Validate(report, protectedDestination);
            ReportLinks.ValidateRoutes(request.Code, report, protectedDestination);
            // The snapshot returned here is what gets published, and the preflight reuses it
            // instead of querying again.
            var snapshot = await loader.CaptureAsync(connectionId, report, cancellation);
            var warnings = Array.Empty<DesignerFinding>();
            if (request.Preflight is { } check)
            {
                warnings = await DesignerPreflight.InspectAsync(
                    new DesignerDocumentRequest(
                        report,
                        connectionId,
                        null,
                        check.Parameters,
                        null,
                        "",
                        check.OutputProfileId),
                    loader,
                    cancellation,
                    snapshot);
                // Only findings with severity error block the publish, and the first one's message
                // is returned; the rest come back as warnings in the status response.
                if (warnings.FirstOrDefault(finding => finding.Severity == "error") is { } blocker)
                    return Error(blocker.Message, 400);
            }
            var result = await publications.PublishAsync(
                connectionId,
                reportId,
                request.Code,
                xml,
                report.Title,
                snapshot,
                cancellation,
                request.ForceNewVersion,
                note,
                actor);
            // Any other publish result is treated as success and returns the refreshed status with
            // the preflight warnings.
            return result switch
            {
                PublishResult.DraftChanged => Changed(),
                PublishResult.CodeChanged => Error("İlk yayından sonra ERP rapor kodu sabit kalır.", 409),
                PublishResult.Missing => Error("Rapor bulunamadı.", 404),
                _ => await StatusAsync(connectionId, reportId, cancellation, warnings)
            };
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 400);
        }
        catch (QueryDesignException ex)
        {
            return Error(ex.Message, 400);
        }
        catch (SqlException ex)
        {
            return ConnectionEndpoints.SqlError(ex, "");
        }
        catch (ReportAcceptanceConflict ex)
        {
            return Error(ex.Message, 409);
        }
        catch (ComponentConflict ex)
        {
            return Error(ex.Message, 409);
        }
        catch (ReportChainConflict ex)
        {
            return Error(ex.Message, 422);
        }
        catch (PlaywrightException ex)
        {
            return Error(PdfEngineMessage.For(ex, "PDF yerleşim motoru başlatılamadı."), 503);
        }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
        {
            return Error("ERP rapor kodu başka bir raporda kullanılıyor.", 409);
        }
    }

    /// <summary>
    /// Compares the open draft's rendered output with the active publication; both must exist
    /// before any rendering.
    /// </summary>
    private async Task<IResult> CompareAsync(
        Guid connectionId,
        Guid reportId,
        DesignerDocumentRequest request,
        CancellationToken cancellation)
    {
        if (request.Document is not { } draftReport)
            return Error("Karşılaştırmak için açık taslağı gönderin.", 400);
        if (await publications.ReadActiveAsync(connectionId, reportId, cancellation) is not { } active)
            return Error("Karşılaştırmak için etkin bir yayın gerekli.", 404);
        return await CompareReportsAsync(connectionId, draftReport, active, request, loader, cancellation);
    }

    private async Task<IResult> CompareDesignAsync(
        Guid connectionId,
        Guid reportId,
        CompareReportDesignRequest request,
        CancellationToken cancellation)
    {
        if (request.Document is not { } draft) return Error("Karşılaştırmak için açık taslağı gönderin.", 400);
        // Versions below 1 are rejected before the store is asked.
        if (request.Version is < 1) return Error("Geçerli bir yayın sürümü seçin.", 400);
        if (await publications.ReadDesignVersionAsync(connectionId, reportId, request.Version, cancellation)
            is not { } version)
            return Error("Karşılaştırılacak yayın sürümü bulunamadı.", 404);
        try
        {
            // Compares the two designs as structures; no queries run, so only a bad stored XML can
            // fail, and it maps to 422.
            return Results.Ok(ReportDesignComparison.Compare(
                version.Version,
                ReportXml.Read(version.Xml),
                draft,
                cancellation));
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 422);
        }
    }

    /// <summary>
    /// Renders the draft and the active publication with the same inputs and diffs the outputs;
    /// both compare routes can use it, and draftSnapshot optionally supplies stored queries for the
    /// draft side.
    /// </summary>
    internal static async Task<IResult> CompareReportsAsync(
        Guid connectionId,
        ReportDefinition draftReport,
        PublishedReport active,
        DesignerDocumentRequest request,
        DesignerDataLoader loader,
        CancellationToken cancellation,
        IReadOnlyDictionary<string, PublishedQuery>? draftSnapshot = null)
    {
        // Both sides are rendered with the same parameters, connection and an empty filter
        // profile, so differences come from the designs and queries, not from input.
        request = request with { Document = draftReport };
        // side names the half in progress so every error says which render failed: a SQL error on
        // active version 3 is prefixed Etkin sürüm 3 · .
        var side = "Taslak";
        try
        {
            // Parameters are resolved once from the draft and reused for the active side.
            var parameters = loader.ResolveParameters(
                draftReport,
                request,
                null,
                forOptions: false);
            request = request with
            {
                ConnectionId = connectionId,
                SiparisId = null,
                Parameters = parameters,
                FilterProfileId = ""
            };
            var draft = await PublicationComparison.RenderAsync(
                draftReport,
                await loader.ReadAsync(request, cancellation, draftSnapshot),
                cancellation);
            side = $"Etkin sürüm {active.Version}";
            var activeReport = ReportXml.Read(active.Xml);
            var activeRequest = request with { Document = activeReport };
            // The active side uses the queries frozen in the publication's JSON, not the
            // connection's current saved queries.
            var activeQueries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(
                active.Query,
                JsonSerializerOptions.Web)!;
            var published = await PublicationComparison.RenderAsync(
                activeReport,
                await loader.ReadAsync(activeRequest, cancellation, activeQueries),
                cancellation);
            return Results.Ok(PublicationComparison.Compare(
                active.Version,
                published,
                draft));
        }
        catch (InvalidDataException ex)
        {
            return Error(side + " · " + ex.Message, 422);
        }
        catch (QueryDesignException ex)
        {
            return Error(
                side + " · " + ex.Message,
                ex is QueryInputException ? 400 : 422);
        }
        catch (SqlException ex)
        {
            return ConnectionEndpoints.SqlError(ex, side + " · ");
        }
        catch (PlaywrightException ex)
        {
            return Error(side + " · " + PdfEngineMessage.For(ex, "PDF motoru başlatılamadı."), 503);
        }
    }

    /// <summary>
    /// Describes a published report's inputs and profiles for callers; an invalid code and a
    /// missing publication give the same 404.
    /// </summary>
    private async Task<IResult> ParametersAsync(string code, CancellationToken cancellation)
    {
        if (!ValidCode(code) || await publications.ReadActiveAsync(code, cancellation) is not { } published)
            return Error("Bu kodla yayımlanan bir rapor bulunamadı.", 404);
        var report = ReportXml.Read(published.Xml);
        var queries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(published.Query, JsonSerializerOptions.Web)!;
        var inputs = DesignerDataLoader.DescribeInputs(report, queries);
        return Results.Ok(new
        {
            report.Title, inputs, published.Version,
            Actions = report.InvoiceLink is not null || report.GroupLink is not null || ReportActions.All(report).Any(),
            FilterProfiles = loader.DescribeFilterProfiles(report),
            DefaultFilterProfileId = report.DefaultFilterProfileId,
            OutputProfiles = report.OutputProfiles.Select(profile => new { profile.Id, profile.Name }),
            DefaultOutputProfileId = report.DefaultOutputProfileId,
            WordProfiles = ReportWord.Profiles(report),
            ZplProfiles = ReportZpl.Profiles(report),
            // A profile with an ArchivePdf level is archived as PDF/A (the job formats ask for it);
            // one without is never archived.
            AlwaysArchiveOutputProfiles = report.OutputProfiles
                .Where(profile => profile.ArchivePdf is not null)
                .Select(profile => profile.Id),
            NeverArchiveOutputProfiles = report.OutputProfiles
                .Where(profile => profile.ArchivePdf is null)
                .Select(profile => profile.Id)
        });
    }

    /// <summary>
    /// Renders the active publication of a code to a file, or to a JSON preview when the Accept
    /// header is exactly application/json.
    /// </summary>
    private async Task<IResult> RenderAsync(string code, PrintReportRequest request, HttpContext http, CancellationToken cancellation)
    {
        // Requests carrying link context, and the two named codes, are refused with 400 before the
        // code is even validated.
        if (request.InvoiceSourceJobId is not null || request.LinkedFromCode is not null
            || code is "cari-hareketleri" or "musteri-cari-hareketleri")
            return Error("Rapor bağlantısını rapor kuyruğundan açın.", 400);
        if (!ValidCode(code) || await publications.ReadActiveAsync(code, cancellation) is not { } published)
            return Error("Bu kodla yayımlanan bir rapor bulunamadı.", 404);
        // ExpectedVersion is optional here; when sent it must equal the active version, or the 409
        // makes the client reopen the preview.
        if (request.ExpectedVersion is { } expected && expected != published.Version)
            return Error("Raporun etkin sürümü değişti. Önizlemeyi yeniden açın.", 409);
        try
        {
            // The export format comes from the Accept header and also sets the file's content type
            // and extension.
            var format = ReportExportFormat.FromAccept(http.Request.Headers.Accept.ToString());
            var prepared = rendering.Prepare(code, published, request, xrmUserId: XrmOfficeAccess.UserId(http));
            var result = await rendering.RenderAsync(
                prepared,
                format,
                http.Request.Headers.Accept == "application/json",
                cancellation);
            // The served version is set as a response header so the client can detect a later
            // activation.
            http.Response.Headers["X-Report-Version"] = published.Version.ToString(CultureInfo.InvariantCulture);
            return result.Preview is { } preview
                ? Results.Ok(preview)
                : Results.File(result.File!, format.ContentType, code + format.Extension);
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 422);
        }
        catch (QueryDesignException ex)
        {
            return Error(ex.Message, ex is QueryInputException ? 400 : 422);
        }
        catch (SqlException ex)
        {
            return ConnectionEndpoints.SqlError(ex, "");
        }
        catch (PlaywrightException ex)
        {
            return Error(PdfEngineMessage.For(ex, "PDF motoru başlatılamadı."), 503);
        }
        catch (XrmReportDeniedException)
        {
            return Error("Bu kodla yayımlanan bir rapor bulunamadı.", 404);
        }
    }

    /// <summary>
    /// Loads one page of choices for a named report option using the published queries and the
    /// publication's own connection.
    /// </summary>
    private async Task<IResult> OptionsAsync(string code, PublishedOptionsRequest request, CancellationToken cancellation)
    {
        if (!ValidCode(code) || await publications.ReadActiveAsync(code, cancellation) is not { } published)
            return Error("Bu kodla yayımlanan bir rapor bulunamadı.", 404);
        // Unlike rendering, the expected version is mandatory here; any mismatch, including a
        // missing value, returns 409.
        if (request.ExpectedVersion != published.Version)
            return Error("Raporun etkin sürümü değişti. Önizlemeyi yeniden açın.", 409);
        try
        {
            var report = ReportXml.Read(published.Xml);
            var queries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(published.Query, JsonSerializerOptions.Web)!;
            return Results.Ok(await loader.ReadOptionsAsync(
                request.Name,
                new DesignerDocumentRequest(
                    report,
                    published.ConnectionId,
                    null,
                    request.Parameters,
                    null,
                    ""),
                new ReportOptionWindow(request.Search, request.Page, request.PageSize, request.Selected),
                cancellation,
                queries));
        }
        catch (InvalidDataException ex)
        {
            return Error(ex.Message, 422);
        }
        catch (QueryDesignException ex)
        {
            return Error(ex.Message, ex is QueryInputException ? 400 : 422);
        }
        catch (SqlException ex)
        {
            return ConnectionEndpoints.SqlError(ex, "");
        }
    }

    private static SavedDesignerReport Draft(Guid id, string xml) =>
        new(id, ReportXml.Read(xml), ReportTemplateStore.Revision(xml));

    /// <summary>
    /// Accepts 1 to 64 characters in lowercase letter or digit runs joined by single hyphens:
    /// stok-raporu-2 passes, while Stok, -a, a- and a--b fail.
    /// </summary>
    internal static bool ValidCode(string? code) =>
        code is { Length: > 0 and <= 64 } && System.Text.RegularExpressions.Regex.IsMatch(
            code,
            "\\A[a-z0-9]+(?:-[a-z0-9]+)*\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared 409 for stale drafts, whether detected here or reported by a store.
    /// </summary>
    private static IResult Changed() => Error("Taslak değişti. Güncel taslağı açıp yeniden deneyin.", 409);

    /// <summary>
    /// The message becomes the problem title, so clients read the text from title with the given
    /// status.
    /// </summary>
    private static IResult Error(string message, int status) =>
        Results.Problem(statusCode: status, title: message);
}
