/*
 * Record that pairs report acceptance cases with reference fingerprints keyed by Guid.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed record PackageReportAcceptance(ReportAcceptanceCase[] Cases, Dictionary<Guid, AcceptanceFingerprint> References);
