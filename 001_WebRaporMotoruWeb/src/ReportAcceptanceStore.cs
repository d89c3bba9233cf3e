/*
 * Keeps each report's acceptance suite as one JSON row in SQLite and ties its approved results to
 * published versions. ConfigureAsync stores the cases, RecordAsync attaches a run, ApproveAsync
 * turns that run's fingerprints into references, and RequirePassAsync gates publication and yields
 * evidence plus a baseline that WriteBaselineAsync stores per version. Concurrency is optimistic:
 * callers pass the suite Revision they last saw, the stored draft xml must match, and the run's
 * query digest must still match the current queries. Public instance methods open their own
 * connection and transaction, while the static ones join a caller's transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed class ReportAcceptanceStore
{
    /// <summary>
    /// The same options write and read the stored JSON, build the case comparison in ConfigureAsync
    /// and the query digest, so changing them changes stored data and every digest.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared message for every mismatch of revision, draft xml or query digest.
    /// </summary>
    const string Changed = "Kabul senaryoları veya taslak değişti. Yeniden açıp denetimi çalıştırın.";
    readonly string _storage;

    public ReportAcceptanceStore(string path)
    {
        // Foreign keys must be switched on per connection for the ON DELETE CASCADE clauses below
        // to take effect; with pooling off every call opens a fresh connection.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, Pooling = false };
        _storage = builder.ConnectionString;
    }

    /// <summary>
    /// Creates the three tables inside the caller's transaction; IF NOT EXISTS lets it run on every
    /// start. The suite has one row per report and is removed with the template; evidence and
    /// baselines are keyed by report and version and are removed with that version.
    /// </summary>
    public static void Initialize(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var c = connection.CreateCommand(); c.Transaction = transaction;
        c.CommandText = """
            CREATE TABLE IF NOT EXISTS report_acceptance (
                report_id TEXT PRIMARY KEY NOT NULL REFERENCES report_templates(id) ON DELETE CASCADE,
                suite TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS report_acceptance_publications (
                report_id TEXT NOT NULL,
                version INTEGER NOT NULL,
                evidence TEXT NOT NULL,
                PRIMARY KEY(report_id, version),
                FOREIGN KEY(report_id, version) REFERENCES report_versions(report_id, number) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS report_acceptance_baselines (
                report_id TEXT NOT NULL,
                version INTEGER NOT NULL,
                baseline TEXT NOT NULL,
                PRIMARY KEY(report_id, version),
                FOREIGN KEY(report_id, version) REFERENCES report_versions(report_id, number) ON DELETE CASCADE
            );
            """;
        c.ExecuteNonQuery();
    }
    /// <summary>
    /// The LEFT JOIN separates two cases: a missing or foreign report returns no row, so
    /// ExecuteScalar gives null and KeyNotFoundException is thrown, while a report without a suite
    /// returns DBNull, which is not a string, so the result is null.
    /// </summary>
    public async Task<AcceptanceSuite> ReadAsync(Guid connectionId, Guid reportId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT a.suite
            FROM report_templates d LEFT JOIN report_acceptance a ON a.report_id = d.id
            WHERE d.connection_id = $connection AND d.id = $report
            """;
        Bind(command, connectionId, reportId);
        var result = await command.ExecuteScalarAsync(cancellation) ?? throw new KeyNotFoundException("Rapor bulunamadı.");
        return result is string suite ? JsonSerializer.Deserialize<AcceptanceSuite>(suite, Json) : null;
    }

    /// <summary>
    /// Rejects the whole array on any bad case: more than 12 cases, limits on names, parameters,
    /// rows, pages, subtotals and PDF snippets, or duplicate ids or names. Names are compared
    /// trimmed and case-insensitively, so "Ay" and " ay " collide. GrandTotal may carry at most two
    /// decimals: 10.005 rounds to 10.00, differs, and is rejected.
    /// </summary>
    internal static ReportAcceptanceCase[] NormalizeCases(ReportAcceptanceCase[] cases)
    {
        if (cases is null || cases.Length > 12 || cases.Any(item => item is null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.Name)
            || item.Name.Length > 100 || item.Parameters is null or { Count: > 50 } || item.Rows is < 0 or > 20000 || item.Pages is < 1 or > 2000
            || decimal.Round(item.GrandTotal, 2) != item.GrandTotal || item.OrderSubtotals is < 0 or > 5000 || item.CustomerSubtotals is < 0 or > 5000
            || item.OutputProfileId?.Length > 80 || item.PdfText?.Length > 20 || (item.PdfText is not null && item.PdfText.Any(text => string.IsNullOrWhiteSpace(text) || text.Length > 120))
            || item.Parameters.Any(pair => pair.Value.GetRawText().Length > 4096))
            || cases.Select(item => item.Id).Distinct().Count() != cases.Length
            || cases.Select(item => item.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != cases.Length)
            throw new InvalidDataException("En fazla 12 farklı kabul senaryosu ve geçerli sonuç beklentileri girin.");
        // Returns trimmed names and PDF snippets, with parameters rebuilt in ordinal key order and
        // an ordinal comparer.
        return cases.Select(item => item with
        {
            Name = item.Name.Trim(),
            Parameters = item.Parameters.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            PdfText = item.PdfText?.Select(value => value.Trim()).ToArray()
        }).ToArray();
    }

    /// <summary>
    /// Replaces the suite's cases. A null revision matches only when no suite exists yet.
    /// RequireDraftAsync gets null xml, so it only checks that the report exists under this
    /// connection.
    /// </summary>
    public async Task<AcceptanceSuite> ConfigureAsync(Guid connectionId, Guid reportId,
        Guid? revision, ReportAcceptanceCase[] cases, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        await RequireDraftAsync(connection, transaction, connectionId, reportId, null, cancellation);
        var old = await ReadAsync(connection, transaction, reportId, cancellation);
        if (old?.Revision != revision) throw new ReportAcceptanceConflict(Changed);
        var references = new Dictionary<Guid, AcceptanceFingerprint>();
        // A case keeps its approved reference only if the old suite had one for its id and the old
        // case with that id serializes to the same JSON. Renaming a case or changing any
        // expectation drops its reference.
        if (old is not null) foreach (var item in cases)
            if (old.References.TryGetValue(item.Id, out var reference)
                && old.Cases.Any(old => old.Id == item.Id
                    && JsonSerializer.Serialize(old, Json) == JsonSerializer.Serialize(item, Json)))
                references.Add(item.Id, reference);
        // Each save gets a new Revision and a null Run, so earlier runs can no longer be recorded
        // or approved against it. The import-pending flag survives only while some reference was
        // carried over.
        var suite = new AcceptanceSuite(Guid.NewGuid(), cases, references, null,
            old?.ImportedReferencePending == true && references.Count > 0);
        await WriteAsync(connection, transaction, reportId, suite, cancellation);
        await transaction.CommitAsync(cancellation);
        return suite;
    }

    /// <summary>
    /// Runs inside a package import transaction. The package's cases and references replace the
    /// suite, and the suite is marked pending whenever references arrived, so RequirePassAsync
    /// refuses to publish until they are approved here.
    /// </summary>
    internal static async Task ImportAsync(SqliteConnection connection,
        SqliteTransaction transaction, Guid reportId,
        PackageReportAcceptance acceptance, Guid? expectedRevision, CancellationToken cancellation)
    {
        var old = await ReadAsync(connection, transaction, reportId, cancellation);
        if (old?.Revision != expectedRevision)
            throw new PackageConflictException("Hedef kabul senaryoları değişti. Paketi yeniden açın.");
        await WriteAsync(connection, transaction, reportId, new(Guid.NewGuid(),
            acceptance.Cases, acceptance.References, null, acceptance.References.Count > 0), cancellation);
    }
    /// <summary>
    /// Attaches a finished run after checking that xml is the stored draft, the run's query digest
    /// matches the queries as they resolve now, and the revision is unchanged. Revision is kept, so
    /// a client's revision remains valid for another run.
    /// </summary>
    public async Task<AcceptanceSuite> RecordAsync(Guid connectionId, Guid reportId, Guid revision, string xml,
        AcceptanceRun run, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        await RequireDraftAsync(connection, transaction, connectionId, reportId, xml, cancellation);
        await RequireQueriesAsync(connection, transaction, connectionId, xml, run.Queries, cancellation);
        var suite = await ReadAsync(connection, transaction, reportId, cancellation);
        if (suite?.Revision != revision) throw new ReportAcceptanceConflict(Changed);
        suite = suite with { Run = run };
        await WriteAsync(connection, transaction, reportId, suite, cancellation);
        await transaction.CommitAsync(cancellation);
        return suite;
    }

    /// <summary>
    /// Approves the latest run as the new reference set. The run id must match the stored run, and
    /// the run's Draft must equal the revision of the given xml, which must also be the stored
    /// draft.
    /// </summary>
    public async Task<AcceptanceSuite> ApproveAsync(Guid connectionId, Guid reportId, Guid runId, string xml,
        string actor, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        await RequireDraftAsync(connection, transaction, connectionId, reportId, xml, cancellation);
        var suite = await ReadAsync(connection, transaction, reportId, cancellation);
        var run = suite?.Run;
        if (run is null || run.Id != runId || run.Draft != ReportTemplateStore.Revision(xml)) throw new ReportAcceptanceConflict(Changed);
        await RequireQueriesAsync(connection, transaction, connectionId, xml, run.Queries, cancellation);
        // An empty run, or any case with errors or without a fingerprint, cannot become a
        // reference.
        if (run.Cases.Length == 0 || run.Cases.Any(item => item.Errors.Length != 0 || item.Fingerprint is null))
            throw new ReportAcceptanceConflict("Beklenen sonuçlar sağlanmadan yeni referans onaylanamaz.");
        // References are rebuilt only from the run's cases, and a new Revision makes every client
        // that still holds the old one reload. The cases are marked as referenced with empty
        // change lists, because the run now is the reference.
        suite = suite with
        {
            Revision = Guid.NewGuid(),
            References = run.Cases.ToDictionary(item => item.Id, item => item.Fingerprint!),
            Run = run with
            {
                Cases = [.. run.Cases.Select(item => item with
                {
                    HasReference = true,
                    ChangedPages = [],
                    ChangedExcel = []
                })]
            },
            ImportedReferencePending = false
        };
        await WriteAsync(connection, transaction, reportId, suite, cancellation);
        // The audit entry is written in the same transaction, so it commits or rolls back together
        // with the approval.
        await OfficeRunStore.WriteAsync(connection, transaction, new(actor,
            "Kabul referansı onayı", reportId.ToString(), "PDF + Excel", null,
            DateTimeOffset.UtcNow, 0, 200), cancellation);
        await transaction.CommitAsync(cancellation);
        return suite;
    }

    /// <summary>
    /// Gate used during publication inside the caller's transaction. Null means the suite is
    /// missing or has no cases, so there is nothing to check. Otherwise each check throws in turn:
    /// the run must match the draft and the query snapshot, every case must pass, imported
    /// references must be approved, every fingerprint must have worksheet evidence, and the queries
    /// must still resolve to the run's digest.
    /// </summary>
    public static async Task<(AcceptancePublication Publication, AcceptanceVersionBaseline Baseline)?>
        RequirePassAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId,
            Guid reportId, string xml, string snapshot, CancellationToken cancellation)
    {
        var suite = await ReadAsync(connection, transaction, reportId, cancellation);
        if (suite is null || suite.Cases.Length == 0) return null;
        var run = suite.Run;
        if (run is null || run.Draft != ReportTemplateStore.Revision(xml)
            || run.Queries != ReportTemplateStore.Revision(snapshot)) throw new ReportAcceptanceConflict("Bu taslak ve sorgu sürümü için kabul senaryolarını çalıştırın.");
        if (!run.Passed)
        {
            var failed = run.Cases.First(item => !item.Passed);
            throw new ReportAcceptanceConflict($"'{failed.Name}' kabul senaryosu geçmedi. Sonuçları inceleyin.");
        }
        if (suite.ImportedReferencePending) throw new ReportAcceptanceConflict("Paketten gelen referansları hedef kurulumda onaylayın.");
        if (run.Cases.Any(item => item.Fingerprint?.WorkSheets is null))
            throw new ReportAcceptanceConflict("Excel hücre kanıtı için kabul senaryolarını yeniden çalıştırın.");
        await RequireQueriesAsync(connection, transaction, connectionId, xml, run.Queries, cancellation);
        // The first value is publication evidence built from the run. The second is the baseline
        // of the suite's cases with each case's fingerprint.
        return (new(run.Id, run.CheckedAt, run.Actor, run.Cases.Select(item => item.Name).ToArray(),
            suite.Revision, run.Draft, run.Queries),
            new(suite.Revision, suite.Cases, run.Cases.ToDictionary(item => item.Id, item => item.Fingerprint!)));
    }

    /// <summary>
    /// Attaches a baseline to the active published version afterwards. The version must still be
    /// active. If a baseline already exists, the method returns without committing and writes
    /// nothing.
    /// </summary>
    public async Task BindVersionAsync(Guid connectionId, Guid reportId, int expectedVersion, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        using var c = connection.CreateCommand();
        c.Transaction = transaction;
        c.CommandText = """
            SELECT v.xml, v.query_snapshot, b.version
            FROM report_templates d JOIN report_publications p ON p.report_id = d.id
            JOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version
            LEFT JOIN report_acceptance_baselines b ON b.report_id = v.report_id AND b.version = v.number
            WHERE d.connection_id = $connection AND d.id = $report AND p.active_version = $version
            """;
        Bind(c, connectionId, reportId);
        c.Parameters.AddWithValue("$version", expectedVersion);
        string xml;
        string queries;
        // The reader is closed in its own block before further commands run on the same
        // connection.
        await using (var r = await c.ExecuteReaderAsync(cancellation))
        {
            if (!await r.ReadAsync(cancellation)) throw new ReportAcceptanceConflict("Etkin yayın değişti. Sürümü yeniden açın.");
            // Column 2 comes from the LEFT JOIN on baselines and is not null only when this
            // version already has one.
            if (!r.IsDBNull(2)) return;
            xml = r.GetString(0);
            queries = r.GetString(1);
        }
        // The stored draft must still equal the published xml, and the suite must pass against it
        // and the version's query snapshot.
        await RequireDraftAsync(connection, transaction, connectionId, reportId, xml, cancellation);
        var unlock = await RequirePassAsync(connection, transaction, connectionId, reportId, xml, queries, cancellation)
            ?? throw new ReportAcceptanceConflict("Etkin sürümle eşleşen taslak için önce kabul senaryolarını onaylayın.");
        await WriteBaselineAsync(connection, transaction, reportId, expectedVersion, unlock.Baseline, cancellation);
        await transaction.CommitAsync(cancellation);
    }

    /// <summary>
    /// A plain INSERT, so a second baseline for the same report and version breaks the primary key
    /// and throws. The composite foreign key requires that the version row exists.
    /// </summary>
    public static async Task WriteBaselineAsync(SqliteConnection connection, SqliteTransaction transaction,
        Guid reportId, int version, AcceptanceVersionBaseline baseline, CancellationToken cancellation)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "INSERT INTO report_acceptance_baselines (report_id, version, baseline) VALUES ($report, $version, $baseline)";
        command.Parameters.AddWithValue("$report", reportId.ToString("N"));
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$baseline", JsonSerializer.Serialize(baseline, Json));
        await command.ExecuteNonQueryAsync(cancellation);
    }

    /// <summary>
    /// The join on report_templates restricts the lookup to the given connection, and null is
    /// returned when no baseline exists.
    /// </summary>
    public async Task<AcceptanceVersionBaseline> ReadBaselineAsync(Guid connectionId, Guid reportId, int version, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT b.baseline FROM report_acceptance_baselines b JOIN report_templates d ON d.id = b.report_id
            WHERE d.connection_id = $connection AND b.report_id = $report AND b.version = $version
            """;
        Bind(command, connectionId, reportId);
        command.Parameters.AddWithValue("$version", version);
        return await command.ExecuteScalarAsync(cancellation) is string baseline
            ? JsonSerializer.Deserialize<AcceptanceVersionBaseline>(baseline, Json) : null;
    }
    /// <summary>
    /// The digest is the template revision function applied to the resolved queries serialized with
    /// the shared options, so any change in design, columns or revisions changes it.
    /// </summary>
    public static string QueryDigest(IReadOnlyDictionary<string, PublishedQuery> queries)
        => ReportTemplateStore.Revision(JsonSerializer.Serialize(queries, Json));

    /// <summary>
    /// Resolves every query the report xml refers to as the data stands now and compares the digest
    /// with the expected one. Shared-dataset sources go through SharedDatasetStore, and the others
    /// are read as saved queries stamped with the connection's latest file revision. A missing
    /// saved query counts as a change.
    /// </summary>
    internal static async Task RequireQueriesAsync(SqliteConnection connection, SqliteTransaction transaction,
        Guid connectionId, string xml, string expected, CancellationToken cancellation)
    {
        var queries = new Dictionary<string, PublishedQuery>(StringComparer.Ordinal);
        var revision = await ConnectionStore.LatestFileRevisionAsync(connection, transaction, connectionId, cancellation);
        var definition = ReportXml.Read(xml);
        var shared = definition.DataSources.Where(source => source.SharedDataset is not null)
            .ToDictionary(source => source.Id, StringComparer.Ordinal);
        foreach (var (id, queryId) in ReportParameterLookups.QueryReferences(definition))
        {
            if (shared.TryGetValue(id, out var source))
                queries.Add(id, await SharedDatasetStore.ResolveAsync(connection, transaction,
                    connectionId, queryId, source.SharedDataset!, revision, cancellation));
            else
            {
                var query = await SavedQueryStore.ReadAsync(connection, transaction, connectionId, queryId, cancellation)
                    ?? throw new ReportAcceptanceConflict(Changed);
                queries.Add(id, new(query.Design, query.Columns, revision, query.Revision, null));
            }
        }
        if (QueryDigest(queries) != expected) throw new ReportAcceptanceConflict(Changed);
    }

    /// <summary>
    /// Does no connection check, so callers pair it with RequireDraftAsync or a suite lookup of
    /// their own. Returns null when no suite row exists.
    /// </summary>
    internal static async Task<AcceptanceSuite> ReadAsync(SqliteConnection connection,
        SqliteTransaction transaction, Guid reportId, CancellationToken cancellation)
    {
        using var c = connection.CreateCommand(); c.Transaction = transaction;
        c.CommandText = "SELECT suite FROM report_acceptance WHERE report_id = $report";
        c.Parameters.AddWithValue("$report", reportId.ToString("N"));
        return await c.ExecuteScalarAsync(cancellation) is string suite
            ? JsonSerializer.Deserialize<AcceptanceSuite>(suite, Json) : null;
    }

    /// <summary>
    /// Throws KeyNotFoundException when the report is not under this connection. A null xml skips
    /// the draft comparison.
    /// </summary>
    static async Task RequireDraftAsync(SqliteConnection connection, SqliteTransaction transaction,
        Guid connectionId, Guid reportId, string xml, CancellationToken cancellation)
    {
        using var c = connection.CreateCommand(); c.Transaction = transaction;
        c.CommandText = "SELECT xml FROM report_templates WHERE id = $report AND connection_id = $connection";
        Bind(c, connectionId, reportId);
        var current = await c.ExecuteScalarAsync(cancellation) as string
            ?? throw new KeyNotFoundException("Rapor bulunamadı.");
        if (xml is not null && xml != current) throw new ReportAcceptanceConflict(Changed);
    }

    /// <summary>
    /// Upsert, so there is at most one suite row per report and a write replaces the whole JSON
    /// document.
    /// </summary>
    static async Task WriteAsync(SqliteConnection connection, SqliteTransaction transaction,
        Guid reportId, AcceptanceSuite suite, CancellationToken cancellation)
    {
        using var c = connection.CreateCommand(); c.Transaction = transaction;
        c.CommandText = """
            INSERT INTO report_acceptance (report_id, suite) VALUES ($report, $suite)
            ON CONFLICT(report_id) DO UPDATE SET suite = excluded.suite
            """;
        c.Parameters.AddWithValue("$report", reportId.ToString("N"));
        c.Parameters.AddWithValue("$suite", JsonSerializer.Serialize(suite, Json));
        await c.ExecuteNonQueryAsync(cancellation);
    }

    /// <summary>
    /// Ids are stored as 32 hex digits without hyphens ("N"), and every query in this class binds
    /// them the same way.
    /// </summary>
    static void Bind(SqliteCommand command, Guid connectionId, Guid reportId)
    {
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$report", reportId.ToString("N"));
    }
}
