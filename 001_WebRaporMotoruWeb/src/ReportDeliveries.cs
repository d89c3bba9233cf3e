/*
 * Sends queued report deliveries by mail in the background. RunAsync claims one delivery at a time
 * from the job store and sends it. When nothing can be claimed, it waits for the next five-second
 * tick. History, alerts and retries also go through the store. Each store call receives a cutoff
 * derived from the job retention hours.
 */
using System.Net.Mail;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportDeliveries(ReportJobStore store, ReportJobSettings jobs,
    ReportDeliverySettings settings, OfficePilot pilot, TimeProvider clock, Microsoft.Extensions.Logging.ILogger<ReportDeliveries> log)
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    public bool Enabled => settings.Enabled;

    /// <summary>
    /// This is the current time minus the retention hours, in Unix milliseconds. For example, with
    /// 24 hours it is exactly one day before now.
    /// </summary>
    private long FileCutoff => (clock.GetUtcNow() - TimeSpan.FromHours(jobs.RetentionHours))
        .ToUnixTimeMilliseconds();

    public ReportDelivery[] History(string? actor) => store.ListDeliveries(actor, FileCutoff,
        Enabled, false);

    public ReportDelivery[] Alerts() => store.ListDeliveries(null, FileCutoff, Enabled, true);

    public Task<SmtpConnectionCheck> TestConnectionAsync(CancellationToken cancellation) =>
        SmtpConnectionProbe.CheckAsync(settings, cancellation);

    /// <summary>
    /// When delivery is disabled, this returns false without calling the store.
    /// </summary>
    public bool Retry(string actor, Guid id, int attempts, bool confirmed) => Enabled
        && store.RetryDelivery(actor, id, attempts, confirmed, FileCutoff);

    public async Task RunAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5), clock);
        while (true)
        {
            // A delivery is claimed only when delivery is enabled and no stop has been requested.
            // After a send, the loop continues without waiting, so a backlog drains at once.
            if (Enabled && !stoppingToken.IsCancellationRequested
                && store.ClaimDelivery(clock.GetUtcNow().ToUnixTimeMilliseconds(), FileCutoff) is { } delivery)
            {
                await SendAsync(delivery, stoppingToken);
                continue;
            }
            // Cancellation of the stopping token surfaces here as an OperationCanceledException.
            // The call returns false only once the timer is disposed.
            if (!await timer.WaitForNextTickAsync(stoppingToken))
            {
                break;
            }
        }
    }

    private System.Net.Mail.Attachment Attachment(string job, string name, string type)
    {
        // Opens the job's "output" file read-only. FileShare.Delete lets the file be removed while
        // it is attached, and disposing the Attachment closes the stream.
        return new(new FileStream(Path.Combine(jobs.Directory, job, "output"),
            FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete), name, type);
    }

    private long Now() => clock.GetUtcNow().ToUnixTimeMilliseconds();
}
