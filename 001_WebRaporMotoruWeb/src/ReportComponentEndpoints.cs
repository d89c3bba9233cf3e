/*
 * Registers the HTTP routes for reusable report components. These routes list, read, save drafts,
 * publish and activate versions, insert a version into a report document, and report usage and
 * batch history. The preview route takes a component or style version and 1–10 reports, rebuilds
 * each report's active XML with that version, and renders before and after outputs for each
 * acceptance case. It collects the differences and review notes, and saves a ComponentBatch only
 * when no report has notes. The publish and rollback routes then act on that batch by id. Most
 * handlers run inside Execute, which turns known exception types into problem responses.
 */
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Playwright;

namespace WebRaporMotoru.Web;

internal static class ReportComponentEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        // The list route and the single-read route below are not wrapped in Execute, so exceptions
        // they raise are not turned into problem responses here.
        api.MapGet("", async (ReportComponentLibrary library, CancellationToken ct) =>
            Results.Ok(await library.ListAsync(ct)));
        api.MapGet("/{id:guid}", async (Guid id, ReportComponentLibrary library,
            CancellationToken ct) =>
        {
            var item = await library.ReadAsync(id, ct);
            // A null result from ReadAsync becomes 404.
            return item is null ? Results.NotFound() : Results.Ok(item);
        });
        // Creation passes a null id to SaveAsync, while the draft route below passes the route id.
        // Both routes need Design permission and limit the body to 5 × 1024 × 1024 = 5,242,880
        // bytes.
        api.MapPost("", (ComponentSave request, ReportComponentLibrary library,
            CancellationToken ct) => Execute(
            async () => Results.Ok(new
            {
                id = await library.SaveAsync(null, request, ct)
            })))
            .Office(OfficePermission.Design)
            .WithMetadata(new RequestSizeLimitAttribute(5 * 1024 * 1024));
        api.MapPut("/{id:guid}/draft", (Guid id, ComponentSave request,
            ReportComponentLibrary library, CancellationToken ct) => Execute(
            async () => Results.Ok(new
            {
                id = await library.SaveAsync(id, request, ct)
            })))
            .Office(OfficePermission.Design)
            .WithMetadata(new RequestSizeLimitAttribute(5 * 1024 * 1024));
        // The publishing user is taken from the OfficePilot session, not from the request body.
        api.MapPost("/{id:guid}/versions", (Guid id, ComponentPublish request,
            ReportComponentLibrary library, HttpContext http, CancellationToken ct) => Execute(
            async () => Results.Ok(await library.PublishAsync(id, request,
                OfficePilot.Session(http).User, ct))))
            .Office(OfficePermission.Publish)
            .WithMetadata(new OfficeActivity(
                "Bileşen sürümü yayımlama", "Bileşen", false));
        api.MapPost("/{id:guid}/activate", (Guid id, ComponentActivation request,
            ReportComponentLibrary library, CancellationToken ct) => Execute(
            async () =>
            {
                // A successful activation returns 204 with no body.
                await library.ActivateAsync(id, request, ct);
                return Results.NoContent();
            }))
            .Office(OfficePermission.Publish)
            .WithMetadata(new OfficeActivity(
                "Bileşen sürümü etkinleştirme", "Bileşen", false));
        api.MapPost("/{id:guid}/insert", (Guid id, ComponentInsert request,
            ReportComponentLibrary library, CancellationToken ct) =>
        {
            return Execute(async () =>
            {
                // The version is looked up only when the component exists and its entry is not
                // archived. An archived component and an unknown version number therefore both
                // give 404.
                var item = await library.ReadAsync(id, ct);
                var version = item?.Entry is { Archived: false }
                    ? item.Versions.SingleOrDefault(
                        candidate => candidate.Number == request.Version)
                    : null;
                if (version is null) return Results.NotFound();
                // The document is validated only after a matching version is found. The bound
                // result is returned to the caller, and this route itself stores nothing.
                ReportXml.Validate(request.Document);
                return Results.Ok(ReportComponentBinding.Apply(request.Document,
                    id, version, request.BandIds, request.Mapping, request.X,
                    request.Y));
            });
        })
            .Office(OfficePermission.Design);
        // The kind segment is passed through unchecked here, unlike Preview, which accepts only
        // "component" or "style".
        api.MapGet("/{kind}/{id:guid}/usage", (string kind, Guid id,
            ReportComponentLibrary library, CancellationToken ct) => Execute(
            async () => Results.Ok(await library.UsageAsync(kind, id, ct))));
        api.MapGet("/{kind}/{id:guid}/history", (string kind, Guid id,
            ReportComponentLibrary library, CancellationToken ct) => Execute(
            async () => Results.Ok((await library.BatchHistoryAsync(
                kind, id, ct)).Select(Summary))));
        // Reads the active publication for the connection and report, parses its XML and its
        // stored query JSON (a name-to-PublishedQuery map), and describes the inputs the report
        // needs. With no active publication the route returns 404.
        api.MapGet("/updates/{connectionId:guid}/{reportId:guid}/inputs",
            (Guid connectionId, Guid reportId,
            ReportPublicationStore publications, CancellationToken ct) => Execute(
            async () =>
            {
                var published = await publications.ReadActiveAsync(
                    connectionId, reportId, ct);
                if (published is null) return Results.NotFound();
                var report = ReportXml.Read(published.Xml);
                var queries = JsonSerializer.Deserialize<
                    Dictionary<string, PublishedQuery>>(published.Query,
                    JsonSerializerOptions.Web);
                return Results.Ok(DesignerDataLoader.DescribeInputs(report, queries));
            }));
        // Preview is the only route here that carries OfficeLicensedRun metadata.
        api.MapPost("/updates/preview", Preview)
            .Office(OfficePermission.Design)
            .WithMetadata(new OfficeActivity(
                "Bileşen ve stil karşılaştırma", "PDF + Excel + Word", true),
                new OfficeLicensedRun());
        // Publish and rollback call the same store method and differ only in the boolean, which is
        // true for rollback.
        api.MapPost("/updates/{id:guid}/publish", (Guid id, HttpContext http,
            ReportPublicationStore publications, CancellationToken ct) => Execute(
            async () =>
            {
                var batch = await publications.PublishComponentBatchAsync(id,
                    OfficePilot.Session(http).User, false, ct);
                return Results.Ok(Summary(batch));
            })).Office(OfficePermission.Publish);
        api.MapPost("/updates/{id:guid}/rollback", (Guid id, HttpContext http,
            ReportPublicationStore publications, CancellationToken ct) => Execute(
            async () =>
            {
                var batch = await publications.PublishComponentBatchAsync(id,
                    OfficePilot.Session(http).User, true, ct);
                return Results.Ok(Summary(batch));
            })).Office(OfficePermission.Publish);
    }

    /// <summary>
    /// Projects a batch for responses. Each report is reduced to id, title, code and from/to
    /// version, so the stored document and query text are not sent back.
    /// </summary>
    private static object Summary(ComponentBatch batch) => new
    {
        batch.Id, batch.Kind, batch.ItemId, batch.ItemVersion, batch.ComparedAt,
        batch.ComparedBy, batch.PublishedAt, batch.Publisher, batch.RolledBackAt,
        batch.RolledBackBy, Reports = batch.Reports.Select(item => new
        {
            item.ReportId, item.Title, item.Code, item.FromVersion, item.ToVersion
        })
    };

    private static Task<IResult> Preview(ComponentBatchRequest request,
        ReportComponentLibrary library, ReportStyleLibrary styles,
        ReportPublicationStore publications, DesignerDataLoader loader,
        ReportAcceptanceStore acceptance, XrmOfficeAccess xrm,
        HttpContext http, CancellationToken ct) => Execute(async () =>
    {
        // Example: three reports where two share a ReportId give a distinct count of 2, which is
        // not 3. This throws InvalidDataException, which Execute turns into 400. Eleven reports, a
        // version of 0 or an ActiveVersion of 0 are rejected the same way.
        if (request.Kind is not ("component" or "style") ||
            request.ItemId == Guid.Empty || request.Version < 1 ||
            request.Reports == null || request.Reports.Length is < 1 or > 10 ||
            request.Reports.Any(item => item == null || item.ActiveVersion < 1) ||
            request.Reports.Select(item => item.ReportId).Distinct().Count() !=
                request.Reports.Length)
            throw new InvalidDataException(
                "Karşılaştırılacak 1–10 farklı etkin rapor seçin.");
        // Only the item matching Kind is loaded, so exactly one of target and style can be
        // non-null.
        ComponentEntry? component = request.Kind == "component"
            ? await library.ReadAsync(request.ItemId, ct) : null;
        var target = component?.Versions.SingleOrDefault(
            item => item.Number == request.Version);
        ReportStyleVersion? style = request.Kind == "style"
            ? (await styles.ListAsync(request.ItemId, ct)).SingleOrDefault(
                item => item.Version == request.Version) : null;
        // 404 when the requested version number does not exist for the chosen component or style.
        if (target is null && style is null) return Results.NotFound();
        var usage = (await library.UsageAsync(request.Kind, request.ItemId, ct))
            .ToDictionary(item => item.ReportId);
        var results = new List<ComponentComparison>();
        var members = new List<ComponentBatchMember>();
        foreach (var selected in request.Reports)
        {
            // Each selected report must appear in the item's usage on the same connection and have
            // a code. Its current active version must also equal the one the client saw. Example:
            // the client sent ActiveVersion 4 but version 5 is now active, which gives 409, so a
            // preview built from a stale usage list is refused.
            if (!usage.TryGetValue(selected.ReportId, out var published) ||
                published.ConnectionId != selected.ConnectionId ||
                published.Code == null ||
                await publications.ReadActiveAsync(selected.ConnectionId,
                    selected.ReportId, ct) is not { } active ||
                active.Version != selected.ActiveVersion)
                throw new ComponentConflict(
                    "Raporların etkin sürümü değişti. Kullanım listesini yenileyin.");
            var current = ReportXml.Read(active.Xml);
            var updated = current;
            // Component branch: every placement of this item on another version is re-bound. Style
            // branch: at least one published style location must be on another version, else 409.
            // Every style with the same Id is then replaced by the new version.
            if (target != null)
            {
                // Placements are grouped by placement Id so that multi-part placements are
                // re-bound together, ordered by Part. Example: placement A with parts 0 and 1 in
                // bands B1 and B2 becomes one Apply call with [B1, B2], using part 0's mapping,
                // zero offsets and the original placements.
                var placements = current.Components.Where(placement =>
                    placement.ComponentId == request.ItemId &&
                    placement.Version != request.Version)
                    .GroupBy(placement => placement.Id).Select(set => set
                        .OrderBy(placement => placement.Part).ToArray()).ToArray();
                // If every placement already uses the target version, there is nothing to change,
                // and the result is 409.
                if (placements.Length == 0)
                    throw new ComponentConflict($"'{published.Title}' için değişecek bağlı bileşen bulunamadı.");
                foreach (var ids in placements)
                    updated = ReportComponentBinding.Apply(updated, request.ItemId, target,
                        ids.Select(placement => placement.BandId).ToArray(), ids[0].Mapping,
                        0, 0, ids);
            }
            else if (!published.Published.Any(location => location.Version !=
                    request.Version))
                throw new ComponentConflict($"'{published.Title}' için değişecek stil kullanımı bulunamadı.");
            else updated = current with
            {
                Styles = current.Styles.Select(item => item.Id == style!.Id ? style : item)
                    .ToArray()
            };
            // This serialized text is what the batch member stores. The renders below use the
            // in-memory updated model.
            string document = ReportXml.Write(updated);
            // Protection applies only when XRM access is enabled and the report code is protected.
            // Both validators run on the updated report before any rendering.
            bool protectedReport = xrm.Enabled && XrmOfficeAccess.Protected(published.Code);
            XrmReportColumns.Validate(updated, protectedReport);
            ReportLinks.ValidateRoutes(published.Code, updated, protectedReport);
            // The active publication's stored queries are reused for every render of this report.
            var queries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(
                active.Query, JsonSerializerOptions.Web);
            var suite = await acceptance.ReadAsync(selected.ConnectionId,
                selected.ReportId, ct);
            // Pending imported acceptance references block the whole preview with 409.
            if (suite?.ImportedReferencePending == true)
                throw new ComponentConflict(
                    $"'{published.Title}' paketten gelen kabul referanslarının onayını bekliyor.");
            var review = new List<string>();
            var fingerprints = new Dictionary<Guid, AcceptanceFingerprint>();
            var cases = new List<ReportAcceptanceCase>();
            PublicationComparisonResult? preview = null;
            // A client-supplied parameter set becomes an ad-hoc "Önizleme" case with an empty id
            // and comes first, followed by the suite's cases. With neither, one case with empty
            // parameters is used, so each report is rendered at least once.
            var evidenceChecks = selected.Parameters is { Count: > 0 }
                ? new[]
                {
                    new ReportAcceptanceCase(Guid.Empty, "Önizleme", selected.Parameters,
                        0, 0, 0)
                }
                : Array.Empty<ReportAcceptanceCase>();
            var checks = evidenceChecks
                .Concat(suite?.Cases ?? Array.Empty<ReportAcceptanceCase>()).ToArray();
            if (checks.Length == 0) checks =
            [
                new ReportAcceptanceCase(Guid.Empty, "Önizleme",
                    new Dictionary<string, System.Text.Json.JsonElement>(), 0, 0, 0)
            ];
            foreach (var check in checks)
            {
                // One data snapshot is read per check and fed through For to both the current and
                // the updated render.
                var fixed_ = await loader.ReadSnapshotAsync(new DesignerDocumentRequest(
                    updated, selected.ConnectionId, null, check.Parameters,
                    null, "", check.OutputProfileId), ct, queries, current);
                var before = await PublicationComparison.RenderAsync(
                    current, fixed_.For(current), ct, check.OutputProfileId);
                var after = await PublicationComparison.RenderAsync(
                    updated, fixed_.For(updated), ct, check.OutputProfileId);
                var comparison = PublicationComparison.Compare(active.Version,
                    before, after);
                // The response keeps only the first check's comparison, which is the client's
                // parameter case when one was given.
                preview ??= comparison;
                // A note is added when Item4 differs, when the comparison counts changed totals,
                // or when the PDF's total rows differ in content or order.
                if (before.Item4 != after.Item4 ||
                    comparison.ChangedTotals != 0 ||
                    !Totals(before.Pdf).SequenceEqual(Totals(after.Pdf)))
                    review.Add($"{check.Name} · kalem sayısı veya toplam değişti.");
                // Only suite cases (non-empty id) are evaluated. The case's page count is set to
                // the rendered PDF's page count before verifying, and its errors become notes
                // prefixed by the case name. The sample and its fingerprint become the new
                // acceptance baseline.
                if (check.Id != Guid.Empty && after.Excel is { } excel)
                {
                    var sample = check with { Pages = after.Pdf.Prepared.Pages.Length };
                    var evaluation = ReportAcceptanceEvaluator.Verify(sample,
                        after.Item4, after.Pdf, excel, updated);
                    review.AddRange(evaluation.Errors.Select(problem =>
                        check.Name + " · " + problem));
                    cases.Add(sample);
                    fingerprints.Add(check.Id, ReportAcceptanceEvaluator.Fingerprint(
                        after.Pdf, excel));
                }
                else if (check.Id != Guid.Empty)
                    review.Add($"{check.Name} · Excel kabul çıktısı bulunamadı.");
            }
            // This report's review notes are passed as its errors.
            results.Add(new ComponentComparison(selected.ReportId, published.Title,
                preview, review.ToArray()));
            // cases is non-empty only when suite cases were evaluated, which means a suite was
            // read. Otherwise the member carries no baseline.
            members.Add(new ComponentBatchMember(selected.ConnectionId,
                selected.ReportId, published.Title, published.Code, active.Version,
                document, active.Query.GetRawText(), suite?.Revision,
                cases.Count == 0 ? null : new AcceptanceVersionBaseline(
                    suite!.Revision, cases.ToArray(), fingerprints)));
        }
        // If any report has notes, nothing is saved and the Id is null, so there is no batch to
        // publish.
        if (results.Any(item => item.Errors.Length != 0))
            return Results.Ok<object?>(new { Id = (Guid?)null, Results = results });
        // A component version supplies its own digest, while a style is hashed through
        // StyleDigest.
        string digest = target?.Digest ?? StyleDigest(style!);
        var batch = new ComponentBatch(Guid.NewGuid(), request.Kind, request.ItemId,
            request.Version, digest, members.ToArray(), DateTimeOffset.UtcNow,
            OfficePilot.Session(http).User, null);
        await library.SaveBatchAsync(batch, ct);
        return Results.Ok<object>(new { batch.Id, Results = results });
    });

    private static IEnumerable<string> Totals(ReportPdfResult result)
    {
        var labels = new[] { "Genel Toplam", "Sipariş Ara Toplamı", "Cari Ara Toplamı" };
        foreach (var page in result.Prepared.Pages)
            foreach (var row in page.Objects.Where(item => item.Text != null)
                .GroupBy(item => (item.BandId, item.Y)))
            {
                var text = row.OrderBy(item => item.X).Select(item => string.Concat(
                    item.Text!.Lines.Select(line => line.Text))).ToArray();
                if (text.Any(value => labels.Contains(value, StringComparer.Ordinal)))
                    yield return string.Join("\u001F", text);
            }
    }

    /// <summary>
    /// Serializes the style with the library's JSON options and passes the text to
    /// ReportTemplateStore.Revision, so equal style content yields the same digest.
    /// </summary>
    internal static string StyleDigest(ReportStyleVersion style) =>
        ReportTemplateStore.Revision(JsonSerializer.Serialize(
            style, ReportComponentLibrary.Json));

    /// <summary>
    /// Conflict types map to 409, invalid data to 400 and query design errors to 422. SQL errors go
    /// through ConnectionEndpoints.SqlError, and Playwright failures give 503 with a fixed message.
    /// Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Execute(Func<Task<IResult>> run)
    {
        try { return await run(); }
        catch (ComponentConflict ex) { return Results.Problem(statusCode: 409,
            detail: ex.Message); }
        catch (ReportAcceptanceConflict ex) { return Results.Problem(statusCode: 409,
            detail: ex.Message); }
        catch (ReportChainConflict ex) { return Results.Problem(statusCode: 409,
            detail: ex.Message); }
        catch (InvalidDataException ex) { return Results.Problem(statusCode: 400,
            detail: ex.Message); }
        catch (QueryDesignException ex) { return Results.Problem(statusCode: 422,
            detail: ex.Message); }
        catch (SqlException ex) { return ConnectionEndpoints.SqlError(ex, ""); }
        catch (PlaywrightException) { return Results.Problem(statusCode: 503,
            detail: "PDF motoru karşılaştırma çıktısını üretemedi."); }
    }
}
