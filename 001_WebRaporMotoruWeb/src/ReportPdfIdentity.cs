/*
 * Declares immutable records for a PDF identity and the events recorded against it.
 */
namespace WebRaporMotoru.Web;

internal sealed record ReportPdfIdentity(string Id, string Fingerprint, DateTimeOffset ExpiresAt, string State);
internal sealed record ReportPdfIdentityEvent(string Actor, string Action, string Id, DateTimeOffset At);
