/*
 * Immutable records that carry a pinned provider, its checked profile with root and validity
 * window, and the stamp details kept for an archived PDF.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;
using Npgsql;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record PdfTsaPin(string Id, string ConfigurationHash, string Fingerprint);

/// <summary>
/// Records compare by value, so two profiles are equal only when every field matches, including the
/// nested pin.
/// </summary>
internal sealed record PdfTsaProfile(string Id, string State, PdfTsaPin Pin, string Root, string RootFingerprint, DateTimeOffset CheckedAt, DateTimeOffset ExpiresAt);

internal sealed record PdfArchiveStamp(
    DateTimeOffset At,
    string Fingerprint,
    DateTimeOffset ExpiresAt,
    string RootFingerprint,
    int Count,
    string Root,
    string ProviderId);
