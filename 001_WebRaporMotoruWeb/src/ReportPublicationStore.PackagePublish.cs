/*
 * Publishes a stored package batch as new report versions in one SQLite transaction and lists the
 * published reports that use a given query. Publishing reads the batch, runs the chain checks when
 * a chain root is given, validates chain codes, then writes one version per member. All members
 * share one timestamp. The batch state and its event are saved before the commit, so any thrown
 * conflict discards every write in the batch.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    public async Task<PackagePublicationBatch> PublishPackageBatchAsync(Guid connectionId, Guid id, IReadOnlyDictionary<Guid, PackagePublicationDraft> drafts, string actor, CancellationToken cancellation, Guid? chainRoot = null)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // Passing false asks for a non-deferred transaction, so the write lock is taken at the
        // start and no other writer can change templates or publications between the checks and
        // the writes.
        await using var transaction = connection.BeginTransaction(false);
        var batch = (await ReadPackageBatchesAsync(connection, transaction, connectionId, id, cancellation, chainRoot)).SingleOrDefault();
        // A missing or already-published batch is returned as it is, so repeating the call after
        // success writes nothing.
        if (batch is null || batch.PublishedAt.HasValue) return batch;

        // Each member must have a draft keyed by its report id; the indexer throws if one is
        // missing.
        var chain = batch.Reports.Select(member => ToChainPublication(member, drafts[member.ReportId])).ToArray();
        if (chainRoot is Guid root)
        {
            if (batch.SigningKeyId is string keyId) ReportPackageTrust.EnsureNotRevoked(connection, transaction, keyId);
            await RequireChainAcceptancePassAsync(connection, transaction, connectionId, root, batch, chain, cancellation);
            foreach (var (member, candidate) in batch.Reports.Zip(chain))
            {
                var revision = ReportTemplateStore.Revision(candidate.Snapshot);
                // The snapshot revision must equal the one recorded when the member was compared;
                // otherwise the user must compare again before the chain can publish.
                if (member.ComparedSnapshot != revision)
                    throw new ReportChainConflict($"'{member.Title}' raporunu güncel sorgularla karşılaştırın.");
                try
                {
                    await ReportAcceptanceStore.RequireQueriesAsync(connection, transaction, connectionId, candidate.Xml, revision, cancellation);
                }
                catch (ReportAcceptanceConflict)
                {
                    // A changed query is reported as a chain conflict, so chain callers see a
                    // single kind of error.
                    throw new ReportChainConflict($"'{member.Title}' sorguları değişti. Karşılaştırmayı yenileyin.");
                }
            }
            await RequireSameChainAsync(connection, transaction, batch, root, chain, cancellation);
        }
        await RequireValidChainsAsync(connection, transaction, chain.Select(candidate => candidate.Code).ToArray(), cancellation, chain);

        var publishedAt = DateTimeOffset.UtcNow;
        List<PackagePublicationMember> published = [];
        foreach (var member in batch.Reports)
        {
            var draft = drafts[member.ReportId];
            if (!chainRoot.HasValue)
                await RequirePackageChainCodesAsync(connection, transaction, member.ReportId, member.Code, cancellation);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // A row comes back only if the template still holds the draft XML and the publication
            // state still matches FromVersion. FromVersion 0 means no publication row may exist;
            // otherwise the code and active version must match. The second column is the next
            // version number, for example 4 when versions 1 to 3 exist, and 1 when none do.
            command.CommandText = """
                SELECT d.title, (SELECT COALESCE(MAX(number), 0) + 1 FROM report_versions WHERE report_id = d.id)
                FROM report_templates d LEFT JOIN report_publications p ON p.report_id = d.id
                WHERE d.id = $report AND d.connection_id = $connection AND d.xml = $xml
                    AND (($previous = 0 AND p.report_id IS NULL) OR (p.code = $code AND p.active_version = $previous))
                """;
            SetScope(command, connectionId, member.ReportId);
            command.Parameters.AddWithValue("$xml", draft.Xml);
            command.Parameters.AddWithValue("$code", member.Code);
            command.Parameters.AddWithValue("$previous", member.FromVersion);
            string title;
            int version;
            await using (var reader = await command.ExecuteReaderAsync(cancellation))
            {
                // No row means the report changed since the batch was prepared; throwing leaves
                // the transaction uncommitted.
                if (!await reader.ReadAsync(cancellation)) throw new PackagePublicationConflictException();
                title = reader.GetString(0);
                version = reader.GetInt32(1);
            }
            await WriteVersionAsync(connection, transaction, connectionId, member.ReportId, member.Code, version, title, draft.Xml,
                JsonSerializer.Serialize(draft.Queries, Json),
                chainRoot.HasValue ? "Rapor zinciri toplu yayını" : member.Datasets is null ? "Rapor paketi toplu yayını" : "Veri seti toplu yayını",
                publishedAt, cancellation, member.Datasets is not null);
            // The member keeps its FromVersion and records the version just written.
            published.Add(member with { ToVersion = version });
        }

        batch = batch with { Reports = published.ToArray(), PublishedAt = publishedAt };
        await SaveBatchStateAsync(connection, transaction, batch, cancellation);
        await RecordBatchEventAsync(connection, transaction, connectionId, batch, actor, false, cancellation, chainRoot.HasValue);
        await transaction.CommitAsync(cancellation);
        return batch;
    }

    public async Task<PublishedQueryUsage[]> QueryUsagesAsync(Guid connectionId, Guid queryId, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        // The inner joins keep only reports with a publication whose code matches the query's code
        // on the same connection and that has an active version. Results are ordered by title,
        // ignoring case, with id breaking ties.
        command.CommandText = """
            SELECT r.id, r.title, p.active_version
            FROM report_publications p INNER JOIN report_templates r ON r.id=p.report_id
            JOIN xml_queries q ON q.connection_id=r.connection_id AND q.code=p.code
            WHERE p.connection_id=$connection AND q.id=$query AND p.active_version IS NOT NULL
            ORDER BY r.title COLLATE NOCASE,r.id
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString());
        command.Parameters.AddWithValue("$query", queryId.ToString());
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        List<PublishedQueryUsage> usages = [];
        while (await reader.ReadAsync(cancellation)) usages.Add(new(Guid.Parse(reader.GetString(0)), reader.GetString(1), "", reader.GetInt32(2), null));
        return usages.ToArray();
    }
    /// <summary>
    /// The Snapshot is the web-options JSON of the draft's queries, so its revision equals the one
    /// recorded as ComparedSnapshot.
    /// </summary>
    static ChainPublication ToChainPublication(PackagePublicationMember member, PackagePublicationDraft draft) =>
        new(member.ReportId, member.Code, member.Title, member.FromVersion, draft.Xml, JsonSerializer.Serialize(draft.Queries, Json), true);
}
