/*
 * Defines a PDF signing contract and immutable records for an archive of signed report PDFs. These
 * cover a document record with its signature, state, attempt count and error; numbered revisions
 * with file token, SHA-256, size and optional stamp; an enrollment pairing one document with one
 * revision; per-revision events; and job sources.
 */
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

/// <summary>
/// Positional records compare by value across all fields, so two revisions with the same number but
/// different hashes are unequal.
/// </summary>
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
