/*
 * Record giving a dynamic column its heading, width and text format.
 */
namespace WebRaporMotoru;

public sealed record ReportDynamicMeasure(string Column, string Heading, decimal Width, ReportTextFormat Format);
