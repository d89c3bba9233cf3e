/*
 * Keeps audit rows for Office runs in one SQLite table. Initialize must create the table before
 * AppendAsync or ReadAsync is used. AppendAsync writes one row inside its own transaction, and
 * ReadAsync returns rows newest first. Each write also trims the table to its newest 5000 rows.
 * Every call opens and disposes its own connection.
 */
using Microsoft.Data.Sqlite;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Kesin Office çıktısının denetim kaydının kendi sqlite veritabanı; zincirlenen dosya kaydı göç sırasında buradan devralınır.</summary>
internal sealed class OfficeRunStore(string path)
{
    /// <summary>
    /// ReadWrite mode opens an existing database file but does not create one. With pooling off,
    /// disposing a connection really closes it. DefaultTimeout gives commands 5 seconds.
    /// </summary>
    private readonly string _storage = new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadWrite,
        Pooling = false,
        DefaultTimeout = 5,
    }.ConnectionString;

    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var create = connection.CreateCommand();
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS office_runs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                actor TEXT NOT NULL, operation TEXT NOT NULL, report TEXT NOT NULL, format TEXT NOT NULL,
                version INTEGER, started_at TEXT NOT NULL, duration_ms INTEGER NOT NULL, status INTEGER NOT NULL
            )
            """;
        create.ExecuteNonQuery();
    }

    public async Task AppendAsync(OfficeRun run)
    {
        // This one 5-second token bounds both opening the connection and running the insert.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(timeout.Token);
        // If WriteAsync throws, the transaction is disposed without Commit, so the insert and the
        // trim are both rolled back.
        using var transaction = connection.BeginTransaction();
        await WriteAsync(connection, transaction, run, timeout.Token);
        transaction.Commit();
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and never commits them, so a caller can join
    /// this write with other statements.
    /// </summary>
    internal static async Task WriteAsync(SqliteConnection connection, SqliteTransaction transaction, OfficeRun run, CancellationToken cancellation)
    {
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // For example, with rows 1..5003, OFFSET 5000 selects id 3 and ids 1..3 are deleted,
        // leaving 5000 rows. With 5000 rows or fewer the subquery is NULL and nothing is deleted.
        insert.CommandText = """
            INSERT INTO office_runs (actor, operation, report, format, version, started_at, duration_ms, status)
            VALUES ($actor, $operation, $report, $format, $version, $started, $duration, $status);
            DELETE FROM office_runs WHERE id <= (SELECT id FROM office_runs ORDER BY id DESC LIMIT 1 OFFSET 5000);
            """;
        insert.Parameters.AddWithValue("$actor", run.Actor);
        insert.Parameters.AddWithValue("$operation", run.Operation);
        insert.Parameters.AddWithValue("$report", run.Report);
        insert.Parameters.AddWithValue("$format", run.Format);
        // A null Version is stored as SQL NULL.
        insert.Parameters.AddWithValue("$version", (object?)run.Version ?? DBNull.Value);
        // The round-trip format keeps the offset; the value is read back as plain text.
        insert.Parameters.AddWithValue("$started", run.StartedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue("$duration", run.DurationMs);
        insert.Parameters.AddWithValue("$status", run.Status);
        await insert.ExecuteNonQueryAsync(cancellation);
    }

    public async Task<OfficeRunEntry[]> ReadAsync(int limit, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, actor, operation, report, format, version, started_at, duration_ms, status
            FROM office_runs ORDER BY id DESC LIMIT $limit
            """;
        // In SQLite, a negative LIMIT returns every row.
        command.Parameters.AddWithValue("$limit", limit);
        List<OfficeRunEntry> entries = [];
        await using var rows = await command.ExecuteReaderAsync(cancellation);
        while (await rows.ReadAsync(cancellation))
        {
            // Column order matches the SELECT list; only version may be NULL.
            entries.Add(new OfficeRunEntry(rows.GetInt64(0), rows.GetString(1), rows.GetString(2), rows.GetString(3),
                rows.GetString(4), rows.IsDBNull(5) ? null : rows.GetInt32(5), rows.GetString(6), rows.GetInt64(7), rows.GetInt32(8)));
        }

        return [.. entries];
    }
}
