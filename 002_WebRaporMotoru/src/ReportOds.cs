/*
 * Exports a report as an OpenDocument spreadsheet returned as a byte array. Render flattens the
 * report through ReportTable.Extract, then builds a zip holding the mimetype entry, a manifest and
 * content.xml. Content writes automatic styles first: data styles for numbers and dates, plus cell
 * styles that reference them. It then writes one sheet with a bold header row and one row per
 * table row, and WriteCell picks each cell's ODF value type. Xml and Add are shared helpers that
 * build a BOM-less UTF-8 document and write it as a zip entry.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace WebRaporMotoru;

public static class ReportOds
{
    /// <summary>
    /// ContentType is the public media type for callers; MimeType holds the same string and is what
    /// the package itself writes.
    /// </summary>
    public const string ContentType = "application/vnd.oasis.opendocument.spreadsheet";
    const string MimeType = "application/vnd.oasis.opendocument.spreadsheet";
    const string OfficeNamespace = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    const string TableNamespace = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    const string TextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    const string StyleNamespace = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    const string NumberNamespace = "urn:oasis:names:tc:opendocument:xmlns:datastyle:1.0";
    const string FormattingNamespace = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";

    /// <summary>
    /// Maps a text format to a cell style name and the data style that cell style references. The
    /// names must match those written by DataStyles and CellStyle. Formats missing from this map
    /// leave cells unstyled.
    /// </summary>
    static readonly Dictionary<ReportTextFormat, (string CellStyle, string DataStyle)> CellStyles = new()
    {
        [ReportTextFormat.Number0] = ("cellNumber0", "dataNumber0"),
        [ReportTextFormat.Number2] = ("cellNumber2", "dataNumber2"),
        [ReportTextFormat.Number4] = ("cellNumber4", "dataNumber4"),
        [ReportTextFormat.Percent2] = ("cellPercent", "dataPercent"),
        [ReportTextFormat.CurrencyTry] = ("cellCurrency", "dataCurrency"),
        [ReportTextFormat.Date] = ("cellDate", "dataDate"),
        [ReportTextFormat.DateTime] = ("cellDateTime", "dataDateTime"),
    };

    public static byte[] Render(ReportDefinition report, ReportDataContext data, string? outputProfileId = null,
        CancellationToken cancellation = default)
    {
        var table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        using var stream = new MemoryStream();
        // The archive leaves the stream open (true). Disposing it writes the zip central
        // directory, so ToArray must run after this block to get a complete file.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // The mimetype entry is written first and uncompressed, as OpenDocument packaging
            // expects. This lets readers identify the format at a fixed offset.
            Add(archive, "mimetype", System.Text.Encoding.ASCII.GetBytes(MimeType), CompressionLevel.NoCompression);
            // The manifest lists only the package root and content.xml, matching the two other
            // entries actually written.
            Add(archive, "META-INF/manifest.xml", Xml(writer =>
            {
                writer.WriteStartElement("manifest", "manifest", "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0");
                writer.WriteAttributeString("manifest", "version", null, "1.2");
                File(writer, "/", MimeType);
                File(writer, "content.xml", "text/xml");
                writer.WriteEndElement();
            }));
            Add(archive, "content.xml", Xml(writer => Content(writer, table, cancellation)));
        }
        return stream.ToArray();
    }

    static void Content(XmlWriter writer, ReportTableData table, CancellationToken cancellation)
    {
        // Prefixes are declared once on the root. Later calls that pass a null namespace then
        // resolve "office", "table" and the rest from this scope.
        writer.WriteStartElement("office", "document-content", OfficeNamespace);
        writer.WriteAttributeString("xmlns", "table", null, TableNamespace);
        writer.WriteAttributeString("xmlns", "text", null, TextNamespace);
        writer.WriteAttributeString("xmlns", "style", null, StyleNamespace);
        writer.WriteAttributeString("xmlns", "number", null, NumberNamespace);
        writer.WriteAttributeString("xmlns", "fo", null, FormattingNamespace);
        writer.WriteAttributeString("office", "version", null, "1.2");
        writer.WriteStartElement("office", "automatic-styles", null);
        DataStyles(writer);
        // Writes a bold header style with no data style, then one style per CellStyles entry.
        CellStyle(writer, "cellHeader", null, true);
        foreach (var style in CellStyles.Values)
            CellStyle(writer, style.CellStyle, style.DataStyle, false);
        writer.WriteEndElement();
        writer.WriteStartElement("office", "body", null);
        writer.WriteStartElement("office", "spreadsheet", null);
        writer.WriteStartElement("table", "table", null);
        writer.WriteAttributeString("table", "name", null, SheetName(table.Title));
        // Writes a single column definition repeated once per heading, so the declared width
        // matches the header row.
        writer.WriteStartElement("table", "table-column", null);
        writer.WriteAttributeString("table", "number-columns-repeated", null, table.Headings.Length.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
        writer.WriteStartElement("table", "table-header-rows", null);
        writer.WriteStartElement("table", "table-row", null);
        foreach (var heading in table.Headings)
            Cell(writer, "string", null, heading, "cellHeader");
        writer.WriteEndElement();
        writer.WriteEndElement();
        foreach (var row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            writer.WriteStartElement("table", "table-row", null);
            foreach (var cell in row)
                WriteCell(writer, cell);
            writer.WriteEndElement();
        }
        // These four calls close, in order, the table, the spreadsheet, the body and the
        // document-content root.
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Branches are tried in order. A null value gives an empty cell. A number becomes a float
    /// carrying the invariant value and the display text. A parseable Date/DateTime becomes a date.
    /// A parseable boolean becomes a boolean. Anything else becomes a string of the raw value.
    /// </summary>
    static void WriteCell(XmlWriter writer, ReportTableCell cell)
    {
        var style = CellStyles.TryGetValue(cell.Format, out var value) ? value.CellStyle : null;
        if (cell.Value is null)
        {
            writer.WriteElementString("table", "table-cell", null, null);
        }
        else if (cell.IsNumber)
        {
            // The null-forgiving dereference relies on IsNumber meaning the value parses;
            // otherwise this throws. A Date/DateTime format drops the style so a date data style
            // is not attached to a float.
            var number = ReportNumber.Parse(cell.Value)!.Value;
            Cell(writer, "float", number.ToString(CultureInfo.InvariantCulture), cell.Display, cell.Format is ReportTextFormat.Date or ReportTextFormat.DateTime ? null : style);
        }
        else if (cell.Type is ReportValueType.Date or ReportValueType.DateTime &&
                 ReportDates.Date(cell.Value) is { } date)
        {
            // Date-typed cells write only the date part; DateTime cells write the date with its
            // time. A date-kind format keeps its mapped style; any other format falls back to the
            // default date or date-time style.
            Cell(writer, "date", date.ToString(cell.Type == ReportValueType.Date ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), cell.Display,
                cell.Format is ReportTextFormat.Date or ReportTextFormat.DateTime ? style :
                cell.Type == ReportValueType.Date ? "cellDate" : "cellDateTime");
        }
        else if (cell.Type == ReportValueType.Boolean && bool.TryParse(cell.Value, out var boolean))
        {
            // The cell shows the raw text while office:boolean-value carries the normalised
            // true/false.
            Cell(writer, "boolean", boolean ? "true" : "false", cell.Value, null);
        }
        else
        {
            Cell(writer, "string", null, cell.Value, null);
        }
    }

    /// <summary>
    /// The attribute name follows the value type. String cells pass a null value and get no value
    /// attribute, so the final arm is reached only for booleans. Text is split into one text:p per
    /// line: "a\r\nb" gives two paragraphs, and empty text gives one empty paragraph.
    /// </summary>
    static void Cell(XmlWriter writer, string type, string? value, string text, string? style)
    {
        writer.WriteStartElement("table", "table-cell", null);
        if (style is not null)
            writer.WriteAttributeString("table", "style-name", null, style);
        writer.WriteAttributeString("office", "value-type", null, type);
        if (value is not null)
            writer.WriteAttributeString("office", type switch
            {
                "float" => "value",
                "date" => "date-value",
                _ => "boolean-value",
            }, null, value);
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
            writer.WriteElementString("text", "p", null, line);
        writer.WriteEndElement();
    }

    /// <summary>
    /// These names must match the DataStyle halves of CellStyles. A cell style pointing at an
    /// unwritten data style would lose its formatting.
    /// </summary>
    static void DataStyles(XmlWriter writer)
    {
        Number(writer, "dataNumber0", 0);
        Number(writer, "dataNumber2", 2);
        Number(writer, "dataNumber4", 4);
        Number(writer, "dataPercent", 2, percent: true);
        Number(writer, "dataCurrency", 2, currency: true);
        Date(writer, "dataDate", false);
        Date(writer, "dataDateTime", true);
    }

    static void CellStyle(XmlWriter writer, string name, string? dataStyle, bool bold)
    {
        writer.WriteStartElement("style", "style", null);
        writer.WriteAttributeString("style", "name", null, name);
        writer.WriteAttributeString("style", "family", null, "table-cell");
        if (dataStyle is not null)
            writer.WriteAttributeString("style", "data-style-name", null, dataStyle);
        if (bold)
        {
            writer.WriteStartElement("style", "text-properties", null);
            writer.WriteAttributeString("fo", "font-weight", null, "bold");
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Removes ' * / : ? [ \ ], trims, and keeps at most 31 characters. "Q1: Sales/Region" becomes
    /// "Q1 SalesRegion", and a title that ends up empty falls back to a fixed default name.
    /// </summary>
    static string SheetName(string title)
    {
        var sanitized = new string(title.Where(character => character is not ('\'' or '*' or '/' or ':' or '?' or '[' or '\\' or ']')).ToArray()).Trim();
        return sanitized.Length == 0 ? "Rapor" : sanitized[..Math.Min(sanitized.Length, 31)];
    }

    /// <summary>
    /// Uses UTF-8 without a byte order mark. The writer is disposed before ToArray so its buffered
    /// output is flushed into the stream.
    /// </summary>
    internal static byte[] Xml(Action<XmlWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new() { Encoding = new System.Text.UTF8Encoding(false) }))
        {
            writer.WriteStartDocument();
            write(writer);
            writer.WriteEndDocument();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Each entry stream is disposed right after writing; ZipArchive in Create mode allows only one
    /// entry open at a time.
    /// </summary>
    internal static void Add(ZipArchive archive, string path, byte[] bytes, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var stream = archive.CreateEntry(path, level).Open();
        stream.Write(bytes);
    }

    static void File(XmlWriter writer, string path, string type)
    {
        writer.WriteStartElement("manifest", "file-entry", null);
        writer.WriteAttributeString("manifest", "full-path", null, path);
        writer.WriteAttributeString("manifest", "media-type", null, type);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Picks percentage, currency or plain number style. It sets the decimal places and at least
    /// one integer digit, and enables grouping except for percentages. Percentages are followed by
    /// " %", and currency by a space and the ₺ symbol, both placed after the number.
    /// </summary>
    static void Number(XmlWriter writer, string name, int digits, bool percent = false, bool currency = false)
    {
        writer.WriteStartElement("number", percent ? "percentage-style" : currency ? "currency-style" : "number-style", null);
        writer.WriteAttributeString("style", "name", null, name);
        writer.WriteStartElement("number", "number", null);
        writer.WriteAttributeString("number", "decimal-places", null, digits.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("number", "min-integer-digits", null, "1");
        writer.WriteAttributeString("number", "grouping", null, percent ? "false" : "true");
        writer.WriteEndElement();
        if (percent)
            writer.WriteElementString("number", "text", null, " %");
        if (currency)
        {
            writer.WriteElementString("number", "text", null, " ");
            writer.WriteElementString("number", "currency-symbol", null, "₺");
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Each single non-letter piece becomes literal text, and every other piece becomes a field
    /// element in long style. The result is day.month.year, optionally followed by a space and
    /// hours:minutes:seconds.
    /// </summary>
    static void Date(XmlWriter writer, string name, bool time)
    {
        writer.WriteStartElement("number", "date-style", null);
        writer.WriteAttributeString("style", "name", null, name);
        var parts = time
            ? new[] { "day", ".", "month", ".", "year", " ", "hours", ":", "minutes", ":", "seconds" }
            : new[] { "day", ".", "month", ".", "year" };
        foreach (var part in parts)
        {
            if (part.Length == 1 && !char.IsLetter(part[0]))
                writer.WriteElementString("number", "text", null, part);
            else
            {
                writer.WriteStartElement("number", part, null);
                writer.WriteAttributeString("number", "style", null, "long");
                writer.WriteEndElement();
            }
        }
        writer.WriteEndElement();
    }
}
