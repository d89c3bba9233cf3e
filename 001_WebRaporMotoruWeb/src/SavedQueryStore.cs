/*
 * Stores saved SQL query reports per connection in a SQLite file, with a numbered version history
 * for each query and a short log of recent runs. Each public method opens its own unpooled
 * connection. The internal static overloads instead take a caller's connection and transaction, so
 * reads and saves can run inside a larger transaction. Initialize has to run first, since it
 * creates the tables the other methods query. A save compares the incoming query with the current
 * row, writes the row, then appends a version numbered one above the current maximum; design and
 * columns are kept as JSON text.
 */
using System.Data.Common;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

/// <summary>
/// SQLite-backed store for SQL query reports.
/// </summary>
internal sealed class SavedQueryStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. The same options are
    /// used for writing and for the no-change comparison in SaveAsync, so stored text and compared
    /// text are produced the same way.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Connection string built once in the constructor; every method creates a fresh
    /// SqliteConnection from it.
    /// </summary>
    private readonly string _storage;

    /// <summary>
    /// ForeignKeys makes SQLite enforce the REFERENCES clauses, so a saved query or run whose
    /// connection_id has no matching row in connections is rejected.
    /// </summary>
    public SavedQueryStore(string path)
    {
        // Keep SQLite's resource use proportional to one management request, and
        // close the database file as soon as the connection is disposed.
        _storage = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = false
        }.ConnectionString;
    }

    /// <summary>
    /// Runs the whole schema script inside one transaction, so a failing statement leaves no
    /// partial schema behind.
    /// </summary>
    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The script is safe to run on every start. Each CREATE uses IF NOT EXISTS. The backfill
        // INSERT OR IGNORE adds version 1 only for saved queries that lack a version 1, because
        // (query_id, number) is the primary key. Backfilled versions have null actor and saved_at.
        // The query_runs index matches the per-actor trimming and listing, both ordered by id
        // descending.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS saved_queries (
                id TEXT PRIMARY KEY NOT NULL,
                connection_id TEXT NOT NULL REFERENCES connections(id),
                name TEXT NOT NULL COLLATE NOCASE,
                mode TEXT NOT NULL,
                design TEXT NOT NULL,
                sql TEXT NOT NULL,
                columns TEXT NOT NULL,
                UNIQUE(connection_id, name)
            );
            CREATE TABLE IF NOT EXISTS query_versions (
                query_id TEXT NOT NULL REFERENCES saved_queries(id),
                number INTEGER NOT NULL,
                name TEXT NOT NULL,
                design TEXT NOT NULL,
                sql TEXT NOT NULL,
                columns TEXT NOT NULL,
                actor TEXT,
                saved_at TEXT,
                PRIMARY KEY(query_id, number)
            );
            INSERT OR IGNORE INTO query_versions (query_id, number, name, design, sql, columns)
            SELECT id, 1, name, design, sql, columns FROM saved_queries;
            CREATE TABLE IF NOT EXISTS query_runs (
                id INTEGER PRIMARY KEY,
                connection_id TEXT NOT NULL REFERENCES connections(id),
                query_id TEXT,
                revision INTEGER,
                actor TEXT NOT NULL,
                ran_at TEXT NOT NULL,
                duration_ms INTEGER NOT NULL,
                state TEXT NOT NULL,
                rows INTEGER,
                truncated INTEGER NOT NULL
            );
            CREATE INDEX IF NOT EXISTS query_runs_actor ON query_runs(connection_id, actor, id DESC);
            """;
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Summaries come back ordered by name under the column's NOCASE collation, so "abc" and "ABC"
    /// sort together. The fourth value is the latest version number from query_versions.
    /// </summary>
    public async Task<IReadOnlyList<SavedQuerySummary>> ListAsync(
        Guid connectionId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT q.id, q.name, q.mode, (SELECT MAX(number) FROM query_versions WHERE query_id = q.id)
            FROM saved_queries q WHERE q.connection_id = $connection ORDER BY q.name
            """;
        // Ids are stored as 32 hex digits without hyphens ("N" format), so every lookup must
        // format the Guid the same way or nothing matches.
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var queries = new List<SavedQuerySummary>();
        while (await reader.ReadAsync(cancellation))
            queries.Add(new SavedQuerySummary(Guid.Parse(reader.GetString(0)),
                reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
        return queries;
    }

    public async Task<SavedQuery?> ReadAsync(
        Guid connectionId, Guid queryId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // Passes a null transaction, so the read runs on its own outside any write.
        return await ReadAsync(connection, null, connectionId, queryId, cancellation);
    }

    /// <summary>
    /// Filters on both connection and query id, so a query id that belongs to another connection
    /// yields null. The returned Revision is the highest version number, not a stored counter.
    /// </summary>
    internal static async Task<SavedQuery?> ReadAsync(
        SqliteConnection connection, SqliteTransaction? transaction,
        Guid connectionId, Guid queryId, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT name, design, sql, columns, (SELECT MAX(number) FROM query_versions WHERE query_id = q.id)
            FROM saved_queries q WHERE connection_id = $connection AND id = $id
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$id", queryId.ToString("N"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        // ReadVersion reads by position, so the SELECT must list name, design, sql, columns and
        // the version number in that order.
        return await reader.ReadAsync(cancellation) ? ReadVersion(reader, queryId) : null;
    }

    /// <summary>
    /// Wraps the static overload in its own transaction so the row write and the version insert
    /// commit together. When the overload returns false, nothing has been written before the
    /// commit.
    /// </summary>
    public async Task<bool> SaveAsync(
        Guid connectionId, SavedQuery query, bool update, CancellationToken cancellation,
        int? expectedRevision = null, string? actor = null, bool restore = false)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        var changed = await SaveAsync(
            connection, transaction, connectionId, query, update, cancellation,
            expectedRevision, actor, restore);
        await transaction.CommitAsync(cancellation);
        return changed;
    }

    /// <summary>
    /// Outcomes: false if update is set and the query is missing; QueryRevisionConflict if
    /// expectedRevision differs from the current revision; true with no write if nothing changed
    /// and restore is false. Otherwise the row is written and a version appended. For example,
    /// current revision 3, expectedRevision 3 and a new name gives an update plus version 4.
    /// </summary>
    internal static async Task<bool> SaveAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        Guid connectionId, SavedQuery query, bool update, CancellationToken cancellation,
        int? expectedRevision = null, string? actor = null, bool restore = false)
    {
        var design = System.Text.Json.JsonSerializer.Serialize(query.Design, Json);
        var columns = System.Text.Json.JsonSerializer.Serialize(query.Columns, Json);
        var current = update
            ? await ReadAsync(connection, transaction, connectionId, query.Id, cancellation)
            : null;
        if (update && current is null) return false;
        // On an insert, current is null, so passing any expectedRevision always throws the
        // conflict.
        if (expectedRevision is { } revision && current?.Revision != revision)
            throw new QueryRevisionConflict();
        // Name and SQL use ordinary case-sensitive string equality, so a rename that only changes
        // letter case still counts as a change. Restore skips this check so that reverting to old
        // content always records a new version.
        if (!restore && current is not null && current.Name == query.Name && current.Sql == query.Sql &&
            System.Text.Json.JsonSerializer.Serialize(current.Design, Json) == design &&
            System.Text.Json.JsonSerializer.Serialize(current.Columns, Json) == columns)
            return true;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The UNIQUE(connection_id, name) constraint uses the NOCASE collation. An insert or
        // rename to a name that differs only in case from another query on the same connection
        // therefore fails with a SqliteException.
        command.CommandText = update
            ? """
            UPDATE saved_queries SET name = $name, mode = $mode, design = $design, sql = $sql, columns = $columns
            WHERE id = $id AND connection_id = $connection
            """
            : """
            INSERT INTO saved_queries (id, connection_id, name, mode, design, sql, columns)
            VALUES ($id, $connection, $name, $mode, $design, $sql, $columns)
            """;
        command.Parameters.AddWithValue("$id", query.Id.ToString("N"));
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$name", query.Name);
        // Mode is copied out of the design into its own column so ListAsync can return it without
        // parsing the JSON.
        command.Parameters.AddWithValue("$mode", query.Design.Mode);
        command.Parameters.AddWithValue("$design", design);
        command.Parameters.AddWithValue("$sql", query.Sql);
        command.Parameters.AddWithValue("$columns", columns);
        // A zero row count means the UPDATE matched no row under this connection; no version is
        // recorded in that case.
        if (await command.ExecuteNonQueryAsync(cancellation) != 1) return false;
        // The same command is reused, so $id, $name, $design, $sql and $columns keep the values
        // bound above; only the version-specific parameters are added below.
        command.CommandText = """
            INSERT INTO query_versions (query_id, number, name, design, sql, columns, actor, saved_at)
            VALUES ($id, $number, $name, $design, $sql, $columns, $actor, $date)
            """;
        // A new query gets version 1; an update of revision 3 gets version 4.
        command.Parameters.AddWithValue("$number", (current?.Revision ?? 0) + 1);
        command.Parameters.AddWithValue("$actor", actor ?? (object)DBNull.Value);
        // Round-trip "O" format in invariant culture, which VersionsAsync parses back with the
        // same culture.
        command.Parameters.AddWithValue("$date", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellation);
        return true;
    }

    /// <summary>
    /// Builds a SavedQuery from columns 0 to 4: name, design JSON, sql, columns JSON and version
    /// number.
    /// </summary>
    private static SavedQuery ReadVersion(SqliteDataReader reader, Guid id)
    {
        return new(id, reader.GetString(0),
            System.Text.Json.JsonSerializer.Deserialize<QueryDesign>(reader.GetString(1), Json)!,
            reader.GetString(2),
            System.Text.Json.JsonSerializer.Deserialize<QueryResultColumn[]>(
                reader.GetString(3), Json)!, reader.GetInt32(4));
    }

    /// <summary>
    /// Returns one historic version; the join to saved_queries hides versions whose query belongs
    /// to another connection. The result's Revision is that version's number, not the latest.
    /// </summary>
    internal static async Task<SavedQuery?> ReadRevisionAsync(
        SqliteConnection connection, SqliteTransaction? transaction, Guid connectionId,
        Guid queryId, int version, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT v.name, v.design, v.sql, v.columns, v.number
            FROM query_versions v JOIN saved_queries q ON q.id = v.query_id
            WHERE q.connection_id = $connection AND q.id = $id AND v.number = $version
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$id", queryId.ToString("N"));
        command.Parameters.AddWithValue("$version", version);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        return await reader.ReadAsync(cancellation) ? ReadVersion(reader, queryId) : null;
    }

    /// <summary>
    /// Returns versions newest first. A null version gives the full history; a given number gives
    /// at most one element.
    /// </summary>
    public async Task<SavedQueryVersion[]> VersionsAsync(
        Guid connectionId, Guid queryId, int? version = null, CancellationToken cancellation = default)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT v.name, v.design, v.sql, v.columns, v.number, v.actor, v.saved_at
            FROM query_versions v JOIN saved_queries q ON q.id = v.query_id
            WHERE q.connection_id = $connection AND q.id = $id AND ($number IS NULL OR v.number = $number)
            ORDER BY v.number DESC
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$id", queryId.ToString("N"));
        command.Parameters.AddWithValue("$number", version ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var result = new List<SavedQueryVersion>();
        while (await reader.ReadAsync(cancellation))
            result.Add(new SavedQueryVersion(ReadVersion(reader, queryId),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture)));
        return result.ToArray();
    }

    /// <summary>
    /// Inserts the run and trims history in one transaction. In SQLite, LIMIT -1 means no limit, so
    /// OFFSET 50 skips the 50 newest runs for this connection and actor and deletes the rest. The
    /// 51st run therefore removes the oldest one.
    /// </summary>
    public async Task RecordRunAsync(
        Guid connectionId, QueryRun run, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO query_runs (connection_id, query_id, revision, actor, ran_at, duration_ms, state, rows, truncated)
            VALUES ($connection, $query, $revision, $actor, $date, $duration, $state, $rows, $truncated);
            DELETE FROM query_runs WHERE id IN (
                SELECT id FROM query_runs WHERE connection_id = $connection AND actor = $actor
                ORDER BY id DESC LIMIT -1 OFFSET 50
            );
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$query", run.QueryId?.ToString("N") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$revision", run.Revision ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$actor", run.Actor);
        command.Parameters.AddWithValue("$date", run.RanAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$duration", run.DurationMs);
        command.Parameters.AddWithValue("$state", run.State);
        command.Parameters.AddWithValue("$rows", run.Rows ?? (object)DBNull.Value);
        // The bool is stored as 0 or 1 and read back with GetBoolean in RunsAsync.
        command.Parameters.AddWithValue("$truncated", run.Truncated);
        await command.ExecuteNonQueryAsync(cancellation);
        await transaction.CommitAsync(cancellation);
    }

    /// <summary>
    /// A null actor lists runs from all actors on the connection, still capped at the 50 with the
    /// highest ids. The order follows insertion (id), not ran_at.
    /// </summary>
    public async Task<QueryRun[]> RunsAsync(
        Guid connectionId, string? actor, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT query_id, revision, actor, ran_at, duration_ms, state, rows, truncated FROM query_runs
            WHERE connection_id = $connection AND ($actor IS NULL OR actor = $actor) ORDER BY id DESC LIMIT 50
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        // The cast to object is needed so a null actor binds as DBNull, making "$actor IS NULL"
        // true.
        command.Parameters.AddWithValue("$actor", (object?)actor ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var results = new List<QueryRun>();
        while (await reader.ReadAsync(cancellation))
            results.Add(new QueryRun(
                reader.IsDBNull(0) ? null : Guid.Parse(reader.GetString(0)),
                reader.IsDBNull(1) ? null : reader.GetInt32(1),
                reader.GetString(2), DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                reader.GetInt64(4), reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.GetBoolean(7)));
        return results.ToArray();
    }
}

/// <summary>
/// Pairs a version's query snapshot with who saved it and when; both are null for backfilled
/// versions.
/// </summary>
internal sealed record SavedQueryVersion(SavedQuery Query, string? Actor, DateTimeOffset? SavedAt);
