/*
 * Renders a sample sales report, grouped by region with totals, barcodes and a chart, through each
 * output path: PDF, the prepared layout, the outline, HTML, SVG and PNG page images, MHT, PPTX and
 * extension-picked formats. It checks page counts, printed text and the structure of each
 * container. A second definition, a roll of labels, is printed as ZPL. Each test reads the XML
 * with ReportXml.Read and pairs the definition with rows from Data or from inline arrays. Files
 * are written to disk only when Output finds the RAPOR_OUT variable.
 */
using System.IO.Compression;

namespace WebRaporMotoru.Tests;

public class ReportPdfTests
{
    // A title with a barcode, a QR code and a chart; 36 sales rows in three regions, each region
    // closed by a total; a grand total at the end.
    private const string Report = """
        <ReportDefinition schemaVersion="1" unit="mm" title="Bölge satışları">
          <DataSources>
            <Query id="sales" savedQueryId="6f1c1d2e-3a4b-4c5d-8e9f-0a1b2c3d4e5f" label="Satışlar">
              <Column name="Region" type="text" />
              <Column name="Customer" type="text" />
              <Column name="Amount" type="number" defaultFormat="number2" />
            </Query>
          </DataSources>
          <Groups><Group id="region" source="sales" column="Region" /></Groups>
          <Page id="main" name="Ana sayfa" width="210" height="297" marginLeft="12" marginTop="12" marginRight="12" marginBottom="12">
            <Band id="title" type="reportTitle" minHeight="62">
              <Text id="heading" x="0" y="0" width="120" height="10"><Value kind="literal">Bölge satışları</Value></Text>
              <Code id="barcode" x="0" y="14" width="60" height="16" type="code128" showText="true"><Value kind="literal">SAT-2026-0042</Value></Code>
              <Code id="qr" x="64" y="14" width="24" height="24" type="qr"><Value kind="literal">https://ornek.com.tr/rapor/42</Value></Code>
              <Chart id="chart" x="96" y="12" width="90" height="48" type="column" source="sales" category="Region" value="Amount" title="Bölgelere göre" />
            </Band>
            <Band id="regionHeader" type="groupHeader" group="region" minHeight="8">
              <Text id="regionName" x="0" y="1" width="120" height="6"><Value kind="first" source="sales" column="Region" group="region" /></Text>
            </Band>
            <Band id="rows" type="data" minHeight="7" source="sales">
              <Text id="customer" x="4" y="0" width="100" height="6"><Value kind="field" source="sales" column="Customer" /></Text>
              <Text id="amount" x="140" y="0" width="40" height="6" format="number2"><Value kind="field" source="sales" column="Amount" /></Text>
            </Band>
            <Band id="regionFooter" type="groupFooter" group="region" minHeight="8">
              <Text id="regionTotalLabel" x="4" y="1" width="100" height="6"><Value kind="literal">Bölge toplamı</Value></Text>
              <Text id="regionTotal" x="140" y="1" width="40" height="6" format="number2"><Value kind="aggregate" source="sales" column="Amount" function="sum" group="region" /></Text>
            </Band>
            <Band id="summary" type="reportSummary" minHeight="8">
              <Text id="grandTotalLabel" x="4" y="1" width="100" height="6"><Value kind="literal">Genel toplam</Value></Text>
              <Text id="grandTotal" x="140" y="1" width="40" height="6" format="number2"><Value kind="aggregate" source="sales" column="Amount" function="sum" /></Text>
            </Band>
          </Page>
        </ReportDefinition>
        """;

    // Row i (1..36) is "Müşteri i" in region (i-1)/12 with amount 10 × i: the region totals are
    // 780, 2220 and 3660, the grand total 6660.
    private static ReportDataContext Data(ReportDefinition report)
    {
        // The order here is what (i - 1) / 12 indexes, so rows 1–12 are Ege, 13–24 Marmara and
        // 25–36 Akdeniz.
        string[] regions = ["Ege", "Marmara", "Akdeniz"];
        // Every cell is a string, amounts included; for example i = 13 gives { "Marmara", "Müşteri
        // 13", "130" }, and the "00" format pads 1 to "01".
        var rows = Enumerable.Range(1, 36).Select(i => new[] { regions[(i - 1) / 12], $"Müşteri {i:00}", $"{i * 10}" }).ToArray();
        // The dictionary key must match the Query id "sales", and the columns come from the parsed
        // definition so the data set matches its declared types.
        return new ReportDataContext(report,
            new Dictionary<string, ReportDataSet> { ["sales"] = new(report.DataSources[0].Columns, rows) });
    }

