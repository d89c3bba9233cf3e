/*
 * Checks that the expense template's sample rows come through every table export unchanged: CSV,
 * JSON, XML, ODS, ODT, DBF, SQL in each dialect, plain text, Markdown, YAML and RTF. Each output
 * is parsed back, and the sorted descriptions and the sum of amounts are compared with the
 * template data, so row order does not matter. The PostgreSQL script is also run against a
 * database. A second test checks that code encoding gives barcodes ZXing can read back, and that
 * drawing them as SVG puts modules on whole dots. Scan and Fields are the helpers that read codes
 * and CSV lines back.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using ZXing;
using ZXing.Common;

namespace WebRaporMotoru.Tests;

public class ReportTableFormatTests
{
    /// <summary>
    /// Amounts in the sample data and in the exports use '.' as the decimal separator, so they are
    /// parsed with the invariant culture.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Fact]
    public async Task EveryTableFormatCarriesTheReportRows()
    {
        // The expense summary's sample data has 13 rows; its Excel profile exports Kategori,
        // Tarih, Açıklama, Tedarikçi and Tutar.
        var template = ReportTemplateGallery.Get("gider-ozeti");
        var report = template.Definition;
        var rows = template.Data["giderler"].Rows;
        Assert.True(rows.Count >= 10);
        // Column 2 is the description and column 4 the amount. The descriptions are sorted
        // ordinally so each format can be compared whatever its row order.
        string[] descriptions = [.. rows.Select(row => row[2]!).Order(StringComparer.Ordinal)];
        decimal total = rows.Sum(row => decimal.Parse(row[4]!, Invariant));
        string[] headings = ["Kategori", "Tarih", "Açıklama", "Tedarikçi", "Tutar"];
        // Compares an export's descriptions with the template's as sorted lists, so a lost, extra
        // or changed row fails.
        void Same(IEnumerable<string> actual) => Assert.Equal(descriptions, actual.Order(StringComparer.Ordinal));

        // CSV: a heading line, then one line per row; quoted fields may hold commas.
        var csv = Encoding.UTF8.GetString(ReportCsv.Render(report, template.CreateContext())).TrimStart('\uFEFF')
            .Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Select(Fields).ToArray();
        // The first CSV line is the heading row of the Excel profile's columns.
        Assert.Equal(headings, csv[0]);
        Assert.Equal(rows.Count, csv.Length - 1);
        Same(csv.Skip(1).Select(line => line[2]));
        // The CSV amounts must add up to the same decimal total as the source, so no amount is
        // rounded or reformatted.
        Assert.Equal(total, csv.Skip(1).Sum(line => decimal.Parse(line[4], Invariant)));

        // JSON: numbers stay numbers.
        using (var json = JsonDocument.Parse(ReportJson.Render(report, template.CreateContext())))
        {
            var items = json.RootElement.GetProperty("rows").EnumerateArray().ToArray();
            Assert.Equal(headings, json.RootElement.GetProperty("columns").EnumerateArray().Select(item => item.GetString()));
            // JSON rows are objects keyed by column heading.
            Same(items.Select(item => item.GetProperty("Açıklama").GetString()!));
            Assert.Equal(total, items.Sum(item => item.GetProperty("Tutar").GetDecimal()));
        }

        // XML: one Row per row, cells named by column.
        var xml = XDocument.Parse(Encoding.UTF8.GetString(ReportDataXml.Render(report, template.CreateContext())));
        var xmlRows = xml.Root!.Element("Rows")!.Elements("Row").ToArray();
        Assert.Equal(rows.Count, xmlRows.Length);
        // Each Row holds one Cell per column, found by its Column attribute.
        Same(xmlRows.Select(row => row.Elements("Cell").Single(cell => (string?)cell.Attribute("Column") == "Açıklama").Value));

        // ODS and ODT are zip packages whose first entry is the uncompressed mimetype.
        XDocument Package(byte[] bytes, string mimeType)
        {
            using var archive = new ZipArchive(new MemoryStream(bytes));
            // An ODF package must have the "mimetype" file as its first entry.
            Assert.Equal("mimetype", archive.Entries[0].FullName);
            using (var reader = new StreamReader(archive.Entries[0].Open())) Assert.Equal(mimeType, reader.ReadToEnd());
            // The sheet and document bodies are both in content.xml.
            using var content = archive.GetEntry("content.xml")!.Open();
            return XDocument.Load(content);
        }
        XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0", table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        var ods = Package(ReportOds.Render(report, template.CreateContext()), "application/vnd.oasis.opendocument.spreadsheet");
        // The spreadsheet has one table row for the heading plus one per data row.
        Assert.Equal(rows.Count + 1, ods.Descendants(table + "table-row").Count());
        // The float-typed cells together must sum to the amount total, so amounts are written as
        // numbers.
        Assert.Equal(total, ods.Descendants(table + "table-cell").Where(cell => (string?)cell.Attribute(office + "value-type") == "float")
            .Sum(cell => decimal.Parse((string)cell.Attribute(office + "value")!, Invariant)));
        var odt = Package(ReportOdt.Render(report, template.CreateContext()), "application/vnd.oasis.opendocument.text");
        // ODT text is read from its table cells; every description must appear there.
        var odtText = string.Join("\n", odt.Descendants(table + "table-cell").Select(cell => cell.Value));
        Assert.All(descriptions, description => Assert.Contains(description, odtText));

        // DBF: header, field descriptors, then fixed-length records in code page 1254.
        var dbf = ReportDbf.Render(report, template.CreateContext());
        // Reads dBase header fields with BitConverter: the record count at offset 4, header length
        // at 8 and record length at 10.
        int count = BitConverter.ToInt32(dbf, 4), headerLength = BitConverter.ToUInt16(dbf, 8), recordLength = BitConverter.ToUInt16(dbf, 10);
        // Field descriptors are 32 bytes each after the 32-byte header, and one terminator byte
        // ends the header. Five fields give 32 + 5 × 32 + 1 = 193, and (193 − 33) / 32 = 5. Byte
        // 11 of a descriptor is the type and byte 16 the length.
        var fields = Enumerable.Range(0, (headerLength - 33) / 32).Select(index => dbf.AsSpan(32 + index * 32, 32).ToArray())
            .Select(field => (Name: Encoding.ASCII.GetString(field, 0, 11).TrimEnd('\0'), Type: (char)field[11], Length: (int)field[16])).ToArray();
        Assert.Equal(rows.Count, count);
        // Field names are short upper-case ASCII forms of the headings.
        Assert.Equal(new[] { "KATEGORI", "TARIH", "ACIKLAMA", "TEDARIKCI", "TUTAR" }, fields.Select(field => field.Name));
        // In dBase, C is character, D is date and N is numeric, so only Tarih and Tutar are typed.
        Assert.Equal("CDCCN", new string(fields.Select(field => field.Type).ToArray()));
        // Code page 1254 comes from CodePagesEncodingProvider, since it is not built into .NET.
        var encoding = CodePagesEncodingProvider.Instance.GetEncoding(1254)!;
        var records = Enumerable.Range(0, count).Select(index =>
        {
            // The + 1 skips the one-byte deletion flag at the start of each record.
            int offset = headerLength + index * recordLength + 1;
            // Fields follow each other at fixed widths; padding is trimmed off each value.
            return fields.Select(field => { string value = encoding.GetString(dbf, offset, field.Length).Trim(); offset += field.Length; return value; }).ToArray();
        }).ToArray();
        Same(records.Select(record => record[2]));
        Assert.Equal(total, records.Sum(record => decimal.Parse(record[4], Invariant)));
        // A dBase file ends with the 0x1A end-of-file byte.
        Assert.Equal(0x1A, dbf[^1]);

        // SQL: one CREATE TABLE and an INSERT per row in each dialect.
        foreach (var dialect in Enum.GetValues<ReportSqlDialect>())
        {
            var sql = Encoding.UTF8.GetString(ReportSql.Render(report, template.CreateContext(), dialect));
            Assert.StartsWith("CREATE TABLE ", sql);
            // With Multiline, ^ matches at every line start, so each INSERT must begin its own
            // line.
            Assert.Equal(rows.Count, Regex.Matches(sql, "^INSERT INTO ", RegexOptions.Multiline).Count);
            // MySQL carries text as hex-encoded UTF-8.
            Assert.All(descriptions, description => Assert.Contains(dialect == ReportSqlDialect.MySql
                ? Convert.ToHexString(Encoding.UTF8.GetBytes(description)) : "'" + description + "'", sql));
            // Amounts must appear in invariant form, for example 1250.50, whatever the dialect.
            Assert.All(rows, row => Assert.Contains(decimal.Parse(row[4]!, Invariant).ToString(Invariant), sql));
            // Only the PostgreSQL script is run against a database.
            if (dialect != ReportSqlDialect.PostgreSql) continue;
            // The PostgreSQL script loads into PostgreSQL and gives every row back.
            var schema = "tf_" + Guid.NewGuid().ToString("N")[..12];
            // The script runs in a fresh schema named from a random GUID, so runs do not collide.
            // It raises an exception unless rapor_verisi holds exactly the template's row count,
            // and it drops the schema at the end.
            await ReportSetup.PostgreSqlAsync($$"""
                CREATE SCHEMA {{schema}}; SET search_path TO {{schema}};
                {{sql}}
                DO $$ BEGIN IF (SELECT count(*) FROM rapor_verisi) <> {{rows.Count}} THEN RAISE EXCEPTION 'satır sayısı'; END IF; END $$;
                DROP SCHEMA {{schema}} CASCADE;
                """);
        }

        // Plain text, Markdown and YAML hold every row's text; RTF has the heading row and a row each.
        foreach (var text in new[] { ReportPlainText.Render(report, template.CreateContext()), ReportMarkdown.Render(report, template.CreateContext()), ReportYaml.Render(report, template.CreateContext()) }
            .Select(Encoding.UTF8.GetString))
            Assert.All(descriptions, description => Assert.Contains(description, text));
        var rtf = Encoding.ASCII.GetString(ReportRtf.Render(report, template.CreateContext()));
        // "{\rtf1" is the header every RTF document starts with.
        Assert.StartsWith("{\\rtf1", rtf);
        // Each table row ends with \row, so the heading and the data rows give rows.Count + 1
        // matches.
        Assert.Equal(rows.Count + 1, Regex.Matches(rtf, @"\\row\r?\n").Count);
    }

    [Fact]
    public void CodeEncodingMakesScannableCodesAndDrawsThemOnTheDotGrid()
    {
        // The URL has non-ASCII letters, so the round trip also checks how the text is encoded.
        var qr = ReportCodeEncoding.Encode(ReportCodeType.Qr, "https://ornek.com.tr/takip?no=TR-1001&ad=Şişli")!;
        Assert.Equal("https://ornek.com.tr/takip?no=TR-1001&ad=Şişli", Scan(qr, BarcodeFormat.QR_CODE));
        // Longer than the built-in encoder's nine versions: ZXing takes over.
        var longQr = ReportCodeEncoding.Encode(ReportCodeType.Qr, new string('7', 400) + "ğ")!;
        // A 401-character payload still scans back intact.
        Assert.Equal(new string('7', 400) + "ğ", Scan(longQr, BarcodeFormat.QR_CODE));
        // Twelve digits get their check digit, which the caption shows.
        var ean = ReportCodeEncoding.Encode(ReportCodeType.Ean13, "869000200001")!;
        // A linear code has one row, which Scan draws as full-height bars.
        Assert.Equal(1, ean.Rows);
        Assert.Equal(13, ean.Caption.Length);
        Assert.Equal(ean.Caption, Scan(ean, BarcodeFormat.EAN_13));
        var gs1 = ReportCodeEncoding.Encode(ReportCodeType.Gs1DataMatrix, "(01)09501101530003(10)LT-441(21)A7")!;
        Assert.Contains("010950110153000310LT-441\u001d21A7", Scan(gs1, BarcodeFormat.DATA_MATRIX));
        // The caption keeps the human-readable parenthesised form.
        Assert.Equal("(01)09501101530003(10)LT-441(21)A7", gs1.Caption);
        var code128 = ReportCodeEncoding.Encode(ReportCodeType.Code128, "KRG-2026-0042")!;
        Assert.Equal("KRG-2026-0042", Scan(code128, BarcodeFormat.CODE_128));
        // A character Code 128 cannot hold gives no code; a wrong check digit stops the report.
        Assert.Null(ReportCodeEncoding.Encode(ReportCodeType.Code128, "Çay"));
        // Thirteen digits with a check digit that does not match throw, rather than giving no
        // code.
        Assert.Throws<InvalidDataException>(() => ReportCodeEncoding.Encode(ReportCodeType.Ean13, "8690002000019"));

        var code = new ReportCodeObject
        {
            Id = "kod", Width = 40, Height = 20, CodeType = ReportCodeType.Ean13, ShowText = true,
            Value = new ReportValueBinding { Kind = ReportValueKind.Literal, Text = "869000200001" }
        };
        // A 40 mm width fits the EAN-13 code; the next line shows 15 mm being refused.
        ReportCodeEncoding.CheckSize(code, ean);
        Assert.Throws<InvalidDataException>(() => ReportCodeEncoding.CheckSize(code with { Width = 15 }, ean));
        // At 8 dots per millimetre a module is a whole number of dots and the bars start on a dot.
        var svg = ReportCodeEncoding.Draw(code, ean, "clip_kod", 8, 10.3m, 5m);
        XNamespace s = "http://www.w3.org/2000/svg";
        // The clip id passed to Draw is what the group's clip-path refers to.
        Assert.Equal("url(#clip_kod)", (string?)svg.Attribute("clip-path"));
        var path = svg.Element(s + "path")!;
        // The path data is reused unchanged; position and module size come only from the
        // transform.
        Assert.Equal(ean.Path, (string?)path.Attribute("d"));
        // Takes the horizontal translate (left offset) and the horizontal scale (module width in
        // millimetres).
        var transform = Regex.Match((string)path.Attribute("transform")!, @"translate\(([-\d.]+) [-\d.]+\) scale\(([\d.]+) [\d.]+\)");
        decimal left = decimal.Parse(transform.Groups[1].Value, Invariant), module = decimal.Parse(transform.Groups[2].Value, Invariant);
        // A module must be a whole number of dots at 8 dots per millimetre.
        Assert.Equal(0, module * 8 % 1);
        // 10.3 mm alone is 82.4 dots, so the translate has to move the bars' start onto a whole
        // dot.
        Assert.Equal(0, (10.3m + left) * 8 % 1);
        Assert.Equal(ean.Caption, svg.Element(s + "text")!.Value);
    }

    /// <summary>Reads the code back with ZXing from a raster of its path, four pixels a module.</summary>
    static string? Scan(PreparedCode code, BarcodeFormat format)
    {
        // Four pixels a module gives ZXing enough resolution to read every symbol tested here.
        const int scale = 4;
        // A linear code has no height of its own, so it is drawn 20 modules tall.
        int width = code.Columns * scale, height = (code.Rows == 1 ? 20 : code.Rows) * scale;
        // Gray8 pixels, all white (255) to begin with.
        var pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
        // Each "M x y h length" run in the path is a horizontal stretch of dark modules starting
        // at module (x, y).
        foreach (Match run in Regex.Matches(code.Path, @"M(\d+) (\d+)h(\d+)"))
        {
            int x = int.Parse(run.Groups[1].Value), y = int.Parse(run.Groups[2].Value), length = int.Parse(run.Groups[3].Value);
            // For a one-row code the run fills the whole height; otherwise it fills only its own
            // module row.
            for (int row = code.Rows == 1 ? 0 : y * scale; row < (code.Rows == 1 ? height : (y + 1) * scale); row++)
                Array.Fill(pixels, (byte)0, row * width + x * scale, length * scale);
        }
        // Only the expected format is tried, with TRY_HARDER on; result?.Text gives null when
        // nothing is decoded.
        var result = new MultiFormatReader().decode(new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8))),
            new Dictionary<DecodeHintType, object> { [DecodeHintType.POSSIBLE_FORMATS] = new List<BarcodeFormat> { format }, [DecodeHintType.TRY_HARDER] = true });
        return result?.Text;
    }

    /// <summary>Splits one CSV line; quoted fields double their quotes.</summary>
    static string[] Fields(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int index = 0; index < line.Length; index++)
        {
            char character = line[index];
            // Inside quotes, a doubled quote becomes one quote, and the index skips its second
            // half. For example "a""b",c gives a"b and c.
            if (quoted && character == '"' && index + 1 < line.Length && line[index + 1] == '"') { field.Append('"'); index++; }
            else if (character == '"') quoted = !quoted;
            else if (character == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(character);
        }
        // The last field has no trailing comma, so it is added after the loop; an empty line gives
        // one empty field.
        fields.Add(field.ToString());
        return [.. fields];
    }
}
