/*
 * Keeps acceptance checks for published reports in SQLite, along with their weekly schedules and
 * the alerts their results raise. A due schedule is turned into a queued check by DispatchNext,
 * and a manual request does the same through Queue. Claim hands the oldest queued check to a
 * worker and marks it running. Finish stores the outcome and opens, bumps or resolves alerts.
 * Recover puts running checks back in the queue, and Purge removes old rows. Schedules use a
 * revision counter so that two editors cannot silently overwrite each other.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

/// <summary>
/// No connection is kept between calls: each public method opens its own, and every multi-statement
/// write runs in a transaction scoped to that call.
/// </summary>
sealed class ReportAcceptanceOperationsStore
{
    /// <summary>
    /// Foreign keys are switched on so the REFERENCES clauses are enforced. Pooling is off, so
    /// every Open creates a fresh connection.
    /// </summary>
    readonly string _storage;
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are used for the baseline JSON and
    /// for the case results stored in the result column.
    /// </summary>
    static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>
    /// Only the connection string is built here; the database file is not touched until a method
    /// opens it.
    /// </summary>
    public ReportAcceptanceOperationsStore(string path) =>
        _storage = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, Pooling = false }.ConnectionString;

    /// <summary>
    /// Runs inside the caller's connection and transaction, so it can be part of a larger schema
    /// setup. Because of IF NOT EXISTS, running it again changes nothing. SQLite treats NULLs as
    /// distinct in UNIQUE(report_id, due_at), so any number of manual checks (due_at NULL) can
    /// exist, but only one scheduled check per report and due time. The alerts key allows one row
    /// per report, version, case and kind, which is reopened rather than duplicated.
    /// </summary>
    public static void Initialize(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var _ = Command(connection, transaction, """
            CREATE TABLE IF NOT EXISTS report_acceptance_schedules (
                report_id TEXT PRIMARY KEY REFERENCES report_publications(report_id),
                weekday INTEGER,
                local_time TEXT NOT NULL,
                enabled INTEGER NOT NULL,
                next_at INTEGER NOT NULL,
                revision INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS report_acceptance_checks (
                id TEXT PRIMARY KEY,
                report_id TEXT NOT NULL,
                version INTEGER NOT NULL,
                has_baseline INTEGER NOT NULL,
                due_at INTEGER,
                created_at INTEGER NOT NULL,
                finished_at INTEGER,
                state TEXT NOT NULL,
                actor TEXT NOT NULL,
                retry_of TEXT,
                result TEXT,
                FOREIGN KEY(report_id, version) REFERENCES report_versions(report_id, number),
                UNIQUE(report_id, due_at)
            );
            CREATE INDEX IF NOT EXISTS report_acceptance_checks_state ON report_acceptance_checks(state, created_at);
            CREATE INDEX IF NOT EXISTS report_acceptance_checks_report ON report_acceptance_checks(report_id, version, created_at);
            CREATE TABLE IF NOT EXISTS report_acceptance_alerts (
                report_id TEXT NOT NULL,
                version INTEGER NOT NULL,
                case_id TEXT NOT NULL,
                case_name TEXT NOT NULL,
                kind TEXT NOT NULL,
                first_at INTEGER NOT NULL,
                last_at INTEGER NOT NULL,
                occurrences INTEGER NOT NULL,
                last_check_id TEXT NOT NULL,
                resolved_at INTEGER,
                FOREIGN KEY(report_id, version) REFERENCES report_versions(report_id, number),
                PRIMARY KEY(report_id, version, case_id, kind)
            );
            """);
        // All statements in the command text run in this single call.
        _.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one row per published report at its active version. The boolean says whether that
    /// version has a baseline, and the last value is the latest finish time of a passed check for
    /// that version, or null if there is none.
    /// </summary>
    public AcceptanceReport[] ReadReports()
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT p.report_id, d.connection_id, v.title, p.active_version, b.version IS NOT NULL,
                (SELECT MAX(c.finished_at) FROM report_acceptance_checks c
                 WHERE c.report_id = p.report_id AND c.version = p.active_version AND c.state = 'passed')
            FROM report_publications p
            JOIN report_templates d ON d.id = p.report_id
            JOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version
            LEFT JOIN report_acceptance_baselines b ON b.report_id = v.report_id AND b.version = v.number
            ORDER BY v.title, p.report_id
            """);
        using var reader = command.ExecuteReader();
        var result = new List<AcceptanceReport>();
        while (reader.Read())
            result.Add(new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetInt32(3), reader.GetBoolean(4), Number(reader, 5)));
        return result.ToArray();
    }

    /// <summary>
    /// Sorted by next_at, so the schedule that fires soonest comes first.
    /// </summary>
    public AcceptanceSchedule[] ReadSchedules()
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT report_id, weekday, local_time, enabled, next_at, revision
            FROM report_acceptance_schedules ORDER BY next_at, report_id
            """);
        using var reader = command.ExecuteReader();
        var result = new List<AcceptanceSchedule>();
        while (reader.Read()) result.Add(Schedule(reader));
        return result.ToArray();
    }

    /// <summary>
    /// Saves with optimistic concurrency. Revision 0 means create, and only works if the report is
    /// published. A nonzero revision needs an existing row, and the upsert only updates it when the
    /// stored revision matches, then increments it. Example: stored 3, sent 3 gives 4. Stored 3,
    /// sent 2 returns no row and a conflict. Sent 0 while a row exists hits the conflict with a
    /// mismatch, so it also conflicts.
    /// </summary>
    public AcceptanceSchedule SaveSchedule(AcceptanceSchedule schedule)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = Command(connection, transaction, """
            INSERT INTO report_acceptance_schedules (report_id, weekday, local_time, enabled, next_at, revision)
            SELECT p.report_id, $weekday, $time, $enabled, $next, 1
            FROM report_publications p WHERE p.report_id = $report
                AND ($revision = 0 OR EXISTS (SELECT 1 FROM report_acceptance_schedules s WHERE s.report_id = p.report_id))
            ON CONFLICT(report_id) DO UPDATE SET weekday = excluded.weekday, local_time = excluded.local_time,
                enabled = excluded.enabled, next_at = excluded.next_at, revision = revision + 1
            WHERE revision = $revision
            RETURNING revision
            """,
            ("$report", schedule.ReportId.ToString("N")), ("$weekday", schedule.Weekday), ("$time", schedule.Time),
            ("$enabled", schedule.Enabled), ("$next", schedule.NextAt), ("$revision", schedule.Revision));
        // RETURNING yields no row when the insert or update was skipped, and SQLite integers
        // arrive as long. The throw leaves the transaction uncommitted, so disposal rolls it back.
        if (command.ExecuteScalar() is not long revision)
            throw new ReportAcceptanceConflict("Plan değişti veya rapor artık yayımlanmıyor.");
        transaction.Commit();
        return schedule with { Revision = revision };
    }

    /// <summary>
    /// Handles at most one due schedule per call and returns false once none is due, so a caller
    /// can loop until false. Occurrences before earliest are skipped rather than queued, and only
    /// their next time is advanced.
    /// </summary>
    public bool DispatchNext(long now, long earliest, Func<AcceptanceSchedule, long, long> nextAt)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var read = Command(connection, transaction, "SELECT report_id, weekday, local_time, enabled, next_at, revision FROM report_acceptance_schedules WHERE enabled = 1 AND next_at <= $now ORDER BY next_at, report_id LIMIT 1", ("$now", now));
        AcceptanceSchedule schedule;
        using (var reader = read.ExecuteReader())
        {
            if (!reader.Read())
                return false;
            schedule = Schedule(reader);
        }
        // The queued check's due_at is the occurrence time, so dispatching the same occurrence
        // twice hits the UNIQUE(report_id, due_at) conflict and adds nothing. If Queue inserts
        // nothing (the report is unpublished), the schedule is still advanced below.
        if (schedule.NextAt >= earliest)
            Queue(connection, transaction, schedule.ReportId, now, "zamanlama", schedule.NextAt, null);
        // Example: next_at 100 and earliest 150 skips queuing and calls nextAt with 149. With
        // next_at 160 and earliest 150, the check is queued and nextAt gets 160.
        var next = nextAt(schedule, Math.Max(schedule.NextAt, earliest - 1));
        // Only next_at changes and revision stays the same, so an editor holding the current
        // revision can still save afterwards.
        using var update = Command(connection, transaction, "UPDATE report_acceptance_schedules SET next_at = $next WHERE report_id = $report",
            ("$next", next), ("$report", schedule.ReportId.ToString("N")));
        update.ExecuteNonQuery();
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// A manual request with no due time. The inner call returns null when no row was inserted; the
    /// commit then has nothing to keep, and the conflict is thrown.
    /// </summary>
    public Guid Queue(Guid reportId, long now, string actor, Guid? retryOf)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var queued = Queue(connection, transaction, reportId, now, actor, null, retryOf);
        transaction.Commit();
        return queued ?? throw new ReportAcceptanceConflict("İş kuyruğa alınamadı. Raporu veya önceki sonucu yeniden açın.");
    }

    /// <summary>
    /// Inserts one queued check and returns its id, or null. The report must be published. With
    /// retryOf, the prior check must belong to the same report and be in a failed state, and its
    /// version is reused; an unknown retryOf leaves prior.state NULL, so nothing is inserted.
    /// Without retryOf the active version is used. Manual checks (due null) are refused while that
    /// version has a queued or running check. The has_baseline flag records whether a baseline
    /// existed at queue time.
    /// </summary>
    static Guid? Queue(SqliteConnection connection, SqliteTransaction transaction, Guid reportId, long now, string actor, long? due, Guid? retryOf)
    {
        using var command = Command(connection, transaction, """
            INSERT INTO report_acceptance_checks (id, report_id, version, has_baseline, due_at, created_at, state, actor, retry_of)
            SELECT $id, p.report_id, COALESCE(prior.version, p.active_version), b.version IS NOT NULL,
                $due, $now, 'queued', $actor, $retry
            FROM report_publications p
            LEFT JOIN report_acceptance_checks prior ON prior.id = $retry AND prior.report_id = p.report_id
            LEFT JOIN report_acceptance_baselines b ON b.report_id = p.report_id AND b.version = COALESCE(prior.version, p.active_version)
            WHERE p.report_id = $report
                AND ($retry IS NULL OR prior.state IN ('difference','missing-reference','technical-error'))
                AND ($due IS NOT NULL OR NOT EXISTS (SELECT 1 FROM report_acceptance_checks c
                    WHERE c.report_id = p.report_id AND c.version = COALESCE(prior.version, p.active_version)
                        AND c.state IN ('queued','running')))
            ON CONFLICT (report_id, due_at) DO NOTHING
            RETURNING id
            """, ("$id", Guid.NewGuid().ToString("N")), ("$report", reportId.ToString("N")), ("$due", due),
            ("$now", now), ("$actor", actor), ("$retry", retryOf?.ToString("N")));
        return command.ExecuteScalar() is string id ? Guid.Parse(id) : null;
    }

    /// <summary>
    /// Puts every running check back to queued so Claim can pick it up again. Any check still being
    /// worked on at that moment would be claimed a second time.
    /// </summary>
    public void Recover()
    {
        using var connection = Open();
        using var command = Command(connection, null, "UPDATE report_acceptance_checks SET state = 'queued' WHERE state = 'running'");
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// EXISTS gives 0 or 1, which SQLite returns as long.
    /// </summary>
    public bool HasQueued()
    {
        using var connection = Open();
        using var command = Command(connection, null, "SELECT EXISTS(SELECT 1 FROM report_acceptance_checks WHERE state = 'queued')");
        return (long)command.ExecuteScalar()! == 1;
    }

    /// <summary>
    /// Picks one queued check and marks it running in the same transaction. Ordering on due_at IS
    /// NOT NULL puts manual checks (false, 0) ahead of scheduled ones, then orders by creation
    /// time, with id as the tiebreak. The baseline is joined only when has_baseline was set at
    /// queue time. Checks whose template or version row is missing do not match the inner joins.
    /// </summary>
    public AcceptanceCheckWork? Claim()
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var read = Command(connection, transaction, """
            SELECT c.id, d.connection_id, v.xml, v.query_snapshot, b.baseline
            FROM report_acceptance_checks c
            JOIN report_templates d ON d.id = c.report_id
            JOIN report_versions v ON v.report_id = c.report_id AND v.number = c.version
            LEFT JOIN report_acceptance_baselines b ON b.report_id = c.report_id AND b.version = c.version AND c.has_baseline = 1
            WHERE c.state = 'queued'
            ORDER BY c.due_at IS NOT NULL, c.created_at, c.id LIMIT 1
            """);
        AcceptanceCheckWork work;
        using (var reader = read.ExecuteReader())
        {
            if (!reader.Read())
                return null;
            work = new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : JsonSerializer.Deserialize<AcceptanceVersionBaseline>(reader.GetString(4), Json));
        }
        using var update = Command(connection, transaction, "UPDATE report_acceptance_checks SET state = 'running' WHERE id = $id", ("$id", work.Id.ToString("N")));
        update.ExecuteNonQuery();
        transaction.Commit();
        return work;
    }

    /// <summary>
    /// Applies only to a check that is still running. Otherwise it returns early and the
    /// uncommitted transaction is rolled back on disposal. The cases are stored as JSON next to the
    /// final state.
    /// </summary>
    public void Finish(Guid id, AcceptanceCheckResult result, long now)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var finish = Command(connection, transaction, """
            UPDATE report_acceptance_checks SET state = $state, finished_at = $now, result = $result
            WHERE id = $id AND state = 'running' RETURNING report_id, version
            """, ("$state", result.State), ("$now", now), ("$result", JsonSerializer.Serialize(result.Cases, Json)), ("$id", id.ToString("N")));
        string report;
        int version;
        using (var reader = finish.ExecuteReader())
        {
            if (!reader.Read())
                return;
            report = reader.GetString(0);
            version = reader.GetInt32(1);
        }
        // The report-level alert uses an empty case id. With no cases, the overall state becomes
        // its kind; for example, technical-error with no cases opens a technical-error alert for
        // the empty case id. With cases present, the report level counts as passed and failures
        // are tracked per case.
        Alert("", "", result.Cases.Length == 0 ? result.State : "passed");
        foreach (var changed in result.Cases) Alert(changed.Id.ToString("N"), changed.Name, changed.State);
        transaction.Commit();

        // First resolves any open alert for this case whose kind differs from the new state. A
        // passed state stops there, which resolves every open alert for the case.
        void Alert(string caseId, string caseName, string state)
        {
            using var resolve = Command(connection, transaction,
                "UPDATE report_acceptance_alerts SET resolved_at = $now WHERE report_id = $report AND version = $version AND case_id = $case AND resolved_at IS NULL AND kind <> $kind",
                ("$now", now), ("$report", report), ("$version", version), ("$case", caseId), ("$kind", state));
            resolve.ExecuteNonQuery();
            if (state == "passed")
                return;
            // If the existing row is still open, first_at is kept and occurrences goes up by one
            // (for example 2 becomes 3). If it was resolved, it is reopened with first_at set to
            // now and occurrences reset to 1.
            using var insert = Command(connection, transaction, """
                INSERT INTO report_acceptance_alerts (report_id, version, case_id, case_name, kind, first_at, last_at, occurrences, last_check_id)
                VALUES ($report, $version, $case, $name, $kind, $now, $now, 1, $check)
                ON CONFLICT (report_id, version, case_id, kind) DO UPDATE SET
                    first_at = CASE WHEN resolved_at IS NULL THEN first_at ELSE excluded.first_at END,
                    occurrences = CASE WHEN resolved_at IS NULL THEN occurrences + 1 ELSE 1 END,
                    last_at = excluded.last_at, last_check_id = excluded.last_check_id, resolved_at = NULL
                """, ("$report", report), ("$version", version), ("$case", caseId), ("$name", caseName),
                ("$kind", state), ("$now", now), ("$check", id.ToString("N")));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A null filter field removes that condition through the $x IS NULL tests. From is inclusive
    /// and until is exclusive. Newest rows come first, with id as the tiebreak so offset paging is
    /// stable. A null result column becomes an empty case array.
    /// </summary>
    public AcceptanceCheck[] History(AcceptanceCheckFilter filter, int limit, int offset)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT c.id, c.report_id, v.title, c.version, c.due_at, c.created_at, c.finished_at,
                c.state, c.retry_of, c.actor, c.result
            FROM report_acceptance_checks c JOIN report_versions v ON v.report_id = c.report_id AND v.number = c.version
            WHERE c.created_at >= $from AND c.created_at < $until
                AND ($report IS NULL OR c.report_id = $report)
                AND ($version IS NULL OR c.version = $version)
                AND ($state IS NULL OR c.state = $state)
            ORDER BY c.created_at DESC, c.id LIMIT $limit OFFSET $offset
            """, ("$report", filter.ReportId?.ToString("N")), ("$version", filter.Version), ("$state", filter.State),
            ("$from", filter.From), ("$until", filter.Until), ("$limit", limit), ("$offset", offset));
        using var reader = command.ExecuteReader();
        var result = new List<AcceptanceCheck>();
        while (reader.Read())
            result.Add(new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetInt32(3), Number(reader, 4), reader.GetInt64(5), Number(reader, 6), reader.GetString(7),
                reader.IsDBNull(8) ? null : Guid.Parse(reader.GetString(8)), reader.GetString(9),
                reader.IsDBNull(10) ? [] : JsonSerializer.Deserialize<AcceptanceCheckCase[]>(reader.GetString(10), Json)!));
        return result.ToArray();
    }

    /// <summary>
    /// Returns only unresolved alerts last seen at or after since, newest first, capped at 200
    /// rows.
    /// </summary>
    public AcceptanceAlert[] Alerts(long since)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT a.report_id, v.title, a.version, a.case_name, a.kind, a.first_at, a.last_at, a.occurrences, a.last_check_id
            FROM report_acceptance_alerts a JOIN report_versions v ON v.report_id = a.report_id AND v.number = a.version
            WHERE a.resolved_at IS NULL AND a.last_at >= $since
            ORDER BY a.last_at DESC, a.last_check_id LIMIT 200
            """, ("$since", since));
        using var reader = command.ExecuteReader();
        var result = new List<AcceptanceAlert>();
        while (reader.Read())
            result.Add(new(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
                reader.GetString(4), reader.GetInt64(5), reader.GetInt64(6), reader.GetInt32(7), Guid.Parse(reader.GetString(8))));
        return result.ToArray();
    }

    /// <summary>
    /// Deletes only finished checks created before the cutoff, so queued and running ones stay.
    /// Alerts are deleted by last_at whether or not they are resolved. The two deletes run in one
    /// command without a transaction.
    /// </summary>
    public void Purge(long cutoff)
    {
        using var connection = Open();
        using var command = Command(connection, null,
            "DELETE FROM report_acceptance_checks WHERE created_at < $cutoff AND finished_at IS NOT NULL; DELETE FROM report_acceptance_alerts WHERE last_at < $cutoff;",
            ("$cutoff", cutoff));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// If opening fails, the connection is disposed before the exception is rethrown, so the caller
    /// never receives a half-built object.
    /// </summary>
    SqliteConnection Open()
    {
        var connection = new SqliteConnection(_storage);
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// The column order here must match the SELECTs in ReadSchedules and DispatchNext: id, weekday
    /// (which may be null), time, enabled, next_at, revision.
    /// </summary>
    static AcceptanceSchedule Schedule(SqliteDataReader reader) => new(Guid.Parse(reader.GetString(0)), reader.IsDBNull(1) ? null : reader.GetInt32(1),
        reader.GetString(2), reader.GetBoolean(3), reader.GetInt64(4), reader.GetInt64(5));

    /// <summary>
    /// Reads a nullable integer column, used for timestamps that may be unset.
    /// </summary>
    static long? Number(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : reader.GetInt64(column);

    /// <summary>
    /// Null values are sent as DBNull, so the SQL's IS NULL tests see a real NULL. Guids are passed
    /// in as "N"-format strings, which match the stored text ids.
    /// </summary>
    static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
