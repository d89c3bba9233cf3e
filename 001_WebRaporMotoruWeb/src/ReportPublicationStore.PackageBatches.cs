/*
 * Records and reads report package publication batches in SQLite. Each batch row stores its member
 * reports as JSON, with their publication code, draft revision, active version and, where
 * relevant, shared-dataset version changes. Dataset and plain package batches compare drafts with
 * their active published versions. Chain batches first reserve every ERP code for one chain root
 * in report_package_chain_codes and store the approved acceptance suite. CapturePackageChainAsync
 * builds the three-member acceptance that RecordPackageChainAsync later takes, and
 * RequirePackageChainCodesAsync stops single-report paths from using reserved codes. The static
 * recorders work inside the caller's connection and transaction and do not commit it.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    /// <summary>
    /// Builds one batch from reports that must all be published under the given connection, pairing
    /// each draft with its active version; the batch row is written and committed in a single
    /// transaction, so any failing report leaves nothing behind.
    /// </summary>
    internal async Task<Guid> PrepareDatasetBatchAsync(
        Guid connectionId,
        Guid[] reports,
        CancellationToken ct)
    {
        await using SqliteConnection db = new(_storage);
        await db.OpenAsync(ct);
        await using SqliteTransaction transaction = db.BeginTransaction();
        await using SqliteCommand command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT d.title, d.xml, p.code, p.active_version, v.xml
            FROM report_templates d JOIN report_publications p ON p.report_id = d.id
            JOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version
            WHERE d.connection_id = $connection AND d.id = $report
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        // One command and one parameter serve every report; only the bound value changes per loop
        // pass.
        SqliteParameter report = command.Parameters.Add("$report", SqliteType.Text);
        List<PackagePublicationMember> members = [];
        foreach (Guid id in reports)
        {
            report.Value = id.ToString("N");
            // The reader is disposed at the end of each pass, before the command is executed again
            // for the next report.
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
            // No row means the report is missing, belongs to another connection or has no active
            // publication; the whole batch is rejected.
            if (!await reader.ReadAsync(ct)) throw new PackagePublicationConflictException();
            string xml = reader.GetString(1);
            DatasetPublicationChange[] datasets = DatasetChanges(xml, reader.GetString(4));
            // A report whose draft binds no shared dataset has nothing to carry in a dataset
            // batch, so it is refused by title.
            if (datasets.Length == 0)
                throw new InvalidDataException("'" + reader.GetString(0) + "' taslağında paylaşılan bir veri seti seçin.");
            // The revision is taken from the draft XML, while the from-version is the currently
            // active publication number.
            members.Add(new(id, reader.GetString(0), reader.GetString(2), ReportTemplateStore.Revision(xml), reader.GetInt32(3), null, datasets));
        }
        Guid batch = await InsertBatchAsync(db, transaction, connectionId, members, ct);
        await transaction.CommitAsync(ct);
        return batch;
    }

    /// <summary>
    /// For every data source in the draft that uses a shared dataset, returns its dataset id and
    /// version plus the previous version when the same source id was bound to the same dataset
    /// before. Example: source S1 moved from dataset A v2 to A v3 gives (A, 3, 2); S1 switched to
    /// dataset B v1, or a new source, gives (B, 1, null). SingleOrDefault throws if the previous
    /// XML repeats a source id.
    /// </summary>
    private static DatasetPublicationChange[] DatasetChanges(string nextXml, string previousXml)
    {
        ReportDataSource[] previous = ReportXml.Read(previousXml).DataSources;
        return [.. ReportXml.Read(nextXml).DataSources
            .Where(source => source.SharedDataset is not null)
            .Select(source =>
            {
                SharedDatasetBinding next = source.SharedDataset!;
                SharedDatasetBinding? old = previous.SingleOrDefault(item => item.Id == source.Id)?.SharedDataset;
                return new DatasetPublicationChange(
                    next.Id,
                    next.Version,
                    old?.Id == next.Id ? old.Version : null);
            })];
    }

    /// <summary>
    /// Lists every draft and every active published version of the connection that references the
    /// dataset, with one entry per distinct version each of them binds.
    /// </summary>
    internal async Task<SharedDatasetUsage[]> ReadDatasetUsageAsync(
        Guid connectionId,
        Guid datasetId,
        CancellationToken ct)
    {
        await using SqliteConnection db = new(_storage);
        await db.OpenAsync(ct);
        await using SqliteCommand command = db.CreateCommand();
        // The instr test is only a text prefilter on the lowercased XML; the parsed XML below
        // decides the real matches. Draft rows carry a NULL publication number, and sorting by
        // title then number puts the draft before its published row.
        command.CommandText = """
            SELECT d.id, d.title, NULL AS publication, d.xml
            FROM report_templates d WHERE d.connection_id = $connection AND instr(lower(d.xml), $dataset) > 0
            UNION ALL
            SELECT d.id, v.title, v.number, v.xml
            FROM report_templates d JOIN report_publications p ON p.report_id = d.id
            JOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version
            WHERE d.connection_id = $connection AND instr(lower(v.xml), $dataset) > 0
            ORDER BY 2, 3
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        // The hyphenated form is searched, and Guid formatting yields lowercase hex to match
        // lower(xml).
        command.Parameters.AddWithValue("$dataset", datasetId.ToString("D"));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
        List<SharedDatasetUsage> usage = [];
        while (await reader.ReadAsync(ct))
        {
            // A row whose XML mentions the id only in text, not in a binding, yields no entries.
            foreach (int version in ReportXml.Read(reader.GetString(3)).DataSources
                .Where(source => source.SharedDataset?.Id == datasetId)
                .Select(source => source.SharedDataset!.Version)
                .Distinct())
                usage.Add(new(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    version));
        }
        return [.. usage];
    }

    /// <summary>
    /// Looks for the first selected report that owns a chain acceptance suite and turns it into a
    /// validated three-member acceptance; returns null when none of the ids has a suite.
    /// </summary>
    internal async Task<PackageChainAcceptance?> CapturePackageChainAsync(
        Guid connectionId,
        Guid[] ids,
        IReadOnlyList<ReportDefinition> reports,
        CancellationToken cancellation)
    {
        await using SqliteConnection connection = new(_storage);
        await connection.OpenAsync(cancellation);
        // The transaction is only used for consistent reads and is never committed.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        for (int index = 0; index < ids.Length; index++)
        {
            ChainAcceptanceSuite? suite = await ReadChainAcceptanceAsync(
                connection,
                transaction,
                connectionId,
                ids[index],
                cancellation);
            if (suite is null) continue;
            // The suite must be approved, have an approver, have no pending imported reference and
            // hold exactly three references.
            if (suite.ApprovedAt is not { } approved
                || suite.ApprovedBy is not { } approver
                || suite.ImportedReferencePending
                || suite.References.Count != 3)
                throw new InvalidDataException("Zinciri paketlemeden önce üç biçimin referanslarını hedef kurulumda onaylayın.");
            ChainPublication[] active = await ActiveAcceptanceChainAsync(
                connection,
                transaction,
                connectionId,
                ids[index],
                cancellation);
            // The active chain of that report must consist of exactly the selected ids, no more
            // and no fewer.
            if (active.Length != ids.Length
                || !active.Select(member => member.ReportId).ToHashSet().SetEquals(ids))
                throw new InvalidDataException("Zincir kabulü için Satış Özeti, Cari Hareketleri ve Fatura raporlarını birlikte seçin.");
            ChainPublication summary = active.Single(member => member.ReportId == ids[index]);
            // reports is indexed in parallel with ids; the summary's group link names the movement
            // report's code, whose invoice link in turn names the invoice report's code.
            string? movementCode = reports[index].GroupLink?.TargetCode;
            ChainPublication movement = active.SingleOrDefault(member => member.Code == movementCode)
                ?? throw new InvalidDataException("Zincir ara toplamının hedef raporu pakette bulunamadı.");
            // The set check above guarantees the movement report id is among ids, so this index is
            // valid.
            int movementIndex = Array.IndexOf(ids, movement.ReportId);
            string? invoiceCode = reports[movementIndex].InvoiceLink?.TargetCode;
            ChainPublication invoice = active.SingleOrDefault(member => member.Code == invoiceCode)
                ?? throw new InvalidDataException("Zincir satırının hedef raporu pakette bulunamadı.");
            // Members keep their positions in ids, so later steps can map them back to drafts.
            return ReportPackageChain.Validate(new PackageChainAcceptance(
                [
                    new(index, summary.Code),
                    new(movementIndex, movement.Code),
                    new(Array.IndexOf(ids, invoice.ReportId), invoice.Code)
                ],
                suite.Scenario,
                suite.References,
                approved,
                approver), reports);
        }
        // Only reached when no report has a suite.
        return null;
    }

    /// <summary>
    /// Reserves every chain code for the root report, checks each draft against the currently
    /// published chain, stores the acceptance suite under the root and inserts the batch; returns
    /// the batch id and root.
    /// </summary>
    internal static async Task<(Guid BatchId, Guid ChainRoot)> RecordPackageChainAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid connectionId,
        IReadOnlyList<PackageDraft> drafts,
        PackageChainAcceptance chain,
        string packageHash,
        string signingKeyId,
        CancellationToken cancellation)
    {
        // The first acceptance member, the summary report, becomes the chain root.
        Guid root = drafts[chain.Members[0].ReportIndex].Id;
        List<PackagePublicationMember> reports = [];
        Dictionary<string, ChainPublication> catalog = await ReadChainCatalogAsync(
            connection,
            transaction,
            cancellation);
        // Ordinal ordering by code fixes the order of reservations and of members in the stored
        // JSON.
        foreach (PackageChainMember member in chain.Members.OrderBy(member => member.Code, StringComparer.Ordinal))
        {
            PackageDraft draft = drafts[member.ReportIndex];
            // Zero means the draft expects no existing publication for this code.
            int version = draft.ExpectedTarget?.ActiveVersion ?? 0;
            ChainPublication? target = catalog.GetValueOrDefault(member.Code);
            // A new code must expect version 0; an existing code must belong to the same report at
            // the expected version. Example: catalog has code X for report R at version 4, so a
            // draft of R expecting 4 passes, one expecting 3 fails.
            if ((target is null && version != 0)
                || (target is not null && (target.ReportId != draft.Id || target.Version != version)))
                throw new PackageConflictException($"'{member.Code}' ERP kodunu taşıyan doğru hedef raporu seçin.");
            await using SqliteCommand reserve = connection.CreateCommand();
            reserve.Transaction = transaction;
            // On a clash the no-op update runs only when the existing row has the same report and
            // root, so a code held by another report or chain changes no rows.
            reserve.CommandText = """
                INSERT INTO report_package_chain_codes (code, report_id, chain_root)
                VALUES ($code, $report, $root)
                ON CONFLICT(code) DO UPDATE SET code = excluded.code
                WHERE report_package_chain_codes.report_id = excluded.report_id
                  AND report_package_chain_codes.chain_root = excluded.chain_root
                """;
            reserve.Parameters.AddWithValue("$code", member.Code);
            reserve.Parameters.AddWithValue("$report", draft.Id.ToString("N"));
            reserve.Parameters.AddWithValue("$root", root.ToString("N"));
            // Reservations made so far sit in the caller's transaction and stand or fall with it.
            if (await reserve.ExecuteNonQueryAsync(cancellation) != 1)
                throw new PackageConflictException(
                    $"'{member.Code}' ERP kodu başka bir zincir paketinde kullanılıyor.");
            reports.Add(new(draft.Id, draft.Title, member.Code, ReportTemplateStore.Revision(draft.Xml), version));
        }
        // Mixing new members (version 0) with members mapped to the active chain is refused.
        if (reports.Any(member => member.FromVersion > 0) && reports.Any(member => member.FromVersion == 0))
            throw new PackageConflictException(
                "Zincirin tüm raporlarını birlikte yeni kaydedin veya etkin zincire eşleyin.");
        // Apart from the root, no member may own its own acceptance suite.
        foreach (PackagePublicationMember member in reports.Where(member => member.ReportId != root))
            if (await ReadChainAcceptanceAsync(connection, transaction, connectionId, member.ReportId, cancellation)
                is not null)
                throw new PackageConflictException(
                    $"'{member.Title}' başka bir zincir kabul senaryosunun başlangıcı.");
        // A fresh suite id is stored for the root, copying scenario, references and approval from
        // the validated chain.
        await WriteChainAcceptanceAsync(connection, transaction, root, new ChainAcceptanceSuite(
            Guid.NewGuid(),
            chain.Scenario,
            chain.References,
            chain.ApprovedAt,
            chain.ApprovedBy,
            null,
            true), cancellation);
        // Earlier pending batches for this root are cleared before the new one is inserted.
        await ClearPendingChainBatchesAsync(connection, transaction, connectionId, root, cancellation);
        Guid batch = await InsertBatchAsync(
            connection,
            transaction,
            connectionId,
            reports,
            cancellation,
            packageHash,
            signingKeyId,
            root);
        return (batch, root);
    }

    /// <summary>
    /// Reads the reserved members of a chain root within the connection, ordered by code; a member
    /// with no publication reports version 0.
    /// </summary>
    private static async Task<PackagePublicationMember[]> ReadPackageChainMembersAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid connectionId,
        Guid root,
        CancellationToken cancellation)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT codes.report_id, d.title, codes.code, d.xml, COALESCE(p.active_version, 0)
            FROM report_package_chain_codes codes JOIN report_templates d ON d.id = codes.report_id
            LEFT JOIN report_publications p ON p.report_id = codes.report_id
            WHERE d.connection_id = $connection AND codes.chain_root = $report ORDER BY codes.code
            """;
        // The root is matched against chain_root through the $report parameter.
        SetScope(command, connectionId, root);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellation);
        List<PackagePublicationMember> members = [];
        while (await reader.ReadAsync(cancellation))
            members.Add(new(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                ReportTemplateStore.Revision(reader.GetString(3)),
                reader.GetInt32(4)));
        return [.. members];
    }

    /// <summary>
    /// Returns the ERP code and chain root reserved for a report, or null when the report is in no
    /// chain.
    /// </summary>
    internal async Task<PackageChainMemberStatus?> PackageChainStatusAsync(
        Guid reportId,
        CancellationToken cancellation)
    {
        await using SqliteConnection connection = new(_storage);
        await connection.OpenAsync(cancellation);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT code, chain_root FROM report_package_chain_codes WHERE report_id = $report
            """;
        command.Parameters.AddWithValue("$report", reportId.ToString("N"));
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellation);
        return await reader.ReadAsync(cancellation)
            ? new(reader.GetString(0), Guid.Parse(reader.GetString(1)))
            : null;
    }

    /// <summary>
    /// Throws when the report already holds a chain code or the code is reserved by any chain,
    /// steering such reports to the chain publication screen.
    /// </summary>
    private static async Task RequirePackageChainCodesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid reportId,
        string code,
        CancellationToken cancellation)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT 1 FROM report_package_chain_codes WHERE report_id = $report OR code = $code
            """;
        command.Parameters.AddWithValue("$report", reportId.ToString("N"));
        command.Parameters.AddWithValue("$code", code);
        if (await command.ExecuteScalarAsync(cancellation) is not null)
            throw new ReportChainConflict("İmzalı paketin raporlarını Zincir yayınları ekranından birlikte yayımlayın.");
    }

    /// <summary>
    /// Records a batch for drafts that expect a revision and are already published; returns null
    /// when no draft qualifies, so no empty batch row is written.
    /// </summary>
    internal static async Task<Guid?> RecordPackageAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid connectionId,
        IReadOnlyList<PackageDraft> drafts,
        CancellationToken cancellation,
        string? packageHash,
        string? signingKeyId,
        bool includesDatasets)
    {
        List<PackagePublicationMember> reports = [];
        await using SqliteCommand active = connection.CreateCommand();
        active.Transaction = transaction;
        active.CommandText = """
            SELECT p.code, p.active_version, v.xml FROM report_publications p
            JOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version WHERE p.report_id = $report
            """;
        SqliteParameter report = active.Parameters.Add("$report", SqliteType.Text);
        // Drafts without an expected revision are left out of the batch.
        foreach (PackageDraft draft in drafts.Where(item => item.ExpectedRevision is not null))
        {
            report.Value = draft.Id.ToString("N");
            await using SqliteDataReader reader = await active.ExecuteReaderAsync(cancellation);
            // Unpublished drafts are skipped silently rather than rejected.
            if (!await reader.ReadAsync(cancellation)) continue;
            // Dataset changes are stored only when the package carries datasets, and an empty
            // result is stored as null.
            DatasetPublicationChange[] datasets = includesDatasets
                ? DatasetChanges(draft.Xml, reader.GetString(2))
                : [];
            reports.Add(new(
                draft.Id,
                draft.Title,
                reader.GetString(0),
                ReportTemplateStore.Revision(draft.Xml),
                reader.GetInt32(1),
                Datasets: datasets.Length == 0 ? null : datasets));
        }
        return reports.Count == 0
            ? null
            : await InsertBatchAsync(connection, transaction, connectionId, reports, cancellation, packageHash, signingKeyId);
    }

    /// <summary>
    /// Writes one batch row with a new id and returns it; the row is committed or rolled back with
    /// the caller's transaction.
    /// </summary>
    private static async Task<Guid> InsertBatchAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid connectionId,
        IReadOnlyList<PackagePublicationMember> reports,
        CancellationToken cancellation,
        string? packageHash = null,
        string? signingKeyId = null,
        Guid? chainRoot = null)
    {
        Guid id = Guid.NewGuid();
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO report_package_batches (id, connection_id, imported_at, reports, package_hash, signing_key_id, chain_root)
            VALUES ($id, $connection, $at, $reports, $hash, $key, $root)
            """;
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        // The import time is UTC in round-trip ISO 8601 form, independent of the server culture.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // The members are kept as one JSON column serialized with the shared Json options.
        command.Parameters.AddWithValue("$reports", JsonSerializer.Serialize(reports, Json));
        command.Parameters.AddWithValue("$hash", (object?)packageHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$key", (object?)signingKeyId ?? DBNull.Value);
        // A missing hash, key or chain root is stored as SQL NULL.
        command.Parameters.AddWithValue("$root", (object?)chainRoot?.ToString("N") ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellation);
        return id;
    }

    internal async Task<PackagePublicationBatch[]> ReadPackageBatchesAsync(
        Guid connectionId,
        Guid? id,
        CancellationToken cancellation,
        Guid? chainRoot = null)
    {
        await using SqliteConnection connection = new(_storage);
        await connection.OpenAsync(cancellation);
        // Opens its own connection and delegates with no transaction.
        return await ReadPackageBatchesAsync(connection, null, connectionId, id, cancellation, chainRoot);
    }
}
