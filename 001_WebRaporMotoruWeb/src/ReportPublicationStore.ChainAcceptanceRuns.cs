/*
 * Records and approves chain acceptance runs, each call in its own SQLite connection and
 * transaction. Both public methods read the stored suite, check it against what the caller
 * expects, confirm the run is still current, write the per-step comparisons and an acceptance
 * entry into the package history, then store the updated suite and commit. If any check throws,
 * the transaction is disposed without committing, so none of the writes persist.
 */
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    /// <summary>Atomically records the chain run on the suite, with its comparisons and governance evidence.</summary>
    internal async Task<ChainAcceptanceSuite?> RecordChainAcceptedXmlAsync(Guid connectionId, Guid root, Guid revision, ChainAcceptanceRun run, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        ChainAcceptanceSuite? current = await ReadChainAcceptanceAsync(connection, transaction, connectionId, root, cancellation);
        // The revision works as a concurrency token: a caller whose revision no longer matches the
        // stored one gets a conflict, and so does a connection and root with no suite at all.
        if (current is null || current.Revision != revision) throw new ReportAcceptanceConflict(AcceptanceChanged);
        // The batch can be null when the run checked no batch; the later steps pass it on as null
        // rather than failing.
        var (_, batch) = await RequireCurrentChainRunAsync(connection, transaction, connectionId, root, run, cancellation);
        await RecordAcceptedComparisonsAsync(connection, transaction, batch, run, cancellation);
        await RecordChainDistributionAsync(connection, transaction, connectionId, root, batch, current, run, run.Actor, "acceptance-run", cancellation);
        // The revision is kept, but the stored run is replaced, so an approval still holding the
        // previous run's id is rejected at the run id check.
        ChainAcceptanceSuite finished = current with { Run = run };
        await WriteChainAcceptanceAsync(connection, transaction, root, finished, cancellation);
        // Committing comes last so the comparisons, history entry and suite are saved together or
        // not at all.
        transaction.Commit();
        return finished;
    }

    /// <summary>Approves the refreshed chain evidence and atomically makes it the chain's reference.</summary>
    internal async Task<ChainAcceptanceSuite?> ApproveChainAcceptedXmlAsync(Guid connectionId, Guid root, Guid runId, string actor, DateTimeOffset checkedAt, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage); await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        ChainAcceptanceSuite? current = await ReadChainAcceptanceAsync(connection, transaction, connectionId, root, cancellation);
        ChainAcceptanceRun? run = current?.Run;
        // Approval applies only to the stored run the caller saw, and only once that run is
        // complete.
        if (run is null || !run.Complete || run.Id != runId) throw new ReportAcceptanceConflict("Önce zincirin üç çıktısını başarıyla çalıştırın.");
        // While an imported reference is pending, only a passing run can be approved.
        if (current!.ImportedReferencePending && !run.Passed) throw new ReportAcceptanceConflict("İmzalı paketin PDF, Excel ve Word referanslarıyla eşleşen bir koşu gerekli.");
        if (run.BatchId is not null && current.ApprovedAt is null) throw new ReportAcceptanceConflict("İlk referansı etkin zincirden onaylayın.");
        var (ids, batch) = await RequireCurrentChainRunAsync(connection, transaction, connectionId, root, run, cancellation);
        // Once approved, the outputs become the reference, so every step is stored with a
        // reference and no recorded changes.
        ChainAcceptanceRun checked_ = run with {
            Steps = run.Steps.Select(step => step with { HasReference = true, PdfChanges = [], ExcelChanges = [], WordChanges = [] }).ToArray() };
        await RecordAcceptedComparisonsAsync(connection, transaction, batch, checked_, cancellation);
        // The code comes from the batch when there is one, otherwise from the ids; Single throws
        // if the root is missing or appears twice.
        string packageCode = batch?.Reports.Single(item => item.ReportId == root).Code
            ?? ids.Single(item => item.ReportId == root).Code;
        // Example: with a batch whose PackageHash is null the reason is "create-signed-package";
        // with a hash already present it is "rebuild-signed-package"; with no batch it is null.
        string? action = batch is null ? null : batch.PackageHash is null ? "create-signed-package" : "rebuild-signed-package";
        // The unmodified run is passed here, so the history keeps the change counts the run
        // actually found rather than the cleared ones.
        await RecordChainDistributionAsync(connection, transaction, connectionId, root, batch, current, run, actor, "acceptance-approve", cancellation, action);
        await OfficeRunStore.WriteAsync(connection, transaction, new OfficeRun(actor, "Zincir referansı onayı", packageCode,
            "PDF + Excel + Word", null, checkedAt, 0L, 200), cancellation);
        // A new revision makes any record call still holding the old one conflict. A pending
        // imported reference keeps its references; otherwise they are rebuilt from the step
        // fingerprints, and ToDictionary throws if two steps share a code.
        ChainAcceptanceSuite suite = current with {
            Revision = Guid.NewGuid(), References = current.ImportedReferencePending ? current.References : run.Steps.ToDictionary(step => step.Code, step => step.Fingerprint),
            ApprovedAt = checkedAt, ApprovedBy = actor,
            Run = checked_, ImportedReferencePending = false };
        await WriteChainAcceptanceAsync(connection, transaction, root, suite, cancellation);
        transaction.Commit();
        return suite;
    }

    /// <summary>
    /// Writes the run as acceptance evidence into the package history, tied to the batch's package
    /// hash and signing key when the run checked a batch.
    /// </summary>
    static Task RecordChainDistributionAsync(SqliteConnection connection, SqliteTransaction transaction, Guid connectionId, Guid root, PackagePublicationBatch? batch,
        ChainAcceptanceSuite suite, ChainAcceptanceRun run, string actor, string action, CancellationToken cancellation, string? reason = null) =>
        ReportPackageTrust.WriteAsync(connection, transaction, actor, action, 200, batch?.SigningKeyId, connectionId, batch?.Id, reason, cancellation, batch?.PackageHash, null,
            new PackageAcceptanceEvidence(run.Id, suite.Scenario.Name, run.Passed ? "passed" : run.Complete ? "complete" : "failed", run.BatchId is not null, run.CheckedAt,
                [.. run.Steps.Select(step => new PackageAcceptanceStep(step.Code, step.Title, run.Pins.FirstOrDefault(pin => pin.Code == step.Code)?.Version, step.Rows, step.Pages,
                    step.HasReference, step.PdfChanges.Length, step.ExcelChanges.Length, step.WordChanges.Length))], run.FailedReport));
}
