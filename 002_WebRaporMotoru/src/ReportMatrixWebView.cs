/*
 * Immutable records describe a report matrix in a shape that System.Text.Json can serialize. A
 * view holds column headers, rows of cells and optional color legends, and a result pairs that
 * view with integer arrays keyed by string.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

/// <summary>
/// Fill and TextColor are left out of the JSON when null, so an uncolored cell serializes with only
/// Text and Key.
/// </summary>
public sealed record ReportMatrixWebCell(
    string Text,
    string Key,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Fill = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TextColor = null);

public sealed record ReportMatrixWebRow(
    string[] Labels,
    bool Total,
    bool Subtotal,
    ReportMatrixWebCell[] Cells);

public sealed record ReportMatrixWebColumn(
    string[] Labels,
    string Measure,
    bool Total);

public sealed record ReportMatrixColorStop(
    string Label,
    string Fill,
    string TextColor);

public sealed record ReportMatrixColorLegend(
    string Measure,
    ReportMatrixColorStop[] Stops);

/// <summary>
/// When there are no legends, ColorLegends stays null and is omitted from the JSON.
/// </summary>
public sealed record ReportMatrixWebView(
    string Id,
    string[] RowNames,
    ReportMatrixWebColumn[] Columns,
    ReportMatrixWebRow[] Rows,
    int SourceRows,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ReportMatrixColorLegend[]? ColorLegends = null);

public sealed record ReportMatrixResult(
    ReportMatrixWebView View,
    Dictionary<string, int[]> Orders);
