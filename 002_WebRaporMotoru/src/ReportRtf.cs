/*
 * Writes a report's table data as an RTF document: a bold title, then a table whose heading row
 * repeats on each page, followed by the body rows. More than six columns switches the page to
 * landscape. Escape keeps every character ASCII, so the text is encoded byte for byte.
 */
using System.Globalization;
using System.Text;
namespace WebRaporMotoru;
public static class ReportRtf
{
    public const string ContentType = "application/rtf";
    public static byte[] Render(ReportDefinition report, ReportDataContext data, string? outputProfileId = null, CancellationToken cancellation = default)
    {
        ReportTableData table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        bool[] numeric = table.NumericColumns;
        bool wide = table.Headings.Length > 6;
        // The usable width is the page width minus both 567 margins (16838 or 11906 minus 1134).
        int width = wide ? 15704 : 10772;
        // Edges are cumulative right cell boundaries: three columns at 10772 give 3590, 7181,
        // 10772.
        int[] edges = [.. Enumerable.Range(1, table.Headings.Length).Select(at => width * at / table.Headings.Length)];
        var rtf = new StringBuilder("{\\rtf1\\ansi\\ansicpg1254\\deff0{\\fonttbl{\\f0\\fswiss Arial;}}{\\colortbl;\\red230\\green230\\blue230;}");
        rtf.Append(wide ? "\\paperw16838\\paperh11906\\landscape" : "\\paperw11906\\paperh16838").Append("\\margl567\\margr567\\margt567\\margb567\\fs20").AppendLine();
        rtf.Append("\\pard\\b\\fs28 ").Append(Escape(table.Title)).AppendLine("\\b0\\fs20\\par\\par");
        AppendRow(table.Headings, true);
        foreach (ReportTableCell[] row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            AppendRow([.. row.Select(cell => cell.Display)], false);
        }
        rtf.Append('}');
        return Encoding.ASCII.GetBytes(rtf.ToString());
        void AppendRow(string[] values, bool header)
        {
            rtf.Append("\\trowd\\trgaph108\\trleft0").Append(header ? "\\trhdr" : "");
            // Every cell gets a single border on all four sides; header cells are also shaded with
            // color 1, the grey in the color table.
            foreach (int edge in edges) rtf.Append("\\clbrdrt\\brdrs\\brdrw10\\clbrdrl\\brdrs\\brdrw10\\clbrdrb\\brdrs\\brdrw10\\clbrdrr\\brdrs\\brdrw10")
                .Append(header ? "\\clcbpat1" : "").Append("\\cellx").Append(edge.ToString(CultureInfo.InvariantCulture));
            rtf.AppendLine();
            // Numeric columns are right-aligned only in body rows; headings stay left-aligned and
            // bold.
            for (int i = 0; i < values.Length; i++) rtf.Append("\\pard\\intbl")
                .Append(numeric[i] && !header ? "\\qr " : "\\ql ").Append(header ? "\\b " : "").Append(Escape(values[i])).Append(header ? "\\b0" : "").AppendLine("\\cell");
            rtf.AppendLine("\\row");
        }
    }
    private static string Escape(string value)
    {
        var text = new StringBuilder(value.Length + 8);
        string content = value.ReplaceLineEndings("\n");
        for (int index = 0; index < content.Length; index++)
        {
            char character = content[index];
            if (character is '\\' or '{' or '}') text.Append('\\').Append(character);
            else if (character == '\n') text.Append("\\line ");
            else if (character == '\t') text.Append("\\tab ");
            else if (character is >= ' ' and < (char)127) text.Append(character);
            else if (character >= (char)128) text.Append("\\u").Append(((short)character).ToString(CultureInfo.InvariantCulture)).Append('?');
        }
        return text.ToString();
    }
}
