/*
 * Declares records for the report designer: requests that carry the full report document with the
 * condition or cell to evaluate, and a PDF preview result.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Claims;
using Npgsql;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Routing.Patterns;
using WebRaporMotoru;
using System.Net.Http;
using System.Net.Http.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// ExcelSheet defaults to 0 and DebugRow to null, so callers may leave both out.
/// </summary>
internal sealed record DesignerConditionRequest(
    DesignerDocumentRequest Report,
    string Kind,
    string Id,
    string Condition,
    bool Sample,
    int ExcelSheet = 0,
    int? DebugRow = null);

internal sealed record DesignerCellDebugRequest(
    DesignerDocumentRequest Report,
    string ObjectId,
    string Section,
    int Position,
    int Column,
    int DebugRow);

/// <summary>
/// Holds the PDF bytes alongside SVG markup per page, the prepared pages, font CSS and the outline.
/// </summary>
internal sealed record DesignerPdfPreview(
    string[] SvgPages,
    byte[] Pdf,
    int PageCount,
    PreparedPage[] Pages,
    int RowCount,
    string FontCss,
    ReportOutlineEntry[] Outline);
