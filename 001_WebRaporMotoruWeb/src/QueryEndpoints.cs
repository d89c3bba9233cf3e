/*
 * Serves the HTTP routes for saved queries under one connection: list, read, run history, version
 * history, publication usage, restore, and preview or save through RunAsync. The route group
 * requires View permission, and routes that run, save or restore also require Design. Every
 * returned query goes through QueryPayload, which removes the SQL text of "postgres-sql" designs
 * for callers without Admin permission. QueryImageSelection reads the binary columns picked as
 * images and checks that they have the expected binary type.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace WebRaporMotoru.Web;

/// <summary>
/// Result shape of a query preview; Impacts, DurationMs and PublishedUsage have defaults, so
/// construction sites can leave them out.
/// </summary>
internal sealed record QueryPreview(string Sql, bool UsesSiparisId, IReadOnlyList<QueryResultColumn> Columns, IReadOnlyList<string[]> Rows, bool Truncated, QueryImpact[]? Impacts = null, long DurationMs = 0, PublishedQueryUsage[]? PublishedUsage = null);

internal sealed partial class QueryEndpoints(
    ConnectionStore connections,
    SavedQueryStore queries,
    SourceRuntime sources,
    ReportTemplateStore templates,
    ReportPublicationStore publications,
    ILogger<QueryEndpoints> logger)
{
    /// <summary>
    /// Office applies View to the whole group; routes wrapped a second time also need Design.
    /// </summary>
    public static void Map(WebApplication app)
    {
        var api = OfficeEndpoints.Office(app.MapGroup("/api/connections/{connectionId:guid}/queries"), OfficePermission.View);
        api.MapGet("", async (Guid connectionId, SavedQueryStore store, CancellationToken cancellation) => Results.Ok(await store.ListAsync(connectionId, cancellation)));
        api.MapGet("/{queryId:guid}", async (Guid connectionId, Guid queryId, SavedQueryStore store, HttpContext http, CancellationToken cancellation) =>
            await store.ReadAsync(connectionId, queryId, cancellation) is { } query ? QueryView(query, http) : Error("Sorgu bulunamadı.", 404));
        MapHistory(api);

        // These four routes differ only in the query id (null when creating or previewing a new
        // query) and the flag passed to RunAsync: false for the two preview routes, true for
        // create and update.
        OfficeEndpoints.Office(api.MapPost("/preview", async (Guid connectionId, QueryRequest request, QueryEndpoints endpoint, HttpContext http, CancellationToken cancellation) =>
            await endpoint.RunAsync(connectionId, request, null, false, http, cancellation)), OfficePermission.Design);
        OfficeEndpoints.Office(api.MapPost("/{queryId:guid}/preview", async (Guid connectionId, Guid queryId, QueryRequest request, QueryEndpoints endpoint, HttpContext http, CancellationToken cancellation) =>
            await endpoint.RunAsync(connectionId, request, queryId, false, http, cancellation)), OfficePermission.Design);
        OfficeEndpoints.Office(api.MapPost("", async (Guid connectionId, QueryRequest request, QueryEndpoints endpoint, HttpContext http, CancellationToken cancellation) =>
            await endpoint.RunAsync(connectionId, request, null, true, http, cancellation)), OfficePermission.Design);
        OfficeEndpoints.Office(api.MapPut("/{queryId:guid}", async (Guid connectionId, Guid queryId, QueryRequest request, QueryEndpoints endpoint, HttpContext http, CancellationToken cancellation) =>
            await endpoint.RunAsync(connectionId, request, queryId, true, http, cancellation)), OfficePermission.Design);
    }

    /// <summary>
    /// An empty version list counts as an unknown query and gives 404. Each version is shaped by
    /// QueryPayload, so non-admins never get raw PostgreSQL SQL from the history.
    /// </summary>
    private async Task<IResult> VersionsAsync(Guid connection, Guid id, HttpContext http, CancellationToken cancellation)
    {
        var versions = await queries.VersionsAsync(connection, id, cancellation: cancellation);
        return versions.Length == 0 ? Error("Sorgu bulunamadı.", 404) : Results.Ok(versions.Select(version => new { Query = QueryPayload(version.Query, Admin(http)), version.Actor, version.SavedAt }));
    }

    /// <summary>
    /// The order of checks is: existence (404), revision match (409), admin rule (403), then
    /// compiling against the live schema (400) before anything is written.
    /// </summary>
    private async Task<IResult> RestoreAsync(Guid connection, Guid id, int version, RestoreQueryRequest request, HttpContext http, CancellationToken cancellation)
    {
        var versions = await queries.VersionsAsync(connection, id, version, cancellation);
        var previous = versions.SingleOrDefault();
        var current = await queries.ReadAsync(connection, id, cancellation);
        var source = await connections.ReadSourceAsync(connection, cancellation);
        if (previous is null || current is null || source is null)
        {
            return Error("Sorgu sürümü bulunamadı.", 404);
        }
        // Optimistic concurrency: the client must send the revision it last saw. A stale value
        // stops the restore before schema access.
        if (request.ExpectedRevision != current.Revision)
        {
            return Error(new QueryRevisionConflict().Message, 409);
        }
        // Non-admins are refused if either the old version or the current query is raw
        // "postgres-sql". This also stops such a query being overwritten.
        if (!Admin(http) && (previous.Query.Design.Mode == "postgres-sql" || current.Design.Mode == "postgres-sql"))
        {
            return Error("Bu sorgu sürümünü yönetici geri yükleyebilir.", 403);
        }

        try
        {
            // The old design is compiled against the current schema, so a version that names
            // objects no longer present fails with QueryDesignException and is not saved.
            var objects = await sources.SchemaAsync(source, cancellation);
            QueryCompiler.Compile(previous.Query.Design, null, objects, false, source.Provider, source.PostgreSqlSchemas);
            // The expected revision is passed again, so a save that lands between the check above
            // and this call surfaces as QueryRevisionConflict (409). A false result means the
            // record disappeared.
            if (!await queries.SaveAsync(connection, previous.Query, true, cancellation, request.ExpectedRevision, OfficePilot.Session(http).Item1, true))
            {
                return Error("Sorgu bulunamadı.", 404);
            }
            // Re-read so the response carries the revision assigned by the save.
            var saved = await queries.ReadAsync(connection, id, cancellation);
            return QueryView(saved!, http);
        }
        catch (QueryRevisionConflict error)
        {
            return Error(error.Message, 409);
        }
        catch (QueryDesignException error)
        {
            return Error(error.Message, 400);
        }
        catch (SqlException error)
        {
            return ConnectionEndpoints.SqlError(error);
        }
        catch (SqliteException error) when (error.SqliteExtendedErrorCode == 2067)
        {
            return Error("Bu sürümdeki sorgu adı başka bir kayıt tarafından kullanılıyor.", 409);
        }
    }

    private static void MapHistory(RouteGroupBuilder api)
    {
        // Admins pass a null filter and see every run. Others are limited to the user id in the
        // first item of their session.
        OfficeEndpoints.Office(api.MapGet("/runs", async (Guid connectionId, SavedQueryStore store, HttpContext http, CancellationToken cancellation) =>
            Results.Ok(await store.RunsAsync(connectionId, Admin(http) ? null : OfficePilot.Session(http).Item1, cancellation))), OfficePermission.Design);
        api.MapGet("/{queryId:guid}/versions", async (Guid connectionId, Guid queryId, QueryEndpoints endpoint, HttpContext http, CancellationToken cancellation) =>
            await endpoint.VersionsAsync(connectionId, queryId, http, cancellation));
        api.MapGet("/{queryId:guid}/usage", async (Guid connectionId, Guid queryId, ReportPublicationStore store, CancellationToken cancellation) =>
            Results.Ok(await store.PublishedQueryUsagesAsync(connectionId, queryId, cancellation)));
        OfficeEndpoints.Office(api.MapPost("/{queryId:guid}/versions/{version:int}/restore", async (Guid connectionId, Guid queryId, int version, RestoreQueryRequest request, QueryEndpoints endpoint, HttpContext http, CancellationToken cancellation) =>
            await endpoint.RestoreAsync(connectionId, queryId, version, request, http, cancellation)), OfficePermission.Design);
    }

    internal static bool Admin(HttpContext http) => OfficePilot.Allows(OfficePilot.Session(http).Item2, OfficePermission.Admin);

    private static IResult Error(string message, int status) => Results.Problem(statusCode: status, title: message);
    private static IResult QueryView(SavedQuery query, HttpContext http) => Results.Ok(QueryPayload(query, Admin(http)));
    /// <summary>
    /// Admins and designs not in "postgres-sql" mode get the full record. Otherwise an anonymous
    /// object is returned with Design.Sql nulled and Sql set to an empty string, keeping only the
    /// listed members.
    /// </summary>
    private static object QueryPayload(SavedQuery query, bool admin) => admin || query.Design.Mode != "postgres-sql" ? query : new
    {
        query.Id,
        query.Name,
        Design = query.Design with { Sql = null },
        Sql = "",
        query.Columns,
        query.Inputs,
        query.Revision
    };
}

/// <summary>
/// The column set holds result column names chosen as database images. Membership is an exact
/// string match.
/// </summary>
internal sealed class QueryImageSelection(IReadOnlySet<string> columns, ReportDatabaseImages images)
{
    public bool Includes(QueryResultColumn column) => columns.Contains(column.Name);

    /// <summary>
    /// A database NULL gives null without opening a stream. Otherwise the column's stream is handed
    /// to images.ReadAsync and released once it returns.
    /// </summary>
    public async Task<string?> ReadAsync(DbDataReader reader, int index, CancellationToken cancellation)
    {
        if (await reader.IsDBNullAsync(index, cancellation))
        {
            return null;
        }

        await using var stream = reader.GetStream(index);
        return await images.ReadAsync(stream, cancellation);
    }

    /// <summary>
    /// Each selected name must match a column whose type equals binaryType ignoring case. For
    /// example, with "varbinary", a column of type "VARBINARY" passes and "nvarchar" throws. The
    /// first failing name raises QueryDesignException.
    /// </summary>
    public void Validate(IReadOnlyList<QueryResultColumn> actual, string binaryType)
    {
        foreach (var name in columns)
        {
            if (!actual.Any(column => column.Name == name && column.Type.Equals(binaryType, StringComparison.OrdinalIgnoreCase)))
            {
                throw new QueryDesignException($"'{name}' alanı veritabanı resmi için {binaryType} türünde olmalı.");
            }
        }
    }
}
