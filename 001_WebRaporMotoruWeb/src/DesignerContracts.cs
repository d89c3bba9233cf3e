/*
 * Immutable request records for the report designer; the PDF export, options and expression
 * requests each nest a DesignerDocumentRequest that carries the report definition and its optional
 * context.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// Every member except Document is optional and defaults to null when omitted.
/// </summary>
internal sealed record DesignerDocumentRequest(
    ReportDefinition Document,
    Guid? ConnectionId = null,
    int? SiparisId = null,
    Dictionary<string, JsonElement>? Parameters = null,
    string? DraftRevision = null,
    string? FilterProfileId = null,
    string? OutputProfileId = null);

internal sealed record DesignerXmlRequest(string Xml);

internal sealed record DesignerPdfExportRequest(
    DesignerDocumentRequest Report,
    ReportPdfDocumentInfo? Info,
    ReportPdfProtection? Protection);

/// <summary>
/// Page and PageSize default to 1 and 25 when omitted, and Selected defaults to null.
/// </summary>
internal sealed record DesignerOptionsRequest(
    string Name,
    DesignerDocumentRequest Report,
    string? Search = null,
    int Page = 1,
    int PageSize = 25,
    int[]? Selected = null);

internal sealed record DesignerExpressionRequest(
    DesignerDocumentRequest Report,
    string ObjectId,
    bool Sample,
    string? VariableName = null,
    int? DebugRow = null);