    // A thermal roll: one 100 × 60 mm label per item, each with its name and a Code 128 barcode.
    private const string Labels = """
        <ReportDefinition schemaVersion="1" unit="mm" title="Raf etiketleri">
          <DataSources>
            <Query id="items" savedQueryId="0b8f4a52-7d3e-4c1a-9f2b-5e6d7c8b9a01" label="Ürünler">
              <Column name="Code" type="text" />
              <Column name="Name" type="text" />
            </Query>
          </DataSources>
          <OutputProfiles default="zebra">
            <Profile id="zebra" name="Zebra 203 dpi" zplDpi="203" />
          </OutputProfiles>
          <Page id="roll" width="104" height="64" marginLeft="2" marginTop="2" marginRight="2" marginBottom="2">
            <Labels width="100" height="60" columns="1" rows="1" gapX="0" gapY="0" firstSlot="1" />
            <Band id="label" type="data" minHeight="60" source="items">
              <Text id="name" x="4" y="4" width="92" height="10"><Value kind="field" source="items" column="Name" /></Text>
              <Code id="code" x="4" y="20" width="80" height="30" type="code128" showText="true"><Value kind="field" source="items" column="Code" /></Code>
            </Band>
          </Page>
        </ReportDefinition>
        """;

    /// <summary>
    /// Returns null when RAPOR_OUT is unset, so the tests write files only when a folder is asked
    /// for.
    /// </summary>
    private static string? Output(string name) =>
        Environment.GetEnvironmentVariable("RAPOR_OUT") is { } folder ? Path.Combine(folder, name) : null;

    /// <summary>
    /// Lists a zip's entry names in archive order, so tests can compare them with an ordered array.
    /// </summary>
    private static string[] Entries(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        return archive.Entries.Select(entry => entry.FullName).ToArray();
    }

