/*
 * Writes a report's extracted table as CSV. The output is UTF-8 with a byte order mark and uses
 * CRLF line endings. A heading row comes first, then one line per table row, and cancellation is
 * checked before each row.
 */
using System.Text;

namespace WebRaporMotoru;

public static class ReportCsv
{
    public const string ContentType = "text/csv; charset=utf-8";
    public static byte[] Render(ReportDefinition report, ReportDataContext data, string? outputProfileId = null, CancellationToken cancellation = default)
    {
        var table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, new UTF8Encoding(true), leaveOpen: true) { NewLine = "\r\n" };
        writer.WriteLine(string.Join(',', table.Headings.Select(heading => Quote(heading, true))));
        foreach (var row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            writer.WriteLine(string.Join(',', row.Select(cell => Quote(cell.Value, !cell.IsNumber))));
        }
        writer.Flush();
        return stream.ToArray();
    }
    private static string Quote(string? value, bool text)
    {
        // A null value becomes an empty unquoted field, which differs from a quoted empty string.
        if (value is null) return "";
        var trimmed = value.AsSpan().TrimStart();
        // Text that starts with a tab, CR or LF, or whose first non-blank character is =, +, - or
        // @, gets a leading apostrophe so spreadsheets do not read it as a formula. Number cells
        // skip this, so "-5" stays -5 as a number but becomes '-5 as text.
        if (text && (value.StartsWith('\t') || value.StartsWith('\r') || value.StartsWith('\n') || trimmed is ['=' or '+' or '-' or '@', ..])) value = "'" + value;
        // Every field is quoted and inner quotes are doubled.
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
