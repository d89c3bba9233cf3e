using System.Net.Mail;
using System.Net.Sockets;

namespace WebRaporMotoru.Web;

internal sealed partial class ReportDeliveries
{
    /// <summary>Transient failures are retried automatically this many times, 5, 10, then 20 minutes apart.</summary>
    private const int AutomaticRetryLimit = 3;

    /// <summary>
    /// Sends the PDF and Excel outputs of one scheduled run to one recipient and records the
    /// outcome. A refused mailbox or sender fails at once; a server that can't be reached or answers
    /// with a temporary error is retried automatically before the delivery counts as failed; a
    /// session cut off midway leaves the delivery uncertain.
    /// </summary>
    private async Task SendAsync(ClaimedDelivery delivery, CancellationToken cancellation)
    {
        var day = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(delivery.Due), clock.LocalTimeZone).ToString("yyyy-MM-dd");
        string state = "sent";
        string? error = null;
        long? nextRetryAt = null;
        try
        {
            if (XrmOfficeAccess.UserId(delivery.Actor) is null && !pilot.CanRender(delivery.Actor))
                throw new InvalidOperationException("Gönderimin sahibi artık rapor çalıştıramıyor.");
            using var message = new MailMessage(settings.Sender!, new MailAddress(delivery.Recipient))
            {
                Subject = $"Sipariş listesi {day}",
                Body = $"Sipariş listesinin {day} tarihli çıktıları ektedir (rapor sürümü {delivery.Version}).",
            };
            message.Attachments.Add(Attachment(delivery.PdfJob, $"{ReportSchedules.Code}-{day}{ReportExportFormat.Pdf.Extension}",
                ReportExportFormat.Pdf.ContentType));
            message.Attachments.Add(Attachment(delivery.ExcelJob, $"{ReportSchedules.Code}-{day}{ReportExportFormat.Excel.Extension}",
                ReportExportFormat.Excel.ContentType));
            using var client = new SmtpClient(settings.Host, settings.Port)
            {
                EnableSsl = settings.StartTls,
                Credentials = settings.Credentials,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 60_000,
            };
            await client.SendMailAsync(message, cancellation);
        }
        catch (Exception failure) when (failure is SmtpException or IOException or SocketException or InvalidOperationException
            or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException
            && !cancellation.IsCancellationRequested)
        {
            // A connection that broke or timed out once the session was under way may already have
            // handed the message over, so, as after a shutdown mid-send, it is not sent again
            // without confirmation.
            var uncertain = failure is SmtpException { InnerException: IOException }
                or SmtpException { InnerException: null, StatusCode: SmtpStatusCode.GeneralFailure };
            var transient = failure is SocketException
                || failure is IOException and not FileNotFoundException and not DirectoryNotFoundException
                || failure is SmtpException smtp && (smtp.InnerException is SocketException
                    || smtp.StatusCode is SmtpStatusCode.ServiceNotAvailable or SmtpStatusCode.MailboxBusy
                        or SmtpStatusCode.InsufficientStorage or SmtpStatusCode.LocalErrorInProcessing);
            state = uncertain ? "uncertain" : "failed";
            error = failure is FileNotFoundException or DirectoryNotFoundException
                ? "Rapor çıktısı artık bulunmuyor."
                : uncertain ? "SMTP sunucusu gönderim sırasında yanıt vermedi veya bağlantı kesildi. SMTP kabulü doğrulanamadı."
                : "E-posta gönderilemedi: " + failure.Message;
            if (transient && delivery.AutomaticRetries < AutomaticRetryLimit)
                nextRetryAt = Now() + (long)TimeSpan.FromMinutes(5 << delivery.AutomaticRetries).TotalMilliseconds;
            log.LogWarning("Rapor teslimi {Delivery} gönderilemedi ({Failure}).", delivery.Id, failure.GetType().Name);
        }
        store.FinishDelivery(delivery.Id, delivery.Attempts, state, error, Now(), nextRetryAt);
    }
}
