/*
 * Keeps acceptance suites and package publication batches for chains of linked report templates in
 * SQLite, and checks that a recorded acceptance run still matches the stored templates before a
 * chain may be published. A suite is stored as JSON under the chain's root report, and every
 * change to it goes through ChangeChainAcceptanceAsync, which reads, transforms and upserts it in
 * one transaction. A run is pinned either to the live three-report chain or to an unpublished
 * batch, and RequireCurrentChainRunAsync raises a conflict as soon as pins, catalog versions or
 * template revisions no longer agree. PrepareChainBatchAsync reuses an unchanged pending batch,
 * refreshes a hashed pending one, or replaces pending batches with a new row.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;
internal sealed partial class ReportPublicationStore
{
    /// <summary>
    /// Shared message for every conflict raised because a run no longer matches the chain, its
    /// drafts or its scenario.
    /// </summary>
    const string AcceptanceChanged = "Zincir, taslak veya kabul senaryosu değişti. Denetimi yeniden çalıştırın.";
    readonly string _storage;
    /// <summary>
    /// Pooling is off, so each call's connection is really closed when disposed, and ForeignKeys
    /// makes every opened connection enforce foreign keys.
    /// </summary>
    internal ReportPublicationStore(string path) => _storage = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, Pooling = false }.ConnectionString;
    /// <summary>
    /// Read-only entry point: the deferred transaction gives the catalog read and the membership
    /// checks one consistent snapshot, and it is never committed, so disposal simply ends it.
    /// </summary>
    internal async Task<ChainPublication[]> ActiveAcceptanceChainAsync(Guid connectionId, Guid root, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(true);
        return await ActiveAcceptanceChainAsync(connection, transaction, connectionId, root, cancellation);
    }
    /// <summary>
    /// Runs without a transaction; throws KeyNotFoundException when the root is not a template of
    /// this connection, and returns null when the root has no stored suite.
    /// </summary>
    internal async Task<ChainAcceptanceSuite?> ReadChainAcceptanceAsync(Guid connectionId, Guid root, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        return await ReadChainAcceptanceAsync(connection, null, connectionId, root, cancellation);
    }
    /// <summary>
    /// When no suite exists yet, a new one is created. An unchanged scenario keeps the existing
    /// run and approval; a changed one starts a new revision with empty results.
    /// </summary>
    internal Task<ChainAcceptanceSuite?> ConfigureChainAcceptanceAsync(Guid connectionId, Guid root, Guid? revision, ChainScenario scenario, CancellationToken cancellation) => ChangeChainAcceptanceAsync(connectionId, root, async (connection, transaction, current) => await ValidateAcceptanceChainAsync(connection, transaction, connectionId, root, scenario, current, revision, cancellation), cancellation);
    /// <summary>
    /// With a batch id, the batch must exist, be unpublished and list the pinned reports in pin
    /// order, the catalog must agree with every pin, and each template's current revision must
    /// equal its pin; the result is then empty members plus the batch. Without a batch id, the live
    /// chain's pins must equal the run's pins in order, and the members are returned with a null
    /// batch.
    /// </summary>
    static async Task<(ChainPublication[] Members, PackagePublicationBatch? Batch)> RequireCurrentChainRunAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId, Guid root, ChainAcceptanceRun run, CancellationToken cancellation)
    {
        if (run.BatchId is { } runBatch)
        {
            var batches = await ReadPackageBatchesAsync(connection, transaction, connectionId, runBatch, cancellation, root);
            var batch = batches.SingleOrDefault();
            if (batch is null || batch.PublishedAt is not null || !batch.Reports.Select(member => (member.ReportId, member.Code, member.FromVersion, member.DraftRevision)).SequenceEqual(run.Pins.Select(pin => (pin.ReportId, pin.Code, pin.Version, pin.Xml))))
                throw new ReportAcceptanceConflict(AcceptanceChanged);
            var catalog = await ReadChainCatalogAsync(connection, transaction, cancellation);
            // A code missing from the catalog is accepted only for a pin at version 0 whose report
            // appears under no other code; a listed code needs the same report and version, so a
            // pin at version 2 against catalog version 3 is a conflict.
            if (run.Pins.Any(pin =>
            {
                var current = catalog.GetValueOrDefault(pin.Code);
                return current is null ? pin.Version > 0 || catalog.Values.Any(item => item.ReportId == pin.ReportId) : current.ReportId != pin.ReportId || current.Version != pin.Version;
            })) throw new ReportAcceptanceConflict(AcceptanceChanged);
            using var query = connection.CreateCommand();
            query.Transaction = transaction;
            // The command is reused for every pin; SetScope supplies $connection and an initial
            // $report, which the loop overwrites per pin.
            query.CommandText = "SELECT xml FROM report_templates WHERE id = $report AND connection_id = $connection";
            SetScope(query, connectionId, root);
            foreach (var pin in run.Pins)
            {
                query.Parameters["$report"].Value = pin.ReportId.ToString("N");
                // A null result means the template is gone or belongs to another connection; a
                // string whose revision differs means the draft was edited after the run.
                if (await query.ExecuteScalarAsync(cancellation) is not string xml || ReportTemplateStore.Revision(xml) != pin.Xml)
                    throw new ReportAcceptanceConflict(AcceptanceChanged);
                // Each pin's recorded queries are also checked against this xml by
                // ReportAcceptanceStore before the next pin.
                await ReportAcceptanceStore.RequireQueriesAsync(connection, transaction, connectionId, xml, pin.Queries, cancellation);
            }
            // Empty members tell the caller that the run is tied to a batch, not to the live
            // chain.
            return ([], batch);
        }
        var members = await ActiveAcceptanceChainAsync(connection, transaction, connectionId, root, cancellation);
        // Order matters: the same pins in a different order are treated as a changed chain.
        if (!members.Select(ChainAcceptance.Pin).SequenceEqual(run.Pins)) throw new ReportAcceptanceConflict(AcceptanceChanged);
        return (members, null);
    }
    /// <summary>
    /// Only a passed run tied to a batch is recorded; Zip pairs members and pins by position, so
    /// each member's ComparedSnapshot becomes the Queries of the pin at the same index.
    /// </summary>
    static async Task RecordAcceptedComparisonsAsync(SqliteConnection connection, SqliteTransaction transaction, PackagePublicationBatch? batch, ChainAcceptanceRun run, CancellationToken cancellation)
    {
        if (batch is not null && run.Passed)
            await SaveBatchStateAsync(connection, transaction, batch with
            {
                Reports = [.. batch.Reports.Zip(run.Pins, (member, pin) => member with { ComparedSnapshot = pin.Queries })]
            }, cancellation);
    }
    /// <summary>
    /// Publication gate for a batch. With no suite on the root, publishing is refused only when
    /// another member holds a suite, meaning the chain must be published from that report;
    /// otherwise the batch needs a passed run for this exact batch whose pins match the candidates.
    /// </summary>
    static async Task RequireChainAcceptancePassAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId, Guid root, PackagePublicationBatch batch, ChainPublication[] candidates, CancellationToken cancellation)
    {
        var suite = await ReadChainAcceptanceAsync(connection, transaction, connectionId, root, cancellation);
        if (suite is null)
        {
            foreach (var member in batch.Reports.Where(member => member.ReportId != root))
                if (await ReadChainAcceptanceAsync(connection, transaction, connectionId, member.ReportId, cancellation) is not null)
                    throw new ReportAcceptanceConflict($"Zinciri kabul senaryosunun kayıtlı olduğu '{member.Title}' raporundan yayımlayın.");
            return;
        }
        if (suite.ImportedReferencePending)
            throw new ReportAcceptanceConflict("İmzalı zincir referansları hedef kurulumda doğrulanıp onaylanmalı.");
        // Each candidate's version is replaced by its batch member's FromVersion, the version the
        // run pinned, so a candidate at version 4 from a batch member starting at 3 yields a pin
        // with version 3.
        var pins = candidates.Zip(batch.Reports, (candidate, member) => ChainAcceptance.Pin(candidate with { Version = member.FromVersion })).ToArray();
        if (!(suite.Run?.Passed == true && suite.Run.BatchId == batch.Id && pins.SequenceEqual(suite.Run.Pins)))
            throw new ReportAcceptanceConflict("Zincirin bu taslakları için PDF, Excel ve Word kabul senaryosu geçmeli.");
    }
    /// <summary>
    /// Read, change, write and commit happen inside one non-deferred transaction; if the change
    /// delegate or the write throws, nothing is committed and the stored suite stays as it was.
    /// </summary>
    async Task<ChainAcceptanceSuite?> ChangeChainAcceptanceAsync(Guid connectionId, Guid root, Func<SqliteConnection, SqliteTransaction, ChainAcceptanceSuite?, Task<ChainAcceptanceSuite?>> change, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(false);
        var current = await ReadChainAcceptanceAsync(connection, transaction, connectionId, root, cancellation);
        var updated = await change(connection, transaction, current);
        await WriteChainAcceptanceAsync(connection, transaction, root, updated, cancellation);
        await transaction.CommitAsync(cancellation);
        return updated;
    }
    static async Task WriteChainAcceptanceAsync(SqliteConnection connection, SqliteTransaction transaction, Guid root, ChainAcceptanceSuite suite, CancellationToken cancellation)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        // Upsert keyed on report_id, so each root holds at most one suite and a later write
        // replaces it.
        command.CommandText = "INSERT INTO report_chain_acceptance (report_id, suite) VALUES ($report, $suite)\nON CONFLICT(report_id) DO UPDATE SET suite = excluded.suite";
        command.Parameters.AddWithValue("$report", root.ToString("N"));
        command.Parameters.AddWithValue("$suite", System.Text.Json.JsonSerializer.Serialize(suite, Json));
        await command.ExecuteNonQueryAsync(cancellation);
    }
    static async Task<ChainAcceptanceSuite?> ReadChainAcceptanceAsync(SqliteConnection connection, SqliteTransaction? transaction, Guid connectionId, Guid root, CancellationToken cancellation)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        // The LEFT JOIN separates two cases: no template row gives a null scalar and
        // KeyNotFoundException, while a template without a suite gives DBNull, which is not a
        // string and so yields null.
        command.CommandText = "SELECT a.suite FROM report_templates d LEFT JOIN report_chain_acceptance a ON a.report_id = d.id\nWHERE d.connection_id = $connection AND d.id = $report";
        SetScope(command, connectionId, root);
        var value = await command.ExecuteScalarAsync(cancellation);
        return value is null ? throw new KeyNotFoundException("Rapor bulunamadı.")
            : value is string raw ? System.Text.Json.JsonSerializer.Deserialize<ChainAcceptanceSuite>(raw, Json) : null;
    }
    /// <summary>
    /// Requires exactly three members from ChainMembers, each a template in the same data
    /// connection, and returns them in the order ChainMembers produced.
    /// </summary>
    static async Task<ChainPublication[]> ActiveAcceptanceChainAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId, Guid root, CancellationToken cancellation)
    {
        var catalog = await ReadChainCatalogAsync(connection, transaction, cancellation); var members = ChainMembers(catalog, root);
        if (members.Length != 3) throw new ReportChainConflict("Bu senaryo üç etkin raporu ara toplamdan başlayarak satır bağlantısıyla izler.");
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "SELECT id FROM report_templates WHERE connection_id = $connection AND id = $report";
        SetScope(command, connectionId, root);
        foreach (var member in members)
        {
            command.Parameters["$report"].Value = member.ReportId.ToString("N");
            if (await command.ExecuteScalarAsync(cancellation) is null) throw new ReportChainConflict("Kabul zincirinin raporları aynı veri bağlantısında olmalı.");
        }
        return members;
    }
    /// <summary>
    /// Checks an unsaved draft against the chain without writing: the code must not belong to
    /// another report, and the draft replaces its entry in an in-memory catalog copy before
    /// ReportChains.Check runs for that code.
    /// </summary>
    internal async Task<ReportChain> PreviewChainAsync(Guid reportId, string code, string xml, string title, object? query, bool protectedXrm, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        var catalog = await ReadChainCatalogAsync(connection, null, cancellation);
        var current = catalog.GetValueOrDefault(code);
        if (current is not null && current.ReportId != reportId) throw new ReportChainConflict("ERP rapor kodu başka bir raporda kullanılıyor.");
        // The current version is kept, so the preview reflects the draft at the version it would
        // be published from.
        catalog[code] = new(reportId, code, title, current?.Version, xml, System.Text.Json.JsonSerializer.Serialize(query, Json), true);
        return ReportChains.Check(catalog, [code], protectedXrm);
    }
    /// <summary>
    /// Members come from the stored chain members; if there are none, they are built from the
    /// catalog, needing at least two linked reports, each in this connection, with title, xml
    /// revision and catalog version as FromVersion.
    /// </summary>
    internal async Task<PackagePublicationBatch> PrepareChainBatchAsync(Guid connectionId, Guid root, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(false);
        IReadOnlyList<PackagePublicationMember> reports = await ReadPackageChainMembersAsync(connection, transaction, connectionId, root, cancellation);
        if (reports.Count == 0)
        {
            var catalog = await ReadChainCatalogAsync(connection, transaction, cancellation); var members = ChainMembers(catalog, root);
            if (members.Length < 2) throw new ReportChainConflict("Toplu işlem için birbirine bağlı en az iki etkin rapor gerekli.");
            using var draft = connection.CreateCommand(); draft.Transaction = transaction;
            draft.CommandText = "SELECT title, xml FROM report_templates WHERE connection_id = $connection AND id = $report";
            SetScope(draft, connectionId, root);
            var list = new List<PackagePublicationMember>();
            foreach (var member in members)
            {
                draft.Parameters["$report"].Value = member.ReportId.ToString("N");
                await using var reader = await draft.ExecuteReaderAsync(cancellation);
                if (!await reader.ReadAsync(cancellation)) throw new ReportChainConflict("Toplu işlem için zincir raporları aynı veri bağlantısında olmalı.");
                list.Add(new(member.ReportId, reader.GetString(0), member.Code, ReportTemplateStore.Revision(reader.GetString(1)), (int)member.Version!, null));
            }
            reports = list;
        }
        var prior = await ReadPackageBatchesAsync(connection, transaction, connectionId, null, cancellation, root);
        // ComparedSnapshot is cleared before comparing, so recorded comparisons do not stop an
        // unpublished batch with the same members from being reused; this path commits nothing.
        if (prior.FirstOrDefault(item => item.PublishedAt is null && item.Reports.Select(member => member with { ComparedSnapshot = null }).SequenceEqual(reports)) is { } batch) return batch;
        // A pending batch that already has a package hash keeps its id and hash and only takes the
        // new member list, which brings the members' ComparedSnapshot values with it.
        if (prior.FirstOrDefault(item => item.PackageHash is not null && item.PublishedAt is null) is { } current)
        {
            batch = current with { Reports = [.. reports] };
            await SaveBatchStateAsync(connection, transaction, batch, cancellation);
            await transaction.CommitAsync(cancellation);
            return batch;
        }
        // Otherwise every unpublished batch for this root is deleted and a new one is inserted,
        // carrying the hash and signing key id of the first listed batch that has a hash.
        await ClearPendingChainBatchesAsync(connection, transaction, connectionId, root, cancellation);
        var prior2 = prior.FirstOrDefault(item => item.PackageHash is not null);
        var id = await InsertBatchAsync(connection, transaction, connectionId, reports, cancellation, prior2?.PackageHash, prior2?.SigningKeyId, root);
        // The new row is read back so the returned batch carries the values the store assigned.
        var saved = await ReadPackageBatchesAsync(connection, transaction, connectionId, id, cancellation, root);
        batch = saved.Single();
        await transaction.CommitAsync(cancellation);
        return batch;
    }
    static async Task ClearPendingChainBatchesAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId, Guid root, CancellationToken cancellation)
    {
        using var clear = connection.CreateCommand(); clear.Transaction = transaction;
        // Only unpublished batches of this root are removed; published batches stay.
        clear.CommandText = "DELETE FROM report_package_batches WHERE connection_id = $connection AND chain_root = $root AND published_at IS NULL";
        clear.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        clear.Parameters.AddWithValue("$root", root.ToString("N"));
        await clear.ExecuteNonQueryAsync(cancellation);
    }
    /// <summary>
    /// Throws PackagePublicationConflictException when the batch is missing or already published;
    /// otherwise it sets one member's ComparedSnapshot and saves the batch, leaving the other
    /// members unchanged.
    /// </summary>
    internal async Task RecordChainComparisonAsync(Guid connectionId, Guid root, Guid id, Guid reportId, string snapshot, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(false);
        var batches = await ReadPackageBatchesAsync(connection, transaction, connectionId, id, cancellation, root);
        var batch = batches.SingleOrDefault();
        if (batch is null || batch.PublishedAt is not null) throw new PackagePublicationConflictException();
        // Only the revision of the snapshot text is stored; a reportId that is not in the batch
        // changes no member, but the batch is still saved.
        batch = batch with { Reports = [.. batch.Reports.Select(member => member.ReportId == reportId ? member with { ComparedSnapshot = ReportTemplateStore.Revision(snapshot) } : member)] };
        await SaveBatchStateAsync(connection, transaction, batch, cancellation);
        await transaction.CommitAsync(cancellation);
    }
}
