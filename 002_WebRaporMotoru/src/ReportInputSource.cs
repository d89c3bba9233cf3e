/*
 * Holds input columns and their rows, each row an array of string cells.
 */
namespace WebRaporMotoru;

public sealed record ReportInputSource(ReportColumnDefinition[] Columns, string[][] Rows);
