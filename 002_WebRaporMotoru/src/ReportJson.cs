/*
 * Turns a report's extracted table into indented UTF-8 JSON: one object with the table title, a
 * "columns" array of headings and a "rows" array, where each row is an object keyed by those
 * headings. Each cell is typed as it is written. Numbers and parseable booleans become JSON
 * literals, missing values become null and everything else becomes a string.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WebRaporMotoru;

/// <summary>Renders filtered report tables as JSON.</summary>
public static class ReportJson
{
    /// <summary>Media type of rendered JSON.</summary>
    public const string ContentType = "application/json; charset=utf-8";

    /// <summary>Renders rows visible through the JSON output profile.</summary>
    public static byte[] Render(
        ReportDefinition report,
        ReportDataContext data,
        string? outputProfileId = null,
        CancellationToken cancellation = default)
    {
        var table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        var columns = table.UniqueHeadings();
        using var stream = new MemoryStream();
        // The relaxed encoder writes non-ASCII characters and HTML-sensitive ones such as < as
        // they are, without escaping them.
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        json.WriteStartObject();
        json.WriteString("title", table.Title);
        json.WriteStartArray("columns");
        foreach (var column in columns)
            json.WriteStringValue(column);
        json.WriteEndArray();
        json.WriteStartArray("rows");
        foreach (var row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            json.WriteStartObject();
            for (var index = 0; index < columns.Length; index++)
            {
                json.WritePropertyName(columns[index]);
                // Cells are matched to headings by position, so each row must hold at least as
                // many cells as there are columns.
                var cell = row[index];
                // A Boolean-typed cell whose text bool.TryParse rejects falls through to the
                // string branch instead of failing.
                if (cell.Value is null)
                    json.WriteNullValue();
                else if (cell.IsNumber)
                    json.WriteNumberValue(ReportNumber.Parse(cell.Value)!.Value);
                else if (cell.Type == ReportValueType.Boolean && bool.TryParse(cell.Value, out var value))
                    json.WriteBooleanValue(value);
                else
                    json.WriteStringValue(cell.Value);
            }
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
        // The writer buffers until flushed; its disposal comes only after the return.
        json.Flush();
        return stream.ToArray();
    }
}
