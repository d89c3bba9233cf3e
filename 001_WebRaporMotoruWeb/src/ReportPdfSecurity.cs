/*
 * Declares records for PDF signing: a signer identity with fingerprint and expiry, a signature
 * with optional timestamp, archive stamp and document root, an archive output pairing PDF bytes
 * with that signature, and a request naming the expected active identity.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.DataProtection;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record ReportPdfSigner(
    string Id,
    string Fingerprint,
    DateTimeOffset ExpiresAt);

internal sealed record ReportPdfSignature(
    string Level,
    string IdentityId,
    string Fingerprint,
    DateTimeOffset? TimestampAt = null,
    string? TimestampFingerprint = null,
    PdfArchiveStamp? ArchiveStamp = null,
    string? DocumentRoot = null);

internal sealed record ReportArchiveOutput(
    byte[] Pdf,
    ReportPdfSignature? Signature = null);

internal sealed record ActivatePdfIdentityRequest(string ExpectedActive);
