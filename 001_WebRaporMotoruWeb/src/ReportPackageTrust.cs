/*
 * Keeps a SQLite database holding one installation identifier, a table of package signing keys
 * with optional stored public keys and revocation times, and a capped event log. Initialize must
 * run first: it creates the tables, adds any missing later event columns, and inserts the
 * installation row once. Each instance method opens its own unpooled connection. The static Read,
 * EnsureNotRevoked and WriteAsync take a caller's connection and transaction, so checks and
 * logging can share one transaction with other work. Key listings merge keys from
 * ReportPackageSigning configuration with stored rows, and stored rows win.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed record PackageAcceptanceStep(string Code, string Title, int? Version, int Rows,
    int Pages, bool HasReference, int PdfChanges, int ExcelChanges, int WordChanges);

/// <summary>
/// Stores the identity of this service installation, the package signing keys that are
/// trusted or revoked, and the history of package and key events.
/// </summary>
internal sealed class ReportPackageTrust(string path, Guid? installationId = null,
    string? installationName = null)
{
    /// <summary>
    /// Used only by Initialize to seed the singleton row; once that row exists, a different value
    /// here has no effect because the insert is INSERT OR IGNORE.
    /// </summary>
    private Guid? _installationId = installationId;
    /// <summary>
    /// Never written to the database; InstallationAsync trims and validates it on each call, so it
    /// can differ between runs.
    /// </summary>
    private string? _installationName = installationName;
    /// <summary>
    /// Pooling is disabled, so disposing a connection closes it rather than returning it to a pool;
    /// DefaultTimeout caps each command at five seconds.
    /// </summary>
    private readonly string _storage = new SqliteConnectionStringBuilder {
        DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate,
        Pooling = false, DefaultTimeout = 5 }.ConnectionString;

    internal void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        // deferred: false starts an immediate transaction that takes the write lock up front, so
        // two processes running Initialize at once take turns rather than both reading the column
        // list before either alters it.
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The primary key plus CHECK (singleton = 1) allows at most one installation row.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS report_package_installation (
                singleton INTEGER PRIMARY KEY CHECK (singleton = 1), id TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS report_package_keys (
                key_id TEXT PRIMARY KEY, public_key TEXT, revoked_at TEXT
            );
            CREATE TABLE IF NOT EXISTS report_package_events (
                id INTEGER PRIMARY KEY AUTOINCREMENT, actor TEXT NOT NULL, action TEXT NOT NULL,
                status INTEGER NOT NULL, key_id TEXT, connection_id TEXT, batch_id TEXT, reason TEXT, package_hash TEXT, reports TEXT, acceptance TEXT,
                at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
            );
            """;
        command.ExecuteNonQuery();
        // The presence of package_hash stands for both package_hash and reports; if it is missing,
        // both columns are added in one command.
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('report_package_events') " +
            "WHERE name = 'package_hash'";
        if ((long)command.ExecuteScalar()! == 0)
        {
            command.CommandText = "ALTER TABLE report_package_events ADD COLUMN package_hash TEXT; " +
                "ALTER TABLE report_package_events ADD COLUMN reports TEXT;";
            command.ExecuteNonQuery();
        }
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('report_package_events') " +
            "WHERE name = 'acceptance'";
        if ((long)command.ExecuteScalar()! == 0)
        {
            command.CommandText = "ALTER TABLE report_package_events ADD COLUMN acceptance TEXT";
            command.ExecuteNonQuery();
        }
        command.CommandText = "INSERT OR IGNORE INTO report_package_installation (singleton, id) " +
            "VALUES (1, $id)";
        // A generated GUID is used only if no row exists yet, so the first successful run fixes
        // the identity for all later runs.
        command.Parameters.AddWithValue("$id",
            (_installationId ?? Guid.NewGuid()).ToString("D"));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    internal async Task<PackageInstallation> InstallationAsync(CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id FROM report_package_installation WHERE singleton = 1";
        // Relies on Initialize having created the row; without it the query fails or returns null,
        // and Guid.Parse throws.
        var id = Guid.Parse((string)(await command.ExecuteScalarAsync(cancellation))!);
        var name = _installationName?.Trim();
        // A name that is blank after trimming or longer than 100 characters falls back to the
        // default label; for example "  Main " becomes "Main".
        return new(id, name is { Length: > 0 and <= 100 } ? name : "Rapor servisi");
    }

    internal (string? PublicKey, bool Revoked) Read(string id)
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        return Read(connection, null, id);
    }

    private static (string? PublicKey, bool Revoked) Read(
        SqliteConnection connection, SqliteTransaction? transaction, string id)
    {
        using var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = "SELECT public_key, revoked_at FROM report_package_keys WHERE key_id = $id";
        query.Parameters.AddWithValue("$id", id);
        using var reader = query.ExecuteReader();
        // An unknown id yields (null, false), and a row holding only revoked_at yields (null,
        // true).
        return reader.Read()
            ? (reader.IsDBNull(0) ? null : reader.GetString(0), !reader.IsDBNull(1))
            : (null, false);
    }

    /// <summary>
    /// Takes the caller's transaction so the revocation check and that caller's later writes see
    /// the same database state.
    /// </summary>
    internal static void EnsureNotRevoked(
        SqliteConnection connection, SqliteTransaction? transaction, string id)
    {
        if (Read(connection, transaction, id).Revoked)
            throw ReportPackageSigning.Revoked(id);
    }

    internal async Task<ReportPackageKey[]> KeysAsync(
        ReportPackageSigning signing, CancellationToken cancellation)
    {
        // Configured keys start as unrevoked "configuration" entries; matching table rows then
        // overwrite them by id.
        var keys = signing.ConfiguredKeys().ToDictionary(id => id,
            id => new ReportPackageKey(id, "configuration", null));
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT key_id, public_key IS NOT NULL, revoked_at FROM report_package_keys";
        await using var rows = await command.ExecuteReaderAsync(cancellation);
        while (await rows.ReadAsync(cancellation))
        {
            var id = rows.GetString(0);
            // A row with no public_key only records a revocation, so its source stays
            // "configuration".
            keys[id] = new(id, rows.GetBoolean(1) ? "managed" : "configuration",
                rows.IsDBNull(2) ? null : rows.GetString(2));
        }
        // Unrevoked keys come first, then revoked ones, each group sorted by key id with ordinal
        // comparison.
        return [.. keys.Values.OrderBy(key => key.RevokedAt is not null).ThenBy(key => key.KeyId, StringComparer.Ordinal)];
    }

    internal async Task<int> ChangeKeyAsync(string id, string? pem, string actor,
        ReportPackageSigning signing, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // The immediate transaction holds the write lock from the first read, so the status
        // decision and the insert cannot interleave with another change.
        await using var transaction = connection.BeginTransaction(deferred: false);
        var stored = Read(connection, transaction, id);
        // True only when a configuration key exists for the id and the table has no public key and
        // no revocation for it.
        var configured = stored.PublicKey is null && !stored.Revoked &&
            signing.ConfiguredKey(id) is not null;
        var action = pem is null ? "revoke-key" : "trust-key";
        // Outcomes: a revoked id gives 409 "revoked-key". Trusting an id with no stored or
        // configured key gives 201, while trusting a known one gives 409 "already-trusted".
        // Revoking a stored or configured key gives 200, and revoking an unknown id gives 404
        // "unknown-key".
        var (status, reason) = !stored.Revoked
            ? pem is not null
                ? (stored.PublicKey is null && !configured ? 201 : 409,
                    stored.PublicKey is null && !configured ? null : "already-trusted")
                : stored.PublicKey is not null || configured
                    ? (200, null)
                    : (404, "unknown-key")
            : (409, "revoked-key");
        if (status is 200 or 201)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Revocation upserts, so a configured key with no row gets one holding only
            // revoked_at, while a stored key keeps its public_key. The trust path is a plain
            // insert, reached only when the id has no stored public key.
            command.CommandText = pem is null
                ? """
                    INSERT INTO report_package_keys (key_id, revoked_at) VALUES ($id, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                    ON CONFLICT(key_id) DO UPDATE SET revoked_at = excluded.revoked_at
                    """
                : "INSERT INTO report_package_keys (key_id, public_key) VALUES ($id, $pem)";
            command.Parameters.AddWithValue("$id", id);
            if (pem is not null)
                command.Parameters.AddWithValue("$pem", pem);
            await command.ExecuteNonQueryAsync(cancellation);
        }
        // The event is written for every outcome, including 404 and 409, inside the same
        // transaction as the change.
        await WriteAsync(connection, transaction, actor, action, status, id, null, null, reason,
            cancellation);
        await transaction.CommitAsync(cancellation);
        return status;
    }

    /// <summary>Records a single event in its own transaction, bounded by a five-second timeout.</summary>
    internal async Task AppendAsync(string actor, string action, int status,
        string? keyId, Guid? connectionId, string? reason, string? packageHash = null)
    {
        // One token bounds opening, writing and committing, so a locked database makes the method
        // throw after five seconds instead of waiting indefinitely.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(timeout.Token);
        await using var transaction = connection.BeginTransaction();
        await WriteAsync(connection, transaction, actor, action, status, keyId, connectionId, null,
            reason, timeout.Token, packageHash);
        await transaction.CommitAsync(timeout.Token);
    }

    internal static async Task WriteAsync(SqliteConnection connection, SqliteTransaction transaction,
        string actor, string action, int status, string? keyId, Guid? connectionId, Guid? batchId,
        string? reason, CancellationToken cancellation, string? packageHash = null,
        PackageAuditReport[]? reports = null, PackageAcceptanceEvidence? acceptance = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // After each insert, the DELETE removes every row at or below the 5001st newest id,
        // leaving at most 5000 events. With 5000 rows or fewer the subquery is NULL, and nothing
        // is deleted.
        command.CommandText = """
            INSERT INTO report_package_events (actor, action, status, key_id, connection_id, batch_id, reason, package_hash, reports, acceptance)
            VALUES ($actor, $action, $status, $key, $connection, $batch, $reason, $hash, $reports, $acceptance);
            DELETE FROM report_package_events WHERE id <=
                (SELECT id FROM report_package_events ORDER BY id DESC LIMIT 1 OFFSET 5000);
            """;
        command.Parameters.AddWithValue("$actor", actor);
        command.Parameters.AddWithValue("$action", action);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$key", (object?)keyId ?? DBNull.Value);
        command.Parameters.AddWithValue("$connection",
            (object?)connectionId?.ToString("D") ?? DBNull.Value);
        command.Parameters.AddWithValue("$batch", (object?)batchId?.ToString("D") ?? DBNull.Value);
        command.Parameters.AddWithValue("$reason", (object?)reason ?? DBNull.Value);
        command.Parameters.AddWithValue("$hash", (object?)packageHash ?? DBNull.Value);
        // Reports and acceptance evidence are stored as JSON using the web serializer defaults;
        // HistoryAsync reads them back with the same options.
        command.Parameters.AddWithValue("$reports", reports is null ? DBNull.Value :
            JsonSerializer.Serialize(reports, JsonSerializerOptions.Web));
        command.Parameters.AddWithValue("$acceptance", acceptance is null ? DBNull.Value :
            JsonSerializer.Serialize(acceptance, JsonSerializerOptions.Web));
        await command.ExecuteNonQueryAsync(cancellation);
    }

    internal async Task<ReportPackageEvent[]> HistoryAsync(int limit, CancellationToken cancellation,
        Guid? batchId = null, string? packageHash = null)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        // A NULL $batch or $hash turns off that filter, so one query serves unfiltered,
        // batch-only, hash-only and combined lookups, newest first.
        command.CommandText = """
            SELECT id, actor, action, status, key_id, connection_id, batch_id, reason, at, package_hash, reports, acceptance
            FROM report_package_events WHERE ($batch IS NULL OR batch_id = $batch)
                AND ($hash IS NULL OR package_hash = $hash) ORDER BY id DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$limit", limit);
        // The batch id is formatted with "D" so it matches the text WriteAsync stores.
        command.Parameters.AddWithValue("$batch", batchId?.ToString("D") is { } value ? value : DBNull.Value);
        command.Parameters.AddWithValue("$hash", (object?)packageHash ?? DBNull.Value);
        await using var rows = await command.ExecuteReaderAsync(cancellation);
        var result = new List<ReportPackageEvent>();
        while (await rows.ReadAsync(cancellation))
            result.Add(new(rows.GetInt64(0), rows.GetString(1), rows.GetString(2), rows.GetInt32(3),
                rows.IsDBNull(4) ? null : rows.GetString(4),
                rows.IsDBNull(5) ? null : Guid.Parse(rows.GetString(5)),
                rows.IsDBNull(6) ? null : Guid.Parse(rows.GetString(6)),
                rows.IsDBNull(7) ? null : rows.GetString(7), rows.GetString(8),
                rows.IsDBNull(9) ? null : rows.GetString(9),
                rows.IsDBNull(10) ? null : JsonSerializer.Deserialize<PackageAuditReport[]>(
                    rows.GetString(10), JsonSerializerOptions.Web),
                rows.IsDBNull(11) ? null : JsonSerializer.Deserialize<PackageAcceptanceEvidence>(
                    rows.GetString(11), JsonSerializerOptions.Web)));
        return [.. result];
    }

    /// <summary>Accepts one PEM/SPKI RSA public key and returns its parser-validated canonical form.</summary>
    internal static string? NormalizePublicKey(string? pem, string id)
    {
        // Null, empty or over-4096-character input is rejected before any parsing.
        if (pem is not { Length: > 0 and <= 4096 }) return null;
        var input = pem.Trim().AsSpan();
        // After trimming, the text must be exactly one PEM block that starts at offset 0 and ends
        // at the last character, labelled PUBLIC KEY or RSA PUBLIC KEY. Leading or trailing text,
        // or a second block, returns null.
        if (!PemEncoding.TryFind(input, out var fields) || fields.Location.GetOffsetAndLength(input.Length)
            is not (0, var length) || length != input.Length || (!input[fields.Label]
                .SequenceEqual("PUBLIC KEY") && !input[fields.Label].SequenceEqual("RSA PUBLIC KEY")))
            return null;
        using var key = RSA.Create();
        // Malformed key data surfaces as CryptographicException or ArgumentException, and the
        // catch turns it into null like any other rejection.
        try
        {
            key.ImportFromPem(input);
            // The key must be 2048 to 4096 bits, and ReportPackageSigning.KeyId must match the
            // claimed id. The result is re-exported as SubjectPublicKeyInfo PEM, so an RSA PUBLIC
            // KEY input comes back labelled PUBLIC KEY.
            return key.KeySize is >= 2048 and <= 4096 && ReportPackageSigning.KeyId(key) == id
                ? key.ExportSubjectPublicKeyInfoPem() : null;
        }
        catch (Exception failure) when (failure is CryptographicException or ArgumentException) { return null; }
    }
}
