/*
 * Immutable records carry report acceptance data: a case definition, a fingerprint of page text
 * and Excel values, a sheet-and-cell location, and an observation of row and page counts and
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// Parameters holds raw JSON values by name; the trailing optional members default to null when
/// omitted.
/// </summary>
internal sealed record ReportAcceptanceCase(
    Guid Id,
    string Name,
    Dictionary<string, JsonElement> Parameters,
    int Rows,
    int Pages,
    decimal GrandTotal,
    int? OrderSubtotals = null,
    int? CustomerSubtotals = null,
    string[]? PdfText = null,
    string? OutputProfileId = null);

internal sealed record AcceptanceFingerprint(
    string[] Pages,
    Dictionary<string, string> Excel,
    Dictionary<string, Dictionary<string, string>>? WorkSheets = null);

internal sealed record AcceptanceExcelChange(
    string Sheet,
    string Cell);

/// <summary>
/// The PDF and Excel totals are nullable, so an absent total stays distinct from zero.
/// </summary>
internal sealed record AcceptanceObservation(
    int Rows,
    int Pages,
    decimal ExpectedTotal,
    decimal? PdfTotal,
    decimal? ExcelTotal);
