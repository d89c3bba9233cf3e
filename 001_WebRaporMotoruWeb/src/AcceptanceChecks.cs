/*
 * Immutable records describing acceptance reports, individual checks with their cases, and an
 * aggregated check result.
 */
using System;

namespace WebRaporMotoru.Web;

internal sealed record AcceptanceReport(
    Guid Id,
    Guid ConnectionId,
    string Title,
    int Version,
    bool HasBaseline,
    long? LastPassedAt);

/// <summary>
/// Record equality compares the array fields by reference, so two cases holding equal but separate
/// arrays are not equal.
/// </summary>
internal sealed record AcceptanceCheckCase(
    Guid Id,
    string Name,
    string State,
    string[] Errors,
    int[] PdfPages,
    string[] ExcelParts,
    AcceptanceExcelChange[] ExcelCells,
    int ExcelCellCount,
    AcceptanceObservation Observation);

internal sealed record AcceptanceCheckResult(
    string State,
    AcceptanceCheckCase[] Cases);

/// <summary>
/// Cases is an array, so its elements can still be replaced even though the record's properties are
/// init-only.
/// </summary>
internal sealed record AcceptanceCheck(
    Guid Id,
    Guid ReportId,
    string Title,
    int Version,
    long? DueAt,
    long CreatedAt,
    long? FinishedAt,
    string State,
    Guid? RetryOf,
    string Actor,
    AcceptanceCheckCase[] Cases);
