/*
 * Holds the result of an SMTP check: whether it is configured, whether it succeeded, and a
 * message.
 */
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed record SmtpConnectionCheck(bool Configured, bool Ok, string Message);
