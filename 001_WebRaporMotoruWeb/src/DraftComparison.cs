/*
 * Immutable records holding a comparison between an active and a draft report: page strings, PDF,
 * Excel and Word bytes, and Excel differences by cell, row, total group and chart.
 */
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record ComparisonOutput(string[] Pages, byte[] Pdf, byte[] Excel, byte[] Word, int RowCount, int ExcelRows);

internal sealed record ExcelCellChange(string Address, string Active, string Draft, bool FormatChanged);

internal sealed record ExcelRowChange(int Row, int ChangedCells, ExcelCellChange[] Cells, string? Sheet = null);

internal sealed record ExcelTotalChange(string Group, ReportExcelTotal Active, ReportExcelTotal Draft,
    string? Sheet = null);

/// <summary>
/// Either side's chart value and colour array may be null.
/// </summary>
internal sealed record ExcelChartChange(string Chart, string? Active, string? Draft, string[]? ActiveColors,
    string[]? DraftColors);
