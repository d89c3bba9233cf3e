/*
 * Stores and serves published report versions in SQLite. Initialize creates the version,
 * publication, package-batch, chain-code, chain-acceptance and chart-theme-batch tables, and adds
 * columns that older databases lack, all in one transaction. PublishAsync checks that the caller's
 * draft XML, code and query snapshot still match what is stored, then writes a new numbered
 * version through WriteVersionAsync and makes it active. ActivateAsync moves the active pointer to
 * another version. The read methods return status, the active version, a design version and link
 * targets, each over its own connection opened from _storage.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    /// <summary>
    /// Runs table creation and column upgrades in one transaction, so a failure part way through
    /// leaves the schema unchanged.
    /// </summary>
    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS report_versions (
                report_id TEXT NOT NULL REFERENCES report_templates(id),
                number INTEGER NOT NULL,
                title TEXT NOT NULL,
                published_at TEXT NOT NULL,
                xml TEXT NOT NULL,
                query_snapshot TEXT NOT NULL,
                note TEXT NOT NULL DEFAULT '',
                PRIMARY KEY(report_id, number)
            );
            CREATE TABLE IF NOT EXISTS report_publications (
                report_id TEXT PRIMARY KEY NOT NULL REFERENCES report_templates(id),
                code TEXT NOT NULL COLLATE NOCASE UNIQUE,
                active_version INTEGER NOT NULL,
                FOREIGN KEY(report_id, active_version) REFERENCES report_versions(report_id, number)
            );
            CREATE TABLE IF NOT EXISTS report_package_batches (
                id TEXT PRIMARY KEY NOT NULL,
                connection_id TEXT NOT NULL REFERENCES connections(id),
                imported_at TEXT NOT NULL,
                published_at TEXT,
                rolled_back_at TEXT,
                reports TEXT NOT NULL,
                package_hash TEXT,
                signing_key_id TEXT,
                chain_root TEXT
            );
            CREATE TABLE IF NOT EXISTS report_package_chain_codes (
                code TEXT PRIMARY KEY COLLATE NOCASE,
                report_id TEXT NOT NULL UNIQUE REFERENCES report_templates(id) ON DELETE CASCADE,
                chain_root TEXT NOT NULL REFERENCES report_templates(id) ON DELETE CASCADE
            );
            CREATE TABLE IF NOT EXISTS report_chain_acceptance (
                report_id TEXT PRIMARY KEY NOT NULL REFERENCES report_templates(id) ON DELETE CASCADE,
                suite TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS chart_theme_batches (
                id TEXT PRIMARY KEY NOT NULL,
                theme_id TEXT NOT NULL REFERENCES chart_theme_library(id),
                theme_version INTEGER NOT NULL,
                published_at TEXT NOT NULL,
                reports TEXT NOT NULL,
                rolled_back_at TEXT,
                FOREIGN KEY(theme_id, theme_version) REFERENCES chart_theme_versions(theme_id, number)
            );
            """;
        command.ExecuteNonQuery();
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('report_versions') WHERE name = 'note'";
        if ((long)command.ExecuteScalar()! == 0)
        {
            command.CommandText = "ALTER TABLE report_versions ADD COLUMN note TEXT NOT NULL DEFAULT ''";
            command.ExecuteNonQuery();
        }
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('report_package_batches') WHERE name = 'package_hash'";
        if ((long)command.ExecuteScalar()! == 0)
        {
            // Both columns are added in one command, and the check looks for package_hash alone.
            command.CommandText = "ALTER TABLE report_package_batches ADD COLUMN package_hash TEXT; ALTER TABLE report_package_batches ADD COLUMN signing_key_id TEXT;";
            command.ExecuteNonQuery();
        }
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('report_package_batches') WHERE name = 'chain_root'";
        if ((long)command.ExecuteScalar()! == 0)
        {
            command.CommandText = "ALTER TABLE report_package_batches ADD COLUMN chain_root TEXT";
            command.ExecuteNonQuery();
        }
        // The acceptance stores set up their tables inside the same transaction, so nothing is
        // committed unless every step succeeds.
        ReportAcceptanceStore.Initialize(connection, transaction);
        ReportAcceptanceOperationsStore.Initialize(connection, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Returns null when the report does not exist under that connection. It returns an empty
    /// status when the report exists but has no publication row. Otherwise it returns every
    /// version, newest first, with the code and active number.
    /// </summary>
    public async Task<PublicationStatus?> ReadStatusAsync(Guid connectionId, Guid reportId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        // The LEFT JOINs still yield one row for an existing template that has no publication or
        // versions, which lets the two cases be told apart.
        command.CommandText = """
            SELECT p.code, p.active_version, v.number, v.title, v.published_at, v.note, a.evidence
            FROM report_templates AS d
            LEFT JOIN report_publications AS p ON p.report_id = d.id
            LEFT JOIN report_versions AS v ON v.report_id = d.id
            LEFT JOIN report_acceptance_publications AS a ON a.report_id = v.report_id AND a.version = v.number
            WHERE d.id = $report AND d.connection_id = $connection
            ORDER BY v.number DESC
            """;
        SetScope(command, connectionId, reportId);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation)) return null;
        // A null p.code means no publication row exists, so the version columns are not read.
        if (reader.IsDBNull(0)) return new PublicationStatus(null, null, []);
        var code = reader.GetString(0);
        var active = reader.GetInt32(1);
        var versions = new List<ReportVersion>();
        // The first row has already been consumed by the check above. A do-while keeps it, where a
        // plain while would drop the newest version.
        do
        {
            versions.Add(new ReportVersion(
                reader.GetInt32(2),
                reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), System.Globalization.CultureInfo.InvariantCulture),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<AcceptancePublication>(reader.GetString(6), Json)));
        } while (await reader.ReadAsync(cancellation));
        return new PublicationStatus(code, active, versions);
    }

    public async Task<PublishResult> PublishAsync(
        Guid connectionId,
        Guid reportId,
        string code,
        string xml,
        string title,
        object query,
        CancellationToken cancellation,
        bool forceNewVersion = false,
        string note = "",
        string? actor = null)
    {
        // The snapshot is compared as text with the stored one. A query that serialises
        // differently therefore counts as a change.
        var snapshot = JsonSerializer.Serialize(query, Json);
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // The subquery yields the next version number. With versions 1 to 3 it gives 4, and
            // with none it gives 0 + 1 = 1. Reading inside the write transaction keeps this number
            // and the checks consistent with the insert.
            read.CommandText = """
            SELECT d.xml, p.code, active.xml, active.query_snapshot,
                (SELECT COALESCE(MAX(number), 0) + 1 FROM report_versions WHERE report_id = d.id)
            FROM report_templates AS d
            LEFT JOIN report_publications AS p ON p.report_id = d.id
            LEFT JOIN report_versions AS active ON active.report_id = d.id AND active.number = p.active_version
            WHERE d.id = $report AND d.connection_id = $connection
            """;
            SetScope(read, connectionId, reportId);
            int version;
            await using (var reader = await read.ExecuteReaderAsync(cancellation))
            {
                // No row means the report is absent or belongs to another connection.
                if (!await reader.ReadAsync(cancellation)) return PublishResult.Missing;
                // Only the exact stored draft can be published. Any ordinal difference from the
                // caller's XML means the draft was saved again meanwhile.
                if (!string.Equals(reader.GetString(0), xml, StringComparison.Ordinal))
                    return PublishResult.DraftChanged;
                // Once a publication exists its code is fixed. A different code is rejected
                // instead of being renamed.
                if (!reader.IsDBNull(1))
                {
                    if (!string.Equals(reader.GetString(1), code, StringComparison.Ordinal))
                        return PublishResult.CodeChanged;
                    // Identical XML and snapshot to the active version give Unchanged, unless
                    // forceNewVersion asks for a new number anyway.
                    if (!forceNewVersion && reader.GetString(2) == xml && reader.GetString(3) == snapshot)
                        return PublishResult.Unchanged;
                }
                version = reader.GetInt32(4);
            }
            await RequirePackageChainCodesAsync(connection, transaction, reportId, code, cancellation);
            // Revision checks apply only when the query object is the captured dictionary. Other
            // shapes skip them.
            if (query is IReadOnlyDictionary<string, PublishedQuery> captured)
            {
                foreach (var (id, queryId) in ReportParameterLookups.QueryReferences(ReportXml.Read(xml)))
                {
                    // An entry is checked only when it has a QueryRevision and no Dataset. A saved
                    // query that no longer exists reads as a null revision, which never equals
                    // expected, so the result is DraftChanged.
                    if (captured.GetValueOrDefault(id) is { QueryRevision: { } expected, Dataset: null } &&
                        (await SavedQueryStore.ReadAsync(connection, transaction, connectionId, queryId, cancellation))?.Revision != expected)
                    {
                        // A versioned XML/query write must check its snapshot in the same transaction as the persisted XML. Otherwise
                        // a save/publish race can pair the old query with new XML and create an impossible historical version.
                        return PublishResult.DraftChanged;
                    }
                }
                // The file revision is taken from the first captured entry only and must equal the
                // connection's latest file revision.
                if (captured.Values.FirstOrDefault() is { FileRevision: { } capturedRevision } &&
                    capturedRevision != await ConnectionStore.LatestFileRevisionAsync(connection, transaction, connectionId, cancellation))
                {
                    return PublishResult.DraftChanged;
                }
            }
            var now = DateTimeOffset.UtcNow;
            // The pending version is passed in before it is inserted, so chain validation sees the
            // state this publish would create.
            await RequireValidChainsAsync(connection, transaction, [code], cancellation, [new(reportId, code, title, version, xml, snapshot, false)]);
            await WriteVersionAsync(connection, transaction, connectionId, reportId, code, version, title, xml, snapshot, note, now, cancellation);
            // The audit row is written in the same transaction and only when an actor is supplied.
            if (actor is not null)
                await OfficeRunStore.WriteAsync(connection, transaction, new OfficeRun(actor, "Yayın", code, "—", version, now, 0, 200), cancellation);
            // Any return or exception before this point disposes the transaction without
            // committing, which rolls back everything above.
            await transaction.CommitAsync(cancellation);
            return PublishResult.Published;
        }
    }

    /// <summary>
    /// Binding verification and the acceptance lookup run before any insert. A throw from either
    /// leaves nothing written. A reviewedComponent supplied by the caller replaces the
    /// RequirePassAsync lookup. requireAcceptance turns a missing pass into a
    /// ReportAcceptanceConflict, while without it the version is written with no evidence. The
    /// (report_id, number) primary key makes a reused version number fail.
    /// </summary>
    private static async Task WriteVersionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid connectionId,
        Guid reportId,
        string code,
        int version,
        string title,
        string xml,
        string snapshot,
        string note,
        DateTimeOffset now,
        CancellationToken cancellation,
        bool requireAcceptance = false,
        (AcceptancePublication Publication, AcceptanceVersionBaseline Baseline)? reviewedComponent = null)
    {
        await ReportComponentLibrary.VerifyBindingsAsync(connection, transaction, xml, cancellation);
        var acceptance = reviewedComponent ?? await ReportAcceptanceStore.RequirePassAsync(connection, transaction, connectionId, reportId, xml, snapshot, cancellation);
        if (requireAcceptance && acceptance is null) throw new ReportAcceptanceConflict($"'{title}' raporunun kabul senaryolarını çalıştırıp onaylayın.");
        await using var write = connection.CreateCommand();
        write.Transaction = transaction;
        // The upsert makes the new version active. On conflict only active_version changes, so an
        // existing code stays as first stored.
        write.CommandText = """
            INSERT INTO report_versions (report_id, number, title, published_at, xml, query_snapshot, note)
            VALUES ($report, $version, $title, $published, $xml, $query, $note);
            INSERT INTO report_publications (report_id, code, active_version)
            VALUES ($report, $code, $version)
            ON CONFLICT(report_id) DO UPDATE SET active_version = excluded.active_version;
            """;
        write.Parameters.AddWithValue("$report", reportId.ToString("N"));
        write.Parameters.AddWithValue("$version", version);
        write.Parameters.AddWithValue("$title", title);
        // The round-trip "O" format, written with the invariant culture, is what ReadStatusAsync
        // parses back with DateTimeOffset.Parse.
        write.Parameters.AddWithValue("$published", now.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        write.Parameters.AddWithValue("$xml", xml);
        write.Parameters.AddWithValue("$query", snapshot);
        write.Parameters.AddWithValue("$note", note);
        write.Parameters.AddWithValue("$code", code);
        await write.ExecuteNonQueryAsync(cancellation);
        // The command is reused, so $report and $version stay bound and only $evidence is added.
        if (acceptance is { } checkedPublication)
        {
            write.CommandText = "INSERT INTO report_acceptance_publications (report_id, version, evidence) VALUES ($report, $version, $evidence)";
            write.Parameters.AddWithValue("$evidence", JsonSerializer.Serialize(checkedPublication.Publication, Json));
            await write.ExecuteNonQueryAsync(cancellation);
            await ReportAcceptanceStore.WriteBaselineAsync(connection, transaction, reportId, version, checkedPublication.Baseline, cancellation);
        }
    }

    /// <summary>
    /// Returns false when nothing was updated. That happens when the report is not under this
    /// connection, was never published, or has no such version number.
    /// </summary>
    public async Task<bool> ActivateAsync(Guid connectionId, Guid reportId, int version, CancellationToken cancellation, string? actor = null)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // RETURNING code gives no value when no row matched, so ExecuteScalarAsync does not return
        // a string.
        command.CommandText = """
            UPDATE report_publications SET active_version = $version
            WHERE report_id = $report
              AND EXISTS (SELECT 1 FROM report_templates WHERE id = $report AND connection_id = $connection)
              AND EXISTS (SELECT 1 FROM report_versions WHERE report_id = $report AND number = $version)
            RETURNING code
            """;
        SetScope(command, connectionId, reportId);
        command.Parameters.AddWithValue("$version", version);
        if (await command.ExecuteScalarAsync(cancellation) is not string code) return false;
        // Chain validation runs after the update in the same transaction, so it sees the new
        // active version. A throw prevents the commit.
        await RequireValidChainsAsync(connection, transaction, [code], cancellation);
        if (actor is not null) await OfficeRunStore.WriteAsync(connection, transaction, new OfficeRun(actor, "Sürüm etkinleştirme", code, "—", version, DateTimeOffset.UtcNow, 0, 200), cancellation);
        await transaction.CommitAsync(cancellation);
        return true;
    }

    /// <summary>
    /// Lists active versions across every connection, because the query has no connection filter.
    /// Ordering is by title, then code.
    /// </summary>
    internal async Task<IReadOnlyList<ReportLinkTarget>> ReportLinkTargetsAsync(CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT p.code, v.title, v.number, v.xml
            FROM report_publications AS p
            JOIN report_versions AS v ON v.report_id = p.report_id AND v.number = p.active_version
            ORDER BY v.title, p.code
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var targets = new List<ReportLinkTarget>();
        while (await reader.ReadAsync(cancellation))
        {
            // Link parameters come from the active version's XML, not from the draft. A missing
            // label falls back to the name.
            var parameters = ReportLinks.LinkParameters(ReportXml.Read(reader.GetString(3)))
                .Select(parameter => new ReportLinkParameter(parameter.Name, parameter.Label ?? parameter.Name, parameter.Type))
                .ToArray();
            // Only reports with at least one integer link parameter, which ReportLinks.Matches
            // needs as the primary one, are offered as link targets.
            if (parameters.Any(parameter => parameter.Type == ReportValueType.Number))
                targets.Add(new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), parameters));
        }
        return targets;
    }

    /// <summary>
    /// Looks up the active version by publication code only.
    /// </summary>
    public Task<PublishedReport?> ReadActiveAsync(string code, CancellationToken cancellation) =>
        ReadActiveAsync(code, null, null, cancellation);

    /// <summary>
    /// Looks up the active version by report within a connection.
    /// </summary>
    public Task<PublishedReport?> ReadActiveAsync(Guid connectionId, Guid reportId, CancellationToken cancellation) =>
        ReadActiveAsync(null, connectionId, reportId, cancellation);

    /// <summary>
    /// A null version selects the active one through COALESCE. The result is null when the report
    /// is unpublished, belongs to another connection, or lacks that number.
    /// </summary>
    internal async Task<(int Version, string Xml)?> ReadDesignVersionAsync(Guid connectionId, Guid reportId, int? version, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT v.number, v.xml
            FROM report_publications AS p
            JOIN report_templates AS d ON d.id = p.report_id
            JOIN report_versions AS v ON v.report_id = d.id AND v.number = COALESCE($version, p.active_version)
            WHERE d.id = $report AND d.connection_id = $connection
            """;
        SetScope(command, connectionId, reportId);
        // A null version is bound as DBNull so COALESCE can fall back to p.active_version.
        command.Parameters.AddWithValue("$version", (object?)version ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        return await reader.ReadAsync(cancellation) ? (reader.GetInt32(0), reader.GetString(1)) : null;
    }

    /// <summary>
    /// Only one key is supplied and the other parameters are bound to NULL. A comparison with NULL
    /// is never true, so only the supplied key can match. The code comparison uses the column's
    /// NOCASE collation, so "ABC" finds a publication stored as "abc".
    /// </summary>
    private async Task<PublishedReport?> ReadActiveAsync(string? code, Guid? connectionId, Guid? reportId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT d.connection_id, v.number, v.xml, v.query_snapshot
            FROM report_publications AS p
            JOIN report_versions AS v ON v.report_id = p.report_id AND v.number = p.active_version
            JOIN report_templates AS d ON d.id = p.report_id
            WHERE p.code = $code OR (d.id = $report AND d.connection_id = $connection)
            """;
        command.Parameters.AddWithValue("$code", code ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$report", reportId?.ToString("N") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$connection", connectionId?.ToString("N") ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        // Only the first row is read. The snapshot is returned as a JsonElement and the stored
        // connection id is parsed back into a Guid.
        return await reader.ReadAsync(cancellation)
            ? new(Guid.Parse(reader.GetString(0)), reader.GetInt32(1), reader.GetString(2), JsonSerializer.Deserialize<JsonElement>(reader.GetString(3), Json))
            : null;
    }

    /// <summary>
    /// Ids are bound as 32 hex digits without hyphens ("N" format), the same form WriteVersionAsync
    /// writes for report ids.
    /// </summary>
    private static void SetScope(SqliteCommand command, Guid connectionId, Guid reportId)
    {
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$report", reportId.ToString("N"));
    }
}
