using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportPublicationStore
{
    /// <summary>Atomically makes exactly the accepted chain draft current for every report and records governance evidence.</summary>
    internal async Task<ChainAcceptanceSuite?> RecordChainAcceptedXmlAsync(Guid connectionId, Guid root, Guid revision, ChainAcceptanceRun run, CancellationToken cancellation)
    {
        await using var connection = await OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        ChainAcceptanceSuite? current = RequireChainAcceptanceSuite(transaction, connectionId, root);
        // Optimistic concurrency: a suite changed since the caller read it means this run was
        // built against stale acceptance state.
        if (current is null || current.Revision != revision) throw new ReportAcceptanceConflict(AcceptanceChanged);
        var (_, batch) = await RequireCurrentChainRunAsync(connection, transaction, connectionId, root, run, cancellation);
        await RecordAcceptedComparisonsAsync(connection, transaction, batch, run, cancellation);
        await RecordChainDistributionAsync(connection, transaction, connectionId, root, batch, current, run, run.Actor, "acceptance-run", cancellation);
        ChainAcceptanceSuite finished = current with { Run = run };
        transaction.Commit();
        return finished;
    }

    /// <summary>Approves the refreshed chain evidence and atomically makes those immutable versions current.</summary>
    internal async Task<ChainAcceptanceSuite?> ApproveChainAcceptedXmlAsync(Guid connectionId, Guid root, Guid runId, CancellationToken cancellation)
    {
        string actor = RequireActor();
        // One timestamp is shared by the office log and ApprovedAt.
        DateTimeOffset checkedAt = DateTimeOffset.UtcNow;
        await using var connection = await OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction();
        ChainAcceptanceSuite? current = RequireChainAcceptanceSuite(transaction, connectionId, root);
        ChainAcceptanceRun? run = current?.Run;
        // A missing suite also ends here, which is why current is non-null afterwards.
        if (run is null || !run.Complete || run.Id != runId) throw new ReportAcceptanceConflict("Önce zincirin üç çıktısını başarıyla çalıştırın.");
        if (current!.ImportedReferencePending && !run.Passed) throw new ReportAcceptanceConflict("İmzalı paketin PDF, Excel ve Word referanslarıyla eşleşen bir koşu gerekli.");
        if (run.BatchId is not null && current.ApprovedAt is null) throw new ReportAcceptanceConflict("İlk referansı etkin zincirden onaylayın.");
        var (ids, batch) = await RequireCurrentChainRunAsync(connection, transaction, connectionId, root, run, cancellation);
        // The approved copy marks every step as referenced with no PDF, Excel or Word changes.
        ChainAcceptanceRun checked_ = run with {
            Steps = run.Steps.Select(step => step with { HasReference = true, PdfChanges = [], ExcelChanges = [], WordChanges = [] }).ToArray() };
        await RecordAcceptedComparisonsAsync(connection, transaction, batch, checked_, cancellation);
        string packageCode = batch?.Reports.Single(item => item.ReportId == root).Code
            ?? ids.Single(item => item.ReportId == root).Code;
        await RecordChainDistributionAsync(connection, transaction, connectionId, root, batch, current, run, actor, "acceptance-approve", cancellation);
        await OfficeRunStore.WriteAsync(connection, transaction, new OfficeRun(actor, "Zincir referansı onayı", packageCode,
            "PDF + Excel + Word", null, checkedAt, 0L, 200), cancellation);
        // The new Revision makes any caller still holding the old one fail the revision check
        // above. Imported references are kept while pending. Otherwise the run's fingerprints
        // become the references, and duplicate step codes would make ToDictionary throw.
        ChainAcceptanceSuite suite = current with {
            Revision = Guid.NewGuid(), References = current.ImportedReferencePending ? current.References : run.Steps.ToDictionary(step => step.Code, step => step.Fingerprint),
            ApprovedAt = checkedAt, ApprovedBy = actor,
            Run = checked_, ImportedReferencePending = false };
        // Commit comes last, so any earlier throw disposes the transaction uncommitted and rolls
        // everything back.
        transaction.Commit();
        return suite;
    }
}
