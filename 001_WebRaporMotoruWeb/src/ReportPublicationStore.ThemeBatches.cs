/*
 * Keeps report chain publications and shared chart theme rollouts consistent inside SQLite
 * transactions. Chain checks load the active version of every published report into a
 * case-insensitive catalog keyed by code, overlay the candidate publications, and throw
 * ReportChainConflict when the stored graph moved since preview, reaches outside the selected
 * batch, or yields error findings from ReportChains.Check. Theme preview finds templates whose
 * draft or active XML mentions the theme id and lists the versions of the matching palettes that
 * charts reference. Publishing rewrites the changed palettes in each report's active XML as a new
 * version and records the batch as JSON. Rollback restores each member's previous active version
 * and stamps the batch.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>Stores immutable report versions and one-step rollback moves.</summary>
internal sealed partial class ReportPublicationStore
{
    /// <summary>
    /// Runs two checks in order. First, the reports in the batch with FromVersion above zero must
    /// be exactly the stored chain around root, and each member's code must still map to the same
    /// report at FromVersion; a code missing from the catalog is accepted only with FromVersion 0.
    /// For example, a member with FromVersion 3 whose code is active at version 4 raises a
    /// conflict. Second, the candidates are overlaid and checked for links outside the batch.
    /// </summary>
    private static async Task RequireSameChainAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PackagePublicationBatch batch,
        Guid root,
        ChainPublication[] candidates,
        CancellationToken cancellation)
    {
        var catalog = await ReadChainCatalogAsync(connection, transaction, cancellation);
        var expected = batch.Reports.Select(member => member.ReportId).ToHashSet();
        var expectedRoot = batch.Reports.Where(member => member.FromVersion > 0)
            .Select(member => member.ReportId).ToHashSet();
        if (!expectedRoot.SetEquals(ChainMembers(catalog, root).Select(member => member.ReportId))
            || batch.Reports.Any(member => catalog.GetValueOrDefault(member.Code) is { } current
                ? current.ReportId != member.ReportId || current.Version != member.FromVersion
                : member.FromVersion > 0))
        {
            throw new ReportChainConflict("Etkin rapor zinciri değişti. Önizlemeyi yeniden hazırlayın.");
        }

        // Overlaying by code lets the second check see the chain as it would look after
        // publication, not as it is stored.
        foreach (var candidate in candidates)
            catalog[candidate.Code] = candidate;

        // This uses expected, which holds every batch member, including members not yet published,
        // so a chain may include new reports from the batch but no other report.
        if (candidates.Any(candidate => ChainMembers(catalog, candidate.ReportId)
            .Any(member => !expected.Contains(member.ReportId))))
        {
            throw new ReportChainConflict("Taslak zinciri seçili yayın grubunun dışında bir rapora bağlıyor.");
        }
    }

    private static ChainPublication[] ChainMembers(
        Dictionary<string, ChainPublication> catalog, Guid root)
    {
        // Yields an empty chain when root has no active publication; SingleOrDefault throws if two
        // codes carry the same report id.
        var entry = catalog.Values.SingleOrDefault(member => member.ReportId == root);
        // Codes from RelatedCodes that have no catalog entry are dropped, and ordinal sorting
        // keeps the member order stable for the set comparison.
        return entry == null ? [] : ReportChains.RelatedCodes(catalog, [entry.Code])
            .Where(catalog.ContainsKey)
            .Select(code => catalog[code])
            .OrderBy(member => member.Code, StringComparer.Ordinal)
            .ToArray();
    }

    private static async Task RequireValidChainsAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string[] codes, CancellationToken cancellation,
        ChainPublication[]? candidates = null)
    {
        var catalog = await ReadChainCatalogAsync(connection, transaction, cancellation);
        // Package publication must validate the complete active package graph,
        // including external roots, without publishing those roots themselves.
        foreach (var candidate in candidates ?? [])
            catalog[candidate.Code] = candidate;
        // Only findings with severity "error" block the write; repeated messages are collapsed and
        // joined with spaces into one exception message.
        var messages = ReportChains.Check(catalog, codes)
            .Findings.Where(finding => finding.Severity == "error")
            .Select(finding => finding.Message)
            .Distinct()
            .ToArray();
        if (messages.Length != 0) throw new ReportChainConflict(string.Join(" ", messages));
    }

    /// <summary>
    /// Builds one entry per published code from its active version row; the last constructor
    /// argument is false for every row. Dictionary.Add throws if two stored codes differ only by
    /// letter case.
    /// </summary>
    private static async Task<Dictionary<string, ChainPublication>> ReadChainCatalogAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT p.code, v.title, v.number, v.xml, v.query_snapshot, p.report_id
            FROM report_publications AS p
            JOIN report_versions AS v ON v.report_id = p.report_id AND v.number = p.active_version
            ORDER BY p.code
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var catalog = new Dictionary<string, ChainPublication>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellation))
        {
            var code = reader.GetString(0);
            catalog.Add(code, new ChainPublication(
                Guid.Parse(reader.GetString(5)), code, reader.GetString(1), reader.GetInt32(2),
                reader.GetString(3), reader.GetString(4), false));
        }
        return catalog;
    }

    /// <summary>
    /// Reads the report rows and the batch history inside one deferred transaction, which opens no
    /// write lock.
    /// </summary>
    public async Task<ThemeUsagePreview> PreviewThemeAsync(
        Guid theme, ChartThemeVersion version, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var rows = await ReadThemeReportsAsync(connection, transaction, theme, cancellation);
        var usages = new List<ThemeUsage>();
        foreach (var row in rows)
        {
            var draftThemes = UsedThemes(ReportXml.Read(row.Draft), theme);
            var publishedThemes = row.Published == null
                ? []
                : UsedThemes(ReportXml.Read(row.Published), theme);
            // Rows that matched the raw text search but have no chart referencing a palette from
            // this theme are left out.
            if (draftThemes.Length == 0 && publishedThemes.Length == 0) continue;
            // A next version is proposed only when a published palette differs from the target
            // version; draft-only usage gets null.
            usages.Add(new ThemeUsage(
                row.Id, row.Title, row.Connection, row.Code, row.ActiveVersion,
                Versions(draftThemes), Versions(publishedThemes),
                publishedThemes.Any(palette => Changed(palette, version)) ? row.NextVersion : null));
        }
        var batches = await ReadThemeBatchesAsync(connection, transaction, theme, null, cancellation);
        return new ThemeUsagePreview(usages.ToArray(), batches);
    }

    /// <summary>
    /// The non-deferred transaction takes the write lock before reading. Each change must match the
    /// fresh state: the report is published with a code, its active version equals FromVersion, and
    /// its next version equals ToVersion. For example, a change 4→5 fails if another publication
    /// already made version 5. Any throw leaves the transaction uncommitted, so the whole batch is
    /// discarded.
    /// </summary>
    public async Task<ThemeBatch> PublishThemeAsync(
        Guid theme, ChartThemeVersion version,
        IReadOnlyList<ThemePublicationChange> changes, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(deferred: false);
        var rows = await ReadThemeReportsAsync(connection, transaction, theme, cancellation);
        var byId = rows.ToDictionary(row => row.Id);
        var publishedAt = DateTimeOffset.UtcNow;
        var members = new List<ThemeBatchReport>();
        foreach (var change in changes)
        {
            if (!byId.TryGetValue(change.ReportId, out var row) || row.Published == null
                || row.Code == null || row.ActiveVersion != change.FromVersion
                || row.NextVersion != change.ToVersion)
                throw new ThemeBatchConflictException();
            var original = ReportXml.Read(row.Published);
            var affectedIds = UsedThemes(original, theme)
                .Where(palette => Changed(palette, version))
                .Select(palette => palette.Id)
                .ToHashSet();
            // A report whose published palettes already match the target version is rejected
            // instead of being republished unchanged.
            if (affectedIds.Count == 0) throw new ThemeBatchConflictException();
            // Only the affected palettes take the new colors and library version; all other
            // palettes keep their values.
            var updated = original with
            {
                ChartThemes = original.ChartThemes
                    .Select(palette => affectedIds.Contains(palette.Id)
                        ? palette with { Colors = version.Colors, LibraryVersion = version.Number }
                        : palette).ToArray()
            };
            try
            {
                // The new version is built from the published XML, not the draft, and reuses the
                // active title and query snapshot.
                await WriteVersionAsync(connection, transaction, row.ConnectionId, row.Id, row.Code,
                    change.ToVersion, row.PublishedTitle!, ReportXml.Write(updated), row.QuerySnapshot!,
                    $"Ortak tema v{version.Number} toplu yayını", publishedAt, cancellation);
            }
            catch (ReportAcceptanceConflict exception)
            {
                // Rethrown with the report title prefixed, so the message names the failing
                // report; nothing in the batch has been committed.
                throw new ReportAcceptanceConflict(
                    $"'{row.Title}': {exception.Message} Tasarımda hedef temayla kaydedilen taslağı denetleyin.");
            }
            members.Add(new ThemeBatchReport(
                row.Id, row.Title, row.Code, change.FromVersion, change.ToVersion));
        }
        // The batch row stores its members as JSON with the same Json options that
        // ReadThemeBatchesAsync uses to read them back.
        var batch = new ThemeBatch(Guid.NewGuid(), version.Number, publishedAt, members.ToArray());
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO chart_theme_batches (id, theme_id, theme_version, published_at, reports)
            VALUES ($batch, $theme, $version, $at, $reports)
            """;
        insert.Parameters.AddWithValue("$batch", batch.Id.ToString("N"));
        insert.Parameters.AddWithValue("$theme", theme.ToString("N"));
        insert.Parameters.AddWithValue("$version", version.Number);
        // The round-trip "O" format lets DateTimeOffset.Parse restore the exact instant and
        // offset.
        insert.Parameters.AddWithValue("$at", publishedAt.ToString("O", CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue(
            "$reports", JsonSerializer.Serialize(batch.Reports, Json));
        await insert.ExecuteNonQueryAsync(cancellation);
        await transaction.CommitAsync(cancellation);
        return batch;
    }

    /// <summary>
    /// Returns null when the batch does not exist for this theme. An already rolled-back batch is
    /// returned unchanged, so repeating the call changes nothing.
    /// </summary>
    public async Task<ThemeBatch?> RollbackThemeAsync(
        Guid theme, Guid batchId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(deferred: false);
        var batch = (await ReadThemeBatchesAsync(
            connection, transaction, theme, batchId, cancellation)).SingleOrDefault();
        if (batch == null) return null;
        if (batch.RolledBackAt != null) return batch;
        await using var activate = connection.CreateCommand();
        activate.Transaction = transaction;
        activate.CommandText = """
            UPDATE report_publications SET active_version = $previous
            WHERE report_id = $report AND active_version = $published
            """;
        // One command is reused for all members by resetting its parameter values each time.
        var report = activate.Parameters.Add("$report", SqliteType.Text);
        var previous = activate.Parameters.Add("$previous", SqliteType.Integer);
        var published = activate.Parameters.Add("$published", SqliteType.Integer);
        foreach (var member in batch.Reports)
        {
            report.Value = member.ReportId.ToString("N");
            previous.Value = member.FromVersion;
            published.Value = member.ToVersion;
            // The update matches only while the report still shows the version this batch
            // published. For example, a member 3→4 whose active version is now 5 affects zero
            // rows, and the whole rollback aborts.
            if (await activate.ExecuteNonQueryAsync(cancellation) != 1)
                throw new ThemeBatchConflictException();
        }
        var now = DateTimeOffset.UtcNow;
        await using var finish = connection.CreateCommand();
        finish.Transaction = transaction;
        finish.CommandText = "UPDATE chart_theme_batches SET rolled_back_at = $at WHERE id = $batch";
        finish.Parameters.AddWithValue("$at", now.ToString("O", CultureInfo.InvariantCulture));
        finish.Parameters.AddWithValue("$batch", batch.Id.ToString("N"));
        await finish.ExecuteNonQueryAsync(cancellation);
        await transaction.CommitAsync(cancellation);
        // Returns the loaded batch with the new timestamp instead of reading it again.
        return batch with { RolledBackAt = now };
    }

    /// <summary>
    /// LEFT JOINs keep templates that were never published, with null code, active version,
    /// published XML, title and snapshot. Column 7 is the highest stored version number plus one,
    /// or 1 when none exists. For example, versions 1 to 4 give 5.
    /// </summary>
    private static async Task<ThemeReport[]> ReadThemeReportsAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        Guid theme, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT d.id, d.title, c.name, d.xml, p.code, p.active_version, active.xml,
                (SELECT COALESCE(MAX(number), 0) + 1 FROM report_versions WHERE report_id = d.id),
                d.connection_id, active.title, active.query_snapshot
            FROM report_templates AS d
            JOIN connections AS c ON c.id = d.connection_id
            LEFT JOIN report_publications AS p ON p.report_id = d.id
            LEFT JOIN report_versions AS active ON active.report_id = p.report_id AND active.number = p.active_version
            WHERE instr(lower(d.xml), $theme) > 0 OR instr(lower(active.xml), $theme) > 0
            ORDER BY d.title, c.name, d.id
            """;
        // The lower-case hyphenated form is searched in the lower-cased XML, so this is only a
        // coarse text filter; UsedThemes confirms real references.
        command.Parameters.AddWithValue("$theme", theme.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var rows = new List<ThemeReport>();
        while (await reader.ReadAsync(cancellation))
        {
            rows.Add(new ThemeReport(
                Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetInt32(7), Guid.Parse(reader.GetString(8)),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10)));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// A null batch id returns every batch of the theme, newest first, with id breaking ties.
    /// </summary>
    private static async Task<ThemeBatch[]> ReadThemeBatchesAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        Guid theme, Guid? batch, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT id, theme_version, published_at, reports, rolled_back_at
            FROM chart_theme_batches
            WHERE theme_id = $theme AND ($batch IS NULL OR id = $batch)
            ORDER BY published_at DESC, id
            """;
        command.Parameters.AddWithValue("$theme", theme.ToString("N"));
        // DBNull makes "$batch IS NULL" true, which disables the id filter.
        command.Parameters.AddWithValue("$batch", batch?.ToString("N") ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var batches = new List<ThemeBatch>();
        while (await reader.ReadAsync(cancellation))
        {
            batches.Add(new ThemeBatch(
                Guid.Parse(reader.GetString(0)),
                reader.GetInt32(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                JsonSerializer.Deserialize<ThemeBatchReport[]>(reader.GetString(3), Json)!,
                reader.IsDBNull(4)
                    ? null
                    : DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture)));
        }
        return batches.ToArray();
    }

    /// <summary>
    /// Collects the CustomThemeId of every chart on the main, additional and subreport pages. It
    /// keeps only the palettes that belong to this library theme and that at least one chart
    /// references.
    /// </summary>
    private static ReportChartThemeDefinition[] UsedThemes(ReportDefinition report, Guid theme)
    {
        var references = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .SelectMany(page => page.Bands).SelectMany(band => band.Objects)
            .OfType<ReportChartObject>().Select(chart => chart.CustomThemeId)
            .ToHashSet(StringComparer.Ordinal);
        return report.ChartThemes.Where(palette =>
            palette.LibraryThemeId == theme && references.Contains(palette.Id)).ToArray();
    }

    /// <summary>
    /// Reduces the palettes to distinct library versions in ascending order; for example 3, 1, 3
    /// gives [1, 3].
    /// </summary>
    private static int[] Versions(ReportChartThemeDefinition[] themes) =>
        themes.Select(theme => theme.LibraryVersion!.Value).Distinct().Order().ToArray();

    /// <summary>
    /// A palette counts as changed when its library version differs or its colors differ in count
    /// or order. Colors are compared ignoring case, so "#FFAA00" equals "#ffaa00".
    /// </summary>
    private static bool Changed(ReportChartThemeDefinition palette, ChartThemeVersion version) =>
        palette.LibraryVersion != version.Number
        || !palette.Colors.SequenceEqual(version.Colors, StringComparer.OrdinalIgnoreCase);
}
