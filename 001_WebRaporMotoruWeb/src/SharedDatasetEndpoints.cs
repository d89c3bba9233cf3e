/*
 * Serves HTTP endpoints under a connection's datasets route for reading the shared field
 * dictionary and datasets, reporting where a dataset is used, saving the dictionary and datasets
 * against an expected version, and preparing batch publications. Each write handler first checks
 * the request's shape and returns 400, then confirms the connection exists and returns 404, then
 * calls a store. Store conflicts become 409 and InvalidDataException becomes 422. All errors go
 * out as problem details.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Microsoft.AspNetCore.Http.Results;
using static WebRaporMotoru.ReportTextFormat;
using static WebRaporMotoru.Web.OfficeEndpoints;
using static WebRaporMotoru.Web.OfficePermission;

namespace WebRaporMotoru.Web;

/// <summary>
/// Format defaults to General, which ValidFormat accepts for every type.
/// </summary>
sealed record SharedField(
    string Key,
    string Label,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ReportValueType>))] ReportValueType Type,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ReportTextFormat>))] ReportTextFormat Format = ReportTextFormat.General);

/// <summary>
/// Each entry in Columns has been checked in SaveDataset: its key passes ValidKey and its value
/// passes ValidLabel.
/// </summary>
sealed record SharedDatasetDefinition(
    Guid Id,
    string Name,
    Guid QueryId,
    int QueryVersion,
    int DictionaryVersion,
    Dictionary<string, string> Columns);

/// <summary>
/// SaveDataset also builds one of these with version 0, an empty actor and a default timestamp,
/// only to pass a definition to SnapshotAsync.
/// </summary>
sealed record SharedRevision<T>(
    int Version,
    T Definition,
    string Actor,
    DateTimeOffset SavedAt);

internal static class SharedDatasetEndpoints
{
    public static void Map(WebApplication app)
    {
        // Office(View) is set on the group, so it covers every route below. Writes add Design and
        // batch preparation adds Publish on top of it.
        var group = app.MapGroup("/api/connections/{connectionId:guid}/datasets").Office(View);
        group.MapGet("", async (Guid connectionId, SharedDatasetStore store, CancellationToken ct) =>
        {
            // The two reads run one after the other and are returned together in a single object
            // with dictionary and datasets properties.
            var dictionary = await store.DictionaryAsync(connectionId, ct: ct);
            var datasets = await store.DatasetsAsync(connectionId, ct: ct);
            return Ok(new { dictionary, datasets });
        });
        group.MapGet("/{id:guid}/usage", async (Guid connectionId, Guid id, ReportPublicationStore publications, CancellationToken ct) =>
        {
            var usage = await publications.ReadDatasetUsageAsync(connectionId, id, ct);
            return Ok(usage);
        });
        group.MapPut("/dictionary", SaveDictionary).Office(Design);
        // A null id marks a new dataset. The PUT route below passes the route id instead.
        group.MapPost("", (
            Guid connectionId,
            SharedDatasetRequest request,
            ConnectionStore connections,
            SavedQueryStore queries,
            SharedDatasetStore store,
            HttpContext http,
            CancellationToken ct) => SaveDataset(connectionId, null, request, connections, queries, store, http, ct)).Office(Design);
        group.MapPut("/{id:guid}", (
            Guid connectionId,
            Guid id,
            SharedDatasetRequest request,
            ConnectionStore connections,
            SavedQueryStore queries,
            SharedDatasetStore store,
            HttpContext http,
            CancellationToken ct) => SaveDataset(connectionId, id, request, connections, queries, store, http, ct)).Office(Design);
        group.MapPost("/batches", PrepareBatch).Office(Publish);
    }

    private static async Task<IResult> SaveDictionary(
        Guid connectionId,
        SharedDictionaryRequest request,
        ConnectionStore connections,
        SharedDatasetStore store,
        HttpContext http,
        CancellationToken ct)
    {
        // Negative versions and int.MaxValue are rejected. The length pattern repeats the check in
        // ValidFields, but it also binds fields for the save below.
        if (request.ExpectedVersion < 0 || request.ExpectedVersion == int.MaxValue ||
            request.Fields is not { Length: > 0 and <= 100 } fields || !ValidFields(fields))
            return Error("Sözlükte benzersiz alan anahtarı, görünen ad, tür ve uyumlu biçim kullanın.");
        if (await connections.ReadSourceAsync(connectionId, ct) is null)
            return Error("Bağlantı bulunamadı.", 404);
        try
        {
            // Only labels are trimmed, so "  Tutar " is stored as "Tutar" and keys stay as sent.
            // Trimming cannot empty a label, because ValidLabel already rejected whitespace-only
            // values.
            var revision = await store.SaveDictionaryAsync(
                connectionId,
                fields.Select(field => field with { Label = field.Label.Trim() }).ToArray(),
                request.ExpectedVersion,
                OfficePilot.Session(http).User,
                ct);
            return Ok(revision);
        }
        catch (SharedDatasetConflict error) { return Error(error.Message, 409); }
    }

    private static async Task<IResult> SaveDataset(
        Guid connectionId,
        Guid? id,
        SharedDatasetRequest request,
        ConnectionStore connections,
        SavedQueryStore queries,
        SharedDatasetStore store,
        HttpContext http,
        CancellationToken ct)
    {
        // id.HasValue must match ExpectedVersion > 0. A POST must send version 0, and a PUT must
        // send 1 or more. A PUT with ExpectedVersion 0 therefore gets 400. An empty Guid in the
        // route is rejected as well.
        if (!ValidLabel(request.Name) || request.ExpectedVersion is < 0 or int.MaxValue ||
            request.QueryVersion < 1 || request.DictionaryVersion < 1 ||
            request.Columns is not { Count: > 0 and <= 100 } columns ||
            columns.Any(item => !ValidKey(item.Key) || !ValidLabel(item.Value)) ||
            id.HasValue != request.ExpectedVersion > 0 || id == Guid.Empty)
            return Error("Veri seti için ad, kayıtlı sorgu sürümü, sözlük sürümü ve alan eşlemeleri seçin.");
        if (await connections.ReadSourceAsync(connectionId, ct) is null)
            return Error("Bağlantı bulunamadı.", 404);
        // The query is looked up at the exact requested version. SingleOrDefault throws if more
        // than one match comes back, and no match gives 404.
        var version = (await queries.VersionsAsync(connectionId, request.QueryId, request.QueryVersion, ct))
            .SingleOrDefault()?.Query;
        if (version is null)
            return Error("Kayıtlı sorgu sürümü bulunamadı.", 404);
        // A new dataset gets a fresh Guid here. An update keeps its route id.
        var definition = new SharedDatasetDefinition(
            id ?? Guid.NewGuid(), request.Name.Trim(), request.QueryId, request.QueryVersion,
            request.DictionaryVersion, columns);
        try
        {
            // SnapshotAsync gets the query version's columns and runs before the save. If it
            // throws InvalidDataException, SaveDatasetAsync is never reached and the caller gets
            // 422.
            await store.SnapshotAsync(connectionId, new(0, definition, "", default), version.Columns, ct);
            var saved = await store.SaveDatasetAsync(
                connectionId, definition, request.ExpectedVersion, OfficePilot.Session(http).User, ct);
            // A new dataset answers 201 and an update answers 200.
            return Json(saved, statusCode: id is null ? 201 : 200);
        }
        catch (SharedDatasetConflict error) { return Error(error.Message, 409); }
        catch (InvalidDataException error) { return Error(error.Message, 422); }
    }

    private static async Task<IResult> PrepareBatch(
        Guid connectionId,
        SharedBatchRequest request,
        ReportPublicationStore publications,
        CancellationToken ct)
    {
        // The request must hold 2 to 20 distinct ids. [a, a, b] fails because it has 2 distinct
        // ids against a length of 3.
        if (request.ReportIds is not { Length: >= 2 and <= 20 } ids || ids.Distinct().Count() != ids.Length)
            return Error("Toplu yayın için 2–20 farklı rapor seçin.");
        try
        {
            var batchId = await publications.PrepareDatasetBatchAsync(connectionId, ids, ct);
            return Ok(new { batchId });
        }
        catch (PackagePublicationConflictException error) { return Error(error.Message, 409); }
        catch (InvalidDataException error) { return Error(error.Message, 422); }
    }

    /// <summary>
    /// Keys must be unique ignoring case, so "Amount" and "amount" cannot both be present. A null
    /// element fails before its key is read.
    /// </summary>
    internal static bool ValidFields(SharedField[] fields) =>
        fields is { Length: > 0 and <= 100 } &&
        fields.All(field => field is not null && ValidKey(field.Key) && ValidLabel(field.Label) &&
            ValidFormat(field)) &&
        fields.Select(field => field.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() == fields.Length;

    /// <summary>
    /// A key has 1 to 64 ASCII characters, starts with a letter and then uses only letters, digits
    /// and underscores. "a_1" passes, while "_x", "1a" and "ad-1" fail.
    /// </summary>
    internal static bool ValidKey(string? value) =>
        value is { Length: >= 1 and <= 64 } && char.IsAsciiLetter(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    /// <summary>
    /// A label has at most 128 characters, is not null or whitespace-only, and contains no control
    /// characters, so a tab or newline fails. Non-ASCII letters are allowed.
    /// </summary>
    internal static bool ValidLabel(string? value) =>
        value is { Length: <= 128 } && !string.IsNullOrWhiteSpace(value) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Also rejects numeric enum values that name no member. Number formats need Number, Date/DateTime need
    /// Date or DateTime, and General fits every type.
    /// </summary>
    private static bool ValidFormat(SharedField field) =>
        Enum.IsDefined(field.Type) && field.Format switch
        {
            ReportTextFormat.General => true,
            ReportTextFormat.Number0 or ReportTextFormat.Number2 or ReportTextFormat.Number4 or ReportTextFormat.Percent2
                or ReportTextFormat.CurrencyTry => field.Type == ReportValueType.Number,
            ReportTextFormat.Date or ReportTextFormat.DateTime => field.Type is ReportValueType.Date or ReportValueType.DateTime,
            _ => false
        };

    /// <summary>
    /// Every handler error goes through here as a problem response with the given title, using 400
    /// when no status is passed.
    /// </summary>
    private static IResult Error(string title, int status = 400) =>
        Problem(title: title, statusCode: status);
}