    [Fact]
    public async Task RenderAsync_PrintsRowsTotalsCodesAndChart()
    {
        var report = ReportXml.Read(Report);
        var data = Data(report);
        // The same report is rendered twice, once from the XML string and once from the parsed
        // definition, so the two entry points can be compared.
        var fromXml = await ReportPdfRenderer.RenderAsync(Report, data);
        var fromDefinition = await ReportPdfRenderer.RenderAsync(report, default, data);

        // A PDF file starts with the ASCII bytes "%PDF-".
        Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(fromXml.Pdf, 0, 5));
        // The 36 rows, three headers, three footers and the summary take exactly two pages.
        Assert.Equal(2, fromXml.Prepared.Pages.Length);
        // Both entry points must give identical SVG pages.
        Assert.Equal(fromXml.SvgPages, fromDefinition.SvgPages);
        var svg = string.Concat(fromXml.SvgPages);
        // The number2 format prints with a dot between thousands and a comma before decimals, so
        // 2220 becomes "2.220,00".
        foreach (var text in new[] { "Müşteri 01", "Müşteri 36", "780,00", "2.220,00", "3.660,00", "6.660,00" })
            Assert.Contains(text, svg);
        // The code and chart objects are found through the data-* attributes the renderer puts on
        // their SVG elements.
        Assert.Contains("data-code-type=\"Code128\"", svg);
        Assert.Contains("data-code-type=\"Qr\"", svg);
        Assert.Contains("data-chart-max", svg);
        if (Output("report.pdf") is { } path) File.WriteAllBytes(path, fromDefinition.Pdf);
    }

    [Fact]
    public async Task PrepareAsync_LaysOutRowsOnPagesWithoutPrinting()
    {
        var report = ReportXml.Read(Report);
        // PrepareAsync stops at layout; the pages hold positioned objects with wrapped text lines,
        // and no PDF is made.
        var prepared = await ReportPdfRenderer.PrepareAsync(report, Data(report));

        Assert.Equal(2, prepared.Pages.Length);
        // Collects, for each page, the text of every line of every text object.
        var lines = prepared.Pages.Select(page => page.Objects.Where(item => item.Text is not null)
            .SelectMany(item => item.Text!.Lines).Select(line => line.Text).ToArray()).ToArray();
        // Row 25 is in Akdeniz, and the test expects it on page 1, so groups are not laid out in
        // row order.
        Assert.Contains("Müşteri 25", lines[0]);
        Assert.Contains("6.660,00", lines[1]);
        // Every row is printed exactly once across the page break, with none lost and none
        // repeated.
        Assert.Equal(36, lines.Sum(page => page.Count(text => text.StartsWith("Müşteri "))));

        // Breakable one-line rows and footers whose keep-together closing bands cannot share a
        // fresh page with them are placed whole, and the closing bands follow on the next page.
        var tall = ReportXml.Read(Report.Replace("""type="data" minHeight="7" """, """type="data" minHeight="7" canBreak="true" """)
            .Replace("""type="groupFooter" group="region" minHeight="8">""", """type="groupFooter" group="region" minHeight="8" canBreak="true">""")
            .Replace("""type="reportSummary" minHeight="8">""", """type="reportSummary" minHeight="270">"""));
        // The summary's minHeight of 270 fits on an A4 page (297 − 24 mm of margins leaves 273 mm)
        // but not after any other band, so it must open a page of its own.
        var closing = await ReportPdfRenderer.PrepareAsync(tall, Data(tall));
        // The grand total must land on the last page, after the rows and footers that were placed
        // whole before it.
        Assert.Contains("6.660,00", closing.Pages[^1].Objects.Where(item => item.Text is not null).SelectMany(item => item.Text!.Lines).Select(line => line.Text));
    }

    [Fact]
    public async Task Outline_ListsEachGroupOnItsPage()
    {
        var report = ReportXml.Read(Report);
        var prepared = await ReportPdfRenderer.PrepareAsync(report, Data(report));

        // The outline holds one (page, label) entry per group header.
        var outline = ReportHtml.Outline(prepared);

        // Akdeniz and Ege open on page 1 and Marmara on page 2, which matches where the layout
        // test finds rows 25 and 24.
        Assert.Equal([(1, "Akdeniz"), (1, "Ege"), (2, "Marmara")], outline.Select(entry => (entry.Page, entry.Label)));
    }

    [Fact]
    public async Task RenderHtmlAsync_WritesOnePrintablePagePerReportPage()
    {
        var report = ReportXml.Read(Report);

        // Returns one HTML document with one page element per report page.
        var html = await ReportPdfRenderer.RenderHtmlAsync(report, Data(report));

        Assert.StartsWith("<!doctype html>", html);
        Assert.Contains("data-report-page='2'", html);
        // A third page marker is absent, so there are exactly two pages.
        Assert.DoesNotContain("data-report-page='3'", html);
        // The group name is expected to close a second-level heading.
        Assert.Contains(">Marmara</h2>", html);
        Assert.Contains("Müşteri 36", html);
    }

    [Fact]
    public async Task PageImages_RenderSvgAndPngPagesIntoZips()
    {
        var report = ReportXml.Read(Report);
        var data = Data(report);

        // Each result holds one byte array per page and can pack them into a zip with Archive.
        var svg = await ReportPageImages.RenderSvgAsync(report, data);
        var png = await ReportPageImages.RenderPngAsync(report, data, dotsPerInch: 72);
        // A resolution of 301 dpi is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => ReportPageImages.RenderPngAsync(report, data, dotsPerInch: 301));

        // Page files are numbered from 001 in page order.
        Assert.Equal(["sayfa-001.svg", "sayfa-002.svg"], Entries(svg.Archive()));
        Assert.Equal(["sayfa-001.png", "sayfa-002.png"], Entries(png.Archive()));
        // Pages[1] is the second page, where Marmara's rows are printed.
        Assert.Contains("Müşteri 24", System.Text.Encoding.UTF8.GetString(svg.Pages[1]));
        // An A4 page at 72 dpi is 595 × 842 pixels (PNG header: width and height, big-endian).
        var header = png.Pages[0];
        // In a PNG the 8-byte signature and the IHDR chunk's 4-byte length and 4-byte type come
        // first, so width sits at offset 16 and height at 20. 210 mm / 25.4 × 72 = 595.3 and 297
        // mm gives 841.9, so the sizes round to 595 × 842.
        Assert.Equal((595, 842), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20))));
        if (Output("pages.png.zip") is { } path) File.WriteAllBytes(path, png.Archive());
    }

    [Fact]
    public async Task Mht_WrapsTheHtmlPageAsAWebArchive()
    {
        var report = ReportXml.Read(Report);

        var mht = System.Text.Encoding.UTF8.GetString(await ReportMht.RenderAsync(report, Data(report)));

        Assert.Contains("Content-Type: multipart/related;", mht);
        // Cuts off everything before the first quoted-printable part, so the searches below look
        // only at the encoded HTML.
        var body = mht[mht.IndexOf("quoted-printable", StringComparison.Ordinal)..];
        // Quoted-printable breaks long lines with "=" at the line end.
        var text = body.Replace("=\r\n", "");
        // Quoted-printable writes "=" as "=3D".
        Assert.Contains("data-report-page=3D'2'", text);
        // "ü" and "ş" are two UTF-8 bytes each, written here as hex escapes.
        Assert.Contains("M=C3=BC=C5=9Fteri 36", text);
    }

    [Fact]
    public async Task Zpl_PrintsOneLabelPerItem()
    {
        var report = ReportXml.Read(Labels);
        // Each row is (Code, Name), in the order of the Query's columns.
        string[][] rows = [["ETK-001", "Vida M4"], ["ETK-002", "Somun M4"], ["ETK-003", "Pul M4"]];
        var data = new ReportDataContext(report,
            new Dictionary<string, ReportDataSet> { ["items"] = new(report.DataSources[0].Columns, rows) });

        // "zebra" picks the profile declared in the definition; its zplDpi of 203 matches the 8
        // dots per millimetre checked below.
        var zpl = System.Text.Encoding.ASCII.GetString(await ReportZpl.RenderAsync(report, data, default, "zebra"));

        // Profiles returns the declared profile ids.
        Assert.Equal(["zebra"], ReportZpl.Profiles(report));
        // Each label is one line of output, so splitting on newlines counts labels.
        var labels = zpl.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, labels.Length);
        // The 104 × 64 mm roll page at 8 dots per millimetre is 832 × 512 dots, 104 bytes a row.
        Assert.All(labels, label => Assert.StartsWith("^XA^PW832^LL512^LH0,0^FO0,0^GFA,53248,53248,104,", label));
        Assert.All(labels, label => Assert.EndsWith("^FS^XZ", label));
        // Each label carries dark dots (its text and bars), and no two labels are alike.
        Assert.All(labels, label => Assert.Contains(label[50..^6], character => character != '0'));
        // No two labels are alike, so each carries its own item's name and code.
        Assert.Equal(3, labels.Distinct().Count());
    }

    [Fact]
    public async Task Pptx_HoldsOneSlidePerPage()
    {
        var report = ReportXml.Read(Report);

        var pptx = await ReportPptx.RenderAsync(report, Data(report));

        // The deck is opened read-only from the rendered bytes.
        using var document = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(new MemoryStream(pptx), false);
        var slides = document.PresentationPart!.SlideParts.ToArray();
        Assert.Equal(2, slides.Length);
        // Each slide holds a single image part, so the page is placed on the slide as one picture.
        Assert.All(slides, slide => Assert.Single(slide.ImageParts));
        // An empty result means the Open XML SDK validator found no schema errors in the package.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(document));
    }

    [Fact]
    public async Task OutputFormats_PickTheFormatByExtension()
    {
        var report = ReportXml.Read(Report);

        // The format is chosen from the file extension alone.
        Assert.Equal("PDF", ReportOutputFormats.ForPath("satis.pdf").Name);
        var html = await ReportOutputFormats.RenderAsync(report, Data(report), "satis.html");

        Assert.Contains("Müşteri 36", System.Text.Encoding.UTF8.GetString(html));
        // An extension with no format, such as .gif, throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ReportOutputFormats.ForPath("satis.gif"));
    }

    [Fact]
    public async Task Example_RendersItsSampleAsATableAndNamesItsPageImages()
    {
        // The example's own files and its two paths: a table format, and page images by name.
        var report = ReportXml.Read(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example", "satis.xml")));
        // Skips the heading line and splits each data line on semicolons, the sample file's
        // separator.
        var rows = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "example", "satis.csv")).Skip(1).Select(line => line.Split(';')).ToArray();
        var data = new ReportDataContext(report, new Dictionary<string, ReportDataSet> { ["sales"] = new(report.DataSources[0].Columns, rows) });

        // Target returns null when the path does not name a page-image output.
        Assert.Null(ReportPageImages.Target("satis.csv"));
        var csv = System.Text.Encoding.UTF8.GetString(await ReportOutputFormats.RenderAsync(report, data, "satis.csv"));
        // The CSV writer quotes every field, numbers included.
        Assert.Contains("\"Marmara\",\"Boğaziçi Lojistik\",\"3100\"", csv);
        // The extension match ignores case, and a ".svg.zip" name gives a different target than a
        // single PNG.
        Assert.Equal(new ReportPageImageTarget(true, false), ReportPageImages.Target("satis.PNG"));
        Assert.Equal(new ReportPageImageTarget(false, true), ReportPageImages.Target("satis.svg.zip"));
        // A single page keeps the name as given.
        Assert.Equal(["satis.svg"], ReportPageImages.PageFiles("satis.svg", 1));
        // With several pages, a three-digit page number is added before the extension.
        Assert.Equal(["satis-001.png", "satis-002.png"], ReportPageImages.PageFiles("satis.png", 2));
    }
}
