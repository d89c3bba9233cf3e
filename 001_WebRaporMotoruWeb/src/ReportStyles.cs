/*
 * Stores shared report styles as numbered versions, each a JSON document in its own SQLite row,
 * and exposes list and publish endpoints over HTTP. Initialize must run before listing or
 * publishing because it creates the table. A publish writes version ExpectedVersion + 1, but only
 * if ExpectedVersion still equals the stored maximum for that id. When another editor has already
 * moved the style on, nothing is written and the caller gets 409. Bad input, such as an
 * out-of-range version, is returned as 400.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.IO;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>Ortak stil kitaplığını sunucunuz Sqlite tablosunda süreklenir.</summary>
internal sealed class ReportStyleLibrary
{
    /// <summary>Kitaplığı verilen veritabanı dosyası için hazırlar.</summary>
    /// <param name="path">Stil veritabanı dosyası.</param>
    public ReportStyleLibrary(string path)
    {
        // Only the connection string is kept. Every method opens and disposes its own connection,
        // and with pooling off each open goes to the file directly.
        SqliteConnectionStringBuilder builder = new() { DataSource = path, Pooling = false };
        _storage = builder.ConnectionString;
    }

    /// <summary>Stil tablosunu hazır eder.</summary>
    public void Initialize()
    {
        using SqliteConnection connection = new(_storage);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The composite key allows many versions per id but rejects a second row with the same id
        // and version.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS report_style_versions (
                id TEXT NOT NULL,
                version INTEGER NOT NULL CHECK(version > 0),
                definition TEXT NOT NULL,
                PRIMARY KEY(id, version)
            )
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>Stilleri listeler; kimlik verilirse bütün sürümleri, verilmezse kimlik başına son sürümleri döndürür.</summary>
    public async Task<ReportStyleVersion[]> ListAsync(Guid? id, CancellationToken cancellation)
    {
        await using SqliteConnection connection = new(_storage);
        await connection.OpenAsync(cancellation);
        await using SqliteCommand command = connection.CreateCommand();
        // Without an id, the correlated subquery keeps just the row whose version is the maximum
        // for its id, giving one latest style per id. With an id, every version is returned newest
        // first. Either query may return no rows, which yields an empty array.
        command.CommandText = id is null
            ? """
            SELECT definition FROM report_style_versions AS versions
            WHERE version = (SELECT MAX(version) FROM report_style_versions WHERE id = versions.id)
            ORDER BY id
            """
            : "SELECT definition FROM report_style_versions WHERE id = $id ORDER BY version DESC";
        // Ids are stored in "D" text form, so this lookup matches rows only because PublishAsync
        // writes them the same way.
        if (id is not null) command.Parameters.AddWithValue("$id", id.Value.ToString("D"));
        List<ReportStyleVersion> result = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
            result.Add(JsonSerializer.Deserialize<ReportStyleVersion>(reader.GetString(0), Json)
                ?? throw new InvalidDataException("Kitaplıktaki stil verisi okunamadı."));
        return [.. result];
    }

    /// <summary>Stili sıradaki sürüm olarak kaydeder; mevcut son sürüm değilse değişiklik kaydedilmez.</summary>
    public async Task<ReportStyleVersion?> PublishAsync(Guid id, ReportStyleChange change, CancellationToken cancellation)
    {
        // Negative values are meaningless, and int.MaxValue is rejected because adding 1 would
        // overflow. For example, an expected version of 3 is saved as version 4.
        if (change.ExpectedVersion is < 0 or int.MaxValue)
            throw new InvalidDataException("Geçerli stil sürümünü seçin.");
        // A null name becomes an empty string before validation, so validation always receives a
        // non-null name.
        ReportStyleVersion saved = new(id, change.ExpectedVersion + 1, change.Name?.Trim() ?? "", change.TextColor,
            change.FillColor, change.BorderColor, change.BorderWidth, change.Bold, change.Italic);
        ReportStyles.Validate(saved);
        await using SqliteConnection connection = new(_storage);
        await connection.OpenAsync(cancellation);
        await using SqliteCommand command = connection.CreateCommand();
        // COALESCE turns "no rows yet" into 0, so an expected version of 0 succeeds only for an id
        // that has never been published. If the stored maximum is 4 and the client expected 3, the
        // WHERE clause is false and zero rows are inserted.
        command.CommandText = """
            INSERT INTO report_style_versions (id, version, definition)
            SELECT $id, $version, $definition
            WHERE (SELECT COALESCE(MAX(version), 0) FROM report_style_versions WHERE id = $id) = $expected
            """;
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$version", saved.Version);
        command.Parameters.AddWithValue("$expected", change.ExpectedVersion);
        command.Parameters.AddWithValue("$definition", JsonSerializer.Serialize(saved, Json));
        int changed = await command.ExecuteNonQueryAsync(cancellation);
        // One inserted row means the version check passed. Zero rows is reported as null, not as
        // an exception.
        return changed == 1 ? saved : null;
    }

    /// <summary>Stil uç noktalarını grup altına ekler.</summary>
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("", async (ReportStyleLibrary library, CancellationToken cancellation) =>
            Results.Ok(await library.ListAsync(null, cancellation)));
        api.MapGet("/{id:guid}", async (Guid id, ReportStyleLibrary library, CancellationToken cancellation) =>
            Results.Ok(await library.ListAsync(id, cancellation)));
        api.MapPost("", (ReportStyleChange request, ReportStyleLibrary library, CancellationToken cancellation) =>
            Publish(Guid.NewGuid(), request, library, cancellation)).Office(OfficePermission.Publish);
        // On this route, 0 would mean "create", which would let a caller start a new style under
        // an id they chose, so it is refused before any database work.
        api.MapPost("/{id:guid}/versions", (Guid id, ReportStyleChange request, ReportStyleLibrary library, CancellationToken cancellation) =>
            request.ExpectedVersion == 0
                ? Task.FromResult<IResult>(Results.Problem(statusCode: 400, detail: "Var olan stilin son sürümünü seçin."))
                : Publish(id, request, library, cancellation)).Office(OfficePermission.Publish);
    }

    /// <summary>Stil sürümünü ortak kütüphaneye kaydeder.</summary>
    private static async Task<IResult> Publish(Guid id, ReportStyleChange request, ReportStyleLibrary library, CancellationToken cancellation)
    {
        try
        {
            ReportStyleVersion? saved = await library.PublishAsync(id, request, cancellation);
            return saved is null
                ? Results.Problem(statusCode: 409, detail: "Ortak stil değişti. Listeyi yenileyip tekrar deneyin.")
                : Results.Ok(saved);
        }
        catch (InvalidDataException ex)
        {
            // Problems raised as InvalidDataException during publishing, including the
            // version-range check, become 400 responses. Other exceptions are not caught here.
            return Results.Problem(statusCode: 400, detail: ex.Message);
        }
    }

    /// <summary>
    /// The same options are used to write and read the definition column, so property naming stays
    /// consistent between the two.
    /// </summary>
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;
    private readonly string _storage;
}

/// <summary>Ortak stil gönderim isteği.</summary>
/// <param name="ExpectedVersion">Üzerine yazılan sürüm; yeni stil için 0.</param>
internal sealed record ReportStyleChange(
    int ExpectedVersion,
    string Name,
    string TextColor,
    string FillColor,
    string BorderColor,
    decimal? BorderWidth,
    bool? Bold,
    bool? Italic);
