/*
 * Serves HTTP endpoints under "/acceptance" that read, configure, run and approve the acceptance
 * scenario of a report chain. Every handler is wrapped in Execute, which turns known exceptions
 * into problem responses with fitting status codes. Most handlers reply through View, which shapes
 * the stored suite and its latest run into one JSON object. A run tests either a draft batch of
 * exactly three reports or the active published chain, then records its result against the
 * scenario revision.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Routing;

namespace WebRaporMotoru.Web;

/// <summary>
/// Body of the PUT; Scenario passes through Normalize before it is stored.
/// </summary>
internal sealed record ChainAcceptanceConfiguration(
    Guid? Revision,
    ChainScenario Scenario);

/// <summary>
/// Body of the run request; a BatchId tests that draft batch instead of the active chain.
/// </summary>
internal sealed record ChainAcceptanceRequest(Guid? BatchId);

internal static class ChainAcceptanceEndpoints
{
    internal static void Map(RouteGroupBuilder api)
    {
        var acceptance = api.MapGroup("/acceptance");
        // Input definitions are built only when an active publication exists; otherwise inputs is
        // an empty array and hasActive is false.
        acceptance.MapGet("", async (Guid connectionId, Guid chainRoot,
                ReportPublicationStore store, CancellationToken cancellation) =>
            await Execute(async () =>
            {
                var suite = await store.ReadChainAcceptanceAsync(connectionId, chainRoot, cancellation);
                var published = await store.ReadActiveAsync(connectionId, chainRoot, cancellation);
                var inputs = published is null ? Array.Empty<ReportInputDefinition>()
                    : DesignerDataLoader.DescribeInputs(ReportXml.Read(published.Xml),
                        JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(
                            published.Query, JsonSerializerOptions.Web));
                return View(suite, inputs, published is not null);
            }))
            .Office(OfficePermission.View);
        // Needs Publish permission; a scenario that Normalize rejects ends as a 400 through
        // Execute.
        acceptance.MapPut("", async (Guid connectionId, Guid chainRoot,
                ChainAcceptanceConfiguration request, ReportPublicationStore store,
                CancellationToken cancellation) =>
            await Execute(async () => View(await store.ConfigureChainAcceptanceAsync(
                connectionId, chainRoot, request.Revision, Normalize(request.Scenario), cancellation))))
            .Office(OfficePermission.Publish);
        // Running needs only View permission, but the endpoint carries licensed-run and activity
        // metadata, and the session user is recorded as the actor.
        acceptance.MapPost("/run", async (Guid connectionId, Guid chainRoot,
                ChainAcceptanceRequest request, ReportPublicationStore store,
                ReportTemplateStore templates, DesignerDataLoader loader, TimeProvider clock,
                HttpContext http, CancellationToken cancellation) =>
            await Execute(() => RunAsync(connectionId, chainRoot, request.BatchId,
                store, templates, loader, clock, OfficePilot.Session(http).User, cancellation)))
            .Office(OfficePermission.View)
            .WithMetadata(new OfficeLicensedRun(),
                new OfficeActivity("Zincir kabulü", "PDF + Excel + Word", true));
        // Approving needs Publish permission and stamps the current UTC time and the session user.
        acceptance.MapPost("/approve", async (Guid connectionId, Guid chainRoot,
                AcceptanceApproval request, ReportPublicationStore store, TimeProvider clock,
                HttpContext http, CancellationToken cancellation) =>
            await Execute(async () => View(await store.ApproveChainAcceptedXmlAsync(
                connectionId, chainRoot, request.RunId, OfficePilot.Session(http).User,
                clock.GetUtcNow(), cancellation))))
            .Office(OfficePermission.Publish);
    }

    /// <summary>
    /// Validates a scenario and returns a copy with a trimmed name and parameters re-keyed with an
    /// ordinal comparer, inserted in ordinal key order.
    /// </summary>
    internal static ChainScenario Normalize(ChainScenario scenario)
    {
        // The name length is checked before trimming, so surrounding spaces count toward the
        // 100-character limit. Null Parameters is rejected rather than treated as empty. Each
        // value's raw JSON text may be at most 4096 characters.
        if (scenario is null || string.IsNullOrWhiteSpace(scenario.Name)
            || scenario.Name.Length > 100 || scenario.CustomerId <= 0 || scenario.InvoiceId <= 0
            || scenario.Parameters is null || scenario.Parameters.Count > 50
            || scenario.Parameters.Values.Any(value => value.GetRawText().Length > 4096))
        {
            throw new InvalidDataException("Senaryo adı, başlangıç parametreleri ve pozitif cari ile fatura numaraları girin.");
        }

        return scenario with
        {
            Name = scenario.Name.Trim(),
            Parameters = scenario.Parameters.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
        };
    }

    private static async Task<IResult> RunAsync(
        Guid connectionId, Guid root, Guid? batchId, ReportPublicationStore store,
        ReportTemplateStore templates, DesignerDataLoader loader, TimeProvider clock,
        string actor, CancellationToken cancellation)
    {
        // A chain without a saved scenario is a 400, not a 404.
        var suite = await store.ReadChainAcceptanceAsync(connectionId, root, cancellation)
            ?? throw new InvalidDataException("Önce zincir kabul senaryosunu kaydedin.");
        ChainPublication[] chain;
        if (batchId is { } id)
        {
            // The root is passed as a filter, so a batch belonging to another chain yields nothing
            // and ends as a 404.
            var batch = (await store.ReadPackageBatchesAsync(connectionId, id, cancellation, root))
                .SingleOrDefault()
                ?? throw new KeyNotFoundException("Taslak zincir işlemi bulunamadı.");
            // Only an unpublished batch holding exactly three reports can be tested; anything else
            // is a 409.
            if (batch.PublishedAt is not null || batch.Reports.Length != 3)
            {
                throw new PackagePublicationConflictException();
            }

            var drafts = new List<ChainPublication>();
            foreach (var expected in batch.Reports)
            {
                // Each draft is reread now. A missing template, or a revision differing from the
                // batch's DraftRevision, means the draft changed after the batch was made, which
                // is a 409.
                var xml = await templates.ReadAsync(
                    connectionId, expected.ReportId, cancellation)
                    ?? throw new PackagePublicationConflictException();
                if (ReportTemplateStore.Revision(xml) != expected.DraftRevision)
                {
                    throw new PackagePublicationConflictException();
                }
                var definition = ReportXml.Read(xml);
                // Designer data is captured per report and stored as web-style JSON beside the
                // XML, with the publication marked as a draft.
                var designer = await loader.CaptureAsync(
                    connectionId, definition, cancellation);
                drafts.Add(new ChainPublication(expected.ReportId, expected.Code,
                    definition.Title, expected.FromVersion, xml,
                    JsonSerializer.Serialize(designer, JsonSerializerOptions.Web),
                    Draft: true));
            }
            // The chain keeps the order of batch.Reports.
            chain = [.. drafts];
        }
        else
        {
            chain = await store.ActiveAcceptanceChainAsync(
                connectionId, root, cancellation);
        }
        // The scenario revision read at the start is recorded with the run, so the result stays
        // tied to the scenario it tested.
        var run = await ChainAcceptance.RunAsync(connectionId, root, batchId, suite,
            chain, loader, actor, clock, cancellation);
        var result = await store.RecordChainAcceptedXmlAsync(connectionId, root,
            suite.Revision, run, cancellation);
        return View(result);
    }

    /// <summary>
    /// Only the GET passes inputs and hasActive; other callers leave them null.
    /// </summary>
    private static IResult View(ChainAcceptanceSuite? suite,
        IReadOnlyList<ReportInputDefinition>? inputs = null, bool? hasActive = null)
    {
        // With no suite, every field is null and pending is false.
        var run = suite?.Run;
        return Results.Ok(new
        {
            acceptance = suite?.Revision,
            scenario = suite?.Scenario,
            approvedAt = suite?.ApprovedAt,
            approvedBy = suite?.ApprovedBy,
            inputs,
            hasActive,
            pending = suite?.ImportedReferencePending ?? false,
            run = run is null ? null : new
            {
                run.Id, run.BatchId, run.CheckedAt, run.Actor, run.Passed,
                run.Complete, run.Error,
                steps = run.Steps.Select(step => new
                {
                    step.Code, step.Title, step.Rows, step.Pages,
                    step.HasReference, step.Passed, step.PdfChanges,
                    step.ExcelChanges, step.WordChanges,
                    version = run.Pins.Single(pin => pin.Code == step.Code).Version,
                    referenceVersion = suite!.References.GetValueOrDefault(step.Code)?.Version,
                    referenceDraft = suite.References.GetValueOrDefault(step.Code)?.Draft
                })
            }
        });
    }

    /// <summary>
    /// Maps failures to problem responses. Missing items give 404, publication and acceptance
    /// conflicts give 409, chain and query design errors give 422, invalid data gives 400, and SQL
    /// errors go to ConnectionEndpoints.SqlError. Other exceptions propagate.
    /// </summary>
    private static async Task<IResult> Execute(Func<Task<IResult>> action)
    {
        try { return await action(); }
        catch (KeyNotFoundException error)
        { return Results.Problem(title: error.Message, statusCode: 404); }
        catch (PackagePublicationConflictException error)
        { return Results.Problem(title: error.Message, statusCode: 409); }
        catch (ReportAcceptanceConflict error)
        { return Results.Problem(title: error.Message, statusCode: 409); }
        catch (ReportChainConflict error)
        { return Results.Problem(title: error.Message, statusCode: 422); }
        catch (InvalidDataException error)
        { return Results.Problem(title: error.Message, statusCode: 400); }
        catch (QueryDesignException error)
        { return Results.Problem(title: error.Message, statusCode: 422); }
        catch (SqlException error)
        { return ConnectionEndpoints.SqlError(error, ""); }
    }
}
