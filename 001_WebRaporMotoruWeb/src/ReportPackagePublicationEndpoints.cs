/*
 * Maps the minimal API endpoints that list, inspect, compare, publish and roll back package
 * publication batches, plus chain preparation and acceptance when mapped for chains. Each handler
 * reads the `chainRoot` route value per request, so one set of handlers serves both package and
 * chain scopes. Before describing inputs or comparing, `ReadPairAsync` checks that the stored
 * draft revision and the active version still match what the batch recorded. Publish does the same
 * draft check for every member before calling the store. Known exceptions become problem results
 * with 404, 409 or 422, and SQL errors go to `ConnectionEndpoints.SqlError`.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal static class ReportPackagePublicationEndpoints
{
    /// <summary>
    /// When `chain` is true, the prepare and chain acceptance endpoints are added and activity
    /// labels use chain wording; at request time the scope comes from the `chainRoot` route value,
    /// not from this flag.
    /// </summary>
    internal static void Map(RouteGroupBuilder api, bool chain = false)
    {
        // Passing null as the batch id reads every batch for the connection, narrowed to the chain
        // root when the route carries one.
        api.MapGet("", async (Guid connectionId, ReportPublicationStore store, HttpContext http, CancellationToken cancellation) => Results.Ok(await store.ReadPackageBatchesAsync(connectionId, null, cancellation, ChainRoot(http))))
            .Office(OfficePermission.View);
        if (chain)
        {
            api.MapPost("/prepare", Prepare).Office(OfficePermission.Publish);
            ChainAcceptanceEndpoints.Map(api);
        }

        api.MapGet("/{batchId:guid}/reports/{reportId:guid}/inputs", Inputs).Office(OfficePermission.View);
        api.MapPost("/{batchId:guid}/reports/{reportId:guid}/compare", Compare)
            .Office(OfficePermission.View).WithMetadata(new OfficeActivity(chain ? "Zincir karşılaştırma" : "Paket karşılaştırma", "PDF + Excel + Word", true));
        api.MapPost("/{batchId:guid}/publish", Publish)
            .Office(OfficePermission.Publish).WithMetadata(new OfficeActivity(chain ? "Rapor zinciri toplu yayını" : "Rapor paketi toplu yayını"));
        api.MapPost("/{batchId:guid}/rollback", Rollback)
            .Office(OfficePermission.Publish).WithMetadata(new OfficeActivity(chain ? "Rapor zinciri toplu geri dönüşü" : "Rapor paketi toplu geri dönüşü"));
    }


    /// <summary>
    /// A `ReportChainConflict` raised while preparing the chain batch is returned as 422 rather
    /// than 409.
    /// </summary>
    private static async Task<IResult> Prepare(Guid connectionId, Guid chainRoot, ReportPublicationStore publications, CancellationToken cancellation)
    {
        try { return Results.Ok(await publications.PrepareChainBatchAsync(connectionId, chainRoot, cancellation)); }
        catch (ReportChainConflict exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
    }

    private static async Task<IResult> Inputs(
        Guid connectionId,
        Guid batchId,
        Guid reportId,
        ReportPublicationStore publications,
        ReportTemplateStore templates,
        DesignerDataLoader loader,
        HttpContext http,
        CancellationToken cancellation)
    {
        try
        {
            var pair = await ReadPairAsync(connectionId, batchId, reportId, publications, templates, ChainRoot(http), cancellation);
            // A null pair means the batch or member was not found, so the positional pattern fails
            // and this returns 404; a stale draft or active version throws instead and ends as
            // 409.
            if (pair is not var (draft, active))
            {
                return Error("Paket raporu bulunamadı.", StatusCodes.Status404NotFound);
            }

            // Only the draft is used here: its query snapshot is captured and its inputs are
            // described from it, while the active report is only used to confirm the version.
            var snapshot = await loader.CaptureQuerySnapshotAsync(connectionId, draft, cancellation);
            return Results.Ok(DesignerDataLoader.DescribeInputs(draft, snapshot));
        }
        catch (PackagePublicationConflictException exception) { return Error(exception.Message, StatusCodes.Status409Conflict); }
        catch (InvalidDataException exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (QueryDesignException exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (SqlException exception) { return ConnectionEndpoints.SqlError(exception); }
    }

    private static async Task<IResult> Compare(
        Guid connectionId,
        Guid batchId,
        Guid reportId,
        PackageComparisonRequest request,
        ReportPublicationStore publications,
        ReportTemplateStore templates,
        DesignerDataLoader loader,
        HttpContext http,
        CancellationToken cancellation)
    {
        try
        {
            var pair = await ReadPairAsync(connectionId, batchId, reportId, publications, templates, ChainRoot(http), cancellation);
            if (pair is not var (draft, active))
            {
                return Error("Paket raporu bulunamadı.", StatusCodes.Status404NotFound);
            }

            var root = ChainRoot(http);
            // A snapshot is captured only for chain requests; it is passed into the comparison and
            // later serialized for recording, and stays null otherwise.
            var snapshot = root is not null ? await loader.CaptureAsync(connectionId, draft, cancellation) : null;
            var comparison = await DesignerReportEndpoints.CompareReportsAsync(connectionId, draft, active, new DesignerDocumentRequest(draft, null, null, request.Parameters), loader, cancellation, snapshot);
            // The comparison is recorded only for chain requests whose result is a 200 status
            // result, so failed or non-status comparisons leave no record.
            if (root is Guid value && comparison is IStatusCodeHttpResult { StatusCode: StatusCodes.Status200OK })
            {
                await publications.RecordChainComparisonAsync(
                    connectionId,
                    value,
                    batchId,
                    reportId,
                    JsonSerializer.Serialize(snapshot, JsonSerializerOptions.Web),
                    cancellation);
            }

            return comparison;
        }
        catch (PackagePublicationConflictException exception) { return Error(exception.Message, StatusCodes.Status409Conflict); }
        catch (InvalidDataException exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (QueryDesignException exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (SqlException exception) { return ConnectionEndpoints.SqlError(exception); }
    }

    private static async Task<IResult> Publish(
        Guid connectionId,
        Guid batchId,
        ReportPublicationStore publications,
        ReportTemplateStore templates,
        DesignerDataLoader loader,
        XrmOfficeAccess xrm,
        HttpContext http,
        CancellationToken cancellation)
    {
        try
        {
            var batches = await publications.ReadPackageBatchesAsync(connectionId, batchId, cancellation, ChainRoot(http));
            // A batch id that matches nothing in this scope yields null and a 404.
            var batch = batches.SingleOrDefault();
            if (batch is null)
            {
                return Error("Paket yayını bulunamadı.", StatusCodes.Status404NotFound);
            }

            // An already published batch is returned as it is, so a repeated publish call does not
            // publish again.
            if (batch.PublishedAt is not null)
            {
                return Results.Ok(batch);
            }

            // Every member is read, validated and captured before PublishPackageBatchAsync runs. Any
            // stale draft or invalid definition throws here, before the store is asked to publish
            // anything.
            var drafts = new Dictionary<Guid, PackagePublicationDraft>();
            foreach (var member in batch.Reports)
            {
                var xml = await ReadDraftAsync(connectionId, member, templates, cancellation);
                var definition = ReportXml.Read(xml);
                // Protected column and route checks apply only when XRM access is enabled and the
                // member's code is protected.
                XrmReportColumns.Validate(definition, xrm.Enabled && XrmOfficeAccess.Protected(member.Code));
                ReportLinks.ValidateRoutes(member.Code, definition, xrm.Enabled && XrmOfficeAccess.Protected(member.Code));
                // The map is keyed by report id, so a batch listing the same report twice would
                // make `Add` throw.
                drafts.Add(member.ReportId, new(xml, await loader.CaptureAsync(connectionId, definition, cancellation)));
            }

            // A null result from the store means it found no batch to publish, which is reported
            // as 404 like a missing batch.
            var publication = await publications.PublishPackageBatchAsync(connectionId, batchId, drafts, OfficePilot.Session(http).Item1, cancellation, ChainRoot(http));
            return publication is null ? Error("Paket yayını bulunamadı.", StatusCodes.Status404NotFound) : Results.Ok(publication);
        }
        catch (ReportPackageSignatureException exception) { return Error(exception.Message, StatusCodes.Status409Conflict); }
        catch (ReportAcceptanceConflict exception) { return Error(exception.Message, StatusCodes.Status409Conflict); }
        catch (ReportChainConflict exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (PackagePublicationConflictException exception) { return Error(exception.Message, StatusCodes.Status409Conflict); }
        catch (InvalidDataException exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (QueryDesignException exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
        catch (SqlException exception) { return ConnectionEndpoints.SqlError(exception); }
    }

    /// <summary>
    /// Rollback reads no drafts; only package conflicts (409) and chain conflicts (422) are turned
    /// into problem results here.
    /// </summary>
    private static async Task<IResult> Rollback(Guid connectionId, Guid batchId, ReportPublicationStore publications, HttpContext http, CancellationToken cancellation)
    {
        try
        {
            var publication = await publications.RollbackPackageBatchAsync(connectionId, batchId, ChainRoot(http), OfficePilot.Session(http).Item1, cancellation);
            return publication is null ? Error("Paket yayını bulunamadı.", StatusCodes.Status404NotFound) : Results.Ok(publication);
        }
        catch (PackagePublicationConflictException exception) { return Error(exception.Message, StatusCodes.Status409Conflict); }
        catch (ReportChainConflict exception) { return Error(exception.Message, StatusCodes.Status422UnprocessableEntity); }
    }

    /// <summary>
    /// Returns null when the batch or the member is missing, and throws
    /// `PackagePublicationConflictException` when the draft changed or when no active version
    /// exists or it differs from `FromVersion`. For example, a member recorded from version 3 while
    /// version 4 is active fails as a conflict.
    /// </summary>
    private static async Task<(ReportDefinition Draft, PublishedReport Active)?> ReadPairAsync(
        Guid connectionId,
        Guid batchId,
        Guid reportId,
        ReportPublicationStore publications,
        ReportTemplateStore templates,
        Guid? chainRoot,
        CancellationToken cancellation)
    {
        var batch = (await publications.ReadPackageBatchesAsync(connectionId, batchId, cancellation, chainRoot)).SingleOrDefault();
        var member = batch?.Reports.SingleOrDefault(item => item.ReportId == reportId);
        if (member is null)
        {
            return null;
        }

        var xml = await ReadDraftAsync(connectionId, member, templates, cancellation);
        var active = await publications.ReadActiveAsync(connectionId, reportId, cancellation);
        return active is null || active.Version != member.FromVersion ? throw new PackagePublicationConflictException() : (ReportXml.Read(xml), active);
    }

    /// <summary>
    /// Used by both `ReadPairAsync` and `Publish`, so editing a draft after the batch was created
    /// makes both fail. A missing template counts as a conflict, the same as a revision that
    /// differs from `member.DraftRevision`.
    /// </summary>
    private static async Task<string> ReadDraftAsync(Guid connectionId, PackagePublicationMember member, ReportTemplateStore templates, CancellationToken cancellation)
    {
        var xml = await templates.ReadAsync(connectionId, member.ReportId, cancellation);
        return xml is null || ReportTemplateStore.Revision(xml) != member.DraftRevision ? throw new PackagePublicationConflictException() : xml;
    }

    /// <summary>
    /// A missing or unparsable `chainRoot` route value gives null, which the store calls treat as
    /// the package (non-chain) scope.
    /// </summary>
    private static Guid? ChainRoot(HttpContext http) => Guid.TryParse(http.Request.RouteValues["chainRoot"]?.ToString(), out var value) ? value : null;

    /// <summary>
    /// The message becomes the problem title, and the status is set from the caller.
    /// </summary>
    private static IResult Error(string message, int status)
    {
        var text = message;
        return Results.Problem(statusCode: status, title: text);
    }
}

/// <summary>
/// Parameter values stay as raw JSON keyed by name and are passed as the last argument of
/// `DesignerDocumentRequest`; the whole dictionary may be null.
/// </summary>
internal sealed record PackageComparisonRequest(Dictionary<string, JsonElement>? Parameters);
