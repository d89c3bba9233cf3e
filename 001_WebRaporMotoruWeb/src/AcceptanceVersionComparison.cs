/*
 * Defines a baseline record of acceptance cases with reference fingerprints, and an exception that
 * carries only a message.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace WebRaporMotoru.Web;

/// <summary>
/// Record equality compares Cases and References by reference, not by their contents.
/// </summary>
internal sealed record AcceptanceVersionBaseline(
    Guid SuiteRevision,
    ReportAcceptanceCase[] Cases,
    Dictionary<Guid, AcceptanceFingerprint> References);

internal sealed class ReportAcceptanceConflict : Exception
{
    public ReportAcceptanceConflict(string message) : base(message)
    {
    }
}
