/*
 * Holds the records read from the signed payload, the comparison result and the verified bundle,
 * plus the exception Verify throws with a reason code and HTTP status.
 */
namespace WebRaporMotoru.Web;
/// <summary>
/// ValidPhase treats every member except Phase and Status as optional despite the non-nullable
/// declarations.
/// </summary>
internal sealed record ReleaseAcceptancePhase(
    string Phase,
    string Status,
    Dictionary<string, int> ActiveVersions,
    string ReportZipSha256,
    Dictionary<string, Dictionary<string, ReleaseAcceptanceDocument>> Outputs,
    string FailedReport,
    string FailedFormat);
internal sealed record ReleaseAcceptanceDocument(
    string FileSha256,
    string Profile,
    Dictionary<string, string> Parts);
/// <summary>
/// Report holds the report code, and a hash is null on the side where the document is missing.
/// </summary>
internal sealed record ReleaseAcceptanceDifference(
    string Target,
    string Phase,
    string Format,
    string Report,
    string Status,
    string[] ChangedParts,
    string? BeforeSha256,
    string? AfterSha256);
internal sealed record VerifiedReleaseAcceptance(
    ReleaseAcceptanceRun Run,
    byte[] Envelope,
    byte[] Payload,
    string PayloadHash,
    string KeyId);
/// <summary>
/// Reason is a short code such as invalid-record, and Status is the HTTP status code chosen by
/// Verify.
/// </summary>
internal sealed class ReleaseAcceptanceException : Exception
{
    public ReleaseAcceptanceException(string reason, int status, string message) : base(message)
    {
        Reason = reason;
        Status = status;
    }
    public string Reason { get; }
    public int Status { get; }
}
