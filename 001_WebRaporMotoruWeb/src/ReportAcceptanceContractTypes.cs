/*
 * Holds acceptance-test outcomes as records: results per case, a run grouping them, a suite with
 * reference fingerprints and its latest run, and a publication summary with digests. Pass status
 * rolls up from case to run.
 */
namespace WebRaporMotoru.Web;

internal sealed record AcceptanceCaseResult(
    Guid Id,
    string Name,
    string[] Errors,
    int[] ChangedPages,
    string[] ChangedExcel,
    bool HasReference,
    AcceptanceFingerprint Fingerprint,
    AcceptanceExcelChange[]? ExcelCells = null,
    int? ExcelCellCount = null,
    AcceptanceObservation? Observation = null,
    bool TechnicalFailure = false)
{
    /// <summary>
    /// Needs no errors, an existing reference and no changed pages or Excel entries;
    /// TechnicalFailure does not count here.
    /// </summary>
    public bool Passed => Errors.Length == 0 && HasReference && ChangedPages.Length == 0 && ChangedExcel.Length == 0;
}

internal sealed record AcceptanceRun(
    Guid Id,
    string Draft,
    string Queries,
    DateTimeOffset CheckedAt,
    string Actor,
    AcceptanceCaseResult[] Cases)
{
    /// <summary>
    /// An empty run fails, because All alone returns true on no cases.
    /// </summary>
    public bool Passed => Cases.Length != 0 && Cases.All(item => item.Passed);
}

internal sealed record AcceptanceSuite(
    Guid Revision,
    ReportAcceptanceCase[] Cases,
    Dictionary<Guid, AcceptanceFingerprint> References,
    AcceptanceRun Run,
    bool ImportedReferencePending = false);

internal sealed record AcceptancePublication(
    Guid RunId,
    DateTimeOffset CheckedAt,
    string Actor,
    string[] Cases,
    Guid SuiteRevision,
    string DraftDigest,
    string QueryDigest);
