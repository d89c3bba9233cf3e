/*
 * Writes a report's extracted table as YAML text, encoded as UTF-8 bytes. Render extracts the
 * table and Write emits a quoted title, a list of unique column headings and one mapping per row.
 * Each mapping is keyed by those headings in column order. Numbers and booleans are written bare,
 * missing values as null, and everything else as an escaped double-quoted string.
 */
using System.Globalization;
using System.Text;

namespace WebRaporMotoru;

/// <summary>Başlıkları ve tipleri koruyan tüketici dostu YAML çıktısı.</summary>
public static class ReportYaml
{
    public const string ContentType = "application/yaml; charset=utf-8";

    /// <summary>Raporun sayı olarak yazılabilen tüm cell değerlerini YAML dökümüdür.</summary>
    public static byte[] Render(ReportDefinition report, ReportDataContext data,
        string? outputProfileId = null, CancellationToken cancellation = default)
        => Write(ReportTable.Extract(report, data, outputProfileId, cancellation), cancellation);

    internal static byte[] Write(ReportTableData table, CancellationToken cancellation)
    {
        var yaml = new StringBuilder("title: ");
        Quote(yaml, table.Title);
        // Row cells are keyed by position, so each row needs no more cells than there are
        // headings.
        string[] keys = table.UniqueHeadings();
        // An empty heading or row list is written as an inline "[]" so that the key still holds a
        // list and not null.
        yaml.AppendLine().AppendLine(keys.Length == 0 ? "columns: []" : "columns:");
        foreach (string key in keys)
        {
            Quote(yaml.Append("  - "), key);
            yaml.AppendLine();
        }
        yaml.AppendLine(table.Rows.Length == 0 ? "rows: []" : "rows:");
        foreach (ReportTableCell[] row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            // A row with no cells still yields one list item, written as an empty mapping.
            if (row.Length == 0)
                yaml.AppendLine("  - {}");
            for (int column = 0; column < row.Length; column++)
            {
                // The first key of a row opens the list item with "  - ", and later keys are
                // indented four spaces to stay in the same mapping.
                Quote(yaml.Append(column == 0 ? "  - " : "    "), keys[column]);
                yaml.Append(": ");
                ReportTableCell cell = row[column];
                if (cell.Value is null)
                    yaml.Append("null");
                else if (cell.IsNumber)
                    yaml.Append(ReportNumber.Parse(cell.Value)!.Value.ToString(CultureInfo.InvariantCulture));
                else if (cell.Type == ReportValueType.Boolean && bool.TryParse(cell.Value, out bool value))
                    yaml.Append(value ? "true" : "false");
                else
                    Quote(yaml, cell.Value);
                yaml.AppendLine();
            }
        }
        return Encoding.UTF8.GetBytes(yaml.ToString());
    }

    private static void Quote(StringBuilder yaml, string text)
    {
        yaml.Append('"');
        foreach (Rune rune in text.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case '"':
                    yaml.Append("\\\"");
                    break;
                case '\\':
                    yaml.Append("\\\\");
                    break;
                case '\n':
                    yaml.Append("\\n");
                    break;
                case '\r':
                    yaml.Append("\\r");
                    break;
                case '\t':
                    yaml.Append("\\t");
                    break;
                default:
                    if (Rune.IsControl(rune) || rune.Value is 0x2028 or 0x2029 or 0xFEFF or 0xFFFE or 0xFFFF)
                        yaml.Append("\\u").Append(rune.Value.ToString("X4", CultureInfo.InvariantCulture));
                    else
                        yaml.Append(rune.ToString());
                    break;
            }
        }
        yaml.Append('"');
    }
}
