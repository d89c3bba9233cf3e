/*
 * Exposes HTTP endpoints for a report's acceptance suite: reading its status, saving its cases,
 * running them, approving a run and binding a version as active. Handlers read the suite from
 * ReportAcceptanceStore and the draft template XML from ReportTemplateStore, parse the XML with
 * ReportXml, and capture the report's queries through DesignerDataLoader. Each run is stamped with
 * the draft's revision and a digest of the captured queries. Status compares both values against
 * the current draft to tell whether the last run still applies. Every handler goes through
 * Execute, which turns known exceptions into problem responses; most build their JSON through
 * View.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Routing;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>
/// Request body for bind-active; Version is handed to the store unchanged.
/// </summary>
sealed record BindAcceptanceVersion(int Version);

/// <summary>
/// Map's handlers take an instance as a parameter, so the class has to be resolvable from the
/// request services.
/// </summary>
internal sealed class ReportAcceptanceEndpoints(ReportAcceptanceStore store, ReportTemplateStore templates, DesignerDataLoader loader, ReportAcceptanceEvaluator evaluator, TimeProvider clock)
{
    public static void Map(RouteGroupBuilder api)
    {
        // connectionId is not part of this pattern, so it binds from the enclosing route or the
        // query string.
        var group = api.MapGroup("/{reportId:guid}/acceptance");
        group.MapGet("", (Guid connectionId, Guid reportId, ReportAcceptanceEndpoints endpoint, CancellationToken cancellation) =>
            Execute(() => endpoint.StatusAsync(connectionId, reportId, cancellation)));
        // Saving, approving and binding carry the Publish requirement, while reading status and
        // running do not.
        group.MapPut("", (Guid connectionId, Guid reportId, AcceptanceConfiguration config, ReportAcceptanceEndpoints endpoint, CancellationToken cancellation) =>
            Execute(() => endpoint.ConfigureAsync(connectionId, reportId, config, cancellation)))
            .Office(OfficePermission.Publish);
        // The actor stored with the run is the session's user.
        group.MapPost("/run", (Guid connectionId, Guid reportId, HttpContext http, ReportAcceptanceEndpoints endpoint, CancellationToken cancellation) =>
            Execute(() => endpoint.RunAsync(connectionId, reportId, OfficePilot.Session(http).User, cancellation)))
            .WithMetadata(new OfficeLicensedRun(), new OfficeActivity("Kabul senaryoları", "PDF + Excel", true));
        group.MapPost("/approve", (Guid connectionId, Guid reportId, AcceptanceApproval approval, HttpContext http, ReportAcceptanceEndpoints endpoint, CancellationToken cancellation) =>
            Execute(() => endpoint.ApproveAsync(connectionId, reportId, approval, OfficePilot.Session(http).User, cancellation)))
            .Office(OfficePermission.Publish);
        // Binding calls the store directly and answers 204 with no body.
        group.MapPost("/bind-active", (Guid connectionId, Guid reportId, BindAcceptanceVersion binding, ReportAcceptanceStore store, CancellationToken cancellation) =>
            Execute(async () => { await store.BindVersionAsync(connectionId, reportId, binding.Version, cancellation); return Results.NoContent(); }))
            .Office(OfficePermission.Publish);
    }

    /// <summary>
    /// A missing suite is allowed and yields an empty view, but a missing template becomes 404. The
    /// result is current only when a run exists, the draft revision equals the run's Draft and the
    /// query digest matches. For example, editing the template after a run changes the revision, so
    /// current becomes false.
    /// </summary>
    async Task<IResult> StatusAsync(Guid connectionId, Guid reportId, CancellationToken cancellation)
    {
        var suite = await store.ReadAsync(connectionId, reportId, cancellation);
        var xml = await templates.ReadAsync(connectionId, reportId, cancellation)
            ?? throw new KeyNotFoundException("Rapor bulunamadı.");
        var report = ReportXml.Read(xml);
        var queries = await loader.CaptureQuerySnapshotAsync(connectionId, report, cancellation);
        var current = suite?.Run is { } run
            && ReportTemplateStore.Revision(xml) == run.Draft
            && run.Queries == ReportAcceptanceStore.QueryDigest(queries);
        return View(suite, current, DesignerDataLoader.DescribeInputs(report, queries), report.OutputProfiles);
    }

    async Task<IResult> ConfigureAsync(Guid connectionId, Guid reportId, AcceptanceConfiguration configuration, CancellationToken cancellation)
    {
        var cases = ReportAcceptanceStore.NormalizeCases(configuration.Cases);
        var saved = await store.ConfigureAsync(connectionId, reportId, configuration.Revision, cases, cancellation);
        // A freshly saved configuration is always reported as not current.
        return View(saved, false);
    }

    async Task<IResult> RunAsync(Guid connectionId, Guid reportId, string actor, CancellationToken cancellation)
    {
        var suite = await store.ReadAsync(connectionId, reportId, cancellation);
        // A missing suite or zero cases becomes a 400 through Execute.
        if (suite?.Cases is not { Length: > 0 })
            throw new InvalidDataException("Çalıştırmak için en az bir kabul senaryosu kaydedin.");
        var (xml, report, queries) = await ReadDraftAsync(connectionId, reportId, cancellation);
        var results = new List<AcceptanceCaseResult>();
        // Cases are checked one at a time in saved order, with cancellation checked before each
        // one. A case with no stored reference passes the dictionary's default.
        foreach (var testCase in suite.Cases)
        {
            cancellation.ThrowIfCancellationRequested();
            var reference = suite.References.GetValueOrDefault(testCase.Id);
            results.Add(await evaluator.CheckAsync(connectionId, report, queries, testCase, reference, cancellation));
        }
        var run = new AcceptanceRun(
            Guid.NewGuid(), ReportTemplateStore.Revision(xml),
            ReportAcceptanceStore.QueryDigest(queries), clock.GetUtcNow(), actor, results.ToArray());
        // The suite revision read at the start goes to the store together with the draft XML.
        var saved = await store.RecordAsync(connectionId, reportId, suite.Revision, xml, run, cancellation);
        return View(saved, true);
    }

    async Task<IResult> ApproveAsync(Guid connectionId, Guid reportId, AcceptanceApproval approval, string actor, CancellationToken cancellation)
    {
        var xml = await templates.ReadAsync(connectionId, reportId, cancellation)
            ?? throw new KeyNotFoundException("Rapor bulunamadı.");
        // The current template XML goes to the store together with the chosen run id.
        var saved = await store.ApproveAsync(connectionId, reportId, approval.RunId, xml, actor, cancellation);
        return View(saved, true);
    }

    /// <summary>
    /// Returns the raw XML as well, because callers need it to compute the revision and to pass it
    /// to the store.
    /// </summary>
    async Task<(string Xml, ReportDefinition Report, Dictionary<string, PublishedQuery> Queries)> ReadDraftAsync(
        Guid connectionId, Guid reportId, CancellationToken cancellation)
    {
        var xml = await templates.ReadAsync(connectionId, reportId, cancellation)
            ?? throw new KeyNotFoundException("Rapor bulunamadı.");
        var report = ReportXml.Read(xml);
        return (xml, report, await loader.CaptureAsync(connectionId, report, cancellation));
    }

    static IResult View(AcceptanceSuite? suite, bool current, IReadOnlyList<ReportInputDefinition>? inputs = null, ReportOutputProfile[]? outputProfiles = null) => Results.Ok(new
    {
        revision = suite?.Revision,
        cases = suite?.Cases ?? [],
        current,
        inputs,
        importedReferencePending = suite?.ImportedReferencePending ?? false,
        outputProfiles = outputProfiles?.Select(profile => new { id = profile.Id, name = profile.Name }),
        run = suite?.Run is { } value ? new
        {
            value.Id, value.CheckedAt, value.Actor,
            approvable = value.Passed && !suite!.ImportedReferencePending,
            cases = value.Cases.Select(item => new { item.Id, item.Name, item.Errors, item.ChangedPages, item.ChangedExcel, item.HasReference, item.Passed })
        } : null
    });

    /// <summary>
    /// 404 covers a missing report, 409 covers acceptance conflicts, and 400 covers bad data and
    /// query design errors. SQL failures go through ConnectionEndpoints.SqlError, and any other
    /// exception propagates.
    /// </summary>
    static async Task<IResult> Execute(Func<Task<IResult>> action)
    {
        try { return await action(); }
        catch (KeyNotFoundException exception) { return Results.Problem(statusCode: 404, detail: exception.Message); }
        catch (ReportAcceptanceConflict exception) { return Results.Problem(statusCode: 409, detail: exception.Message); }
        catch (InvalidDataException exception) { return Results.Problem(statusCode: 400, detail: exception.Message); }
        catch (QueryDesignException exception) { return Results.Problem(statusCode: 400, detail: exception.Message); }
        catch (SqlException exception) { return ConnectionEndpoints.SqlError(exception, ""); }
    }
}
