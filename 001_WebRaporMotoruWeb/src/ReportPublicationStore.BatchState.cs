/*
 * Records, saves and reloads the state of package publication batches in SQLite, and checks a
 * chain acceptance scenario before it is saved. RecordBatchEventAsync writes audit rows for a
 * publish or rollback. SaveBatchStateAsync stores the member list as JSON plus two timestamps, and
 * ReadPackageBatchesAsync turns those rows back into batches using the same JSON options.
 * ValidateAcceptanceChainAsync checks the revision, the shape of the chain and which report owns
 * the scenario. Every method runs on the caller's connection and transaction, so all of its writes
 * commit or roll back together.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; stored report JSON and
    /// scenario comparisons both depend on these options, so changing them affects rows already
    /// saved.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static async Task RecordBatchEventAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId, PackagePublicationBatch batch, string actor, bool rollback, CancellationToken cancellation, bool chain)
    {
        // For chain batches, one run record is written per member, carrying ToVersion on publish
        // and FromVersion on rollback.
        if (chain)
            foreach (var member in batch.Reports)
                await OfficeRunStore.WriteAsync(connection, transaction, new(actor, rollback ? "Zincir geri dönüşü" : "Zincir yayını", member.Code, "—",
                    rollback ? member.FromVersion : member.ToVersion, DateTimeOffset.UtcNow, 0, 200), cancellation);
        // Batches without a package hash get no trust audit entry, though any chain records above
        // are already written.
        if (batch.PackageHash is null)
            return;
        var reports = batch.Reports.Select(member =>
        {
            // A FromVersion of 0 becomes null (no earlier version), so FromVersion 0 and ToVersion
            // 3 give (null, 3) on publish and (3, null) on rollback.
            int? from = member.FromVersion != 0 ? member.FromVersion : null;
            return new PackageAuditReport(member.ReportId, member.Title, member.Code,
                rollback ? member.ToVersion : from, rollback ? from : member.ToVersion);
        }).ToArray();
        await ReportPackageTrust.WriteAsync(connection, transaction, actor, rollback ? "rollback" : "publish", 200,
            batch.SigningKeyId, connectionId, batch.Id, null, cancellation, batch.PackageHash, reports, null);
    }

    private static async Task SaveBatchStateAsync(SqliteConnection connection, SqliteTransaction transaction, PackagePublicationBatch batch, CancellationToken cancellation)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only the member list and the two timestamps are overwritten; imported_at, the hash and
        // the key id keep their stored values.
        command.CommandText = "UPDATE report_package_batches SET reports = $reports, published_at = $published, rolled_back_at = $rollback WHERE id = $id";
        command.Parameters.AddWithValue("$id", batch.Id.ToString("N"));
        command.Parameters.AddWithValue("$reports", JsonSerializer.Serialize(batch.Reports, Json));
        // Round-trip "O" strings are what Date in ReadPackageBatchesAsync parses back; a null
        // timestamp is stored as NULL through DBNull.
        command.Parameters.AddWithValue("$published", (object?)batch.PublishedAt?.ToString("O", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("$rollback", (object?)batch.RolledBackAt?.ToString("O", CultureInfo.InvariantCulture) ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellation);
    }

    private static async Task<PackagePublicationBatch[]> ReadPackageBatchesAsync(SqliteConnection connection, SqliteTransaction transaction,
        Guid connectionId, Guid? id, CancellationToken cancellation, Guid? chainRoot)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // "chain_root IS $root" matches NULL when no root is given, which "=" would not; a null
        // $id returns every batch of the connection, newest import first, with id breaking ties.
        command.CommandText = """
            SELECT id, imported_at, published_at, rolled_back_at, reports, package_hash, signing_key_id FROM report_package_batches
            WHERE connection_id = $connection AND chain_root IS $root AND ($id IS NULL OR id = $id) ORDER BY imported_at DESC, id
            """;
        command.Parameters.AddWithValue("$connection", connectionId.ToString("N"));
        command.Parameters.AddWithValue("$id", (object?)id?.ToString("N") ?? DBNull.Value);
        command.Parameters.AddWithValue("$root", (object?)chainRoot?.ToString("N") ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var batches = new List<PackagePublicationBatch>();
        // imported_at is asserted non-null, while the hash and key id columns may be NULL.
        while (await reader.ReadAsync(cancellation))
            batches.Add(new(Guid.Parse(reader.GetString(0)), Date(1)!.Value, Date(2), Date(3), JsonSerializer.Deserialize<PackagePublicationMember[]>(reader.GetString(4), Json)!, reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6)));
        return batches.ToArray();
        DateTimeOffset? Date(int field) => reader.IsDBNull(field) ? null : DateTimeOffset.Parse(reader.GetString(field), CultureInfo.InvariantCulture);
    }
    private sealed record ThemeReport(Guid Id, string Title, string Connection, string Draft, string Code, int? ActiveVersion, string Published, int NextVersion, Guid ConnectionId, string PublishedTitle, string QuerySnapshot);

    private async Task<ChainAcceptanceSuite> ValidateAcceptanceChainAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId,
        Guid root, ChainScenario scenario, ChainAcceptanceSuite? current, Guid? revision, CancellationToken cancellation)
    {
        // Optimistic check: the caller's revision must equal the stored suite's revision, and a
        // null revision passes only when no suite exists yet.
        if (current?.Revision != revision)
            throw new ReportAcceptanceConflict(AcceptanceChanged);
        if (current?.ImportedReferencePending == true)
            throw new ReportAcceptanceConflict("İmzalı referansları hedefte doğrulayıp onayladıktan sonra senaryoyu düzenleyin.");
        var chain = await ActiveAcceptanceChainAsync(connection, transaction, connectionId, root, cancellation);
        // Single throws unless the root appears exactly once in the active chain.
        var entry = chain.Single(member => member.ReportId == root);
        var group = entry.Definition.GroupLink;
        var invoice = group is null ? null : chain.SingleOrDefault(member => member.Code == group.TargetCode)?.Definition.InvoiceLink;
        // The root must link to a group report whose invoice link has RowLinks, and that invoice
        // target must be a third report distinct from both.
        if (group is null || invoice is not { RowLinks: true } ||
            !chain.Any(member => member.Code == invoice.TargetCode && member.Code != entry.Code && member.Code != group.TargetCode))
            throw new ReportChainConflict("Senaryoyu cari ara toplamından başlayan raporda kaydedin.");
        // Only the root may hold the scenario; a saved acceptance on any other member is a
        // conflict.
        foreach (var member in chain.Where(member => member.ReportId != root))
        {
            var other = await ReadChainAcceptanceAsync(connection, transaction, connectionId, member.ReportId, cancellation);
            if (other is not null)
                throw new ReportAcceptanceConflict($"Zincir kabul senaryosu '{member.Title}' raporunda kayıtlı.");
        }
        // Scenarios are compared by their serialized JSON: an identical one keeps the current
        // suite and its revision, while any change starts a new suite with a fresh revision, an
        // empty collection and null fields.
        return current is not null && JsonSerializer.Serialize(current.Scenario, Json) == JsonSerializer.Serialize(scenario, Json)
            ? current : new(Guid.NewGuid(), scenario, [], null, null, null, false);
    }
}
