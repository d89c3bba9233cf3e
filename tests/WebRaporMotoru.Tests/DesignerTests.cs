/*
 * These tests run the designer's document routes against one shared service: validation,
 * preflight, formula and condition evaluation, the parameter form, preview, and exports in many
 * formats. DesignerService seeds a fresh PostgreSQL schema with three sales rows, starts the host,
 * registers a connection and two saved queries, and builds the sales report every test uses.
 * Request wraps that report with @EnAz = 1000. Most tests turn the export into text (unzipping, or
 * decoding quoted-printable, RTF escapes, hex literals or code page 1254) and pass it to
 * HoldsTheRows. That check expects the two rows of at least 1000 and not the 980.00 row.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

namespace WebRaporMotoru.Tests;

/// <summary>
/// xUnit creates one DesignerService for every class marked [Collection("Designer")], initializes
/// it before their first test and disposes it after their last.
/// </summary>
[CollectionDefinition("Designer")]
public sealed class DesignerCollection : ICollectionFixture<DesignerService>;

/// <summary>
/// One running service for the designer tests: a PostgreSQL connection (tests/start-postgres.sh,
/// CA in RAPOR_PG_CA) to a sales table in a schema of its own, a saved sales query with an @EnAz
/// input and a saved customer list for the parameter lookup. The PDF tools come from
/// RAPOR_PDF_WORKER (the built stubs/pdf-worker jars) and Debian's PDFBox.
/// </summary>
public sealed class DesignerService : IAsyncLifetime
{
    /// <summary>
    /// The order is relied on: index 0 to 2 are table ids 1 to 3 with amounts 1250.50, 980.00 and
    /// 4300.75, which the lookup paging and HoldsTheRows depend on.
    /// </summary>
    public static readonly string[] Customers = ["Anadolu Gıda", "Boğaziçi Ltd", "Çukurova AŞ"];
    public ServiceHost Service { get; private set; } = null!;
    public Guid ConnectionId { get; private set; }
    public Guid SalesQuery { get; private set; }
    public Guid CustomerQuery { get; private set; }

    /// <summary>
    /// The PDF/A archive settings point at the Java runtime, the worker and PDFBox jars, and an
    /// sRGB ICC profile. DesignerLibraryTests starts a second host from the same list.
    /// </summary>
    public static string[] Settings()
    {
        var worker = PdfArchiveFixture.Worker;
        return [ReportSetup.PostgreSqlSetting,
            "--ReportPdfArchive:JavaPath=/usr/bin/java", $"--ReportPdfArchive:WorkerJar={worker}/archive-worker.jar",
            "--ReportPdfArchive:PdfBoxJar=/usr/share/java/pdfbox2.jar", "--ReportPdfArchive:XmpBoxJar=/usr/share/java/xmpbox.jar",
            "--ReportPdfArchive:IccProfile=/usr/share/color/icc/sRGB.icc", $"--ReportPdfArchive:ValidatorJar={worker}/pdfa-validator.jar"];
    }

    public async Task InitializeAsync()
    {
        // The leading letter keeps the name a valid unquoted PostgreSQL identifier even when the
        // Guid's hex starts with a digit, and a new name per run keeps tables from colliding.
        var schema = "d" + Guid.NewGuid().ToString("N")[..12];
        await using (var db = new NpgsqlConnection(ServiceHost.PostgreSqlAdmin))
        {
            await db.OpenAsync();
            await using var seed = db.CreateCommand();
            // Customer names are spliced in as SQL string literals, so none may contain a single
            // quote. The grants give rapor_okur read access to the new schema.
            seed.CommandText = $"""
                CREATE SCHEMA {schema};
                CREATE TABLE {schema}.satislar (id int PRIMARY KEY, musteri text NOT NULL, tutar numeric(12,2) NOT NULL, tarih date NOT NULL);
                INSERT INTO {schema}.satislar VALUES (1, '{Customers[0]}', 1250.50, '2024-01-05'), (2, '{Customers[1]}', 980.00, '2024-01-09'),
                    (3, '{Customers[2]}', 4300.75, '2024-02-11');
                GRANT USAGE ON SCHEMA {schema} TO rapor_okur;
                GRANT SELECT ON ALL TABLES IN SCHEMA {schema} TO rapor_okur;
                """;
            await seed.ExecuteNonQueryAsync();
        }
        // The host starts only after the seed data is committed.
        Service = await ServiceHost.StartAsync(Settings());
        ConnectionId = await ReportSetup.PostgreSqlConnectionAsync(Service, "Satış veritabanı");
        // Slot 0 is the query's source table; the alias becomes the field name the report binds
        // to.
        object Column(string name, string alias) => new { column = new { slot = 0, name }, alias };
        // Only a query that declares parameters gets the default EnAz = 0. The design is visual,
        // so the sql text stays empty.
        object Query(string name, object[] columns, object[] filters, object[]? parameters) => new
        {
            name, siparisId = (int?)null, parameters = parameters is null ? null : new Dictionary<string, int> { ["EnAz"] = 0 },
            design = new { mode = "visual", sql = "", parameters, visual = new { source = new { schema, name = "satislar" }, joins = Array.Empty<object>(), columns, filters } }
        };
        // Returns the sales rows filtered by tutar >= @EnAz, exposed as Musteri, Tutar and Tarih.
        SalesQuery = (await Service.PostJsonAsync($"/api/connections/{ConnectionId}/queries", Query("Satışlar",
            [Column("musteri", "Musteri"), Column("tutar", "Tutar"), Column("tarih", "Tarih")],
            [new { column = new { slot = 0, name = "tutar" }, @operator = ">=", valueKind = "parameter", value = "EnAz" }],
            [new { name = "EnAz", type = "integer", label = "En az tutar" }]))).GetProperty("id").GetGuid();
        // Unfiltered Id/Ad pairs, used as the value and label of the SatisNo lookup.
        CustomerQuery = (await Service.PostJsonAsync($"/api/connections/{ConnectionId}/queries", Query("Müşteriler",
            [Column("id", "Id"), Column("musteri", "Ad")], [], null))).GetProperty("id").GetGuid();
    }

    public async Task DisposeAsync() => await Service.DisposeAsync();

    /// <summary>
    /// A sales list over the saved query: title, heading and detail rows (customer, amount, date and
    /// a formula), the total, an Excel sheet, a lookup parameter, and an archive profile and an
    /// editable PowerPoint profile.
    /// </summary>
    internal ReportDefinition Report(string title = "Satış listesi")
    {
        TemplateColumn[] columns = [new("Müşteri", "Musteri", 80), new("Tutar", "Tutar", 40, ReportTextFormat.Number2),
            new("Tarih", "Tarih", 40, ReportTextFormat.Date)];
        // Builds matching header and detail-row objects with the "st" prefix; tests later address
        // the detail cells as stCell0 and stCell1.
        var (header, row) = TemplateKit.Grid("satis", "st", columns);
        // Doubles the amount and rounds it to 0 decimals: 1250.50 gives 2501, and 4300.75 gives
        // 8601.50, rounded to 8602.
        var formula = new ReportValueBinding { Kind = ReportValueKind.Expression, DataSourceId = "satis", Text = "[ROUND([Tutar] * 2, 0)]" };
        // The source "satis" reads through the saved sales query. EnAz is a required query input,
        // and SatisNo is an optional number whose options come from the customer query.
        return new ReportDefinition
        {
            Title = title,
            DataSources = [TemplateKit.Source("tasarim", "satis", TemplateKit.TextCol("Musteri"), TemplateKit.NumCol("Tutar"),
                TemplateKit.DateCol("Tarih")) with { SavedQueryId = SalesQuery }],
            Parameters = [new("EnAz", ReportValueType.Number, true, "integer", "En az tutar"),
                new("SatisNo", ReportValueType.Number, false, "integer", "Satış", Lookup: new(CustomerQuery, "Id", "Ad"))],
            Excel = TemplateKit.Excel("satis", "Satışlar", columns),
            OutputProfiles = [new("arsiv", "Arşiv", [], ArchivePdf: ReportArchivePdfPolicy.PdfA2b),
                new("duzenlenebilir", "Düzenlenebilir", [], PptxEditable: true)],
            Page = new ReportPage
            {
                Bands = [TemplateKit.Band("baslik", ReportBandKind.ReportTitle, 12, null, TemplateKit.Label("baslikMetni", title, 0, 0, 120, 10, 14, true)),
                    TemplateKit.Band("ustBaslik", ReportBandKind.DataHeader, 8, "satis", header),
                    TemplateKit.Band("satir", ReportBandKind.Data, 7, "satis", [.. row, TemplateKit.Text("iki", formula, 160, 0, 26, 6.5m)]),
                    TemplateKit.Band("ozet", ReportBandKind.ReportSummary, 8, null,
                        TemplateKit.Text("toplam", TemplateKit.Total("satis", "Tutar"), 80, 0, 40, 7, format: ReportTextFormat.Number2))]
            }
        };
    }

    /// <summary>The request every designer route takes: the document on the connection, with @EnAz = 1000.</summary>
    internal object Request(ReportDefinition document, string? outputProfileId = null) =>
        new { document, connectionId = ConnectionId, parameters = new Dictionary<string, int> { ["EnAz"] = 1000 }, outputProfileId };

    /// <summary>Runs a poppler tool (pdftotext, pdfinfo) on the PDF and returns its output, or its error when it fails.</summary>
    internal static async Task<(bool Ok, string Output)> PopplerAsync(string tool, byte[] pdf, params string[] options)
    {
        // pdftotext gets "-" after the file so its text goes to standard output. Options such as
        // -upw come before the file name.
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, pdf);
        using var process = Process.Start(new ProcessStartInfo(tool, [.. options, file, .. tool == "pdftotext" ? ["-"] : Array.Empty<string>()])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output and standard error are joined, so a failing tool's message is what the
        // caller receives.
        var output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        File.Delete(file);
        // Success is judged only by exit code 0, which pdfinfo does not return when it cannot open
        // an encrypted PDF.
        return (process.ExitCode == 0, output);
    }

    /// <summary>The rows @EnAz = 1000 selects are in the text, the one it leaves out is not.</summary>
    internal static void HoldsTheRows(string text)
    {
        // @EnAz 1000 keeps 1250.50 and 4300.75 and drops the 980.00 row.
        Assert.Contains(Customers[0], text);
        Assert.Contains(Customers[2], text);
        Assert.DoesNotContain(Customers[1], text);
    }
}

[Collection("Designer")]
public class DesignerTests(DesignerService fixture)
{
    private readonly ServiceHost _service = fixture.Service;

    /// <summary>
    /// The body is read before the status check so that a failure message shows what the service
    /// returned.
    /// </summary>
    private async Task<byte[]> ExportAsync(string route, object request)
    {
        var response = await _service.Http.PostAsJsonAsync("/api/designer/" + route, request);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        Assert.True(response.IsSuccessStatusCode, $"{route}: {(int)response.StatusCode} {Encoding.UTF8.GetString(bytes)}");
        return bytes;
    }

    /// <summary>
    /// Joins the text of every entry whose path passes the filter, in archive order.
    /// </summary>
    private static string Entries(byte[] zip, Func<string, bool> select)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        return string.Concat(archive.Entries.Where(entry => select(entry.FullName))
            .Select(entry => new StreamReader(entry.Open()).ReadToEnd()));
    }

    [Fact]
    public async Task ReferenceDataServesXrmColumnsAndFontsAndChecksAFontUpload()
    {
        var columns = await _service.GetJsonAsync("/api/designer/xrm-columns");
        Assert.Contains(columns.EnumerateArray(), column => column.GetProperty("name").GetString() == "SiparisId"
            && column.GetProperty("type").GetString() == "Number");
        var font = await _service.Http.GetByteArrayAsync("/api/designer/fonts/0");
        // 00 01 00 00 is the TrueType sfnt version tag; font index 4 answers NotFound.
        Assert.Equal(new byte[] { 0, 1, 0, 0 }, font[..4]);
        Assert.Equal(HttpStatusCode.NotFound, (await _service.Http.GetAsync("/api/designer/fonts/4")).StatusCode);

        // The served font bytes pass the check with NoContent, while three arbitrary bytes are
        // refused with a message that mentions TTF.
        var check = await _service.Http.PostAsJsonAsync("/api/designer/fonts/check", new ReportFontFace("Kurumsal", false, false, font));
        Assert.Equal(HttpStatusCode.NoContent, check.StatusCode);
        var bad = await _service.Http.PostAsJsonAsync("/api/designer/fonts/check", new ReportFontFace("Kurumsal", false, false, [1, 2, 3]));
        Assert.False(bad.IsSuccessStatusCode);
        Assert.Contains("TTF", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ValidateAcceptsTheDesignAndRefusesABrokenOneWithTheEngineMessage()
    {
        var report = fixture.Report();
        Assert.Equal(HttpStatusCode.NoContent, (await _service.Http.PostAsJsonAsync("/api/designer/validate", fixture.Request(report))).StatusCode);

        // Rebinds cell stCell1 to a field "Yok" that the source does not have; the engine's
        // message comes back in the body.
        var broken = report with
        {
            Page = report.Page with { Bands = [.. report.Page.Bands.Select(band => band.Id != "satir" ? band : band with
            {
                Objects = [.. band.Objects.Select(item => item is ReportTextObject { Id: "stCell1" } text
                    ? text with { Value = TemplateKit.Field("satis", "Yok") } : item)]
            })] }
        };
        var refused = await _service.Http.PostAsJsonAsync("/api/designer/validate", fixture.Request(broken));
        Assert.False(refused.IsSuccessStatusCode);
        Assert.Contains("'Yok' alanı veri kaynağında bulunamadı.", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PreflightFindsTextThatDoesNotFitAfterLayout()
    {
        var report = fixture.Report();
        // The stock report has no preflight findings.
        Assert.Empty((await _service.PostJsonAsync("/api/designer/preflight", fixture.Request(report))).EnumerateArray());

        // A long text at font size 9 in a box 12 wide and 4 high cannot fit, giving one warning
        // that names its band and object.
        var crowded = report with
        {
            Page = report.Page with { Bands = [.. report.Page.Bands.Select(band => band.Id != "baslik" ? band : band with
            {
                Objects = [.. band.Objects, TemplateKit.Label("not", "Bu açıklama dar kutuya sığmayacak kadar uzun", 130, 0, 12, 4, 9, false)]
            })] }
        };
        var finding = Assert.Single((await _service.PostJsonAsync("/api/designer/preflight", fixture.Request(crowded))).EnumerateArray());
        Assert.Equal(("warning", "baslik", "not"), (finding.GetProperty("severity").GetString(),
            finding.GetProperty("bandId").GetString(), finding.GetProperty("objectId").GetString()));
    }

    [Fact]
    public async Task FormulasEvaluateAnExpressionAConditionAndATableCellOnTheRows()
    {
        var request = fixture.Request(fixture.Report());
        // Rows with @EnAz = 1000: 1250.50 and 4300.75.
        var sample = await _service.PostJsonAsync("/api/designer/expression", new { report = request, objectId = "iki", sample = true });
        Assert.Equal("2501", sample.GetProperty("value").GetString());
        var trace = await _service.PostJsonAsync("/api/designer/expression", new { report = request, objectId = "iki", sample = false, debugRow = 2 });
        Assert.Equal("8602", trace.GetProperty("text").GetString());

        // [Tutar] > 2000 is false on the sample row (1250.50) and true on row 2 (4300.75).
        var condition = new { report = request, kind = "object", id = "stCell1", condition = "[Tutar] > 2000", sample = true, debugRow = (int?)null };
        Assert.Equal("Koşul sağlanmıyor.", (await _service.PostJsonAsync("/api/designer/expression/condition", condition))
            .GetProperty("value").GetString());
        var traced = await _service.PostJsonAsync("/api/designer/expression/condition", condition with { sample = false, debugRow = (int?)2 });
        Assert.Equal(("true", "Koşul sağlanıyor."), (traced.GetProperty("raw").GetString(), traced.GetProperty("text").GetString()));

        var report = fixture.Report();
        // A two-column table replaces everything in the detail band. Its second cell is the
        // unrounded formula [Tutar] * 2 with two decimals.
        var table = new ReportTableObject
        {
            Id = "tablo", Width = 150, Height = 7, DataSourceId = "satis", Columns = [],
            Grid = new ReportCellGrid([100, 50], [], new ReportGridRow(7, [new(0, TemplateKit.Field("satis", "Musteri")),
                new(1, Formula: "[Tutar] * 2", Format: ReportTextFormat.Number2)]), [])
        };
        var tabled = report with { Page = report.Page with { Bands = [.. report.Page.Bands.Select(band => band.Id == "satir"
            ? band with { Objects = [table] } : band)] } };
        var cell = await _service.PostJsonAsync("/api/designer/expression/cell", new
        {
            report = fixture.Request(tabled), objectId = "tablo", section = "detail", position = 0, column = 1, debugRow = 2
        });
        // Row 2 gives 8601.50 (raw, with the cell's two-decimal format), and the response echoes
        // the row number used.
        Assert.Equal(("8601.50", 2), (cell.GetProperty("raw").GetString(), cell.GetProperty("row").GetInt32()));
    }

    [Fact]
    public async Task ParameterFormDescribesTheInputsAndReadsTheLookupOptions()
    {
        var request = fixture.Request(fixture.Report());
        var inputs = await _service.PostJsonAsync("/api/designer/parameters", request);
        // EnAz is required and feeds the query; SatisNo is optional and is not a query input.
        Assert.Equal([("EnAz", "integer", false, true), ("SatisNo", "integer", true, false)], inputs.EnumerateArray().Select(input =>
            (input.GetProperty("name").GetString(), input.GetProperty("type").GetString(),
                input.GetProperty("optional").GetBoolean(), input.GetProperty("queryInput").GetBoolean())).ToArray());
        // inspectOnly still returns the plain array of two inputs. includeFilterProfiles wraps the
        // inputs in an object beside a profile list, which is empty here.
        var inspected = await _service.PostJsonAsync("/api/designer/parameters?inspectOnly=true", request);
        Assert.Equal(2, inspected.GetArrayLength());
        var withProfiles = await _service.PostJsonAsync("/api/designer/parameters?includeFilterProfiles=true", request);
        Assert.Equal(2, withProfiles.GetProperty("inputs").GetArrayLength());
        Assert.Equal(0, withProfiles.GetProperty("profiles").GetArrayLength());

        // Page 1 with size 2 holds ids 1 and 2, and hasNext is true because id 3 remains. The
        // selected id 3 is resolved to its label even though it is not on the page.
        var options = await _service.PostJsonAsync("/api/designer/options", new { name = "SatisNo", report = request, page = 1, pageSize = 2, selected = new[] { 3 } });
        Assert.Equal([(1, DesignerService.Customers[0]), (2, DesignerService.Customers[1])], options.GetProperty("options").EnumerateArray()
            .Select(option => (option.GetProperty("value").GetInt32(), option.GetProperty("label").GetString())).ToArray());
        Assert.True(options.GetProperty("hasNext").GetBoolean());
        Assert.Equal(DesignerService.Customers[2], options.GetProperty("selectedOptions")[0].GetProperty("label").GetString());
    }

    [Fact]
    public async Task PreviewIsAPdfWhosePagesShowTheRows()
    {
        var preview = await _service.PostJsonAsync("/api/designer/preview", fixture.Request(fixture.Report()));
        Assert.Equal((1, 2), (preview.GetProperty("pageCount").GetInt32(), preview.GetProperty("rowCount").GetInt32()));
        Assert.Equal(JsonValueKind.Array, preview.GetProperty("outline").ValueKind);
        var (ok, text) = await DesignerService.PopplerAsync("pdftotext", preview.GetProperty("pdf").GetBytesFromBase64());
        Assert.True(ok, text);
        DesignerService.HoldsTheRows(text);
        // The total 1250.50 + 4300.75 = 5551.25 is printed with '.' as the thousands separator and
        // ',' as the decimal separator.
        Assert.Contains("5.551,25", text);
    }

    [Fact]
    public async Task ExcelExportHoldsTheRows() =>
        DesignerService.HoldsTheRows(Entries(await ExportAsync("excel", fixture.Request(fixture.Report())), name => name.StartsWith("xl/")));

    [Fact]
    public async Task WordExportHoldsTheRows() =>
        DesignerService.HoldsTheRows(Entries(await ExportAsync("docx", fixture.Request(fixture.Report())), name => name == "word/document.xml"));

    /// <summary>
    /// The editable profile is chosen, and the text is read from the slide XML parts.
    /// </summary>
    [Fact]
    public async Task PowerPointExportHoldsTheRowsOnEditableSlides() =>
        DesignerService.HoldsTheRows(Entries(await ExportAsync("pptx", fixture.Request(fixture.Report(), "duzenlenebilir")),
            name => name.StartsWith("ppt/slides/slide")));

    [Fact]
    public async Task MhtExportIsAWebArchiveWithTheRows()
    {
        var mht = Encoding.ASCII.GetString(await ExportAsync("mht", fixture.Request(fixture.Report())));
        Assert.Contains("multipart/related", mht);
        // The HTML part is quoted-printable.
        var html = Regex.Replace(mht.Replace("=\r\n", ""), "(=[0-9A-F]{2})+", match => Encoding.UTF8.GetString(
            match.Value.Split('=', StringSplitOptions.RemoveEmptyEntries).Select(hex => Convert.ToByte(hex, 16)).ToArray()));
        DesignerService.HoldsTheRows(html);
    }

    [Fact]
    public async Task ZplExportPrintsOneLabelPerRow()
    {
        var report = fixture.Report();
        var row = report.Page.Bands.Single(band => band.Id == "satir");
        // One 96 by 36 label fits on a 100 by 40 page with 2 margins. Each row prints only the
        // Musteri and Tutar cells, stacked at Y 0 and 8.
        var label = report with
        {
            OutputProfiles = [new("zpl", "Termal", [], ZplDpi: 203)],
            Page = new ReportPage
            {
                Width = 100, Height = 40, Margins = new(2, 2, 2, 2), Labels = new ReportLabelSheet(96, 36, 1, 1, 0, 0),
                Bands = [row with { Objects = [.. row.Objects.OfType<ReportTextObject>().Where(text => text.Id is "stCell0" or "stCell1")
                    .Select((text, index) => text with { X = 0, Y = index * 8, Width = 90 })] }]
            }
        };
        var zpl = Encoding.ASCII.GetString(await ExportAsync("zpl", fixture.Request(label, "zpl")));
        // Each label starts with ^XA followed by the same width and length commands, so two
        // matches mean one label for each of the two rows.
        Assert.Equal(2, Regex.Matches(zpl, @"\^XA\^PW800\^LL320").Count);
        // ^GFA is a ZPL graphic field in ASCII hex, and the output ends with ^XZ.
        Assert.Contains("^GFA,", zpl);
        Assert.EndsWith("^XZ", zpl.TrimEnd());
    }

    [Fact]
    public async Task PageImagesComeAsSvgAndPngZips()
    {
        var request = fixture.Request(fixture.Report());
        DesignerService.HoldsTheRows(Entries(await ExportAsync("svg", request), name => name == "sayfa-001.svg"));
        using var png = new ZipArchive(new MemoryStream(await ExportAsync("png", request)));
        using var image = new BinaryReader(Assert.Single(png.Entries).Open());
        // The PNG signature is 8 bytes and the IHDR length and type 8 more, so the big-endian
        // width and height sit at offsets 16 and 20.
        var head = image.ReadBytes(24);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head[..4]);
        // A4 at 150 dpi.
        Assert.Equal((1240, 1754), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20))));
    }

    [Fact]
    public async Task PdfExportCarriesTheTitleAndAsksForTheUserPassword()
    {
        // The owner and user passwords encrypt the PDF, and copying is disallowed while printing
        // stays allowed.
        var pdf = await ExportAsync("pdf-export", new
        {
            report = fixture.Request(fixture.Report()),
            info = new ReportPdfDocumentInfo("Satış listesi 2024", "Muhasebe"),
            protection = new ReportPdfProtection { OwnerPassword = "sahip-parola", UserPassword = "okur-parola", AllowCopy = false }
        });
        // Without the user password, pdfinfo exits with an error that the output carries.
        var (opened, refusal) = await DesignerService.PopplerAsync("pdfinfo", pdf);
        Assert.False(opened);
        Assert.Contains("Incorrect password", refusal);
        var (ok, info) = await DesignerService.PopplerAsync("pdfinfo", pdf, "-upw", "okur-parola");
        Assert.True(ok, info);
        Assert.Matches(@"Title:\s+Satış listesi 2024", info);
        Assert.Matches(@"Encrypted:\s+yes \(print:yes copy:no", info);
        DesignerService.HoldsTheRows((await DesignerService.PopplerAsync("pdftotext", pdf, "-upw", "okur-parola")).Output);
    }

    [Fact]
    public async Task PdfaExportIsAnArchivePdfWithTheRows()
    {
        var pdf = await ExportAsync("pdfa", fixture.Request(fixture.Report(), "arsiv"));
        // Latin1 maps each byte to one char, so the raw bytes can be searched for the PDF/A
        // identification key.
        Assert.Contains("pdfaid:part", Encoding.Latin1.GetString(pdf));
        DesignerService.HoldsTheRows((await DesignerService.PopplerAsync("pdftotext", pdf)).Output);
    }

    [Fact]
    public async Task TableFormatsEachHoldTheRows()
    {
        var request = fixture.Request(fixture.Report());
        // Each of these formats is plain UTF-8 text in which the names appear literally.
        foreach (var format in new[] { "csv", "json", "xml", "txt", "md", "yaml", "sql", "sqlserver" })
            DesignerService.HoldsTheRows(Encoding.UTF8.GetString(await ExportAsync("export/" + format, request)));
        // RTF escapes non-ASCII letters as \uN?, MySQL writes text as hex literals, DBF uses code
        // page 1254, ODS and ODT are zip packages.
        var rtf = Encoding.ASCII.GetString(await ExportAsync("export/rtf", request));
        Assert.StartsWith(@"{\rtf1", rtf);
        // A negative N, which RTF uses for code points above 32767, wraps to the right char under
        // the unchecked cast.
        DesignerService.HoldsTheRows(Regex.Replace(rtf, @"\\u(-?\d+)\?", match => ((char)int.Parse(match.Groups[1].Value)).ToString()));
        var mysql = Encoding.UTF8.GetString(await ExportAsync("export/mysql", request));
        // Each X'..' literal is turned back into its UTF-8 text.
        DesignerService.HoldsTheRows(Regex.Replace(mysql, "X'([0-9A-F]+)'", match => Encoding.UTF8.GetString(Convert.FromHexString(match.Groups[1].Value))));
        // The code-pages provider supplies Windows-1254 directly, without registering it globally.
        DesignerService.HoldsTheRows(CodePagesEncodingProvider.Instance.GetEncoding(1254)!.GetString(await ExportAsync("export/dbf", request)));
        DesignerService.HoldsTheRows(Entries(await ExportAsync("export/ods", request), name => name == "content.xml"));
        DesignerService.HoldsTheRows(Entries(await ExportAsync("export/odt", request), name => name == "content.xml"));
    }

    [Fact]
    public async Task DesignAndThemeXmlRoundTrip()
    {
        var report = fixture.Report();
        // The XML export of the design is opened again, and the title and first data source id
        // must survive the round trip.
        var xml = Encoding.UTF8.GetString(await ExportAsync("xml", fixture.Request(report)));
        var opened = await _service.PostJsonAsync("/api/designer/xml/open", new { xml });
        Assert.Equal((report.Title, "satis"), (opened.GetProperty("title").GetString(), opened.GetProperty("dataSources")[0].GetProperty("id").GetString()));

        // The theme's colours survive the XML export and reopening in their order.
        var theme = Encoding.UTF8.GetString(await ExportAsync("chart-themes/xml", new ReportChartThemeDefinition("mavi", "Mavi", ["#112233", "#445566"])));
        var read = await _service.PostJsonAsync("/api/designer/chart-themes/xml/open", new { xml = theme });
        Assert.Equal(["#112233", "#445566"], read.GetProperty("colors").EnumerateArray().Select(color => color.GetString()));
    }
}
