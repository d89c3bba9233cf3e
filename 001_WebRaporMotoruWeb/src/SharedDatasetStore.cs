/*
 * Keeps an append-only, versioned history of each connection's shared field dictionary and shared
 * dataset definitions in one SQLite table, with every revision stored as JSON. The dictionary is
 * stored under Guid.Empty as its entity id and each dataset under its own id, so reads filter one
 * kind from the other. Writes use optimistic concurrency: the caller passes the version it last
 * saw, and the insert only happens if that is still the latest. Static overloads work on a
 * caller's open connection and transaction, so package import and query resolution can combine
 * them with other stores; instance overloads open their own connection. Initialize must run before
 * the table is used.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed record SharedDatasetField(SharedField Field, string Column);
/// <summary>
/// Pins a dataset revision, the dictionary version it was built on, and the fields already matched
/// to real result columns.
/// </summary>
internal sealed record SharedDatasetSnapshot(Guid Id, int Version, int DictionaryVersion, SharedDatasetField[] Fields);
/// <summary>
/// Raised when an append finds that the stored latest version no longer equals the caller's
/// expected version.
/// </summary>
internal sealed class SharedDatasetConflict() : Exception("Kitaplık sürümü değişti. Güncel sürümü açıp tekrar deneyin.");

internal sealed class SharedDatasetStore(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Pooling is off, so every call opens a fresh connection. ForeignKeys is on, so each row's
    /// connection_id must exist in the connections table.
    /// </summary>
    private readonly string _storage = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, Pooling = false }.ConnectionString;

    public void Initialize()
    {
        using var db = new SqliteConnection(_storage);
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS shared_dataset_revisions (
                connection_id TEXT NOT NULL REFERENCES connections(id),
                entity_id TEXT NOT NULL, version INTEGER NOT NULL,
                data TEXT NOT NULL, actor TEXT NOT NULL, saved_at TEXT NOT NULL,
                PRIMARY KEY(connection_id, entity_id, version)
            )
            """;
        command.ExecuteNonQuery();
    }

    public Task<SharedRevision<SharedField[]>[]> DictionaryAsync(Guid connection, int? version = null, CancellationToken ct = default) => ReadAsync<SharedField[]>(connection, Guid.Empty, version, ct);
    /// <summary>
    /// A null id returns revisions of every dataset but not of the dictionary. A null version
    /// returns all versions.
    /// </summary>
    public Task<SharedRevision<SharedDatasetDefinition>[]> DatasetsAsync(Guid connection, Guid? id = null, int? version = null, CancellationToken ct = default) => ReadAsync<SharedDatasetDefinition>(connection, id, version, ct);

    internal async Task<DatasetCatalog> CatalogAsync(Guid connection, CancellationToken ct)
    {
        await using var db = new SqliteConnection(_storage);
        await db.OpenAsync(ct);
        // Both catalog reads run inside one transaction, so the dictionaries and datasets come
        // from the same database state.
        await using var transaction = db.BeginTransaction(deferred: true);
        var catalog = await CatalogAsync(db, transaction, connection, ct);
        await transaction.CommitAsync(ct);
        return catalog;
    }

    private static async Task<DatasetCatalog> CatalogAsync(SqliteConnection db, SqliteTransaction transaction, Guid connection, CancellationToken ct)
    {
        var dictionaries = await ReadAsync<SharedField[]>(db, transaction, connection, Guid.Empty, null, ct);
        var datasets = await ReadAsync<SharedDatasetDefinition>(db, transaction, connection, null, null, ct);
        return new(dictionaries, datasets);
    }

    internal static async Task ApplyPackageAsync(SqliteConnection db, SqliteTransaction transaction, Guid connection, PackageDatasetPlan plan, string actor, CancellationToken ct)
    {
        var current = await CatalogAsync(db, transaction, connection, ct);
        // The plan was built against a catalog stamp and file revision. If either has moved since
        // then, nothing is written.
        if (current.Stamp != plan.CatalogStamp || plan.FileRevision != await ConnectionStore.LatestFileRevisionAsync(db, transaction, connection, ct))
            throw new PackageConflictException("Hedef bağlantının veri seti kitaplığı veya dosya sürümü değişti. Paketi yeniden kontrol edin.");
        foreach (var dictionary in plan.NewDictionaries)
            await AppendAsync(db, transaction, connection, Guid.Empty, dictionary.Fields, dictionary.Version - 1, actor, ct);
        // Only datasets the plan marks as added are written; the rest already exist in the target.
        foreach (var dataset in plan.Datasets.Where(item => item.Move.Added))
            await AppendAsync(db, transaction, connection, dataset.Definition.Id, dataset.Definition, dataset.Move.TargetVersion - 1, actor, ct);
    }

    public Task<SharedRevision<SharedField[]>> SaveDictionaryAsync(Guid connection, SharedField[] fields, int expected, string actor, CancellationToken ct)
        => AppendAsync(connection, Guid.Empty, fields, expected, actor, ct);
    public Task<SharedRevision<SharedDatasetDefinition>> SaveDatasetAsync(Guid connection, SharedDatasetDefinition dataset, int expected, string actor, CancellationToken ct)
        => AppendAsync(connection, dataset.Id, dataset, expected, actor, ct);

    private async Task<SharedRevision<T>[]> ReadAsync<T>(Guid connection, Guid? id, int? version, CancellationToken ct)
    {
        await using var db = new SqliteConnection(_storage);
        await db.OpenAsync(ct);
        return await ReadAsync<T>(db, null, connection, id, version, ct);
    }

    private static async Task<SharedRevision<T>[]> ReadAsync<T>(SqliteConnection db, SqliteTransaction? transaction, Guid connection, Guid? id, int? version, CancellationToken ct)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT version, data, actor, saved_at FROM shared_dataset_revisions
            WHERE connection_id = $connection AND entity_id <> $excluded AND ($id IS NULL OR entity_id = $id)
              AND ($version IS NULL OR version = $version)
            ORDER BY entity_id, version DESC
            """;
        command.Parameters.AddWithValue("$connection", connection.ToString("N"));
        // For dictionary reads the excluded value is an empty string, which never matches an
        // entity id, so dictionary rows pass. For any other id, including null, the Guid.Empty
        // string is excluded, which hides the dictionary rows.
        command.Parameters.AddWithValue("$excluded", id == Guid.Empty ? "" : Guid.Empty.ToString("N"));
        command.Parameters.AddWithValue("$id", id?.ToString("N") ?? (object)DBNull.Value);
        // With a null version, every version passes the filter. Results come newest first within
        // each entity because of the ORDER BY.
        command.Parameters.AddWithValue("$version", version ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var results = new List<SharedRevision<T>>();
        while (await reader.ReadAsync(ct))
            results.Add(new(reader.GetInt32(0), JsonSerializer.Deserialize<T>(reader.GetString(1), Json)!, reader.GetString(2), DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture)));
        return [.. results];
    }

    private async Task<SharedRevision<T>> AppendAsync<T>(Guid connection, Guid id, T definition, int expected, string actor, CancellationToken ct)
    {
        await using var db = new SqliteConnection(_storage);
        await db.OpenAsync(ct);
        await using var transaction = db.BeginTransaction();
        var revision = await AppendAsync(db, transaction, connection, id, definition, expected, actor, ct);
        await transaction.CommitAsync(ct);
        return revision;
    }

    private static async Task<SharedRevision<T>> AppendAsync<T>(SqliteConnection db, SqliteTransaction transaction, Guid connection, Guid id, T definition, int expected, string actor, CancellationToken ct)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        // The SELECT yields a row only when $expected equals the current maximum version, or 0 if
        // none exists. Otherwise zero rows are inserted. The primary key also rejects a duplicate
        // version.
        command.CommandText = """
            INSERT INTO shared_dataset_revisions (connection_id, entity_id, version, data, actor, saved_at)
            SELECT $connection, $id, $next, $data, $actor, $now
            WHERE $expected = (SELECT COALESCE(MAX(version), 0) FROM shared_dataset_revisions WHERE connection_id = $connection AND entity_id = $id)
            """;
        var now = DateTimeOffset.UtcNow;
        command.Parameters.AddWithValue("$connection", connection.ToString("N"));
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        command.Parameters.AddWithValue("$expected", expected);
        // checked makes an expected value of int.MaxValue throw OverflowException instead of
        // wrapping.
        command.Parameters.AddWithValue("$next", checked(expected + 1));
        command.Parameters.AddWithValue("$data", JsonSerializer.Serialize(definition, Json));
        command.Parameters.AddWithValue("$actor", actor);
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        // A count other than 1 means another writer got ahead. When this runs inside a caller's
        // transaction, the throw leaves the rollback to that caller.
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw new SharedDatasetConflict();
        return new(expected + 1, definition, actor, now);
    }

    internal async Task<SharedDatasetSnapshot> SnapshotAsync(Guid connection, SharedRevision<SharedDatasetDefinition> dataset, IReadOnlyList<QueryResultColumn> columns, CancellationToken ct)
    {
        await using var db = new SqliteConnection(_storage);
        await db.OpenAsync(ct);
        return await SnapshotAsync(db, null, connection, dataset, columns, ct);
    }

    private static async Task<SharedDatasetSnapshot> SnapshotAsync(SqliteConnection db, SqliteTransaction? transaction, Guid connection, SharedRevision<SharedDatasetDefinition> dataset, IReadOnlyList<QueryResultColumn> columns, CancellationToken ct)
    {
        var definition = dataset.Definition;
        // Reads only the dictionary version the definition was saved against, not the latest one.
        // The primary key allows at most one row.
        var dictionaries = await ReadAsync<SharedField[]>(db, transaction, connection, Guid.Empty, definition.DictionaryVersion, ct);
        var dictionary = dictionaries.SingleOrDefault() ?? throw new InvalidDataException("Alan sözlüğü sürümü bulunamadı.");
        var fields = definition.Columns.Select(mapping =>
        {
            // A missing key or column yields null and is reported below. More than one match makes
            // SingleOrDefault throw.
            var field = dictionary.Definition.SingleOrDefault(field => field.Key == mapping.Key);
            var column = columns.SingleOrDefault(column => column.Name == mapping.Value);
            // Types are compared after DesignerDataLoader.ColumnType converts the result column's
            // type into the dictionary's field type.
            if (field is null || column is null || DesignerDataLoader.ColumnType(column.Type) != field.Type)
                throw new InvalidDataException($"'{definition.Name}' veri setinde '{mapping.Key}' alanı için '{mapping.Value}' kolonu eksik veya türü farklı.");
            return new SharedDatasetField(field, column.Name);
        }).ToArray();
        return new(definition.Id, dataset.Version, definition.DictionaryVersion, fields);
    }

    internal async Task<PublishedQuery> ResolveAsync(Guid connection, Guid queryId, SharedDatasetBinding binding, Guid? fileRevision, CancellationToken ct)
    {
        await using var db = new SqliteConnection(_storage);
        await db.OpenAsync(ct);
        return await ResolveAsync(db, null, connection, queryId, binding, fileRevision, ct);
    }

    internal static async Task<PublishedQuery> ResolveAsync(SqliteConnection db, SqliteTransaction? transaction, Guid connection, Guid queryId, SharedDatasetBinding binding, Guid? fileRevision, CancellationToken ct)
    {
        var datasets = await ReadAsync<SharedDatasetDefinition>(db, transaction, connection, binding.Id, binding.Version, ct);
        var dataset = datasets.SingleOrDefault();
        // The binding fixes both the dataset id and the version. The revision found must still
        // point at the requested query.
        if (dataset is null || dataset.Definition.QueryId != queryId) throw new InvalidDataException("Seçilen bağlantıda paylaşılan veri seti sürümü veya bağlı sorgu bulunamadı.");
        // Loads the exact saved query revision the dataset recorded, so the snapshot is checked
        // against that revision's columns.
        var saved = await SavedQueryStore.ReadRevisionAsync(db, transaction, connection, queryId, dataset.Definition.QueryVersion, ct) ?? throw new InvalidDataException($"'{dataset.Definition.Name}' veri setinin kayıtlı sorgu sürümü bulunamadı.");
        var snapshot = await SnapshotAsync(db, transaction, connection, dataset, saved.Columns, ct);
        return new(saved.Design, saved.Columns, fileRevision, saved.Revision, snapshot);
    }
}
