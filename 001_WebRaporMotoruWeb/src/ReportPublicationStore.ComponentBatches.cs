/*
 * Applies or reverses a previewed bulk library change across many reports inside one SQLite
 * transaction. PublishComponentBatchAsync loads the stored batch JSON and, on publish, checks the
 * library item it was previewed against through ReportComponentLibrary or ComponentDigestCore. It
 * then walks each member report: publish writes a new version after checking acceptance baselines,
 * and rollback points the publication back at the earlier version. Chain validation, run records
 * and the updated batch definition are written in the same transaction, so a conflict thrown
 * before the commit leaves nothing applied.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

sealed partial class ReportPublicationStore
{
    /// <summary>
    /// Publishes the batch when rollback is false and reverses an already published one when true.
    /// The actor is stored as publisher or as the one who rolled back, and the saved batch is
    /// returned.
    /// </summary>
    public async Task<ComponentBatch> PublishComponentBatchAsync(Guid id, string actor, bool rollback, CancellationToken cancellation)
    {
        await using SqliteConnection db = new(_storage);
        await db.OpenAsync(cancellation);
        await using SqliteTransaction tx = db.BeginTransaction(false);
        using SqliteCommand get = ReportComponentLibrary.Command(db, tx, "SELECT definition FROM report_component_batches WHERE id=$id", ("$id", id.ToString("D")));
        object? raw = await get.ExecuteScalarAsync(cancellation);
        // A missing row, or a definition that is not text, is reported as a conflict.
        if (raw is not string json) throw new ComponentConflict("Toplu değişiklik önizlemesi bulunamadı.");
        ComponentBatch batch = JsonSerializer.Deserialize<ComponentBatch>(json, ReportComponentLibrary.Json)!;
        // Repeat calls return the stored batch unchanged. A second publish writes nothing, and so
        // does a publish after a rollback, because PublishedAt is still set.
        if (rollback ? batch.RolledBackAt.HasValue : batch.PublishedAt.HasValue) return batch;
        if (rollback && !batch.PublishedAt.HasValue) throw new ComponentConflict("Geri almak için önce toplu yayın gerekli.");
        if (!rollback)
        {
            // A component batch is compared against the digest of that component's basis version,
            // while a style batch is compared against the digest of the style version it was
            // previewed with. Either way, a preview built on an older library is rejected.
            string? basis = batch.Kind == "component"
                ? (await ReportComponentLibrary.ReadAsync(db, tx, batch.ItemId, cancellation))?.Versions.SingleOrDefault(item => item.Number == batch.ItemVersion)?.Digest
                : await ComponentDigestCore(db, tx, batch.ItemId, batch.ItemVersion, cancellation);
            if (basis != batch.ItemDigest) throw new ComponentConflict("Kitaplık sürümü değişti. Önizlemeyi yenileyin.");
        }
        DateTimeOffset at = DateTimeOffset.UtcNow;
        List<ComponentBatchMember> applied = [];
        List<ChainPublication> changes = [];
        foreach (ComponentBatchMember member in batch.Reports)
        {
            await RequirePackageChainCodesAsync(db, tx, member.ReportId, member.Code, cancellation);
            // A row is found only if the report still belongs to the member's connection, its
            // publication under this code exists, and its active version is FromVersion on publish
            // or ToVersion on rollback. The second column is the next free version number, so
            // existing versions 1 to 4 give 5.
            using (SqliteCommand check = ReportComponentLibrary.Command(db, tx, "SELECT v.query_snapshot,(SELECT MAX(number)+1 FROM report_versions WHERE report_id=$report)\nFROM report_templates d\nJOIN report_publications p ON p.report_id=d.id\nJOIN report_versions v ON v.report_id=d.id AND v.number=p.active_version\nWHERE d.id=$report AND d.connection_id=$connection AND p.code=$code AND p.active_version=$active", ("$report", member.ReportId.ToString("N")), ("$connection", member.ConnectionId.ToString("N")), ("$code", member.Code), ("$active", rollback ? member.ToVersion : member.FromVersion)))
            {
                int next;
                await using (SqliteDataReader row = await check.ExecuteReaderAsync(cancellation))
                {
                    // On rollback the snapshot is not compared, since only the active version
                    // pointer moves.
                    if (!await row.ReadAsync(cancellation) || !rollback && row.GetString(0) != member.Snapshot)
                        throw new ComponentConflict($"'{member.Title}' artık önizlemedeki etkin sürümde. Toplu işlem uygulanmadı.");
                    next = row.GetInt32(1);
                }
                if (rollback)
                {
                    using SqliteCommand restore = ReportComponentLibrary.Command(db, tx, "UPDATE report_publications SET active_version=$old WHERE report_id=$report AND active_version=$active", ("$old", member.FromVersion), ("$report", member.ReportId.ToString("N")), ("$active", member.ToVersion));
                    // The active_version condition makes this a compare-and-set: any row count
                    // other than one means the pointer changed after the check.
                    if (await restore.ExecuteNonQueryAsync(cancellation) != 1) throw new ComponentConflict("Geri dönüş sırasında etkin sürüm değişti.");
                    applied.Add(member);
                    continue;
                }
                AcceptanceSuite? suite = await ReportAcceptanceStore.ReadAsync(db, tx, member.ReportId, cancellation);
                // Publishing needs the suite revision seen in the preview, no pending imported
                // reference, and a baseline whenever the suite has cases.
                if (suite?.Revision != member.SuiteRevision || (suite?.ImportedReferencePending == true || suite?.Cases is { Length: > 0 } && member.Baseline is null)) throw new ComponentConflict($"'{member.Title}' kabul senaryoları değişti. Önizlemeyi yenileyin.");
                string candidateRevision = ReportTemplateStore.Revision(member.Snapshot);
                await ReportAcceptanceStore.RequireQueriesAsync(db, tx, member.ConnectionId, member.Xml, candidateRevision, cancellation);
                (AcceptancePublication, AcceptanceVersionBaseline)? baseline = member.Baseline is { } value ? (new AcceptancePublication(batch.Id, batch.ComparedAt, actor, [.. value.Cases.Select(item => item.Name)], value.SuiteRevision, ReportTemplateStore.Revision(member.Xml), candidateRevision), value) : null;
                await WriteVersionAsync(db, tx, member.ConnectionId, member.ReportId, member.Code, next, member.Title, member.Xml, member.Snapshot, "Kitaplık toplu yayını", at, cancellation, false, baseline);
                changes.Add(new(member.ReportId, member.Code, member.Title, next, member.Xml, member.Snapshot, false));
                // ToVersion is replaced with the number just written, so a later rollback finds
                // the report at that version and restores FromVersion.
                applied.Add(member with { ToVersion = next });
            }
        }
        // Chains are checked once for all touched codes, after every member is applied. On
        // rollback no pending changes are passed.
        await RequireValidChainsAsync(db, tx, [.. applied.Select(item => item.Code)], cancellation, rollback ? null : [.. changes]);
        // Writes one run record per applied member, naming the version that is now active.
        foreach (ComponentBatchMember member in applied) await OfficeRunStore.WriteAsync(db, tx, new(actor, rollback ? "Kitaplık toplu geri dönüşü" : "Kitaplık toplu yayını", member.Code, "PDF + Excel + Word", rollback ? member.FromVersion : member.ToVersion, at, 0L, 200), cancellation);
        ComponentBatch updated = rollback
            ? batch with { RolledBackAt = at, RolledBackBy = actor }
            : batch with { PublishedAt = at, Publisher = actor, Reports = [.. applied] };
        using SqliteCommand save = ReportComponentLibrary.Command(db, tx, "UPDATE report_component_batches SET definition=$definition,applied_at=$applied,rolled_back_at=$rolled WHERE id=$id", ("$definition", JsonSerializer.Serialize(updated, ReportComponentLibrary.Json)), ("$applied", updated.PublishedAt?.ToString("O")), ("$rolled", updated.RolledBackAt?.ToString("O")), ("$id", id.ToString("D")));
        await save.ExecuteNonQueryAsync(cancellation);
        await tx.CommitAsync(cancellation);
        return updated;
    }
    /// <summary>
    /// Returns the digest of a stored style version, or null when that row is missing or its JSON
    /// deserializes to null. A null digest matches only a batch whose ItemDigest is also null.
    /// </summary>
    static async Task<string?> ComponentDigestCore(SqliteConnection db, SqliteTransaction tx, Guid id, int version, CancellationToken cancellation)
    {
        using SqliteCommand read = ReportComponentLibrary.Command(db, tx, "SELECT definition FROM report_style_versions WHERE id=$id AND version=$version", ("$id", id.ToString("D")), ("$version", version));
        // Hashed the same way as the preview did, so an unchanged style version gives the same digest.
        return await read.ExecuteScalarAsync(cancellation) is string json && JsonSerializer.Deserialize<ReportStyleVersion>(json, JsonSerializerOptions.Web) is { } style
            ? ReportComponentEndpoints.StyleDigest(style) : null;
    }
}
