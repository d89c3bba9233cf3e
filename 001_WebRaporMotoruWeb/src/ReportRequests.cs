/*
 * Declares the immutable request and result records used to publish, activate and print reports,
 * keeping parameter values as raw JSON elements so their types are settled later.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Google.Protobuf;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Npgsql;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>
/// Only Code and DraftRevision are required; omitted members take their defaults, so
/// ForceNewVersion stays false unless set.
/// </summary>
internal sealed record PublishReportRequest(
    string Code,
    string DraftRevision,
    bool ForceNewVersion = false,
    string? Note = null,
    DesignerPublicationCheck? Preflight = null);

internal sealed record DesignerPublicationCheck(
    Dictionary<string, JsonElement> Parameters,
    string? OutputProfileId);

internal sealed record ActivateReportRequest(int Version);

/// <summary>
/// SiparisId is nullable but has no default, so callers must pass it, even as null.
/// </summary>
internal sealed record PrintReportRequest(
    int? SiparisId,
    Dictionary<string, JsonElement>? Parameters = null,
    string? FilterProfileId = null,
    int? ExpectedVersion = null,
    string? OutputProfileId = null,
    Guid? InvoiceSourceJobId = null,
    string? LinkedFromCode = null,
    string? ActionKey = null);

internal sealed record ReportLinkResult(
    string TargetCode,
    string TargetParameter,
    int[] Values,
    string[]? ParameterNames = null,
    ReportValueType[]? ParameterTypes = null,
    Dictionary<int, JsonElement[]>? Rows = null,
    bool HasRowLinks = false);

/// <summary>
/// Values keeps unconverted JSON per key, like the parameter dictionaries above.
/// </summary>
internal sealed record ResolvedFilterProfile(
    string Id,
    string Name,
    Dictionary<string, JsonElement> Values);
