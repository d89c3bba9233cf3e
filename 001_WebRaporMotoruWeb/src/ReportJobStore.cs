/*
 * Keeps report jobs, scheduled runs and their outputs, recipient-group deliveries, PDF signing
 * identities, timestamp-authority profiles and long-term PDF archives in one SQLite file. Every
 * call goes through Access, which holds an instance lock and opens a fresh unpooled connection, so
 * calls on one store run one at a time. State changes are conditional UPDATEs that test the
 * current state, and often a revision or attempt number; a stale caller changes no row and gets
 * false, null or an exception. Jobs move from queued through reading, rendering and writing to
 * completed, failed or canceled via Enqueue, Claim, Advance and Finish, and Recover settles ones
 * left mid-flight. Initialize must run first, since it creates every table and adds any missing
 * columns.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed class ReportJobStore
{
    /// <summary>
    /// Built once in the constructor. Pooling is off, so each Access opens and closes the file
    /// itself, and commands wait up to 5 seconds on a locked database.
    /// </summary>
    private readonly string _connection;
    /// <summary>
    /// Held by Access for the whole of each operation, including any callback it runs. Other store
    /// calls on this instance wait for it. It does not coordinate with other processes, which rely
    /// on SQLite's own file locking.
    /// </summary>
    private readonly Lock _access = new();
    /// <summary>
    /// SQL fragment for a report_deliveries row aliased d. It is true only when both the PDF and
    /// the Excel job are completed and finished after $cutoff, so every query that embeds it must
    /// bind $cutoff.
    /// </summary>
    private const string FilesReady = """
EXISTS (SELECT 1 FROM report_jobs pdf JOIN report_jobs excel ON excel.id=d.excel_job
    WHERE pdf.id=d.pdf_job AND pdf.state='completed' AND excel.state='completed'
        AND pdf.finished>$cutoff AND excel.finished>$cutoff)
""";
    /// <summary>
    /// True while the delivery's recipient is still in its group's JSON recipient array, compared
    /// case-insensitively. If the recipient is removed or the group is deleted, it becomes false.
    /// </summary>
    private const string RecipientAllowed = """
EXISTS (SELECT 1 FROM report_recipient_groups g, json_each(g.recipients) r
    WHERE g.id=d.group_id AND r.value=d.recipient COLLATE NOCASE)
""";
    /// <summary>
    /// The column order here is the ordinal contract that ArchiveDocument reads: 0 is id and 11 is
    /// error. PdfArchive, PdfArchives and ClaimPdfArchive's RETURNING all share it, so reordering
    /// it means changing ArchiveDocument too.
    /// </summary>
    private const string ArchiveDocumentColumns = """
id, code, actor, version, signature, scope, document_root, current_revision, next_at, state, attempts, error
""";

    /// <summary>
    /// Only builds the connection string. Nothing touches the database file until Initialize or the
    /// first call.
    /// </summary>
    public ReportJobStore(string database)
    {
        _connection = new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Pooling = false,
            DefaultTimeout = 5
        }.ConnectionString;
    }

    /// <summary>
    /// Order matters. report_jobs and its indexes come first, then any missing columns are added,
    /// then the idempotency index that needs one of those columns. InitializeSchedules must run
    /// before InitializeDeliveries, because the latter inspects and alters report_schedules, which
    /// only the former creates.
    /// </summary>
    public void Initialize()
    {
        Execute("""
CREATE TABLE IF NOT EXISTS report_jobs (
    id TEXT PRIMARY KEY, actor TEXT NOT NULL, code TEXT NOT NULL, format TEXT NOT NULL, version INTEGER NOT NULL,
    state TEXT NOT NULL, error TEXT, created INTEGER NOT NULL, finished INTEGER, attempts INTEGER NOT NULL DEFAULT 0,
    plan TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS report_jobs_queue ON report_jobs(state, created, id);
CREATE INDEX IF NOT EXISTS report_jobs_history ON report_jobs(actor, code, created DESC, id);
CREATE INDEX IF NOT EXISTS report_jobs_retention ON report_jobs(finished) WHERE finished IS NOT NULL;
""");
        _ = Access(connection =>
        {
            using var command = connection.CreateCommand();
            foreach (var name in new[] { "idempotency_key", "request_hash", "result_sha256", "pdf_signature" })
            {
                command.CommandText =
                    $"SELECT 1 FROM pragma_table_info('report_jobs') WHERE name='{name}'";
                if (command.ExecuteScalar() is null)
                {
                    command.CommandText = $"ALTER TABLE report_jobs ADD COLUMN {name} TEXT";
                    command.ExecuteNonQuery();
                }
            }
            // SQLite treats NULLs as distinct in a unique index. Jobs enqueued without a key
            // therefore never conflict; only a repeated key for the same actor and report code
            // does.
            command.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS report_job_idempotency ON report_jobs(actor, code, idempotency_key)";
            return command.ExecuteNonQuery();
        });
        InitializePdfIdentities();
        InitializePdfArchives();
        InitializeSchedules();
        InitializeDeliveries();
    }

    /// <summary>
    /// The cap check and the insert run as one INSERT…SELECT. With 16 jobs already queued, the
    /// WHERE yields no row and Execute returns 0. A repeated idempotency key for this actor and
    /// code also inserts nothing. Both cases return null; FindRequest tells them apart.
    /// </summary>
    public ReportJobStatus? Enqueue(string actor, PublishedRenderPlan plan, string format, long now,
        ReportJobRequestKey? request = null)
    {
        var id = Guid.NewGuid();
        const string command = """
INSERT INTO report_jobs(id, actor, code, format, version, state, created, plan, idempotency_key, request_hash)
SELECT $id, $actor, $code, $format, $version, 'queued', $now, $plan, $key, $hash
WHERE (SELECT count(*) FROM report_jobs WHERE state = 'queued') < 16
ON CONFLICT(actor, code, idempotency_key) DO NOTHING
""";
        // The plan is stored as JSON with the web serializer defaults, and Claim hands this same
        // string back as StoredReportJob.Plan. With no request, both the key and the hash are
        // stored as NULL.
        var inserted = Execute(command, ("$id", id.ToString("N")), ("$actor", actor), ("$code", plan.Code),
            ("$format", format), ("$version", plan.Version), ("$now", now),
            ("$plan", System.Text.Json.JsonSerializer.Serialize(plan, System.Text.Json.JsonSerializerOptions.Web)),
            ("$key", (object?)request?.Key ?? DBNull.Value),
            ("$hash", (object?)request?.Hash ?? DBNull.Value));
        // Built in memory to match the inserted row, without reading it back: attempts 0, CanRetry
        // false, no schedule time, no result hash and no signature.
        return inserted == 1 ? new(id, format, plan.Version, "queued", null, now, 0, false, null, null) : null;
    }

    internal ReportQueueHealth Health(long now) => Access(connection =>
    {
        // Three scalar subqueries in one round trip: the queued count, the oldest queued created
        // time, and the jobs failed within the last 3,600,000 ms, which is one hour before now.
        using var command = Command(connection, "SELECT\n    (SELECT count(*) FROM report_jobs WHERE state = 'queued'),\n    (SELECT min(created) FROM report_jobs WHERE state = 'queued'),\n    (SELECT count(*) FROM report_jobs WHERE state = 'failed' AND finished >= $since)", ("$since", now - 3_600_000));
        using var reader = command.ExecuteReader();
        reader.Read();
        // min(created) is NULL when nothing is queued, so the age is null. Otherwise it is whole
        // seconds, floored at 0 if created lies ahead of now. For example, now 10,000 and created
        // 2,500 give 7,500 / 1000 = 7.
        long? age = reader.IsDBNull(1) ? null : Math.Max(0, (now - reader.GetInt64(1)) / 1000);
        return new ReportQueueHealth(reader.GetInt32(0), age, reader.GetInt32(2));
    });

    /// <summary>
    /// Returns the job stored under an idempotency key together with its stored request hash, so a
    /// caller can check whether a repeated key carries the same request. Column 7 computes CanRetry
    /// as failed with a non-empty plan.
    /// </summary>
    public (ReportJobStatus Status, string Hash)? FindRequest(string actor, string code, string key) => Access<(ReportJobStatus Status, string Hash)?>(connection =>
    {
        using var command = Command(connection, """
SELECT id, format, version, state, error, created, attempts, state='failed' AND length(plan)>0, scheduled, request_hash, result_sha256, pdf_signature
FROM report_jobs WHERE actor = $actor AND code = $code AND idempotency_key = $key
""", ("$actor", actor), ("$code", code), ("$key", key));
        using var reader = command.ExecuteReader();
        return reader.Read() ? (Status(reader), reader.GetString(9)) : null;
    });

    /// <summary>
    /// Takes the oldest queued job, using rowid to break ties on created, and marks it reading with
    /// attempts+1. The pick and the update are one statement, so a queued job is handed out once.
    /// The literal 0 makes CanRetry false; columns 9 and 10 carry actor and plan.
    /// </summary>
    public StoredReportJob? Claim() => Access(connection =>
    {
        using var command = Command(connection, """
UPDATE report_jobs SET state = 'reading', attempts = attempts + 1
WHERE id = (SELECT id FROM report_jobs WHERE state = 'queued' ORDER BY created, rowid LIMIT 1)
RETURNING id, format, version, state, error, created, attempts, 0, scheduled, actor, plan, result_sha256, pdf_signature
""");
        using var reader = command.ExecuteReader();
        return reader.Read() ? new StoredReportJob(Status(reader), reader.GetString(9), reader.GetString(10)) : null;
    });

    /// <summary>
    /// For jobs left working or cancelling: cancelling ones end as canceled with the plan cleared.
    /// Others fail once attempts reach 3, or are requeued. Every CASE reads the row's values from
    /// before the update. Because Claim increments attempts, a job interrupted on its third claim
    /// fails; at attempts 2 it is requeued. This requeue does not test the 16-job cap.
    /// </summary>
    public void Recover(long now) => Execute("""
UPDATE report_jobs
SET state = CASE WHEN state = 'cancelling' THEN 'canceled' WHEN attempts >= 3 THEN 'failed' ELSE 'queued' END,
    error = CASE WHEN state <> 'cancelling' AND attempts >= 3 THEN 'Rapor üç başlatma denemesinde tamamlanamadı.' END,
    finished = CASE WHEN state = 'cancelling' OR attempts >= 3 THEN $now END,
    plan = CASE WHEN state = 'cancelling' THEN '' ELSE plan END
WHERE state IN ('reading', 'rendering', 'writing', 'cancelling')
""", ("$now", now));

    public int Queued() => Access(connection =>
    {
        using var command = Command(connection, "SELECT count(*) FROM report_jobs WHERE state='queued'");
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    });

    /// <summary>
    /// A job id matches only together with its actor and code. Unfinished jobs always match, and
    /// finished ones only if they finished after cutoff; the default long.MinValue lets every
    /// finished job through.
    /// </summary>
    public ReportJobStatus? Find(string actor, string code, Guid id, long cutoff = long.MinValue) =>
        Access(connection =>
        {
            using var command = Command(connection, """
SELECT id, format, version, state, error, created, attempts, state='failed' AND length(plan)>0, scheduled, result_sha256, pdf_signature
FROM report_jobs WHERE id=$id AND actor=$actor AND code=$code AND (finished IS NULL OR finished > $cutoff)
""", ("$id", id.ToString("N")), ("$actor", actor), ("$code", code), ("$cutoff", cutoff));
            using var reader = command.ExecuteReader();
            return reader.Read() ? Status(reader) : null;
        });

    /// <summary>
    /// Newest first, at most 50 rows, with id DESC as a tiebreak. The window is half-open, from ≤
    /// created &lt; until, and a missing bound becomes long.MinValue or long.MaxValue. A null state
    /// matches any state.
    /// </summary>
    public ReportJobStatus[] List(string actor, string code, ReportJobFilter filter, long cutoff) => Access<ReportJobStatus[]>(connection =>
    {
        using var command = Command(connection, """
SELECT id, format, version, state, error, created, attempts, state='failed' AND length(plan)>0, scheduled, result_sha256, pdf_signature
FROM report_jobs
WHERE actor=$actor AND code=$code AND (finished IS NULL OR finished > $cutoff)
    AND created >= $from AND created < $until AND ($state IS NULL OR state=$state)
ORDER BY created DESC, id DESC LIMIT 50
""", ("$actor", actor), ("$code", code), ("$cutoff", cutoff), ("$from", filter.FromMs ?? long.MinValue),
            ("$until", filter.UntilMs ?? long.MaxValue), ("$state", (object?)filter.State ?? DBNull.Value));
        using var reader = command.ExecuteReader();
        var result = new List<ReportJobStatus>();
        while (reader.Read()) result.Add(Status(reader));
        return [.. result];
    });

    /// <summary>
    /// Requeues only a failed job that still holds a plan, finished after cutoff, and only while
    /// fewer than 16 jobs are queued. Attempts, error and finished are reset. Any refusal gives
    /// null; success returns the row as now stored, with state queued.
    /// </summary>
    public ReportJobStatus? Retry(string actor, string code, Guid id, long cutoff) => Access(connection =>
    {
        using var command = Command(connection, """
UPDATE report_jobs SET state='queued', error=NULL, finished=NULL, attempts=0
WHERE id=$id AND actor=$actor AND code=$code AND state='failed' AND length(plan)>0 AND finished > $cutoff
    AND (SELECT count(*) FROM report_jobs WHERE state='queued') < 16
RETURNING id, format, version, state, error, created, attempts, 0, scheduled, result_sha256, pdf_signature
""", ("$id", id.ToString("N")), ("$actor", actor), ("$code", code), ("$cutoff", cutoff));
        using var reader = command.ExecuteReader();
        return reader.Read() ? Status(reader) : null;
    });

    /// <summary>
    /// Moves a job between working states. It returns false once the job has left them, for example
    /// after Cancel set it to cancelling or after Finish. The target state is not checked here.
    /// </summary>
    public bool Advance(Guid id, string state) => Execute("""
UPDATE report_jobs SET state=$state WHERE id=$id AND state IN ('reading','rendering','writing')
""", ("$id", id.ToString("N")), ("$state", state)) == 1;

    /// <summary>
    /// A queued job ends at once as canceled, with finished set and the plan cleared. A working job
    /// becomes cancelling and keeps its plan; Finish or Recover later turn it into canceled. All
    /// CASEs test the old state. Finished or unknown jobs are left unchanged.
    /// </summary>
    public void Cancel(string actor, string code, Guid id, long now) => Execute("""
UPDATE report_jobs SET state=CASE WHEN state='queued' THEN 'canceled' ELSE 'cancelling' END,
    finished=CASE WHEN state='queued' THEN $now END,
    plan=CASE WHEN state='queued' THEN '' ELSE plan END
WHERE id=$id AND actor=$actor AND code=$code AND state IN ('queued','reading','rendering','writing')
""", ("$id", id.ToString("N")), ("$actor", actor), ("$code", code), ("$now", now));

    /// <summary>
    /// Runs in an immediate transaction, so the signature check, the job update and any archive
    /// enrollment form one write. A cancelling job ends canceled whatever state is passed, with
    /// error, hash and signature dropped. A completed job keeps its hash and signature. A failed
    /// job keeps its plan so Retry can requeue it; every other outcome clears the plan.
    /// </summary>
    public string? Finish(
        Guid id, string state, string? error, long now, string? sha256 = null, ReportPdfSignature? signature = null,
        PdfArchiveEnrollment? enrollment = null) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        // A completed result whose signing identity is blocked is stored as failed, with the fixed
        // message below, before the update runs.
        if (state == "completed" && signature is not null && PdfSignatureBlocked(connection, transaction, signature))
        {
            state = "failed";
            error = "İmza sertifikası dosya yayımlanmadan önce devre dışı bırakıldı.";
        }
        using var command = Command(connection, """
UPDATE report_jobs SET state=CASE WHEN state='cancelling' THEN 'canceled' ELSE $state END,
    error=CASE WHEN state <> 'cancelling' THEN $error END, finished=$now,
    result_sha256=CASE WHEN state <> 'cancelling' AND $state='completed' THEN $sha256 END,
    pdf_signature=CASE WHEN state <> 'cancelling' AND $state='completed' THEN $signature END,
    plan=CASE WHEN state <> 'cancelling' AND $state='failed' THEN plan ELSE '' END
WHERE id=$id AND state IN ('reading','rendering','writing','cancelling') RETURNING state
""", ("$id", id.ToString("N")), ("$state", state), ("$error", (object?)error ?? DBNull.Value),
            ("$now", now), ("$sha256", (object?)sha256 ?? DBNull.Value),
            ("$signature", (object?)SerializePdfSignature(signature) ?? DBNull.Value));
        command.Transaction = transaction;
        // RETURNING yields the stored state. When no working or cancelling row matched, for
        // example because the job was already finished, nothing is written and the requested state
        // is returned.
        var result = (string?)command.ExecuteScalar() ?? state;
        // Enrollment happens only for a stored completed state. If the archive id already exists,
        // the throw skips Commit, and disposing the transaction rolls back the job update as well.
        if (result == "completed" && enrollment is not null &&
            !InsertPdfArchive(connection, transaction, enrollment, enrollment.Document.Actor))
            throw new InvalidDataException("PDF arşiv kaydı zaten var.");
        transaction.Commit();
        return result;
    });

    /// <summary>
    /// Disables every enabled schedule whose actor lacks the 'xrm:' prefix or which has a recipient
    /// group. Only enabled 'xrm:' schedules without a group stay on.
    /// </summary>
    public void PauseUnboundXrmSchedules() => Execute("""
UPDATE report_schedules SET enabled=0
WHERE enabled=1 AND (actor NOT LIKE 'xrm:%' OR recipient_group IS NOT NULL)
""");

    /// <summary>
    /// Ids of jobs finished at or before cutoff. Unfinished jobs have a NULL finished value, which
    /// never satisfies &lt;=, so they are never listed.
    /// </summary>
    public Guid[] Expired(long cutoff)
    {
        return Access(connection =>
        {
            using var command = Command(connection, "SELECT id FROM report_jobs WHERE finished <= $cutoff", ("$cutoff", cutoff));
            using var reader = command.ExecuteReader();
            var result = new List<Guid>();
            while (reader.Read()) result.Add(Guid.ParseExact(reader.GetString(0), "N"));
            return result.ToArray();
        });
    }

    /// <summary>
    /// Rechecks that this job is still expired, then runs removeFiles while the lock and connection
    /// are held. If the callback returns false, the row is kept and 0 is returned. Otherwise one
    /// transaction copies the job's state and error into its schedule output rows and then deletes
    /// the job. ReadScheduledOutputs and PurgeScheduleOutputs rely on that copy.
    /// </summary>
    public void PurgeExpired(Guid id, long cutoff, Func<bool> removeFiles) => Access(connection =>
    {
        using var command = Command(connection, "SELECT 1 FROM report_jobs WHERE id=$id AND finished <= $cutoff",
            ("$id", id.ToString("N")), ("$cutoff", cutoff));
        if (command.ExecuteScalar() is null || !removeFiles()) return 0;
        using var transaction = connection.BeginTransaction();
        using var delete = Command(connection, """
UPDATE report_schedule_outputs SET archived_state=job.state, archived_error=job.error
FROM report_jobs AS job WHERE report_schedule_outputs.job_id=$id AND job.id=$id;
DELETE FROM report_jobs WHERE id=$id;
""", ("$id", id.ToString("N")));
        delete.Transaction = transaction;
        var result = delete.ExecuteNonQuery();
        transaction.Commit();
        return result;
    });

    /// <summary>
    /// The first nine columns are read by position: id, format, version, state, error, created,
    /// attempts, CanRetry and scheduled. The hash and signature are read by name, which lets
    /// queries place extra columns between them, such as request_hash, actor or plan.
    /// </summary>
    private static ReportJobStatus Status(SqliteDataReader reader) => new(
        Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
        reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetInt64(5), reader.GetInt32(6),
        reader.GetBoolean(7), reader.IsDBNull(8) ? null : reader.GetInt64(8),
        reader.IsDBNull(reader.GetOrdinal("result_sha256")) ? null : reader.GetString(reader.GetOrdinal("result_sha256")),
        reader.IsDBNull(reader.GetOrdinal("pdf_signature")) ? null : System.Text.Json.JsonSerializer.Deserialize<ReportPdfSignature>(
            reader.GetString(reader.GetOrdinal("pdf_signature")), System.Text.Json.JsonSerializerOptions.Web));

    /// <summary>
    /// Returns the affected-row count, which most callers compare with 1 to learn whether their
    /// guarded statement applied.
    /// </summary>
    private int Execute(string sql, params (string Name, object? Value)[] parameters) => Access(connection =>
    {
        using var command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    });

    /// <summary>
    /// Holds the lock, opens a new connection and disposes it when the operation returns. Any
    /// reader or command must therefore be used up inside the operation.
    /// </summary>
    private T Access<T>(Func<SqliteConnection, T> operation)
    {
        using var ownership = _access.EnterScope();
        using var connection = new SqliteConnection(_connection);
        connection.Open();
        return operation(connection);
    }

    /// <summary>
    /// Binds parameters by name. Callers pass DBNull.Value for SQL NULL. Booleans bind as 0 or 1,
    /// which the SQL compares with =1.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = new SqliteCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>
    /// Creates the delivery tables, adds recipient_group to report_schedules and adds the retry
    /// columns to report_deliveries, all in one transaction. UNIQUE(pdf_job, recipient) allows one
    /// delivery per recipient per PDF job. The partial index covers only waiting rows, which the
    /// claim query scans.
    /// </summary>
    private void InitializeDeliveries()
    {
        Access(connection =>
        {
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
CREATE TABLE IF NOT EXISTS report_recipient_groups (
    id TEXT PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, recipients TEXT NOT NULL, revision INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS report_deliveries (
    id TEXT PRIMARY KEY, actor TEXT NOT NULL, group_id TEXT NOT NULL, group_name TEXT NOT NULL,
    recipient TEXT NOT NULL, pdf_job TEXT NOT NULL, excel_job TEXT NOT NULL, due INTEGER NOT NULL,
    version INTEGER NOT NULL, created INTEGER NOT NULL, state TEXT NOT NULL, error TEXT, finished INTEGER,
    attempts INTEGER NOT NULL DEFAULT 0, retry_at INTEGER, automatic_retries INTEGER NOT NULL DEFAULT 0,
    UNIQUE(pdf_job, recipient)
);
CREATE INDEX IF NOT EXISTS report_deliveries_waiting ON report_deliveries(created, id) WHERE state='waiting';
CREATE INDEX IF NOT EXISTS report_deliveries_history ON report_deliveries(actor, created DESC);
CREATE TABLE IF NOT EXISTS report_delivery_attempts (
    delivery_id TEXT NOT NULL, number INTEGER NOT NULL, started INTEGER NOT NULL, finished INTEGER,
    state TEXT NOT NULL, error TEXT, PRIMARY KEY(delivery_id, number)
);
""";
            command.ExecuteNonQuery();
            command.CommandText = """
SELECT 1 FROM pragma_table_info('report_schedules') WHERE name='recipient_group'
""";
            if (command.ExecuteScalar() is null)
            {
                command.CommandText = "ALTER TABLE report_schedules ADD COLUMN recipient_group TEXT";
                command.ExecuteNonQuery();
            }
            // Missing columns get their declared type and default, so existing delivery rows read
            // 0 automatic retries.
            foreach (var (name, definition) in new[]
            {
                ("retry_at", "INTEGER"),
                ("automatic_retries", "INTEGER NOT NULL DEFAULT 0")
            })
            {
                command.CommandText = $"SELECT 1 FROM pragma_table_info('report_deliveries') WHERE name='{name}'";
                if (command.ExecuteScalar() is null)
                {
                    command.CommandText = $"ALTER TABLE report_deliveries ADD COLUMN {name} {definition}";
                    command.ExecuteNonQuery();
                }
            }
            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Sorted by name, then id. Each group's recipients are stored as a JSON string array and
    /// deserialized here.
    /// </summary>
    public RecipientGroup[] ListRecipientGroups() => Access(connection =>
    {
        using var command = Command(connection, "SELECT id,name,recipients,revision FROM report_recipient_groups ORDER BY name,id");
        using var reader = command.ExecuteReader();
        var result = new List<RecipientGroup>();
        while (reader.Read())
            result.Add(new(Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1),
                System.Text.Json.JsonSerializer.Deserialize<string[]>(reader.GetString(2))!, reader.GetInt64(3)));
        return result.ToArray();
    });

    public bool RecipientGroupExists(Guid id) => Access(connection =>
    {
        using var command = Command(connection, "SELECT 1 FROM report_recipient_groups WHERE id=$id",
            ("$id", id.ToString("N")));
        return command.ExecuteScalar() is not null;
    });

    /// <summary>
    /// An edit applies only if the stored revision equals group.Revision and no other group has the
    /// name. The name column is NOCASE, so names differing only in case collide. An edit bumps the
    /// revision. An insert stores the given revision and does nothing on a duplicate name. Either
    /// way, true means exactly one row changed.
    /// </summary>
    public bool SaveRecipientGroup(RecipientGroup group, bool edit)
    {
        var sql = edit
            ? """
UPDATE report_recipient_groups SET name=$name, recipients=$members, revision=revision+1
WHERE id=$id AND revision=$revision
    AND NOT EXISTS (SELECT 1 FROM report_recipient_groups WHERE name=$name AND id<>$id)
"""
            : """
INSERT INTO report_recipient_groups(id,name,recipients,revision) VALUES ($id,$name,$members,$revision)
ON CONFLICT(name) DO NOTHING
""";
        return Execute(sql, ("$id", group.Id.ToString("N")), ("$name", group.Name),
            ("$members", System.Text.Json.JsonSerializer.Serialize(group.Recipients)), ("$revision", group.Revision)) == 1;
    }

    /// <summary>
    /// json_each expands the group's recipient array into one waiting delivery per recipient, each
    /// with a random 32-hex-digit id that Guid "N" parsing accepts. due is the run time being
    /// dispatched, and the group name is copied at this point. An unknown group id inserts nothing.
    /// </summary>
    private static void AddDeliveries(SqliteConnection connection, SqliteTransaction transaction,
        StoredReportSchedule entry, Guid group, string pdf, string excel, long now, int version)
    {
        using var command = Command(connection, """
INSERT INTO report_deliveries(id,actor,group_id,group_name,recipient,pdf_job,excel_job,due,version,created,state)
SELECT lower(hex(randomblob(16))),$actor,g.id,g.name,r.value,$pdf,$excel,$due,$version,$now,'waiting'
FROM report_recipient_groups g, json_each(g.recipients) r WHERE g.id=$group
""", ("$group", group.ToString("N")), ("$actor", entry.Actor), ("$pdf", pdf), ("$excel", excel),
            ("$due", entry.Schedule.NextRunAt), ("$version", version), ("$now", now));
        command.Transaction = transaction;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Up to 100 newest deliveries, for one actor or for all when actor is null. A waiting delivery
    /// whose PDF or Excel job failed or was canceled shows the fixed message instead of its stored
    /// error. Column 9, CanRetry, needs configured, a failed or uncertain state, ready files and a
    /// recipient still in the group. alertsOnly keeps failed, uncertain and expired rows, plus
    /// waiting rows with a pending automatic retry.
    /// </summary>
    public ReportDelivery[] ListDeliveries(string? actor, long cutoff, bool configured, bool alertsOnly = false) => Access(connection =>
    {
        using var command = Command(connection, $"""
SELECT d.id,d.actor,d.group_name,d.recipient,d.due,d.version,d.state,
    CASE WHEN d.state='waiting' AND EXISTS (SELECT 1 FROM report_jobs j
        WHERE j.id IN (d.pdf_job,d.excel_job) AND j.state IN ('failed','canceled'))
        THEN 'PDF ve Excel hazır olduğunda teslimat başlar.' ELSE d.error END,
    d.attempts,
    $configured=1 AND d.state IN ('failed','uncertain') AND {FilesReady} AND {RecipientAllowed},
    (SELECT json_group_array(json_object('number',number,'startedAt',started,'finishedAt',finished,'state',state,'error',error))
        FROM (SELECT * FROM report_delivery_attempts WHERE delivery_id=d.id ORDER BY number)),d.retry_at
FROM report_deliveries AS d WHERE ($actor IS NULL OR d.actor=$actor)
    AND ($alerts=0 OR d.state IN ('failed','uncertain','expired') OR (d.state='waiting' AND d.retry_at IS NOT NULL))
ORDER BY d.created DESC,d.id DESC LIMIT 100
""", ("$actor", (object?)actor ?? DBNull.Value), ("$cutoff", cutoff),
            ("$configured", configured), ("$alerts", alertsOnly));
        using var reader = command.ExecuteReader();
        var result = new List<ReportDelivery>();
        while (reader.Read())
            result.Add(new(Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetInt64(4), reader.GetInt32(5), reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7), reader.GetInt32(8), reader.GetBoolean(9),
                System.Text.Json.JsonSerializer.Deserialize<DeliveryAttempt[]>(reader.GetString(10), System.Text.Json.JsonSerializerOptions.Web)!,
                reader.IsDBNull(11) ? null : reader.GetInt64(11)));
        return result.ToArray();
    });

    public bool DeliveryBelongsTo(string actor, Guid id) => Access(connection =>
    {
        using var command = Command(connection, "SELECT 1 FROM report_deliveries WHERE id=$id AND actor=$actor",
            ("$id", id.ToString("N")), ("$actor", actor));
        return command.ExecuteScalar() is not null;
    });

    /// <summary>
    /// Resets a delivery to waiting only if attempts still equals the caller's count, so a
    /// concurrent send makes it fail. Failed deliveries qualify; uncertain ones qualify only when
    /// confirmed is true. Files must still be ready and the recipient still in the group. attempts
    /// is kept, so the next claim continues the attempt numbering.
    /// </summary>
    public bool RetryDelivery(string actor, Guid id, int attempts, bool confirmed, long cutoff) => Execute($"""
UPDATE report_deliveries AS d SET state='waiting',error=NULL,finished=NULL,retry_at=NULL
WHERE id=$id AND actor=$actor AND attempts=$attempts AND (state='failed' OR (state='uncertain' AND $confirmed=1))
    AND {FilesReady} AND {RecipientAllowed}
""", ("$id", id.ToString("N")), ("$actor", actor), ("$attempts", attempts), ("$confirmed", confirmed),
        ("$cutoff", cutoff)) == 1;

    /// <summary>
    /// Within one transaction, takes the oldest waiting delivery whose retry time has passed or is
    /// unset, whose files are ready and whose recipient is still allowed. It marks it sending with
    /// attempts+1 and records an attempt row under that new number: a delivery at attempts 1
    /// becomes 2, with attempt row 2. When none qualifies, an empty transaction commits and null is
    /// returned.
    /// </summary>
    public ClaimedDelivery? ClaimDelivery(long now, long cutoff) => DeliveryTransaction((connection, transaction) =>
    {
        using var command = Command(connection, $"""
UPDATE report_deliveries SET state='sending',attempts=attempts+1,retry_at=NULL
WHERE id=(SELECT d.id FROM report_deliveries d WHERE d.state='waiting' AND (d.retry_at IS NULL OR d.retry_at<=$now)
    AND {FilesReady} AND {RecipientAllowed}
    ORDER BY d.created,d.id LIMIT 1)
RETURNING id,actor,recipient,pdf_job,excel_job,due,version,attempts,automatic_retries
""", ("$cutoff", cutoff), ("$now", now));
        command.Transaction = transaction;
        ClaimedDelivery result;
        // The reader is disposed before the attempt insert runs on the same connection and
        // transaction.
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) return null;
            result = new(Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), reader.GetInt64(5), reader.GetInt32(6),
                reader.GetInt32(7), reader.GetInt32(8));
        }
        using var attempt = Command(connection, """
INSERT INTO report_delivery_attempts(delivery_id,number,started,state) VALUES ($id,$number,$now,'sending')
""", ("$id", result.Id.ToString("N")), ("$number", result.Attempts), ("$now", now));
        attempt.Transaction = transaction;
        attempt.ExecuteNonQuery();
        return result;
    });

    /// <summary>
    /// Both updates require the row to still be sending under the same attempt number, so a stale
    /// or repeated finish changes nothing. With nextRetryAt, for example 5,000, the delivery
    /// returns to waiting with retry_at 5,000, no finished time and automatic_retries+1, while the
    /// attempt row still records state. Without it, the delivery takes state and the finished time.
    /// </summary>
    public void FinishDelivery(Guid id, int attempts, string state, string? error, long now, long? nextRetryAt = null) =>
        DeliveryTransaction((connection, transaction) =>
        {
            using var command = Command(connection, """
UPDATE report_deliveries SET state=CASE WHEN $retry IS NULL THEN $state ELSE 'waiting' END,error=$error,
    finished=CASE WHEN $retry IS NULL THEN $now END,retry_at=$retry,automatic_retries=automatic_retries+($retry IS NOT NULL)
    WHERE id=$id AND state='sending' AND attempts=$attempt;
UPDATE report_delivery_attempts SET state=$state,error=$error,finished=$now
    WHERE delivery_id=$id AND number=$attempt AND state='sending';
""", ("$id", id.ToString("N")), ("$attempt", attempts), ("$state", state),
                ("$error", (object?)error ?? DBNull.Value), ("$now", now), ("$retry", (object?)nextRetryAt ?? DBNull.Value));
            command.Transaction = transaction;
            return command.ExecuteNonQuery();
        });

    /// <summary>
    /// Every delivery and attempt still sending becomes uncertain with a finished time.
    /// RetryDelivery then requeues such a delivery only with confirmed set.
    /// </summary>
    public void RecoverDeliveries(long now) => DeliveryTransaction((connection, transaction) =>
    {
        using var command = Command(connection, """
UPDATE report_deliveries SET state='uncertain',error=$error,finished=$now WHERE state='sending';
UPDATE report_delivery_attempts SET state='uncertain',error=$error,finished=$now WHERE state='sending';
""", ("$now", now), ("$error", "Servis gönderim sırasında kapandı. SMTP kabulü doğrulanamadı."));
        command.Transaction = transaction;
        return command.ExecuteNonQuery();
    });

    /// <summary>
    /// The statements run in order. Waiting deliveries whose recipient left the group are
    /// withdrawn. Waiting ones with fewer than 2 of their jobs still present and unfinished, or
    /// finished after fileCutoff, are expired. A PDF still in the window with a purged Excel job
    /// counts 1 and expires. Attempts are deleted before their deliveries, because the subquery
    /// finds them through rows the last statement removes.
    /// </summary>
    public void ExpireDeliveries(long now, long fileCutoff, long historyCutoff) => DeliveryTransaction((connection, transaction) =>
    {
        using var command = Command(connection, """
UPDATE report_deliveries AS d SET state='withdrawn',error='Alıcı artık grupta değil.',finished=$now,retry_at=NULL
    WHERE d.state='waiting' AND NOT (EXISTS (SELECT 1 FROM report_recipient_groups g, json_each(g.recipients) r
    WHERE g.id=d.group_id AND r.value=d.recipient COLLATE NOCASE));
UPDATE report_deliveries AS d SET state='expired',error='Rapor dosyalarının indirme süresi doldu.',finished=$now,retry_at=NULL
    WHERE d.state='waiting' AND (SELECT count(*) FROM report_jobs j WHERE j.id IN (d.pdf_job,d.excel_job)
        AND (j.finished IS NULL OR j.finished>$fileCutoff)) < 2;
DELETE FROM report_delivery_attempts WHERE delivery_id IN (SELECT id FROM report_deliveries
    WHERE state NOT IN ('waiting','sending') AND finished<=$historyCutoff);
DELETE FROM report_deliveries WHERE state NOT IN ('waiting','sending') AND finished<=$historyCutoff;
""", ("$now", now), ("$fileCutoff", fileCutoff), ("$historyCutoff", historyCutoff));
        command.Transaction = transaction;
        return command.ExecuteNonQuery();
    });

    /// <summary>
    /// Commits only after the action returns. An exception skips Commit, and disposing the
    /// transaction rolls back.
    /// </summary>
    private T DeliveryTransaction<T>(Func<SqliteConnection, SqliteTransaction, T> action) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction();
        var result = action(connection, transaction);
        transaction.Commit();
        return result;
    });

    /// <summary>
    /// The partial unique index allows at most one TSA profile in state active. serial is an
    /// INTEGER PRIMARY KEY, so event rows get increasing numbers that give newest-first order.
    /// </summary>
    private void InitializePdfArchives()
    {
        Execute("""
CREATE TABLE IF NOT EXISTS report_pdf_tsa (
    id TEXT PRIMARY KEY, state TEXT NOT NULL, profile TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS report_pdf_active_tsa ON report_pdf_tsa(state) WHERE state='active';
CREATE TABLE IF NOT EXISTS report_pdf_tsa_events (
    serial INTEGER PRIMARY KEY, actor TEXT NOT NULL, action TEXT NOT NULL, identity TEXT NOT NULL, at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS report_pdf_archive (
    id TEXT PRIMARY KEY, code TEXT NOT NULL, actor TEXT NOT NULL, version INTEGER NOT NULL,
    signature TEXT NOT NULL, scope TEXT, document_root TEXT NOT NULL, current_revision INTEGER NOT NULL,
    next_at INTEGER NOT NULL, state TEXT NOT NULL, attempts INTEGER NOT NULL DEFAULT 0, error TEXT,
    attempt_at INTEGER, requested_by TEXT
);
CREATE INDEX IF NOT EXISTS report_pdf_archive_owner ON report_pdf_archive(actor, code, next_at, id);
CREATE INDEX IF NOT EXISTS report_pdf_archive_due ON report_pdf_archive(state, next_at, attempt_at, id);
CREATE TABLE IF NOT EXISTS report_pdf_archive_revisions (
    document TEXT NOT NULL, number INTEGER NOT NULL, file_token TEXT NOT NULL UNIQUE,
    sha256 TEXT NOT NULL, bytes INTEGER NOT NULL, created INTEGER NOT NULL, stamp TEXT,
    PRIMARY KEY(document, number)
);
CREATE TABLE IF NOT EXISTS report_pdf_archive_events (
    serial INTEGER PRIMARY KEY, document TEXT NOT NULL, actor TEXT NOT NULL, operation TEXT NOT NULL,
    revision INTEGER NOT NULL, at INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS report_pdf_archive_events_document ON report_pdf_archive_events(document, serial DESC);
""");
    }

    /// <summary>
    /// The state column replaces whatever State the stored profile JSON holds, since activation
    /// changes only the column.
    /// </summary>
    internal PdfTsaProfile[] PdfTsaProfiles() => Access(connection =>
    {
        using var command = Command(connection, "SELECT state, profile FROM report_pdf_tsa ORDER BY id");
        using var reader = command.ExecuteReader();
        var profiles = new List<PdfTsaProfile>();
        while (reader.Read())
            profiles.Add(System.Text.Json.JsonSerializer.Deserialize<PdfTsaProfile>(reader.GetString(1), ArchiveJson)!
                with { State = reader.GetString(0) });
        return profiles.ToArray();
    });

    /// <summary>
    /// The 50 newest events. at was written in round-trip "O" format and is parsed back here.
    /// </summary>
    internal ReportPdfIdentityEvent[] PdfTsaEvents() => Access(connection =>
    {
        using var command = Command(connection, "SELECT actor, action, identity, at FROM report_pdf_tsa_events ORDER BY serial DESC LIMIT 50");
        using var reader = command.ExecuteReader();
        var result = new List<ReportPdfIdentityEvent>();
        while (reader.Read())
            result.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture)));
        return result.ToArray();
    });

    /// <summary>
    /// A new id is inserted as a candidate. An existing id is updated only while it is still a
    /// candidate. For an active or history id, the DO UPDATE's WHERE fails, 0 rows change, and the
    /// throw rolls back without an audit row.
    /// </summary>
    internal void RecordPdfTsa(PdfTsaProfile profile, string actor, DateTimeOffset now) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = Command(connection, """
INSERT INTO report_pdf_tsa(id,state,profile) VALUES($id,'candidate',$profile)
ON CONFLICT(id) DO UPDATE SET profile=excluded.profile WHERE report_pdf_tsa.state='candidate'
""", ("$id", profile.Id),
            ("$profile", System.Text.Json.JsonSerializer.Serialize(profile, ArchiveJson)));
        command.Transaction = transaction;
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidDataException("Etkin veya geçmiş TSA kimliği için yeni bir profil adı kullanın.");
        AuditTsa(connection, transaction, profile.Id, actor, "candidate", now);
        transaction.Commit();
        return 0;
    });

    /// <summary>
    /// Proceeds only if the active id equals expected; with no active profile the lookup gives
    /// null. The current profile moves to history. The target is promoted only from candidate or
    /// history, and only if its stored pin configuration hash and fingerprint equal the new
    /// profile's. When no row is promoted, the throw rolls back the demotion too.
    /// </summary>
    internal void ActivatePdfTsa(PdfTsaProfile profile, string expected, string actor, DateTimeOffset now) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var active = Command(connection, "SELECT id FROM report_pdf_tsa WHERE state='active'");
        active.Transaction = transaction;
        if (active.ExecuteScalar() as string != expected)
            throw new InvalidDataException("Etkin TSA profili değişti. Ekranı yenileyin.");
        using var command = Command(connection, """
UPDATE report_pdf_tsa SET state='history' WHERE state='active';
UPDATE report_pdf_tsa SET state='active', profile=$profile
WHERE id=$id AND state IN ('candidate','history')
  AND json_extract(profile,'$.pin.configurationHash')=$config
  AND json_extract(profile,'$.pin.fingerprint')=$signer
RETURNING id;
""", ("$profile", System.Text.Json.JsonSerializer.Serialize(profile, ArchiveJson)),
            ("$id", profile.Id), ("$config", profile.Pin.ConfigurationHash), ("$signer", profile.Pin.Fingerprint));
        command.Transaction = transaction;
        if (command.ExecuteScalar() is not string)
            throw new InvalidDataException("TSA adayı etkinleştirilemedi.");
        AuditTsa(connection, transaction, profile.Id, actor, "activate", now);
        transaction.Commit();
        return 0;
    });

    /// <summary>
    /// The time is stored as "O" round-trip text, which PdfTsaEvents parses back.
    /// </summary>
    private static void AuditTsa(SqliteConnection connection, SqliteTransaction transaction,
        string id, string actor, string action, DateTimeOffset now)
    {
        using var command = Command(connection, """
INSERT INTO report_pdf_tsa_events(actor,action,identity,at) VALUES($actor,$action,$id,$at)
""", ("$id", id), ("$actor", actor), ("$action", action), ("$at", now.ToString("O")));
        command.Transaction = transaction;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only completed long-term-pdfa jobs still inside the retention cutoff, and only when both the
    /// result hash and the signature were stored. Anything else gives null.
    /// </summary>
    internal PdfArchiveJobSource? PdfArchiveSource(Guid id, long cutoff) => Access(connection =>
    {
        using var command = Command(connection, """
SELECT code,actor,version,result_sha256,pdf_signature FROM report_jobs
WHERE id=$id AND finished>$cutoff AND state='completed' AND format='long-term-pdfa'
""", ("$id", id.ToString("N")), ("$cutoff", cutoff));
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(3) || reader.IsDBNull(4)) return null;
        return new PdfArchiveJobSource(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
            System.Text.Json.JsonSerializer.Deserialize<ReportPdfSignature>(reader.GetString(4), ArchiveJson)!);
    });

    internal PdfArchiveRecord? PdfArchive(Guid id) => Access(connection =>
    {
        using var command = Command(connection, $"SELECT {ArchiveDocumentColumns} FROM report_pdf_archive WHERE id=$id",
            ("$id", id.ToString("N")));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ArchiveDocument(reader) : null;
    });

    /// <summary>
    /// Pages of 50 ordered by next due time, then id. offset counts the rows skipped, so 50 gives
    /// the second page.
    /// </summary>
    internal PdfArchiveRecord[] PdfArchives(string? code, string? actor, int offset = 0) => Access(connection =>
    {
        using var command = Command(connection, $"""
SELECT {ArchiveDocumentColumns} FROM report_pdf_archive
WHERE ($code IS NULL OR code=$code) AND ($actor IS NULL OR actor=$actor)
ORDER BY next_at,id LIMIT 50 OFFSET $offset
""", ("$code", (object?)code ?? DBNull.Value), ("$actor", (object?)actor ?? DBNull.Value),
            ("$offset", offset));
        using var reader = command.ExecuteReader();
        var result = new List<PdfArchiveRecord>();
        while (reader.Read()) result.Add(ArchiveDocument(reader));
        return result.ToArray();
    });

    /// <summary>
    /// Revisions ascend by number. stamp is null when no stamp was stored.
    /// </summary>
    internal PdfArchiveRevision[] PdfArchiveRevisions(Guid id) => Access(connection =>
    {
        using var command = Command(connection,
            "SELECT number,file_token,sha256,bytes,created,stamp FROM report_pdf_archive_revisions WHERE document=$id ORDER BY number",
            ("$id", id.ToString("N")));
        using var reader = command.ExecuteReader();
        var result = new List<PdfArchiveRevision>();
        while (reader.Read())
            result.Add(new(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.GetInt64(4),
                reader.IsDBNull(5) ? null : System.Text.Json.JsonSerializer.Deserialize<PdfArchiveStamp>(reader.GetString(5), ArchiveJson)));
        return result.ToArray();
    });

    /// <summary>
    /// Every file token referenced by any revision, compared ordinally and so case-sensitively.
    /// </summary>
    internal HashSet<string> PdfArchiveFiles() => Access(connection =>
    {
        using var command = Command(connection, "SELECT file_token FROM report_pdf_archive_revisions");
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    });

    /// <summary>
    /// The 50 newest events for one document, in serial order.
    /// </summary>
    internal PdfArchiveEvent[] PdfArchiveEvents(Guid id) => Access(connection =>
    {
        using var command = Command(connection,
            "SELECT actor,operation,revision,at FROM report_pdf_archive_events WHERE document=$id ORDER BY serial DESC LIMIT 50",
            ("$id", id.ToString("N")));
        using var reader = command.ExecuteReader();
        var result = new List<PdfArchiveEvent>();
        while (reader.Read()) result.Add(new(id, reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt64(3)));
        return result.ToArray();
    });

    /// <summary>
    /// Enrolls outside job completion, in its own immediate transaction. It returns false and
    /// writes nothing when the document id already exists.
    /// </summary>
    internal bool EnrollPdfArchive(PdfArchiveEnrollment enrollment, string actor) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        var inserted = InsertPdfArchive(connection, transaction, enrollment, actor);
        transaction.Commit();
        return inserted;
    });

    /// <summary>
    /// Shared by Finish and EnrollPdfArchive, inside the caller's transaction. A conflict inserts
    /// nothing and returns false. Only a fresh row gets its first revision and an enroll event,
    /// dated at the revision's creation. The stored owner comes from the document; the event
    /// records the given actor.
    /// </summary>
    private static bool InsertPdfArchive(SqliteConnection connection, SqliteTransaction tx,
        PdfArchiveEnrollment enrollment, string actor)
    {
        var document = enrollment.Document;
        using var command = Command(connection, """
INSERT INTO report_pdf_archive(id,code,actor,version,signature,scope,document_root,current_revision,next_at,state)
VALUES($id,$code,$actor,$version,$signature,$scope,$root,$current,$next,'ready') ON CONFLICT DO NOTHING
""", ("$id", document.Id.ToString("N")), ("$code", document.Code), ("$actor", document.Actor),
            ("$version", document.ReportVersion), ("$signature", System.Text.Json.JsonSerializer.Serialize(document.Signature, ArchiveJson)),
            ("$scope", (object?)document.Scope ?? DBNull.Value), ("$root", document.DocumentRoot),
            ("$current", document.Current), ("$next", document.NextAt));
        command.Transaction = tx;
        if (command.ExecuteNonQuery() != 1) return false;
        AddRevision(connection, tx, document.Id, enrollment.Revision);
        ArchiveEvent(connection, tx, document.Id, actor, "enroll", document.Current, enrollment.Revision.Created);
        return true;
    }

    /// <summary>
    /// A manual request applies only if the caller's expected revision is still current and the
    /// document is ready or failed. It becomes queued and due now, with attempts and error reset
    /// and the requester recorded, and a request event is written in the same transaction.
    /// </summary>
    internal bool QueuePdfArchive(Guid id, int expected, long now, string actor) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = Command(connection, """
UPDATE report_pdf_archive SET state='queued', attempt_at=$now, attempts=0, error=NULL, requested_by=$actor
WHERE id=$id AND current_revision=$revision AND state IN ('ready','failed')
""", ("$id", id.ToString("N")), ("$now", now), ("$actor", actor), ("$revision", expected));
        command.Transaction = transaction;
        if (command.ExecuteNonQuery() != 1) return false;
        ArchiveEvent(connection, transaction, id, actor, "request", expected, now);
        transaction.Commit();
        return true;
    });

    /// <summary>
    /// Takes one due document: ready ones once next_at has passed, queued ones once attempt_at has
    /// passed, ordered by attempt_at when set and otherwise next_at. The row is marked running with
    /// attempts+1. The CASE sees the old state, so only claims of ready documents record the
    /// scheduler as requester.
    /// </summary>
    internal PdfArchiveRecord? ClaimPdfArchive(long now) => Access(connection =>
    {
        using var command = Command(connection, $"""
UPDATE report_pdf_archive SET state='running', attempts=attempts+1,
    requested_by=CASE WHEN state='ready' THEN 'scheduler' ELSE requested_by END
WHERE id=(SELECT id FROM report_pdf_archive
    WHERE (state='ready' AND next_at<=$now) OR (state='queued' AND attempt_at<=$now)
    ORDER BY coalesce(attempt_at,next_at),id LIMIT 1)
RETURNING {ArchiveDocumentColumns}
""", ("$now", now));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ArchiveDocument(reader) : null;
    });

    /// <summary>
    /// Documents left running fail once attempts reach 4, or are queued again as due now. Since a
    /// claim increments attempts, a document at 3 is requeued, and its next interrupted claim at 4
    /// fails.
    /// </summary>
    internal void RecoverPdfArchives(long now) => Execute("""
UPDATE report_pdf_archive
SET state=CASE WHEN attempts>=4 THEN 'failed' ELSE 'queued' END,
    error=CASE WHEN attempts>=4 THEN 'Arşiv yenilemesi kesintiden sonra inceleme gerektiriyor.' ELSE error END,
    attempt_at=$now
WHERE state='running'
""", ("$now", now));

    /// <summary>
    /// The outcome follows the arguments. A revision makes the document ready with it as current
    /// and attempts reset; otherwise a retry time queues it for then; otherwise it fails. The
    /// update applies only while the document is running at the same current revision; if not,
    /// RETURNING gives no row and false is returned with nothing written. next_at is always
    /// overwritten.
    /// </summary>
    internal bool FinishPdfArchive(PdfArchiveRecord doc, PdfArchiveRevision? revision, string? error,
        long next, long? retry, long now) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = Command(connection, """
UPDATE report_pdf_archive
SET current_revision=coalesce($new,current_revision), next_at=$next, state=$state, attempt_at=$retry,
    error=$error, attempts=CASE WHEN $new IS NULL THEN attempts ELSE 0 END
WHERE id=$id AND current_revision=$current AND state='running' RETURNING requested_by
""", ("$id", doc.Id.ToString("N")), ("$current", doc.Current), ("$next", next),
            ("$new", (object?)revision?.Number ?? DBNull.Value), ("$state", revision is not null ? "ready" : retry.HasValue ? "queued" : "failed"),
            ("$error", (object?)error ?? DBNull.Value), ("$retry", (object?)retry ?? DBNull.Value));
        command.Transaction = transaction;
        var requester = command.ExecuteScalar();
        if (requester is null) return false;
        if (revision is not null) AddRevision(connection, transaction, doc.Id, revision);
        // A requested_by that isn't a string is recorded as scheduler. The event carries the new
        // revision number, or the unchanged current one.
        ArchiveEvent(connection, transaction, doc.Id, requester as string ?? "scheduler",
            revision is not null ? "renew" : retry.HasValue ? "retry" : "fail", revision?.Number ?? doc.Current, now);
        transaction.Commit();
        return true;
    });

    /// <summary>
    /// Reads the columns in ArchiveDocumentColumns order; scope and error may be NULL.
    /// </summary>
    private static PdfArchiveRecord ArchiveDocument(SqliteDataReader reader) => new(
        Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetString(2), reader.GetInt32(3),
        System.Text.Json.JsonSerializer.Deserialize<ReportPdfSignature>(reader.GetString(4), ArchiveJson)!,
        reader.IsDBNull(5) ? null : reader.GetString(5), reader.GetString(6), reader.GetInt32(7), reader.GetInt64(8),
        reader.GetString(9), reader.GetInt32(10), reader.IsDBNull(11) ? null : reader.GetString(11));

    /// <summary>
    /// The (document, number) primary key and the unique file_token make a repeated number or token
    /// throw, which aborts the enclosing transaction.
    /// </summary>
    private static void AddRevision(SqliteConnection connection, SqliteTransaction tx, Guid id, PdfArchiveRevision revision)
    {
        using var command = Command(connection, """
INSERT INTO report_pdf_archive_revisions(document,number,file_token,sha256,bytes,created,stamp)
VALUES($id,$number,$file,$hash,$bytes,$created,$stamp)
""", ("$id", id.ToString("N")), ("$number", revision.Number), ("$file", revision.FileToken),
            ("$hash", revision.Sha256), ("$bytes", revision.Bytes), ("$created", revision.Created),
            ("$stamp", revision.Stamp is null ? DBNull.Value : System.Text.Json.JsonSerializer.Serialize(revision.Stamp, ArchiveJson)));
        command.Transaction = tx;
        command.ExecuteNonQuery();
    }

    private static void ArchiveEvent(SqliteConnection connection, SqliteTransaction tx, Guid id, string actor,
        string operation, int revision, long at)
    {
        using var command = Command(connection, """
INSERT INTO report_pdf_archive_events(document,actor,operation,revision,at) VALUES($id,$actor,$operation,$revision,$at)
""", ("$id", id.ToString("N")), ("$actor", actor), ("$operation", operation), ("$revision", revision), ("$at", at));
        command.Transaction = tx;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// failuresOnly switches the time window from due to dispatched; only those two fixed column
    /// names are interpolated. The LEFT JOIN keeps outputs whose job was purged, using the copied
    /// archived state and error with a null job id. format DESC lists pdf before excel for each
    /// run.
    /// </summary>
    public ScheduledOutput[] ReadScheduledOutputs(string? actor, long from, long until, bool failuresOnly) => Access(connection =>
    {
        var column = failuresOnly ? "output.dispatched" : "output.due";
        using var command = Command(connection, $"""
SELECT output.schedule_id, output.due, output.actor, output.profile_name, output.format, output.version,
    COALESCE(job.state, output.archived_state), COALESCE(job.error, output.archived_error), job.id
FROM report_schedule_outputs AS output
LEFT JOIN report_jobs AS job ON job.id=output.job_id
WHERE ($actor IS NULL OR output.actor=$actor) AND {column} >= $from AND {column} < $until
    AND ($failures=0 OR COALESCE(job.state, output.archived_state)='failed')
ORDER BY output.due, output.schedule_id, output.format DESC
""", ("$actor", (object?)actor ?? DBNull.Value), ("$from", from), ("$until", until),
            ("$failures", failuresOnly));
        using var reader = command.ExecuteReader();
        var result = new List<ScheduledOutput>();
        while (reader.Read())
            result.Add(new(Guid.ParseExact(reader.GetString(0), "N"), reader.GetInt64(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), reader.GetInt32(5), reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : Guid.ParseExact(reader.GetString(8), "N")));
        return result.ToArray();
    });

    /// <summary>
    /// Deletes only outputs dispatched at or before cutoff whose job is already gone.
    /// archived_state is set only by PurgeExpired, which copies a job state that is never NULL.
    /// </summary>
    public void PurgeScheduleOutputs(long cutoff) => Execute("""
DELETE FROM report_schedule_outputs WHERE dispatched <= $cutoff AND archived_state IS NOT NULL
""", ("$cutoff", cutoff));

    /// <summary>
    /// weekday -1 stands for no weekday, and minute counts minutes since midnight. One schedule may
    /// hold each actor, profile, weekday and minute, and one output row may exist per schedule, due
    /// time and format. The scheduled column on report_jobs and the revision column are added when
    /// missing.
    /// </summary>
    private void InitializeSchedules() => Access(connection =>
    {
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
CREATE TABLE IF NOT EXISTS report_schedules (
    id TEXT PRIMARY KEY, actor TEXT NOT NULL, profile TEXT NOT NULL, profile_name TEXT NOT NULL,
    weekday INTEGER NOT NULL, minute INTEGER NOT NULL, next_run INTEGER NOT NULL, enabled INTEGER NOT NULL,
    revision INTEGER NOT NULL DEFAULT 0,
    UNIQUE(actor, profile, weekday, minute)
);
CREATE INDEX IF NOT EXISTS report_schedules_due ON report_schedules(next_run, id) WHERE enabled=1;
CREATE TABLE IF NOT EXISTS report_schedule_outputs (
    job_id TEXT PRIMARY KEY, schedule_id TEXT NOT NULL, due INTEGER NOT NULL, dispatched INTEGER NOT NULL,
    actor TEXT NOT NULL, profile_name TEXT NOT NULL, format TEXT NOT NULL, version INTEGER NOT NULL,
    archived_state TEXT, archived_error TEXT,
    UNIQUE(schedule_id, due, format)
);
CREATE INDEX IF NOT EXISTS report_schedule_outputs_due ON report_schedule_outputs(due);
CREATE INDEX IF NOT EXISTS report_schedule_outputs_dispatched ON report_schedule_outputs(dispatched);
""";
        command.ExecuteNonQuery();
        command.CommandText = """
SELECT 1 FROM pragma_table_info('report_jobs') WHERE name='scheduled'
""";
        if (command.ExecuteScalar() is null)
        {
            command.CommandText = "ALTER TABLE report_jobs ADD COLUMN scheduled INTEGER";
            command.ExecuteNonQuery();
        }
        command.CommandText = """
SELECT 1 FROM pragma_table_info('report_schedules') WHERE name='revision'
""";
        if (command.ExecuteScalar() is null)
        {
            command.CommandText = "ALTER TABLE report_schedules ADD COLUMN revision INTEGER NOT NULL DEFAULT 0";
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return 0;
    });

    /// <summary>
    /// minute is Hour*60 + Minute, so 14:30 is stored as 870, and a null weekday is stored as -1.
    /// The schedule starts enabled. The given schedule is returned when inserted, and null when
    /// that slot is taken.
    /// </summary>
    public ReportSchedule? CreateSchedule(string actor, ReportSchedule schedule) => Access(connection =>
    {
        using var command = Command(connection, """
INSERT INTO report_schedules(id,actor,profile,profile_name,weekday,minute,next_run,enabled,recipient_group)
VALUES ($id,$actor,$profile,$name,$weekday,$minute,$next,1,$group)
ON CONFLICT(actor,profile,weekday,minute) DO NOTHING
""", ("$id", schedule.Id.ToString("N")), ("$actor", actor), ("$profile", schedule.ProfileId),
            ("$name", schedule.ProfileName), ("$weekday", schedule.Weekday ?? -1),
            ("$minute", schedule.Time.Hour * 60 + schedule.Time.Minute), ("$next", schedule.NextRunAt),
            ("$group", (object?)schedule.RecipientGroupId?.ToString("N") ?? DBNull.Value));
        return command.ExecuteNonQuery() == 1 ? schedule : null;
    });

    /// <summary>
    /// Enabled schedules come first, then the soonest next run; a null actor lists every actor.
    /// </summary>
    public ReportSchedule[] ListSchedules(string? actor) => Access(connection =>
    {
        using var command = Command(connection, """
SELECT id,profile,profile_name,weekday,minute,next_run,enabled,revision,actor,recipient_group
FROM report_schedules WHERE ($actor IS NULL OR actor=$actor) ORDER BY enabled DESC, next_run, id
""", ("$actor", (object?)actor ?? DBNull.Value));
        using var reader = command.ExecuteReader();
        var result = new List<ReportSchedule>();
        while (reader.Read()) result.Add(ReadSchedule(reader));
        return result.ToArray();
    });

    public ReportSchedule? FindSchedule(string actor, Guid id) => Access(connection =>
    {
        using var command = Command(connection, """
SELECT id,profile,profile_name,weekday,minute,next_run,enabled,revision,actor,recipient_group FROM report_schedules WHERE id=$id AND actor=$actor
""", ("$id", id.ToString("N")), ("$actor", actor));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadSchedule(reader) : null;
    });

    /// <summary>
    /// Applies only at the caller's revision, and only if no other schedule of the actor holds the
    /// target slot. next_run takes the new value only when profile, weekday or minute change; a
    /// change to name or group alone keeps it. The revision is bumped, and the stored row comes
    /// back through RETURNING.
    /// </summary>
    public ReportSchedule? EditSchedule(string actor, ReportSchedule schedule) => Access(connection =>
    {
        using var command = Command(connection, """
UPDATE report_schedules SET profile=$profile, profile_name=$name, weekday=$weekday, minute=$minute,
    next_run=CASE WHEN profile<>$profile OR weekday<>$weekday OR minute<>$minute THEN $next ELSE next_run END,
    revision=revision+1, recipient_group=$group
WHERE id=$id AND actor=$actor AND revision=$revision
    AND NOT EXISTS (SELECT 1 FROM report_schedules WHERE actor=$actor AND profile=$profile
        AND weekday=$weekday AND minute=$minute AND id<>$id)
RETURNING id,profile,profile_name,weekday,minute,next_run,enabled,revision,actor,recipient_group
""", ("$id", schedule.Id.ToString("N")), ("$actor", actor), ("$profile", schedule.ProfileId),
            ("$name", schedule.ProfileName), ("$weekday", schedule.Weekday ?? -1),
            ("$minute", schedule.Time.Hour * 60 + schedule.Time.Minute), ("$next", schedule.NextRunAt),
            ("$revision", schedule.Revision), ("$group", (object?)schedule.RecipientGroupId?.ToString("N") ?? DBNull.Value));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadSchedule(reader) : null;
    });

    /// <summary>
    /// Re-enabling a disabled schedule takes nextRun; any other call keeps next_run. The revision
    /// rises by 1 only when the flag actually changes. No revision is checked, and a wrong owner or
    /// id gives null.
    /// </summary>
    public ReportSchedule? SetScheduleEnabled(string actor, Guid id, bool enabled, long nextRun) => Access(connection =>
    {
        using var command = Command(connection, """
UPDATE report_schedules SET next_run=CASE WHEN enabled=0 AND $enabled=1 THEN $next ELSE next_run END,
    revision=revision+(enabled<>$enabled), enabled=$enabled
WHERE id=$id AND actor=$actor
RETURNING id,profile,profile_name,weekday,minute,next_run,enabled,revision,actor,recipient_group
""", ("$id", id.ToString("N")), ("$actor", actor), ("$enabled", enabled), ("$next", nextRun));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadSchedule(reader) : null;
    });

    /// <summary>
    /// The earliest enabled schedule whose next run has passed; column 8 supplies the owning actor.
    /// </summary>
    public StoredReportSchedule? DueSchedule(long now) => Access(connection =>
    {
        using var command = Command(connection, """
SELECT id,profile,profile_name,weekday,minute,next_run,enabled,revision,actor,recipient_group
FROM report_schedules WHERE enabled=1 AND next_run <= $now ORDER BY next_run,id LIMIT 1
""", ("$now", now));
        using var reader = command.ExecuteReader();
        return reader.Read() ? new StoredReportSchedule(ReadSchedule(reader), reader.GetString(8)) : null;
    });

    /// <summary>
    /// A null plan records both runs as failed, finished now, with an empty plan, so Retry will not
    /// requeue them. Advancing next_run requires the schedule to be unchanged: still enabled, same
    /// due time, same revision. A concurrent edit, disable or dispatch returns false. With a plan
    /// it also needs at most 14 queued, so 14 becomes 16 and 15 is refused, leaving the schedule
    /// due.
    /// </summary>
    public bool DispatchSchedule(StoredReportSchedule entry, long nextRun, long now, int version,
        PublishedRenderPlan? plan, string error)
    {
        var payload = plan is null ? "" : System.Text.Json.JsonSerializer.Serialize(plan, System.Text.Json.JsonSerializerOptions.Web);
        return Access(connection =>
        {
            using var transaction = connection.BeginTransaction();
            using var advance = Command(connection, """
UPDATE report_schedules SET next_run=$next
WHERE id=$id AND enabled=1 AND next_run=$due AND revision=$revision
    AND ($failed=1 OR (SELECT count(*) FROM report_jobs WHERE state='queued') <= 14)
""", ("$next", nextRun), ("$id", entry.Schedule.Id.ToString("N")), ("$due", entry.Schedule.NextRunAt),
                ("$failed", plan is null), ("$revision", entry.Schedule.Revision));
            advance.Transaction = transaction;
            if (advance.ExecuteNonQuery() != 1) return false;

            // If outputs already exist for this due time, only the advance is committed, so a run
            // never creates a second pair of jobs.
            using var existingOutput = Command(connection,
                "SELECT 1 FROM report_schedule_outputs WHERE schedule_id=$id AND due=$due LIMIT 1",
                ("$id", entry.Schedule.Id.ToString("N")), ("$due", entry.Schedule.NextRunAt));
            existingOutput.Transaction = transaction;
            if (existingOutput.ExecuteScalar() is not null)
            {
                transaction.Commit();
                return true;
            }

            // A PDF job and an Excel job are created with the same plan and the fixed report code
            // shown, each recording the run time in scheduled and linked through an output row.
            // When a recipient group is set, deliveries pointing at both jobs join the same
            // transaction.
            var pdf = Guid.NewGuid().ToString("N");
            var excel = Guid.NewGuid().ToString("N");
            using var insert = Command(connection, """
INSERT INTO report_jobs(id,actor,code,format,version,state,error,created,finished,plan,scheduled)
VALUES ($pdf,$actor,$code,'pdf',$version,$state,$error,$now,$finished,$plan,$due),
    ($excel,$actor,$code,'excel',$version,$state,$error,$now,$finished,$plan,$due);
INSERT INTO report_schedule_outputs(job_id,schedule_id,due,dispatched,actor,profile_name,format,version)
VALUES ($pdf,$schedule,$due,$now,$actor,$name,'pdf',$version),
    ($excel,$schedule,$due,$now,$actor,$name,'excel',$version);
""", ("$pdf", pdf), ("$excel", excel), ("$actor", entry.Actor), ("$code", "siparis-listesi"),
                ("$version", version), ("$state", plan is null ? "failed" : "queued"),
                ("$error", (object?)error ?? DBNull.Value), ("$now", now),
                ("$finished", plan is null ? now : DBNull.Value), ("$plan", payload),
                ("$due", entry.Schedule.NextRunAt), ("$schedule", entry.Schedule.Id.ToString("N")),
                ("$name", entry.Schedule.ProfileName));
            insert.Transaction = transaction;
            insert.ExecuteNonQuery();
            if (entry.Schedule.RecipientGroupId is { } group)
                AddDeliveries(connection, transaction, entry, group, pdf, excel, now, version);
            transaction.Commit();
            return true;
        });
    }

    /// <summary>
    /// A negative weekday maps to null, and minutes become a time of day, so 870 reads as 14:30.
    /// Columns follow the shared schedule SELECT order, with actor at 8 and group at 9.
    /// </summary>
    private static ReportSchedule ReadSchedule(SqliteDataReader reader)
    {
        var weekday = reader.GetInt32(3);
        return new(Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetString(2),
            weekday >= 0 ? weekday : null, TimeOnly.MinValue.AddMinutes(reader.GetInt32(4)),
            reader.GetInt64(5), reader.GetBoolean(6), reader.GetInt64(7), reader.GetString(8),
            reader.IsDBNull(9) ? null : Guid.ParseExact(reader.GetString(9), "N"));
    }

    /// <summary>
    /// Each fingerprint may appear once, and at most one identity may be active at a time.
    /// </summary>
    private void InitializePdfIdentities() =>
        Execute("""
CREATE TABLE IF NOT EXISTS report_pdf_identities (
    id TEXT PRIMARY KEY, fingerprint TEXT NOT NULL UNIQUE, expires TEXT NOT NULL, state TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS report_pdf_active_identity ON report_pdf_identities(state) WHERE state='active';
CREATE TABLE IF NOT EXISTS report_pdf_identity_audit (
    serial INTEGER PRIMARY KEY, actor TEXT NOT NULL, action TEXT NOT NULL, identity TEXT NOT NULL, at TEXT NOT NULL
);
""");

    internal ReportPdfIdentity[] PdfIdentities() => Access(connection =>
    {
        using var command = Command(connection,
            "SELECT id, fingerprint, expires, state FROM report_pdf_identities ORDER BY id");
        using var reader = command.ExecuteReader();
        var rows = new List<ReportPdfIdentity>();
        while (reader.Read())
            rows.Add(new(reader.GetString(0), reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                reader.GetString(3)));
        return rows.ToArray();
    });

    /// <summary>
    /// The 40 newest identity audit entries.
    /// </summary>
    internal ReportPdfIdentityEvent[] PdfIdentityAudit() => Access(connection =>
    {
        using var command = Command(connection,
            "SELECT actor, action, identity, at FROM report_pdf_identity_audit ORDER BY serial DESC LIMIT 40");
        using var reader = command.ExecuteReader();
        var rows = new List<ReportPdfIdentityEvent>();
        while (reader.Read())
            rows.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture)));
        return rows.ToArray();
    });

    /// <summary>
    /// The newest timestampAt found in a completed job's stored signature JSON. The web serializer
    /// writes camelCase property names, which this JSON path relies on. A missing value gives null.
    /// </summary>
    internal DateTimeOffset? LastPdfTimestamp() => Access<DateTimeOffset?>(connection =>
    {
        using var command = Command(connection, """
SELECT json_extract(pdf_signature,'$.timestampAt') FROM report_jobs
WHERE state='completed' AND json_extract(pdf_signature,'$.timestampAt') IS NOT NULL ORDER BY finished DESC LIMIT 1
""");
        return command.ExecuteScalar() is string value
            ? DateTimeOffset.Parse(value, CultureInfo.InvariantCulture)
            : null;
    });

    /// <summary>
    /// With an empty table, the given current signer is first recorded as active. The new signer is
    /// then added as a candidate. A clash on id or fingerprint inserts nothing and throws, which
    /// also rolls back that first record. Only the candidate is audited.
    /// </summary>
    internal void RegisterPdfIdentity(ReportPdfSigner signer, ReportPdfSigner? current,
        string actor, DateTimeOffset now) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        if (current is not null)
        {
            using var baseline = Command(connection, """
INSERT INTO report_pdf_identities(id, fingerprint, expires, state)
SELECT $id, $fingerprint, $expires, 'active' WHERE NOT EXISTS(SELECT 1 FROM report_pdf_identities)
""", ("$id", current.Id), ("$fingerprint", current.Fingerprint),
                ("$expires", current.ExpiresAt.ToString("O")));
            baseline.Transaction = transaction;
            baseline.ExecuteNonQuery();
        }
        using var command = Command(connection, """
INSERT INTO report_pdf_identities(id, fingerprint, expires, state)
VALUES($id, $fingerprint, $expires, 'candidate') ON CONFLICT DO NOTHING
""", ("$id", signer.Id), ("$fingerprint", signer.Fingerprint),
            ("$expires", signer.ExpiresAt.ToString("O")));
        command.Transaction = transaction;
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidDataException("Bu kimlik adı veya sertifika daha önce kaydedilmiş.");
        AuditPdfIdentity(connection, transaction, actor, "candidate", signer.Id, now);
        transaction.Commit();
        return true;
    });

    /// <summary>
    /// Proceeds only if the active id equals expectedActive, where null means none is active. The
    /// active identity becomes draining. The target is promoted only from candidate or draining
    /// with a matching fingerprint, so the identity just demoted may be promoted back. Disabled
    /// identities cannot be activated here, and a failure throws, undoing the demotion.
    /// </summary>
    internal void ActivatePdfIdentity(ReportPdfSigner signer, string? expectedActive,
        string actor, DateTimeOffset now) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var activeCommand = Command(connection,
            "SELECT id FROM report_pdf_identities WHERE state='active'");
        activeCommand.Transaction = transaction;
        var active = activeCommand.ExecuteScalar() as string;
        if (active != expectedActive)
            throw new InvalidDataException("Etkin sertifika değişti. Yönetim ekranını yenileyin.");
        using var drain = Command(connection, "UPDATE report_pdf_identities SET state='draining' WHERE state='active'");
        drain.Transaction = transaction;
        drain.ExecuteNonQuery();
        using var command = Command(connection, """
UPDATE report_pdf_identities SET state='active'
WHERE id=$id AND fingerprint=$fingerprint AND state IN ('candidate','draining')
""", ("$id", signer.Id), ("$fingerprint", signer.Fingerprint));
        command.Transaction = transaction;
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidDataException("Bu kimlik etkinleştirilemiyor.");
        AuditPdfIdentity(connection, transaction, actor, "activate", signer.Id, now);
        transaction.Commit();
        return true;
    });

    /// <summary>
    /// Applies only while no identity is recorded at all: the default signer is stored directly as
    /// disabled. If any identity exists, it throws.
    /// </summary>
    internal void DisableDefaultPdfIdentity(ReportPdfSigner signer, string actor, DateTimeOffset now) =>
        Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = Command(connection, """
INSERT INTO report_pdf_identities(id, fingerprint, expires, state)
SELECT $id, $fingerprint, $expires, 'disabled' WHERE NOT EXISTS(SELECT 1 FROM report_pdf_identities)
""", ("$id", signer.Id), ("$fingerprint", signer.Fingerprint), ("$expires", signer.ExpiresAt.ToString("O")));
        command.Transaction = transaction;
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidDataException("Etkin sertifika değişti. Yönetim ekranını yenileyin.");
        AuditPdfIdentity(connection, transaction, actor, "disable", signer.Id, now);
        transaction.Commit();
        return true;
    });

    /// <summary>
    /// Any identity that isn't already disabled becomes disabled and is audited. An unknown or
    /// already-disabled id throws.
    /// </summary>
    internal void DisablePdfIdentity(string id, string actor, DateTimeOffset now) => Access(connection =>
    {
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = Command(connection,
            "UPDATE report_pdf_identities SET state='disabled' WHERE id=$id AND state<>'disabled'",
            ("$id", id));
        command.Transaction = transaction;
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("Devre dışı bırakılacak kimlik bulunamadı.");
        AuditPdfIdentity(connection, transaction, actor, "disable", id, now);
        transaction.Commit();
        return true;
    });

    private static void AuditPdfIdentity(SqliteConnection connection, SqliteTransaction transaction,
        string actor, string action, string id, DateTimeOffset now)
    {
        using var command = Command(connection,
            "INSERT INTO report_pdf_identity_audit(actor, action, identity, at) VALUES($actor,$action,$id,$at)",
            ("$actor", actor), ("$action", action), ("$id", id), ("$at", now.ToString("O")));
        command.Transaction = transaction;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Blocks a signature whose fingerprint belongs to a disabled identity, or whose identity id is
    /// recorded with another fingerprint or is still a candidate. An id and fingerprint that are
    /// both unrecorded are not blocked. SQLite returns the boolean as 0 or 1.
    /// </summary>
    private static bool PdfSignatureBlocked(SqliteConnection connection, SqliteTransaction transaction,
        ReportPdfSignature signature)
    {
        using var command = Command(connection, """
SELECT
    EXISTS(SELECT 1 FROM report_pdf_identities WHERE fingerprint=$fingerprint AND state='disabled')
    OR EXISTS(SELECT 1 FROM report_pdf_identities WHERE id=$id AND (fingerprint<>$fingerprint OR state='candidate'))
""", ("$id", signature.IdentityId), ("$fingerprint", signature.Fingerprint));
        command.Transaction = transaction;
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Null stays null, so the column stays NULL. The web defaults match the deserialization in
    /// Status and the JSON path in LastPdfTimestamp.
    /// </summary>
    private static string? SerializePdfSignature(ReportPdfSignature? signature) =>
        signature is null ? null : System.Text.Json.JsonSerializer.Serialize(signature, System.Text.Json.JsonSerializerOptions.Web);

    /// <summary>
    /// The same web defaults as the job columns, so archive and TSA JSON use the same camelCase
    /// names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ArchiveJson = System.Text.Json.JsonSerializerOptions.Web;
}
