/*
 * Declares immutable positional records for pilot targets, their approval windows, rollout runs
 * and the per-target state of a rollout, compared by value rather than by reference.
 */
using System.IO.Compression;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using Microsoft.Data.SqlClient;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office.CustomUI;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using Google.Protobuf;
using Microsoft.Playwright;
using System.Threading.RateLimiting;
using System.Collections.Immutable;
using System.Web;
using System.Net.Mail;
using System.Threading.Channels;
using WebRaporMotoru;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WebRaporMotoru.Web;

/// <summary>
/// Nothing here checks that From is earlier than Until, so any ordering rule must be applied
/// wherever an approval is built or read.
/// </summary>
internal sealed record PilotTargetApproval(
    DateTimeOffset From,
    DateTimeOffset Until);

/// <summary>
/// Queued and BackupReady are nullable, so a missing value stays distinct from zero or false.
/// </summary>
internal sealed record PilotTarget(
    string Id,
    string Name,
    string Platform,
    string Erp,
    string Version,
    string Digest,
    bool Ready,
    long CheckedAt,
    int? Queued,
    bool? BackupReady,
    bool NativeTarget);

/// <summary>
/// CreatedAt is a plain long whose unit is fixed only by the code that fills it.
/// </summary>
internal sealed record PilotRolloutItem(
    string Id,
    string RunId,
    string Version,
    string Actor,
    long CreatedAt);

/// <summary>
/// From and Until are nullable longs here, unlike the DateTimeOffset pair in PilotTargetApproval,
/// so converting between them needs an explicit mapping.
/// </summary>
internal sealed record PilotRolloutTarget(
    string TargetId,
    int Position,
    string Status,
    int Attempt,
    string BaselineVersion,
    string BaselineDigest,
    string CandidateDigest,
    long? From,
    long? Until,
    string Approver,
    string BackupId,
    string Reason,
    string Evidence);
