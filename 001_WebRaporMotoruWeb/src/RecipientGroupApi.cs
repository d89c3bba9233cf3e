/*
 * Request and response shapes for recipient groups, delivery history with an SMTP-configured flag,
 * and retries that carry an attempt count and an uncertainty confirmation.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Security.Cryptography.X509Certificates;

namespace WebRaporMotoru.Web;

internal sealed record RecipientGroupRequest(string Name, string[] Recipients, long? Revision = null);

internal sealed record ReportDeliveryHistory(bool SmtpConfigured, ReportDelivery[] Deliveries);

internal sealed record DeliveryRetryRequest(int? Attempts, bool ConfirmUncertain = false);
