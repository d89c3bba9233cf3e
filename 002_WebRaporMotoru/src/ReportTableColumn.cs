/*
 * Table columns carry a heading, a weight (default 1), a format, and an optional alignment and
 * rule; headings label lists of column names.
 */
namespace WebRaporMotoru;

public sealed record ReportTableColumn(
    string Name,
    string Heading,
    decimal Weight = 1m,
    ReportTextFormat Format = ReportTextFormat.General,
    ReportHorizontalAlignment? Alignment = null,
    ReportConditionalFormat? Rule = null);

public sealed record ReportTableHeading(string Text, string[] Columns);
