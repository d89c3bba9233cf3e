/*
 * Records that describe how one report is rendered for an output profile: which pages to exclude
 * or keep, Excel visibility rules, column order, and optional ZPL, archive PDF, PDF sheet and PPTX
 * settings. The JsonIgnore attributes leave null optional settings, and a false PptxEditable, out
 * of serialized JSON. PDF sheet layout nests its optional print marks the same way.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

// Bir çıktı profili verildiğinde aynı rapor hangi sayfaları üreteceğini ve
// varsa aynı HTML içinden Excel sonucunu hangi kurallarla türeteceğini bildirir.
public sealed record ReportOutputProfile(string Id, string Name, string[] ExcludedPageIds,
    bool? ExcelVisibleDetailsOnly = null, bool? ExcelVisibleTotalsOnly = null,
    string[]? ColumnOrder = null, string[]? OnlyPageIds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ZplDpi = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReportArchivePdfPolicy? ArchivePdf = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReportPdfSheetLayout? PdfSheet = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool PptxEditable = false);

/// <summary>
/// Only Width, Height, Columns and Rows are required. Margin defaults to 8 and Gap to 4, every flag
/// starts false, and a null Marks is left out of JSON.
/// </summary>
public sealed record ReportPdfSheetLayout(decimal Width, decimal Height, int Columns, int Rows,
    decimal Margin = 8, decimal Gap = 4, bool ColumnFirst = false, bool Enlarge = false,
    bool DrawBorders = false, bool Booklet = false, int? SignatureSize = null, bool RightBinding = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReportPdfPrintMarks? Marks = null);

/// <summary>
/// Every parameter has a default, so new ReportPdfPrintMarks() is valid and turns on trim marks
/// only, with Length 1.5 and Clearance 0.4.
/// </summary>
public sealed record ReportPdfPrintMarks(bool Trim = true, bool Fold = false, bool Registration = false,
    decimal Length = 1.5m, decimal Clearance = .4m);

// Excel, HTML'deki gorunur Header/Detail sayfa ciftlerini tek sutuna dondurur.
public sealed record ReportOutputColumn(string Name, string HeaderObjectId, string DetailObjectId);
