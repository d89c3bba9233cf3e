/*
 * Runs a query design against a saved connection, either as a preview or as a save. Checks come
 * first: the name only when saving, then the design, then admin rights for raw PostgreSQL, and
 * only then the connection lookup. A successful read is recorded before the save is attempted.
 * Compile and execution errors are recorded as failed runs; revision conflicts and duplicate names
 * are not recorded. Every outcome maps to an HTTP status.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class QueryEndpoints
{
    /// <summary>
    /// Compiles the design against the connection's current catalog, reads its rows and records
    /// the run. A query that reports already use is reviewed against those drafts and published
    /// versions. With save the design is stored (a new query when queryId is null) and the saved
    /// query is returned; without it the preview is.
    /// </summary>
    private async Task<IResult> RunAsync(Guid connectionId, QueryRequest request, Guid? queryId, bool save,
        HttpContext http, CancellationToken cancellation)
    {
        var name = request.Name?.Trim() ?? "";
        // Previews accept any name. For a save, "  " trims to "" and fails, as does a name of 81
        // characters or one with a control character.
        if (save && (name.Length is 0 or > 80 || name.Any(char.IsControl)))
            return Error("Sorgu adı 1 ile 80 karakter arasında olmalı.", 400);
        if (request.Design is null) return Error("Bir sorgu tasarımı gönderin.", 400);
        if (request.Design.Mode == "postgres-sql" && !Admin(http))
            return Error("Elle yazılan PostgreSQL sorgusunu yönetici çalıştırabilir.", 403);
        // As in RestoreAsync, a non-admin may not overwrite a raw SQL query either.
        if (save && queryId is { } existing && !Admin(http)
            && (await queries.ReadAsync(connectionId, existing, cancellation))?.Design.Mode == "postgres-sql")
            return Error("Bu sorguyu yönetici değiştirebilir.", 403);
        // Looked up only after the permission checks, so a caller lacking rights gets 403 even for
        // a missing connection.
        var source = await connections.ReadSourceAsync(connectionId, cancellation);
        if (source is null) return Error("Bağlantı bulunamadı.", 404);
        var actor = OfficePilot.Session(http).Item1;
        // RecordAsync measures from this same timestamp when it is called, so a failed run is
        // timed up to the point of failure.
        var started = Stopwatch.GetTimestamp();
        try
        {
            // The catalog is fetched on every run, so the design compiles against the connection's
            // current schema.
            var catalog = await sources.SchemaAsync(source, cancellation);
            var prepared = QueryCompiler.Compile(request.Design, new QueryInputValues(request.SiparisId, request.Parameters),
                catalog, false, source.Provider, source.PostgreSqlSchemas);
            var result = await sources.ReadAsync(source, prepared, cancellation);
            var duration = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // Recorded before saving, so the run counts as completed even when the save then
            // returns 404 or 409.
            await RecordAsync("completed", result.Rows.Count, result.Truncated);
            if (save)
            {
                var query = new SavedQuery(queryId ?? Guid.NewGuid(), name, request.Design, prepared.Sql, result.Columns);
                // With an existing queryId this overwrites that query and checks ExpectedRevision;
                // false means the query was not found.
                if (!await queries.SaveAsync(connectionId, query, queryId is not null, cancellation, request.ExpectedRevision, actor))
                    return Error("Sorgu bulunamadı.", 404);
                // Reading the query back returns its stored state, revision included, rather than
                // the local object.
                return QueryView((await queries.ReadAsync(connectionId, query.Id, cancellation))!, http);
            }
            QueryImpact[]? impacts = null;
            PublishedQueryUsage[]? usage = null;
            // Impacts and published usages are gathered only when previewing an existing query;
            // drafts whose review gives null are dropped by OfType.
            if (queryId is { } id)
            {
                impacts = [.. (await templates.ReferencingQueryAsync(connectionId, id, cancellation))
                    .Select(draft => QueryImpact.Review(draft, id, request.Design, result.Columns)).OfType<QueryImpact>()];
                usage = await publications.PublishedQueryUsagesAsync(connectionId, id, cancellation);
            }
            return Results.Ok(new QueryPreview(prepared.Sql, prepared.Inputs.Any(input => input.Name == "SiparisId"),
                result.Columns, result.Rows, result.Truncated, impacts, duration, usage));
        }
        catch (QueryRevisionConflict error)
        {
            // The run itself already succeeded and was recorded as completed, so a conflict adds
            // no failed record.
            return Error(error.Message, 409);
        }
        catch (PostgreSqlQueryException error)
        {
            await RecordAsync("failed");
            return Results.Problem(statusCode: 400, title: error.Message,
                extensions: new Dictionary<string, object?> { ["line"] = error.Line, ["column"] = error.Column });
        }
        catch (QueryDesignException error)
        {
            await RecordAsync("failed");
            return Error(error.Message, 400);
        }
        catch (SqlException error)
        {
            await RecordAsync("failed");
            return ConnectionEndpoints.SqlError(error);
        }
        catch (SqliteException error) when (error.SqliteExtendedErrorCode == 2067)
        {
            // 2067 is SQLite's unique-constraint code, raised here when the chosen query name is
            // already saved.
            return Error("Bu adla bir sorgu zaten kayıtlı.", 409);
        }

        // CancellationToken.None lets the run record be written even after the request is
        // cancelled; failures leave rows null.
        Task RecordAsync(string state, int? rows = null, bool truncated = false)
        {
            if (state == "failed") logger.LogWarning("Sorgu çalıştırılamadı ({Connection}).", connectionId);
            return queries.RecordRunAsync(connectionId, new QueryRun(queryId, request.ExpectedRevision, actor,
                DateTimeOffset.UtcNow, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, state, rows, truncated),
                CancellationToken.None);
        }
    }
}
