/*
 * Immutable records passed between the job store and its callers: a job's status, a millisecond
 * list filter, a claimed job with its actor and plan JSON, an idempotency key with its request
 * hash, and queue health counts.
 */
namespace WebRaporMotoru.Web;

internal sealed record ReportJobStatus(
    Guid Id,
    string Format,
    int Version,
    string State,
    string? Error,
    long CreatedAt,
    int Attempts,
    bool CanRetry,
    long? ScheduledAt = null,
    string? Sha256 = null,
    ReportPdfSignature? PdfSignature = null);
internal sealed record ReportJobFilter(long? FromMs = null, long? UntilMs = null, string? State = null);
internal sealed record StoredReportJob(ReportJobStatus Status, string? Actor, string Plan);
internal sealed record ReportJobRequestKey(string Key, string Hash);
internal sealed record ReportQueueHealth(int Queued, long? OldestQueuedSeconds, int FailedLastHour);
