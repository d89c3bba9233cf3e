using Microsoft.Data.Sqlite;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal interface IReportPdfSigner
{
    string? Insert(string Path, string Actor, bool Save);
}

internal sealed record ReportPdfSignature(
    int Version,
    string Code,
    string Actor,
    string Issuer,
    string Serial,
    string Subject,
    string Algorithm,
    string FileSha256,
    long Created);

/// <summary>
/// Issued is in Unix seconds and is read as a UTC instant.
/// </summary>
internal sealed record PdfArchiveStamp(long Issued, string TimeServer, byte[] Token, int UtcOffsetSeconds)
{
    /// <summary>
    /// Stamps without a recorded offset store int.MinValue as a marker. It lies outside the
    /// accepted offset range, so it can never be mistaken for a real offset.
    /// </summary>
    internal PdfArchiveStamp(long Issued, string TimeServer, byte[] Token)
        : this(Issued, TimeServer, Token, int.MinValue)
    {
    }

    public bool HasUtcOffset
        => UtcOffsetSeconds != int.MinValue;

    // Days come from an already validated UTC instant; DateTimeOffset is only
    // the calendar conversion so leap years/month lengths cannot drift into a
    // second date algorithm.
    public string IssuedAtUtc
        => DateTimeOffset.FromUnixTimeSeconds(Issued).UtcDateTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    // Keep the original offset separate from the canonical UTC instant. It is
    // persisted verbatim and becomes part of the TSA imprint; no system-local
    // time-zone database participates in the archive's audit evidence.
    public string IssuedAtLocal
    {
        get
        {
            // Offsets are limited to ±64,800 seconds (±18 hours) and must be whole minutes. The
            // int.MinValue marker also fails this check, so reading this without HasUtcOffset
            // throws.
            if (UtcOffsetSeconds is < -64_800 or > 64_800 || UtcOffsetSeconds % 60 != 0)
                throw new InvalidOperationException("Arsiv saat dilimi gecersiz.");
            var d = DateTimeOffset.FromUnixTimeSeconds(Issued)
                .ToOffset(TimeSpan.FromSeconds(UtcOffsetSeconds));
            // For example, Issued 0 with an offset of 10800 gives "01.01.1970 03:00:00 UTC+03:00".
            return d.ToString("dd.MM.yyyy HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture);
        }
    }
}

internal sealed record PdfArchiveRevision(int Number,
    string FileToken,
    string Sha256,
    long Bytes,
    long Created,
    PdfArchiveStamp? Stamp);

internal sealed record PdfArchiveRecord(
    Guid Id,
    string Code,
    string Actor,
    int ReportVersion,
    ReportPdfSignature Signature,
    string Scope,
    string DocumentRoot,
    int Current,
    long NextAt,
    string State,
    int Attempts,
    string? Error);

internal sealed record PdfArchiveEnrollment(
    PdfArchiveRecord Document,
    PdfArchiveRevision Revision);

internal sealed record PdfArchiveEvent(Guid DocumentId,
    string Actor,
    string Operation,
    int Revision,
    long At);

internal sealed record PdfArchiveJobSource(
    string Code,
    string Actor,
    int Version,
    string Sha256,
    ReportPdfSignature Signature);
