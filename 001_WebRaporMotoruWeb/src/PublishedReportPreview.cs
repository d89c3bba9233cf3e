/*
 * Holds the HTML, PDF bytes, row count and optional parameters of a previewed report. It also
 * loads the SMTP delivery settings from the "ReportDelivery" configuration section and checks that
 * they are consistent. A missing host turns delivery off rather than failing.
 */
using System.Net;
using System.Net.Mail;

namespace WebRaporMotoru.Web;

internal sealed record PublishedReportPreview(string Html, byte[] Pdf, int RowCount, Dictionary<string, System.Text.Json.JsonElement>? Parameters = null, string? OutputProfileId = null, bool HasRowLinks = false);

internal sealed record ReportDeliverySettings(string? Host, int Port, bool StartTls, MailAddress? Sender, NetworkCredential? Credentials)
{
    public bool Enabled => Host is not null;

    public static ReportDeliverySettings Read(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var section = configuration.GetSection("ReportDelivery");
        var host = section["SmtpHost"]?.Trim();
        // A missing, empty or whitespace-only host returns disabled settings with port 587 and no
        // sender, and skips all further validation.
        if (string.IsNullOrEmpty(host))
        {
            return new(null, 587, true, null, null);
        }
        var port = section.GetValue("SmtpPort", 587);
        var startTls = section.GetValue("UseStartTls", true);
        var sender = section["Sender"];
        // Throws when the port is outside 1–65535 or the Sender value is not a parsable mail
        // address.
        if (port is < 1 or > 65535 || !MailAddress.TryCreate(sender, out var parsedSender))
        {
            throw new InvalidOperationException("ReportDelivery SMTP portu ve gönderen adresi geçerli olmalıdır.");
        }
        if (!startTls && (!System.Net.IPAddress.TryParse(host, out var address) || !System.Net.IPAddress.IsLoopback(address)))
        {
            throw new InvalidOperationException("STARTTLS yalnızca yerel SMTP test adresi için kapatılabilir.");
        }
        var username = section["Username"];
        var password = section["Password"];
        // The username and password must both be set or both be empty. Credentials are also
        // refused whenever STARTTLS is off.
        if (string.IsNullOrEmpty(username) != string.IsNullOrEmpty(password) || (!startTls && !string.IsNullOrEmpty(username)))
        {
            throw new InvalidOperationException("SMTP kimlik doğrulaması için STARTTLS, kullanıcı ve parola gerekir.");
        }
        return new(host, port, startTls, parsedSender, string.IsNullOrEmpty(username) ? null : new NetworkCredential(username, password));
    }
}
