using System.Text;

namespace WebRaporMotoru;

/// <summary>
/// Renders the report's table as a Markdown document: a title, a header row with alignment markers
/// and one line per table row.
/// </summary>
public static class ReportMarkdown
{
    public const string ContentType = "text/markdown; charset=utf-8";

    public static byte[] Render(ReportDefinition report, ReportDataContext data, string? outputProfileId = null, CancellationToken cancellation = default)
    {
        var table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        var numeric = table.NumericColumns;
        using var buffer = new MemoryStream();
        // The writer must be disposed, and so flushed, before ToArray reads the buffer. The output
        // has no BOM and uses "\n" line endings on every platform.
        using (var writer = new StreamWriter(buffer, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\n" })
        {
            writer.WriteLine("# " + Escape(table.Title));
            writer.WriteLine();
            writer.WriteLine("| " + string.Join(" | ", table.Headings.Select(Escape)) + " |");
            // "---:" right-aligns numeric columns. This row needs one flag per heading to keep the
            // table's column count.
            writer.WriteLine("| " + string.Join(" | ", numeric.Select(right => right ? "---:" : "---")) + " |");
            foreach (var row in table.Rows)
            {
                cancellation.ThrowIfCancellationRequested();
                writer.WriteLine("| " + string.Join(" | ", row.Select(cell => Escape(cell.Display))) + " |");
            }
        }
        return buffer.ToArray();
    }

    // Pipes close cells, backslashes start escapes, and a raw line break ends the row, so line breaks
    // become <br>, tabs become spaces and Markdown's special characters are escaped with a backslash.
    private static string Escape(string value)
    {
        var escaped = new StringBuilder(value.Length + 8);
        // Every line-break form becomes "\n" first, so "a|b\r\nc" renders as "a\|b<br>c".
        var oneLine = value.ReplaceLineEndings("\n");
        for (var index = 0; index < oneLine.Length; index++)
        {
            var letter = oneLine[index];
            if (letter == '\n') escaped.Append("<br>");
            else if (letter == '\t') escaped.Append(' ');
            else
            {
                if (letter is '\\' or '|' or '`' or '*' or '_' or '~' or '<' or '>' or '[' or ']' or '&') escaped.Append('\\');
                escaped.Append(letter);
            }
        }
        return escaped.ToString();
    }
}
