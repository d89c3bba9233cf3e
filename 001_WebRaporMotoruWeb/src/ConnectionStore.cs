/*
 * Keeps saved data-source connections and their uploaded-file revisions in a SQLite database, each
 * method opening its own unpooled connection. Initialize has to run first: it creates both tables
 * and switches the database to WAL journaling. SaveAsync and SaveFileAsync both write connection
 * rows through InsertAsync, which protects non-empty connection strings. ReadSourceAsync reverses
 * this: it unprotects server connection strings or, for file providers, attaches the newest or a
 * requested file revision. Ids are stored as 32-digit hex text without hyphens (Guid "N" format),
 * so every lookup formats its Guid the same way to match.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

/// <summary>
/// Saved connections in connections.db. Connection strings are stored protected by the data
/// protection provider; uploaded files are stored as revisions so a publication can pin the one
/// it was made from. The connections table is the one every other store references.
/// </summary>
internal sealed class ConnectionStore
{
    /// <summary>
    /// Built once; foreign keys are on, so a connection_files row must name an existing connection,
    /// and with pooling off each disposed connection really closes the database file.
    /// </summary>
    private readonly string _storage;
    private readonly IDataProtector _protector;

    public ConnectionStore(string path, IDataProtectionProvider protection)
    {
        _storage = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = false
        }.ConnectionString;
        // Values protected here can only be unprotected by a protector with this same purpose
        // string, so changing it would leave every stored connection string unreadable.
        _protector = protection.CreateProtector("WebRaporMotoru.ConnectionStore");
    }

    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        // The name column is unique under NOCASE, so names that differ only in case clash.
        // postgresql_schemas holds a JSON array or NULL, and the connection_id index serves the
        // latest-revision lookups.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS connections (
                id TEXT PRIMARY KEY NOT NULL,
                name TEXT NOT NULL COLLATE NOCASE UNIQUE,
                server TEXT NOT NULL,
                database TEXT NOT NULL,
                authentication TEXT NOT NULL,
                provider TEXT NOT NULL,
                connection_string TEXT NOT NULL,
                postgresql_schemas TEXT
            );
            CREATE TABLE IF NOT EXISTS connection_files (
                revision TEXT PRIMARY KEY NOT NULL,
                connection_id TEXT NOT NULL REFERENCES connections(id),
                data TEXT NOT NULL,
                saved_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS connection_files_connection ON connection_files(connection_id);
            """;
        command.ExecuteNonQuery();
    }

    public async Task<IReadOnlyList<ConnectionSummary>> ListAsync(CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, name, server, database, authentication, provider, postgresql_schemas
            FROM connections ORDER BY name
            """;
        // ORDER BY name follows the column's NOCASE collation, so the list sorts
        // case-insensitively; connection strings are never read here.
        var items = new List<ConnectionSummary>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
            items.Add(new ConnectionSummary(Guid.Parse(reader.GetString(0)), reader.GetString(1),
                reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5),
                reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<string[]>(reader.GetString(6))));
        return items;
    }

    /// <summary>False when a connection with the same name already exists.</summary>
    public async Task<bool> SaveAsync(ConnectionSummary summary, string connectionString, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // No transaction is needed for a single insert; false comes back when the name is already
        // taken.
        return await InsertAsync(connection, null, summary, connectionString, cancellation);
    }

    /// <summary>
    /// Stores a new revision of an uploaded file. With newConnection the connection is created in
    /// the same transaction; without it the connection must exist with the same provider. Null
    /// means not found, a provider mismatch or a name clash.
    /// </summary>
    public async Task<Guid?> SaveFileAsync(Guid id, string provider, FileData data, ConnectionSummary? newConnection,
        CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // The new connection and its first file revision commit together; any early return
        // disposes the transaction uncommitted, which rolls the insert back.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellation);
        if (newConnection is not null)
        {
            // File connections store an empty connection string. The revision row below is keyed
            // by id, so newConnection.Id has to equal id for the foreign key to hold.
            if (!await InsertAsync(connection, transaction, newConnection, "", cancellation)) return null;
        }
        else
        {
            await using var check = connection.CreateCommand();
            check.Transaction = transaction;
            check.CommandText = "SELECT provider FROM connections WHERE id = $id";
            check.Parameters.AddWithValue("$id", id.ToString("N"));
            // A missing connection gives a null scalar, and null never equals provider, so
            // not-found and provider mismatch both end in null.
            if (await check.ExecuteScalarAsync(cancellation) as string != provider) return null;
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO connection_files (revision, connection_id, data, saved_at)
            VALUES ($revision, $connection, $data, $savedAt)
            """;
        // Revision ids are random, so the newest revision is found by rowid rather than by this
        // value; saved_at is written in the ISO 8601 round-trip format.
        command.Parameters.AddWithValue("$revision", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$connection", id.ToString("N"));
        command.Parameters.AddWithValue("$data", JsonSerializer.Serialize(data));
        command.Parameters.AddWithValue("$savedAt", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellation);
        await transaction.CommitAsync(cancellation);
        // Returns the connection id, not the new revision id.
        return id;
    }

    /// <summary>
    /// Reads a connection for running queries. A file connection carries its latest file revision,
    /// or the given one; a given revision that is not stored leaves File and FileRevision null.
    /// </summary>
    public async Task<SourceConnection?> ReadSourceAsync(Guid id, CancellationToken cancellation, Guid? fileRevision = null)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT provider, connection_string, postgresql_schemas FROM connections WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        string provider, connectionString;
        string[]? schemas;
        // The reader is disposed at the end of this block, before the file query runs on the same
        // connection.
        await using (var reader = await command.ExecuteReaderAsync(cancellation))
        {
            if (!await reader.ReadAsync(cancellation)) return null;
            provider = reader.GetString(0);
            connectionString = reader.GetString(1);
            schemas = reader.IsDBNull(2) ? null : JsonSerializer.Deserialize<string[]>(reader.GetString(2));
        }
        // Non-file providers ignore fileRevision. Unprotect throws if the stored value was not
        // protected under this purpose and key ring.
        if (!SourceProvider.IsFile(provider))
            return new SourceConnection(provider, _protector.Unprotect(connectionString), PostgreSqlSchemas: schemas);
        await using var file = connection.CreateCommand();
        // With $revision NULL the filter passes every row, and the highest rowid, the latest
        // inserted revision, wins. With a value, only that revision can match.
        file.CommandText = """
            SELECT revision, data FROM connection_files
            WHERE connection_id = $id AND ($revision IS NULL OR revision = $revision)
            ORDER BY rowid DESC LIMIT 1
            """;
        file.Parameters.AddWithValue("$id", id.ToString("N"));
        // AddWithValue needs DBNull rather than null; the object cast lets both sides of ?? share
        // one type.
        file.Parameters.AddWithValue("$revision", fileRevision?.ToString("N") ?? (object)DBNull.Value);
        await using var rows = await file.ExecuteReaderAsync(cancellation);
        // No stored files, or an unknown requested revision, yields a file connection with no File
        // or FileRevision.
        return await rows.ReadAsync(cancellation)
            ? new SourceConnection(provider, "", Guid.Parse(rows.GetString(0)),
                JsonSerializer.Deserialize<FileData>(rows.GetString(1)))
            : new SourceConnection(provider, "");
    }

    /// <summary>An empty list turns hand-written PostgreSQL SQL off. False when no such connection exists.</summary>
    public async Task<bool> SavePostgreSqlSchemasAsync(Guid id, string[] schemas, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE connections SET postgresql_schemas = $schemas
            WHERE id = $id AND provider = 'postgresql'
            """;
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        // An empty array is stored as NULL, the same as never set. The provider filter makes a
        // non-PostgreSQL id report false, just like a missing one.
        command.Parameters.AddWithValue("$schemas", schemas.Length == 0 ? DBNull.Value : JsonSerializer.Serialize(schemas));
        return await command.ExecuteNonQueryAsync(cancellation) == 1;
    }

    /// <summary>
    /// Static and driven by the caller's connection and transaction, so another store can read the
    /// latest revision inside its own transaction; null when the connection has no files.
    /// </summary>
    public static async Task<Guid?> LatestFileRevisionAsync(SqliteConnection connection, SqliteTransaction? transaction,
        Guid connectionId, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT revision FROM connection_files WHERE connection_id = $id ORDER BY rowid DESC LIMIT 1";
        command.Parameters.AddWithValue("$id", connectionId.ToString("N"));
        return await command.ExecuteScalarAsync(cancellation) is string revision ? Guid.Parse(revision) : null;
    }

    /// <summary>
    /// ON CONFLICT (name) DO NOTHING changes no row on a case-insensitive name clash, so the method
    /// returns false instead of throwing. An empty connection string is stored as it is, and a null
    /// or empty schema list becomes NULL.
    /// </summary>
    private async Task<bool> InsertAsync(SqliteConnection connection, SqliteTransaction? transaction,
        ConnectionSummary summary, string connectionString, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO connections (id, name, server, database, authentication, provider, connection_string, postgresql_schemas)
            VALUES ($id, $name, $server, $database, $authentication, $provider, $connectionString, $schemas)
            ON CONFLICT (name) DO NOTHING
            """;
        command.Parameters.AddWithValue("$id", summary.Id.ToString("N"));
        command.Parameters.AddWithValue("$name", summary.Name);
        command.Parameters.AddWithValue("$server", summary.Server);
        command.Parameters.AddWithValue("$database", summary.Database);
        command.Parameters.AddWithValue("$authentication", summary.Authentication);
        command.Parameters.AddWithValue("$provider", summary.Provider);
        command.Parameters.AddWithValue("$connectionString", connectionString.Length == 0 ? "" : _protector.Protect(connectionString));
        command.Parameters.AddWithValue("$schemas", summary.PostgreSqlSchemas is { Length: > 0 } schemas
            ? JsonSerializer.Serialize(schemas) : DBNull.Value);
        return await command.ExecuteNonQueryAsync(cancellation) == 1;
    }
}
