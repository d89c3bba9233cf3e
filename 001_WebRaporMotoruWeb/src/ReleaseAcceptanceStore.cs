/*
 * Persists verified release acceptance runs in SQLite with an audit trail of import attempts.
 * Initialize creates the tables first. SaveAsync and RejectAsync both record attempts through
 * WriteImportAsync inside their own transaction. ListAsync, GetAsync and ImportsAsync read back
 * what was stored. Each call opens its own connection from the one connection string, so no
 * connection state is shared between calls.
 */
namespace WebRaporMotoru.Web;

using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
/// <summary>
/// One audit row as ImportsAsync reads it; RunId is null for rejections, which store no run.
/// </summary>
internal sealed record ReleaseAcceptanceImportEntry(
    long Id,
    string? RunId,
    string Source,
    string Actor,
    string Result,
    string CheckedAt);
/// <summary>
/// A stored run decoded from its payload, its raw envelope, and the report zip hashes found in
/// report_package_events.
/// </summary>
internal sealed record StoredReleaseAcceptance(
    ReleaseAcceptanceRun Run,
    byte[] Envelope,
    string[] LinkedReportZips);
internal sealed class ReleaseAcceptanceStore
{
    /// <summary>
    /// Connection string built once; every method opens a fresh connection with it.
    /// </summary>
    private readonly string _storage;
    /// <summary>
    /// ReadWriteCreate creates the database file if it is absent, and DefaultTimeout is five
    /// seconds per command.
    /// </summary>
    public ReleaseAcceptanceStore(string path)
        => _storage = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 5,
        }.ConnectionString;
    internal void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        // The last index serves the NOCASE package_hash lookup in GetAsync; report_package_events
        // must already exist in this database for the script to succeed.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS ci_release_acceptance (
                run_id TEXT PRIMARY KEY, version TEXT NOT NULL, state TEXT NOT NULL, finished_at TEXT NOT NULL,
                key_id TEXT NOT NULL, payload_hash TEXT NOT NULL, payload BLOB NOT NULL, envelope BLOB NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ci_release_acceptance_finished ON ci_release_acceptance(finished_at DESC, run_id);
            CREATE TABLE IF NOT EXISTS ci_release_acceptance_imports (
                id INTEGER PRIMARY KEY AUTOINCREMENT, run_id TEXT, source TEXT NOT NULL, actor TEXT NOT NULL,
                result TEXT NOT NULL, envelope_hash TEXT, checked_at TEXT NOT NULL
                DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
            );
            CREATE INDEX IF NOT EXISTS report_package_events_digest ON report_package_events(package_hash COLLATE NOCASE);
            """;
        command.ExecuteNonQuery();
    }
    internal async Task<(int Status, string Outcome)> SaveAsync(VerifiedReleaseAcceptance acceptance,
        string source, string actor, CancellationToken cancellation)
    {
        var run = acceptance.Run;
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT payload_hash FROM ci_release_acceptance WHERE run_id = $id";
        command.Parameters.AddWithValue("$id", run.RunId);
        // The stored payload hash decides the outcome: no row gives 201 imported, the same hash
        // gives 200 duplicate, and a different hash gives 409 conflict.
        var existing = (string?)await command.ExecuteScalarAsync(cancellation);
        var outcome = existing switch
        {
            null => (201, "imported"),
            var hash when hash == acceptance.PayloadHash => (200, "duplicate"),
            _ => (409, "conflict"),
        };
        // Only a new run is inserted, so an existing row is never overwritten; the $id parameter
        // added above is reused by the INSERT.
        if (existing is null)
        {
            command.CommandText = """
                INSERT INTO ci_release_acceptance (run_id, version, state, finished_at, key_id, payload_hash, payload, envelope)
                VALUES ($id, $version, $state, $finished, $key, $hash, $payload, $envelope)
                """;
            command.Parameters.AddWithValue("$version", run.Version);
            command.Parameters.AddWithValue("$state", run.State);
            // Stored as a UTC round-trip string so that text ordering in ListAsync matches time
            // ordering.
            command.Parameters.AddWithValue("$finished", run.FinishedAt.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$key", acceptance.KeyId);
            command.Parameters.AddWithValue("$hash", acceptance.PayloadHash);
            command.Parameters.AddWithValue("$payload", acceptance.Payload);
            command.Parameters.AddWithValue("$envelope", acceptance.Envelope);
            await command.ExecuteNonQueryAsync(cancellation);
        }
        // The attempt is logged in the same transaction, so the run row and its audit entry commit
        // together.
        await WriteImportAsync(connection, transaction, run.RunId, source, actor, outcome.Item2,
            ReleaseAcceptance.Hash(acceptance.Envelope), cancellation);
        await transaction.CommitAsync(cancellation);
        return outcome;
    }
    internal async Task RejectAsync(string source, string actor, string reason, string? hash,
        CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var transaction = connection.BeginTransaction();
        // A rejected attempt gets an audit row with no run id, and the reason as its result.
        await WriteImportAsync(connection, transaction, null, source, actor, reason, hash, cancellation);
        await transaction.CommitAsync(cancellation);
    }
    private static async Task WriteImportAsync(SqliteConnection connection, SqliteTransaction transaction,
        string? runId, string source, string actor, string result, string? hash, CancellationToken cancellation)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Non-ci sources are always logged. A ci entry is skipped when an earlier ci entry has the
        // same envelope hash (IS also matches two nulls) and the same result, or when this result
        // is duplicate and any earlier ci entry has that hash. The DELETE keeps the newest 5000
        // rows: with ids 1 to 6000, offset 5000 in descending order selects id 1000, so ids 1 to
        // 1000 go. With 5000 or fewer rows the subquery is NULL and nothing is deleted.
        command.CommandText = """
            INSERT INTO ci_release_acceptance_imports (run_id, source, actor, result, envelope_hash)
            SELECT $id, $source, $actor, $result, $hash
            WHERE $source <> 'ci' OR NOT EXISTS (
                SELECT 1 FROM ci_release_acceptance_imports
                WHERE source = 'ci' AND envelope_hash IS $hash AND (result = $result OR $result = 'duplicate')
            );
            DELETE FROM ci_release_acceptance_imports WHERE id <=
                (SELECT id FROM ci_release_acceptance_imports ORDER BY id DESC LIMIT 1 OFFSET 5000);
            """;
        command.Parameters.AddWithValue("$id", (object?)runId ?? DBNull.Value);
        command.Parameters.AddWithValue("$source", source);
        command.Parameters.AddWithValue("$actor", actor);
        command.Parameters.AddWithValue("$result", result);
        command.Parameters.AddWithValue("$hash", (object?)hash ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellation);
    }
    internal async Task<List<ReleaseAcceptanceListItem>> ListAsync(string? version, string? state,
        int offset, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        // A null filter matches every row, and the ordering follows the finished index. At most 51
        // rows are returned from the given offset.
        command.CommandText = """
            SELECT run_id, version, state, finished_at, key_id FROM ci_release_acceptance
            WHERE ($version IS NULL OR version = $version) AND ($state IS NULL OR state = $state)
            ORDER BY finished_at DESC, run_id LIMIT 51 OFFSET $offset
            """;
        command.Parameters.AddWithValue("$version", (object?)version ?? DBNull.Value);
        command.Parameters.AddWithValue("$state", (object?)state ?? DBNull.Value);
        command.Parameters.AddWithValue("$offset", offset);
        await using var rows = await command.ExecuteReaderAsync(cancellation);
        var result = new List<ReleaseAcceptanceListItem>();
        while (await rows.ReadAsync(cancellation))
            result.Add(new ReleaseAcceptanceListItem(rows.GetString(0), rows.GetString(1),
                rows.GetString(2), "signed", rows.GetString(3), rows.GetString(4)));
        return result;
    }
    internal async Task<StoredReleaseAcceptance?> GetAsync(string runId, bool linkReportZips,
        CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload, envelope FROM ci_release_acceptance WHERE run_id = $id";
        command.Parameters.AddWithValue("$id", runId);
        ReleaseAcceptanceRun run;
        byte[] envelope;
        await using (var row = await command.ExecuteReaderAsync(cancellation))
        {
            // An unknown run id yields null before any link lookup.
            if (!await row.ReadAsync(cancellation)) return null;
            // The payload is the run JSON and is read back with web serializer defaults.
            run = JsonSerializer.Deserialize<ReleaseAcceptanceRun>((byte[])row.GetValue(0), JsonSerializerOptions.Web)!;
            envelope = (byte[])row.GetValue(1);
        }
        var links = new List<string>();
        if (linkReportZips)
        {
            command.CommandText = "SELECT 1 FROM report_package_events WHERE package_hash = $sha COLLATE NOCASE LIMIT 1";
            var parameter = command.Parameters.Add("$sha", SqliteType.Text);
            // Report zip hashes from every phase of every target are collected, nulls are dropped,
            // and duplicates are removed ignoring case, so each hash is queried once.
            foreach (var hash in run.Targets.Values.SelectMany(target => target.Phases).Select(phase => phase.ReportZipSha256).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                parameter.Value = hash;
                // A hash is linked only if some package event has that hash, compared without
                // case.
                if (await command.ExecuteScalarAsync(cancellation) is not null) links.Add(hash);
            }
        }
        return new StoredReleaseAcceptance(run, envelope, [.. links]);
    }
    internal async Task<ReleaseAcceptanceImportEntry[]> ImportsAsync(CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        // Returns the 50 newest audit rows, newest first by id.
        command.CommandText = """
            SELECT id, run_id, source, actor, result, checked_at
            FROM ci_release_acceptance_imports ORDER BY id DESC LIMIT 50
            """;
        await using var rows = await command.ExecuteReaderAsync(cancellation);
        var entries = new List<ReleaseAcceptanceImportEntry>();
        while (await rows.ReadAsync(cancellation))
            entries.Add(new(rows.GetInt64(0), rows.IsDBNull(1) ? null : rows.GetString(1),
                rows.GetString(2), rows.GetString(3), rows.GetString(4), rows.GetString(5)));
        return [.. entries];
    }
}
