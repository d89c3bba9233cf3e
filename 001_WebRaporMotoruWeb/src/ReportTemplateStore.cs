/*
 * Keeps report templates as XML rows in a SQLite table, each scoped to a connection id, and lists,
 * reads, saves and imports them. Public methods each open their own connection, while the static
 * overloads take an open connection and an optional transaction so SavePackageAsync can run them
 * in one transaction with other stores' calls. Revision hashes template XML so a caller can tell
 * whether a draft changed between checking a package and importing it. Updates use optimistic
 * concurrency: a row is only rewritten while its stored xml still equals the expected text.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed class ReportTemplateStore(string path)
{
    /// <summary>
    /// Foreign keys are switched on for every connection, so connection_id must match a row in
    /// connections for an insert to pass. With pooling off, each open makes a new physical
    /// connection.
    /// </summary>
    private readonly string _storage = new SqliteConnectionStringBuilder
    {
        DataSource = path,
        ForeignKeys = true,
        Pooling = false
    }.ConnectionString;

    /// <summary>
    /// The uppercase hex SHA-256 of the UTF-8 bytes is always 64 characters. Any change to the
    /// text, whitespace included, gives a different revision.
    /// </summary>
    public static string Revision(string xml) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));

    /// <summary>
    /// Only creates the table when it is missing and never alters an existing one. Because title is
    /// NOCASE and unique per connection, "Sales" and "SALES" clash within the same connection.
    /// </summary>
    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS report_templates (
                id TEXT PRIMARY KEY NOT NULL,
                connection_id TEXT NOT NULL REFERENCES connections(id),
                title TEXT NOT NULL COLLATE NOCASE,
                xml TEXT NOT NULL,
                UNIQUE(connection_id, title)
            )
            """;
        command.ExecuteNonQuery();
    }

    public async Task<IReadOnlyList<ReportSummary>> ListAsync(
        Guid connectionId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        // ORDER BY title uses the column's NOCASE collation, so sorting ignores ASCII case.
        command.CommandText = "SELECT id, title FROM report_templates WHERE connection_id = $connection ORDER BY title";
        // Ids are stored in "N" form: 32 hex digits with no hyphens. Every lookup must format
        // Guids the same way to match.
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var reports = new List<ReportSummary>();
        while (await reader.ReadAsync(cancellation))
            reports.Add(new ReportSummary(Guid.Parse(reader.GetString(0)), reader.GetString(1)));
        return reports;
    }

    public async Task<string?> ReadAsync(Guid connectionId, Guid reportId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT xml FROM report_templates WHERE connection_id = $connection AND id = $id";
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$id", reportId.ToString("N"));
        // When no row matches, ExecuteScalarAsync gives null, so the caller gets null rather than
        // an error.
        return await command.ExecuteScalarAsync(cancellation) as string;
    }

    internal async Task<PackageDraft[]> ReferencingQueryAsync(
        Guid connectionId, Guid queryId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        // This is a plain substring search over the lowered XML, not a parse. Any template whose
        // text contains the query id anywhere is returned.
        command.CommandText = """
            SELECT id, title, xml FROM report_templates
            WHERE connection_id = $connection AND instr(lower(xml), $query) > 0 ORDER BY title
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        // The "D" form is hyphenated lowercase hex, which matches lower(xml) even if the XML
        // spells the id in uppercase.
        command.Parameters.AddWithValue("$query", queryId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var drafts = new List<PackageDraft>();
        while (await reader.ReadAsync(cancellation))
            drafts.Add(new PackageDraft(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2)));
        return drafts.ToArray();
    }

    /// <summary>
    /// Returns true only when exactly one row was written. An update whose row is missing, or whose
    /// xml no longer equals expectedXml, returns false. An insert that breaks a key or the title
    /// uniqueness throws a SqliteException.
    /// </summary>
    public async Task<bool> SaveAsync(
        Guid connectionId,
        Guid reportId,
        string title,
        string xml,
        bool update,
        CancellationToken cancellation,
        string? expectedXml = null)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        return await SaveAsync(connection, null, connectionId, reportId, title, xml,
            update, cancellation, expectedXml);
    }

    internal async Task<PackageSaveResult> SavePackageAsync(
        Guid connectionId,
        IReadOnlyList<PackageDraft> reports,
        IReadOnlyList<SavedQuery> newQueries,
        IReadOnlyList<PackageQueryGuard> existingQueries,
        ChartThemeLibraryPackage? themes,
        bool canAddThemes,
        string signingKeyId,
        string actor,
        CancellationToken cancellation,
        PackageDatasetPlan? datasets = null,
        string? packageHash = null,
        PackageChainAcceptance? chain = null,
        ComponentPackagePlan? components = null)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // Every step below uses this transaction. If anything throws before the commit, disposal
        // leaves it uncommitted and all writes are undone together.
        await using var transaction = connection.BeginTransaction();
        // The signing-key check runs before any other read or write.
        ReportPackageTrust.EnsureNotRevoked(connection, transaction, signingKeyId);
        // With latest true, the guard compares against the query's current state. Otherwise it
        // compares against the stored copy of the named revision.
        foreach (var (expected, latest) in existingQueries)
        {
            var current = latest
                ? await SavedQueryStore.ReadAsync(connection, transaction,
                    connectionId, expected.Id, cancellation)
                : await SavedQueryStore.ReadRevisionAsync(connection, transaction, connectionId,
                    expected.Id, expected.Revision, cancellation);
            // Both sides are compared as serialized JSON, so any differing serialized property, or
            // a missing query read as null, counts as a change.
            if (JsonSerializer.Serialize(current) != JsonSerializer.Serialize(expected))
                throw new PackageConflictException(
                    $"'{expected.Name}' sorgusu değişti. Paketi yeniden kontrol edin.");
        }
        // Only reports that carry an ExpectedTarget are checked. Each must still appear, via
        // Contains, in a fresh listing taken inside this transaction.
        var ownTargets = reports.Select(static report => report.ExpectedTarget)
            .OfType<PackageReportTarget>().ToArray();
        if (ownTargets.Length > 0)
        {
            var current = await ListPackageTargetsAsync(connection, transaction, connectionId, cancellation);
            if (ownTargets.Any(target => !current.Contains(target)))
                throw new PackageConflictException(
                    "Hedef taslak, kabul kaydı veya etkin yayın değişti. Paketi yeniden kontrol edin.");
        }
        if (datasets is not null)
            await SharedDatasetStore.ApplyPackageAsync(connection, transaction, connectionId,
                datasets, actor, cancellation);
        if (components is not null)
            await ReportComponentPackages.ApplyAsync(connection, transaction,
                components, cancellation);
        // With no theme package, the result reports zero counts and the theme store is not
        // touched.
        var themeImport = themes is null
            ? new ChartThemeLibraryImport(0, 0)
            : await ChartThemeLibraryStore.ImportAsync(connection, transaction,
                themes, canAddThemes, cancellation);
        // Passing update as false makes each new query an insert.
        foreach (var query in newQueries)
            await SavedQueryStore.SaveAsync(connection, transaction, connectionId,
                query, false, cancellation);
        foreach (var report in reports)
        {
            var expectedModel = ReportXml.Read(report.Xml);
            if (expectedModel.BaseTemplate is { } expectedBase)
                await BaseTemplateLibrary.VerifyKnownAsync(connection, transaction,
                    expectedBase, cancellation);
            // A null ExpectedRevision marks a new report, which is inserted. Otherwise the stored
            // XML is read and hashed. If the row is missing or its hash differs, the whole import
            // is rejected.
            var currentXml = report.ExpectedRevision is null ? null :
                await ReadAsync(connection, transaction, connectionId,
                    report.Id, cancellation);
            if (report.ExpectedRevision is not null &&
                (currentXml is null || Revision(currentXml) != report.ExpectedRevision))
                throw new PackageConflictException(
                    $"'{report.Title}' taslağı değişti. Paketi yeniden açın.");
            // currentXml is passed on as the expected text, so the UPDATE also checks it in SQL.
            await SaveAsync(connection, transaction, connectionId, report.Id, report.Title,
                report.Xml, report.ExpectedRevision is not null, cancellation, currentXml);
            if (report.Acceptance is { } acceptance)
                await ReportAcceptanceStore.ImportAsync(connection, transaction,
                    report.Id, acceptance, report.ExpectedAcceptanceRevision, cancellation);
        }
        // Without a chain, the publication is recorded alone and the chain revision stays null.
        // With a chain, the chain call returns both values.
        var (publicationRevision, chainRevision) = chain is null
            ? (await ReportPublicationStore.RecordPackageAsync(connection, transaction,
                connectionId, reports, cancellation, packageHash, signingKeyId,
                datasets is not null),
               (Guid?)null)
            : await ReportPublicationStore.RecordPackageChainAsync(connection, transaction,
                connectionId, reports, chain, packageHash, signingKeyId, cancellation);
        // If a chain is given, each report takes the code of the chain member with the same index.
        // Single throws unless exactly one member has that index. Without a chain, the code comes
        // from the expected target, if there is one.
        var audit = reports.Select((report, index) => new PackageAuditReport(
                report.Id, report.Title,
                chain?.Members.Single(member => member.ReportIndex == index).Code
                ?? report.ExpectedTarget?.Code,
                report.ExpectedTarget?.ActiveVersion,
                report.ExpectedTarget?.ActiveVersion)).ToArray();
        // The audit entry is written before the commit, so it is saved only if the import is
        // saved.
        await ReportPackageTrust.WriteAsync(connection, transaction, actor, "import", 201,
            signingKeyId, connectionId, publicationRevision, null, cancellation,
            packageHash, audit);
        await transaction.CommitAsync(cancellation);
        return new PackageSaveResult(themeImport, publicationRevision, chainRevision);
    }

    internal async Task<PackageReportTarget[]> ListPackageTargetsAsync(
        Guid connectionId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        return await ListPackageTargetsAsync(connection, null, connectionId, cancellation);
    }

    /// <summary>
    /// The LEFT JOINs keep templates that have no publication, acceptance or chain rows, leaving
    /// those columns null. COALESCE takes the publication code first and the package chain code
    /// second.
    /// </summary>
    private static async Task<PackageReportTarget[]> ListPackageTargetsAsync(
        SqliteConnection connection, SqliteTransaction? transaction,
        Guid connectionId, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT t.id, t.title, t.xml, p.active_version, json_extract(a.suite, '$.revision'), COALESCE(p.code, pc.code),
                json_extract(c.suite, '$.revision')
            FROM report_templates t LEFT JOIN report_publications p ON p.report_id = t.id
            LEFT JOIN report_acceptance a ON a.report_id = t.id
            LEFT JOIN report_chain_acceptance c ON c.report_id = t.id
            LEFT JOIN report_package_chain_codes pc ON pc.report_id = t.id
            WHERE t.connection_id = $connection ORDER BY t.title
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var reports = new List<PackageReportTarget>();
        while (await reader.ReadAsync(cancellation))
            reports.Add(new PackageReportTarget(Guid.Parse(reader.GetString(0)),
                reader.GetString(1), Revision(reader.GetString(2)),
                reader.IsDBNull(3) ? null : reader.GetInt32(3),
                reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4)),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6))));
        return reports.ToArray();
    }

    private static async Task<bool> SaveAsync(
        SqliteConnection connection, SqliteTransaction? transaction, Guid connectionId,
        Guid reportId, string title, string xml, bool update,
        CancellationToken cancellation, string? expectedXml = null)
    {
        // Component bindings in the XML are checked before anything is written.
        await ReportComponentLibrary.VerifyBindingsAsync(connection, transaction, xml, cancellation);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A null $expected skips the content check, so the update matches on connection and id
        // alone.
        command.CommandText = update
            ? "UPDATE report_templates SET title = $title, xml = $xml WHERE connection_id = $connection AND id = $id AND ($expected IS NULL OR xml = $expected)"
            : "INSERT INTO report_templates (id, connection_id, title, xml) VALUES ($id, $connection, $title, $xml)";
        command.Parameters.AddWithValue("$id", reportId.ToString("N"));
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$xml", xml);
        // $expected is bound only for updates. DBNull makes "$expected IS NULL" true when no
        // expected text is supplied.
        if (update) command.Parameters.AddWithValue("$expected", (object?)expectedXml ?? DBNull.Value);
        return await command.ExecuteNonQueryAsync(cancellation) == 1;
    }

    /// <summary>
    /// Same lookup as the public ReadAsync, but it runs on the caller's connection and transaction,
    /// so it sees that transaction's uncommitted writes.
    /// </summary>
    internal static async Task<string?> ReadAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        Guid scope,
        Guid id,
        CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT xml FROM report_templates WHERE connection_id = $connection AND id = $id";
        command.Parameters.AddWithValue("$connection", scope.ToString("N"));
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        return await command.ExecuteScalarAsync(cancellation) as string;
    }
}
