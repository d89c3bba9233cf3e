/*
 * Packages a report's extracted table as an OpenDocument text file, a ZIP archive holding the
 * mimetype, manifest, meta, styles and content parts. Render pulls the rows through
 * ReportTable.Extract and picks landscape when there are many columns. It then has ReportOds write
 * each part from an XmlWriter callback. styles.xml defines the paragraph styles and the "sayfa"
 * page layout. content.xml refers to those styles by name and sizes its columns from the same page
 * width, so the two parts must agree on names and orientation. Cell text becomes one paragraph per
 * line, and runs of spaces and tabs are written as text:s and text:tab elements.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace WebRaporMotoru;

public static class ReportOdt
{
    /// <summary>
    /// Serves both as the bytes of the stored mimetype entry and as the media type of the
    /// manifest's root entry.
    /// </summary>
    public const string ContentType = "application/vnd.oasis.opendocument.text";
    public const string FontName = "Arial";
    /// <summary>
    /// Tables with at least this many headings get landscape pages: 7 headings give landscape, 6
    /// stay portrait.
    /// </summary>
    const int LandscapeFrom = 7;
    const string OfficeNamespace = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    const string TableNamespace = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    const string TextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    const string StyleNamespace = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    const string FormattingNamespace = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    const string SvgNamespace = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    const string MetaNamespace = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    const string ManifestNamespace = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    const string DublinCoreNamespace = "http://purl.org/dc/elements/1.1/";
    /// <summary>
    /// Applied to all four page sides in styles.xml and subtracted twice from the page width when
    /// sizing columns.
    /// </summary>
    internal const decimal MarginCm = 1M;

    public static byte[] Render(ReportDefinition report, ReportDataContext data, string? outputProfileId = null, CancellationToken cancellation = default)
    {
        var table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        // Computed once and passed to both Styles and Content, so the page size and the column
        // widths come from the same orientation.
        var landscape = table.Headings.Length >= LandscapeFrom;
        using var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream stays readable after the archive is disposed. The
        // archive must be closed first, which finishes the ZIP, before ToArray copies the bytes;
        // hence the inner using block.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // OASIS: the stored (uncompressed) file with the media type is written first.
            ReportOds.Add(archive, "mimetype", Encoding.ASCII.GetBytes(ContentType), CompressionLevel.NoCompression);
            // The manifest lists the root and the three XML parts; the mimetype entry itself is
            // not listed.
            ReportOds.Add(archive, "META-INF/manifest.xml", ReportOds.Xml(Manifest), CompressionLevel.Optimal);
            ReportOds.Add(archive, "meta.xml", ReportOds.Xml(writer => Meta(writer, table.Title)), CompressionLevel.Optimal);
            ReportOds.Add(archive, "styles.xml", ReportOds.Xml(writer => Styles(writer, landscape)), CompressionLevel.Optimal);
            ReportOds.Add(archive, "content.xml", ReportOds.Xml(writer => Content(writer, table, landscape, cancellation)), CompressionLevel.Optimal);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// A4 width: 21 cm in portrait and 29.7 cm in landscape. Content also uses it to divide the
    /// width among the columns.
    /// </summary>
    internal static decimal PageWidthCm(bool landscape) => landscape ? 29.7M : 21M;

    static void Manifest(XmlWriter writer)
    {
        writer.WriteStartElement("manifest", "manifest", ManifestNamespace);
        writer.WriteAttributeString("manifest", "version", null, "1.2");
        Entry("/", ContentType);
        Entry("content.xml", "text/xml");
        Entry("styles.xml", "text/xml");
        Entry("meta.xml", "text/xml");
        writer.WriteEndElement();
        // Local helper that captures writer; each call writes one self-closed file-entry inside
        // the open manifest element.
        void Entry(string path, string type)
        {
            writer.WriteStartElement("manifest", "file-entry", null);
            writer.WriteAttributeString("manifest", "full-path", null, path);
            writer.WriteAttributeString("manifest", "media-type", null, type);
            writer.WriteEndElement();
        }
    }

    static void Meta(XmlWriter writer, string title)
    {
        writer.WriteStartElement("office", "document-meta", OfficeNamespace);
        // The child elements are written with a prefix and a null namespace, so the writer
        // resolves meta and dc from these declarations on the root.
        writer.WriteAttributeString("xmlns", "meta", null, MetaNamespace);
        writer.WriteAttributeString("xmlns", "dc", null, DublinCoreNamespace);
        writer.WriteAttributeString("office", "version", null, "1.2");
        writer.WriteStartElement("office", "meta", null);
        writer.WriteElementString("dc", "title", null, title);
        writer.WriteElementString("meta", "generator", null, "MineReport");
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Opens the root element without closing it; the caller must write the matching final
    /// WriteEndElement after its children.
    /// </summary>
    static void Root(XmlWriter writer, string name)
    {
        writer.WriteStartElement("office", name, OfficeNamespace);
        writer.WriteAttributeString("xmlns", "style", null, StyleNamespace);
        writer.WriteAttributeString("xmlns", "text", null, TextNamespace);
        writer.WriteAttributeString("xmlns", "table", null, TableNamespace);
        writer.WriteAttributeString("xmlns", "fo", null, FormattingNamespace);
        writer.WriteAttributeString("xmlns", "svg", null, SvgNamespace);
        writer.WriteAttributeString("office", "version", null, "1.2");
    }

    /// <summary>
    /// Written into both styles.xml and content.xml so the Arial face name resolves inside each
    /// part.
    /// </summary>
    static void FontFace(XmlWriter writer)
    {
        writer.WriteStartElement("office", "font-face-decls", null);
        writer.WriteStartElement("style", "font-face", null);
        writer.WriteAttributeString("style", "name", null, FontName);
        writer.WriteAttributeString("svg", "font-family", null, FontName);
        writer.WriteAttributeString("style", "font-family-generic", null, "swiss");
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    static void Styles(XmlWriter writer, bool landscape)
    {
        Root(writer, "document-styles");
        FontFace(writer);
        writer.WriteStartElement("office", "styles", null);
        writer.WriteStartElement("style", "default-style", null);
        writer.WriteAttributeString("style", "family", null, "paragraph");
        writer.WriteStartElement("style", "text-properties", null);
        writer.WriteAttributeString("style", "font-name", null, FontName);
        writer.WriteAttributeString("fo", "font-size", null, "10pt");
        writer.WriteAttributeString("fo", "language", null, "tr");
        writer.WriteAttributeString("fo", "country", null, "TR");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // Baslik is the title style (0.4 cm space below, 14pt bold), Metin plain text, Kalin bold
        // headings and Sayi right-aligned numbers via "end". Unset properties fall back to the
        // default style above.
        ParagraphStyle(writer, "Baslik", "0.4cm", size: "14pt", bold: true);
        ParagraphStyle(writer, "Metin");
        ParagraphStyle(writer, "Kalin", bold: true);
        ParagraphStyle(writer, "Sayi", align: "end");
        writer.WriteEndElement();
        // The page layout is named "sayfa" here, and the Standard master page below refers to it
        // by that name, so the two strings must match.
        writer.WriteStartElement("office", "automatic-styles", null);
        writer.WriteStartElement("style", "page-layout", null);
        writer.WriteAttributeString("style", "name", null, "sayfa");
        writer.WriteStartElement("style", "page-layout-properties", null);
        var invariant = CultureInfo.InvariantCulture;
        writer.WriteAttributeString("fo", "page-width", null, PageWidthCm(landscape).ToString(invariant) + "cm");
        // Height takes the other A4 side, so landscape swaps 21 and 29.7 cm.
        writer.WriteAttributeString("fo", "page-height", null, (landscape ? 21M : 29.7M).ToString(invariant) + "cm");
        writer.WriteAttributeString("style", "print-orientation", null, landscape ? "landscape" : "portrait");
        foreach (var side in new[] { "top", "bottom", "left", "right" })
            writer.WriteAttributeString("fo", "margin-" + side, null, MarginCm.ToString(invariant) + "cm");
        // These three ends close page-layout-properties, page-layout and automatic-styles in that
        // order.
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("office", "master-styles", null);
        writer.WriteStartElement("style", "master-page", null);
        writer.WriteAttributeString("style", "name", null, "Standard");
        writer.WriteAttributeString("style", "page-layout-name", null, "sayfa");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // Closes the document-styles root opened by Root.
        writer.WriteEndElement();
    }

    /// <summary>
    /// Top margin is always 0 cm. Alignment, size and weight are written only when given, so
    /// omitted ones inherit from the default paragraph style.
    /// </summary>
    static void ParagraphStyle(XmlWriter writer, string name, string bottom = "0cm", string? align = null, string? size = null, bool bold = false)
    {
        writer.WriteStartElement("style", "style", null);
        writer.WriteAttributeString("style", "name", null, name);
        writer.WriteAttributeString("style", "family", null, "paragraph");
        writer.WriteStartElement("style", "paragraph-properties", null);
        writer.WriteAttributeString("fo", "margin-top", null, "0cm");
        writer.WriteAttributeString("fo", "margin-bottom", null, bottom);
        if (align is not null)
            writer.WriteAttributeString("fo", "text-align", null, align);
        writer.WriteEndElement();
        writer.WriteStartElement("style", "text-properties", null);
        if (size is not null)
            writer.WriteAttributeString("fo", "font-size", null, size);
        if (bold)
            writer.WriteAttributeString("fo", "font-weight", null, "bold");
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    static void Content(XmlWriter writer, ReportTableData table, bool landscape, CancellationToken cancellation)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Usable width is split evenly and truncated to 3 decimals toward zero, so the columns
        // never add up to more than the usable width. Portrait with 6 headings: (21 − 2) / 6 =
        // 3.1666… → 3.166 cm. With no headings the decimal division throws DivideByZeroException.
        var columnWidth = decimal.Round((PageWidthCm(landscape) - MarginCm * 2) / table.Headings.Length, 3, MidpointRounding.ToZero);
        var numeric = table.NumericColumns;
        Root(writer, "document-content");
        FontFace(writer);
        writer.WriteStartElement("office", "automatic-styles", null);
        writer.WriteStartElement("style", "style", null);
        writer.WriteAttributeString("style", "name", null, "Tablo");
        writer.WriteAttributeString("style", "family", null, "table");
        writer.WriteStartElement("style", "table-properties", null);
        // The table width is the truncated column width times the count, e.g. 3.166 × 6 = 18.996
        // cm, so it matches the columns exactly rather than the full 19 cm.
        writer.WriteAttributeString("style", "width", null, (columnWidth * table.Headings.Length).ToString(invariant) + "cm");
        writer.WriteAttributeString("table", "align", null, "left");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("style", "style", null);
        writer.WriteAttributeString("style", "name", null, "Sutun");
        writer.WriteAttributeString("style", "family", null, "table-column");
        writer.WriteStartElement("style", "table-column-properties", null);
        writer.WriteAttributeString("style", "column-width", null, columnWidth.ToString(invariant) + "cm");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // Header cells get a grey background; body cells get only the shared padding and border.
        CellStyle(writer, "BaslikHucre", "#e6e6e6");
        CellStyle(writer, "GovdeHucre", null);
        writer.WriteEndElement();
        writer.WriteStartElement("office", "body", null);
        writer.WriteStartElement("office", "text", null);
        Paragraph(writer, "Baslik", table.Title);
        writer.WriteStartElement("table", "table", null);
        writer.WriteAttributeString("table", "name", null, "Rapor");
        writer.WriteAttributeString("table", "style-name", null, "Tablo");
        // One column element with a repeat count gives every column the same Sutun width.
        writer.WriteStartElement("table", "table-column", null);
        writer.WriteAttributeString("table", "style-name", null, "Sutun");
        writer.WriteAttributeString("table", "number-columns-repeated", null, table.Headings.Length.ToString(invariant));
        writer.WriteEndElement();
        writer.WriteStartElement("table", "table-header-rows", null);
        writer.WriteStartElement("table", "table-row", null);
        foreach (var heading in table.Headings)
            Cell(writer, "BaslikHucre", "Kalin", heading);
        writer.WriteEndElement();
        writer.WriteEndElement();
        foreach (var row in table.Rows)
        {
            // Cancellation is checked once per row, so a long table stops between rows and the
            // exception abandons the half-written archive.
            cancellation.ThrowIfCancellationRequested();
            writer.WriteStartElement("table", "table-row", null);
            // Iterates the row's own length, and numeric is indexed by that same column position.
            for (var column = 0; column < row.Length; column++)
            {
                var cell = row[column];
                if (cell.Value is null)
                    Cell(writer, "GovdeHucre", "Metin", "");
                else if (cell.IsNumber)
                    // The detected decimal separator is written as '.' (the value attribute).
                    Cell(writer, "GovdeHucre", "Sayi", cell.Display, ReportNumber.Parse(cell.Value)!.Value.ToString(invariant));
                else
                    Cell(writer, "GovdeHucre", numeric[column] ? "Sayi" : "Metin", cell.Display);
            }
            writer.WriteEndElement();
        }
        // The four ends close table, office:text, office:body and the document-content root.
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    static void CellStyle(XmlWriter writer, string name, string? background)
    {
        writer.WriteStartElement("style", "style", null);
        writer.WriteAttributeString("style", "name", null, name);
        writer.WriteAttributeString("style", "family", null, "table-cell");
        writer.WriteStartElement("style", "table-cell-properties", null);
        writer.WriteAttributeString("fo", "padding", null, "0.1cm");
        writer.WriteAttributeString("fo", "border", null, "0.5pt solid #000000");
        if (background is not null)
            writer.WriteAttributeString("fo", "background-color", null, background);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// A number string makes the cell a float with that office:value; without one the cell is typed
    /// as a string. In both cases text is the visible paragraph.
    /// </summary>
    static void Cell(XmlWriter writer, string cellStyle, string paragraphStyle, string text, string? number = null)
    {
        writer.WriteStartElement("table", "table-cell", null);
        writer.WriteAttributeString("table", "style-name", null, cellStyle);
        if (number is not null)
        {
            writer.WriteAttributeString("office", "value-type", null, "float");
            writer.WriteAttributeString("office", "value", null, number);
        }
        else
        {
            writer.WriteAttributeString("office", "value-type", null, "string");
        }
        Paragraph(writer, paragraphStyle, text);
        writer.WriteEndElement();
    }

    static void Paragraph(XmlWriter writer, string style, string text)
    {
        // Line endings are normalised to \n, then each line becomes its own text:p. "a\r\nb" gives
        // two paragraphs, and an empty string still yields one empty paragraph.
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            writer.WriteStartElement("text", "p", null);
            writer.WriteAttributeString("text", "style-name", null, style);
            Inline(writer, line);
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Writes one line as mixed text and elements so tabs and repeated spaces survive ODF's
    /// whitespace collapsing.
    /// </summary>
    static void Inline(XmlWriter writer, string line)
    {
        var plain = new StringBuilder();
        // Writes buffered characters before any element is emitted, keeping text and elements in
        // their original order.
        void Flush()
        {
            if (plain.Length == 0) return;
            writer.WriteString(plain.ToString());
            plain.Clear();
        }
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '\t')
            {
                Flush();
                writer.WriteElementString("text", "tab", null, null);
            }
            else if (line[i] == ' ')
            {
                // Counts the whole run of consecutive spaces starting at i.
                var run = 1;
                while (i + run < line.Length && line[i + run] == ' ') run++;
                // At line start or after a tab, every space goes into text:s. Mid-line, the first
                // space stays as plain text and only the extras are counted. "a   b" gives "a ",
                // text:s c=2, "b"; a single space mid-line gives keep 0 and no element.
                var start = i == 0 || line[i - 1] == '\t';
                var keep = start ? run : run - 1;
                if (!start) plain.Append(' ');
                if (keep > 0)
                {
                    Flush();
                    writer.WriteStartElement("text", "s", null);
                    writer.WriteAttributeString("text", "c", null, keep.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                // Skips to the last space of the run; the loop's increment then lands on the next
                // non-space character.
                i += run - 1;
            }
            else
            {
                plain.Append(line[i]);
            }
        }
        // Emits any text left after the last tab or space run.
        Flush();
    }
}
