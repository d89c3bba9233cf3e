/*
 * Drives the report service end to end over HTTP: drafts and their revisions, publication and
 * version switching, design XML import with mappings, the ERP routes and page by report code, and
 * XRM ticket access. Each test creates a scratch PostgreSQL table, or a SQLite database served
 * over TDS, and starts a ServiceHost against it. It then registers a connection and a saved query
 * through ReportSetup, publishes or saves a report, and checks the JSON, PDF text or workbook the
 * service returns. Order inside a test matters, because revisions and version numbers returned by
 * one call are sent back in the next. Each finally block removes what the test created, even when
 * an assertion fails.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Playwright;

namespace WebRaporMotoru.Tests;

/// <summary>
/// Drafts, design import, publication and the ERP routes by report code, through the running
/// service, over a Siparişler table on the test PostgreSQL (ReportSetup); the ERP page in headless
/// Chromium; XRM portal access over stubs/XrmDatabase/xrm.sql behind the SQL Server stand-in.
/// </summary>
public class PublicationTests
{
    /// <summary>
    /// Builds a request with a JSON body for any HTTP method, which the tests use for PUT. It
    /// passes the response to service.JsonAsync for parsing and disposes the message when done.
    /// </summary>
    private static async Task<JsonElement> SendAsync(ServiceHost service, HttpMethod method, string path, object body)
    {
        using var message = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) };
        return await service.JsonAsync(await service.Http.SendAsync(message));
    }

    [Fact]
    public async Task DraftIsSavedReadUpdatedPublishedComparedAndAnEarlierVersionActivated()
    {
        // PostgreSqlTableAsync returns the generated table name for the given prefix. The finally
        // block drops the table by that name, so cleanup runs even if the service never starts.
        var table = await ReportSetup.PostgreSqlTableAsync("taslak");
        try
        {
            // `await using` disposes the service when the try block ends, before the finally block
            // drops the table.
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
            // Each column entry has the form Alias=column, so the query exposes siparis_id as
            // SiparisId, and so on.
            var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "public", table,
                ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"]);
            var reports = $"/api/connections/{connection}/reports";
            // The designer holds the design as JSON; validating an import gives it that form.
            var document = JsonNode.Parse((await service.PostJsonAsync($"{reports}/import/validate", new
            {
                xml = ReportSetup.Report("PG siparişler", ReportSetup.Source(query), ReportSetup.ExcelProfile, ReportSetup.Rows),
            })).GetRawText())!;

            // Creating a draft returns 201 Created with the new id and a draftRevision. Every
            // later write must quote that revision.
            var created = await service.Http.PostAsJsonAsync(reports, new { document });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var saved = await service.JsonAsync(created);
            var id = saved.GetProperty("id").GetGuid();
            // Assert.Single makes sure the listing holds exactly the draft created above and
            // nothing left over.
            var listed = Assert.Single((await service.GetJsonAsync(reports)).EnumerateArray());
            Assert.Equal(id, listed.GetProperty("id").GetGuid());
            var read = await service.GetJsonAsync($"{reports}/{id}");
            // The title comes from the imported XML, and the read returns the same draftRevision
            // as the save, which shows that reading does not advance it.
            Assert.Equal(("PG siparişler", saved.GetProperty("draftRevision").GetString()),
                (read.GetProperty("document").GetProperty("title").GetString(), read.GetProperty("draftRevision").GetString()));
            // The XML export keeps the link to the saved query as its savedQueryId attribute.
            Assert.Contains($"savedQueryId=\"{query}\"", await service.Http.GetStringAsync($"{reports}/{id}/xml"));

            // An update needs the revision it was based on; the old one is refused after it.
            document["title"] = "PG sipariş listesi";
            // The PUT quotes the revision from the save. The response carries a new revision,
            // which the next assertion checks is different.
            var updated = await SendAsync(service, HttpMethod.Put, $"{reports}/{id}",
                new { document, draftRevision = saved.GetProperty("draftRevision").GetString() });
            Assert.NotEqual(saved.GetProperty("draftRevision").GetString(), updated.GetProperty("draftRevision").GetString());
            // Sending the first revision again after the update gives 409 Conflict, because the
            // draft has moved on.
            using (var stale = new HttpRequestMessage(HttpMethod.Put, $"{reports}/{id}")
                   { Content = JsonContent.Create(new { document, draftRevision = saved.GetProperty("draftRevision").GetString() }) })
                Assert.Equal(HttpStatusCode.Conflict, (await service.Http.SendAsync(stale)).StatusCode);

            // Publishing needs both a code and the current draft revision. The first publication
            // makes version 1 active.
            var first = await service.PostJsonAsync($"{reports}/{id}/publication",
                new { code = "pg-siparisler", draftRevision = updated.GetProperty("draftRevision").GetString(), note = "İlk yayın" });
            Assert.Equal(("pg-siparisler", 1), (first.GetProperty("code").GetString(), first.GetProperty("activeVersion").GetInt32()));
            // The chain preview takes the stored code, not the one asked for.
            var chain = await service.PostJsonAsync($"{reports}/{id}/publication/chain", new { code = "x", draftRevision = updated.GetProperty("draftRevision").GetString() });
            // The chain holds a single node, and its code is pg-siparisler even though the request
            // sent "x".
            Assert.Equal("pg-siparisler", Assert.Single(chain.GetProperty("nodes").EnumerateArray()).GetProperty("code").GetString());

            // A draft without the customer column: the comparison renders both and names what changed.
            var changed = document.DeepClone();
            // Removes the second object of the first band. The design comparison below reports
            // that object by its id, customer, with status removed.
            changed["page"]!["bands"]![0]!["objects"]!.AsArray().RemoveAt(1);
            // Compares the unsaved changed document with the active version. It reports the active
            // version (1), the changed page numbers ([1]) and the row count the draft renders (3).
            var comparison = await service.PostJsonAsync($"{reports}/{id}/publication/compare", new { document = changed });
            Assert.Equal(1, comparison.GetProperty("activeVersion").GetInt32());
            Assert.Equal([1], comparison.GetProperty("changedPages").EnumerateArray().Select(page => page.GetInt32()));
            Assert.Equal(3, comparison.GetProperty("draft").GetProperty("rowCount").GetInt32());
            // compare-design diffs the objects against an explicit version number, rather than
            // comparing rendered pages.
            var design = await service.PostJsonAsync($"{reports}/{id}/publication/compare-design", new { document = changed, version = 1 });
            var removed = Assert.Single(design.GetProperty("items").EnumerateArray());
            Assert.Equal(("customer", "removed"), (removed.GetProperty("id").GetString(), removed.GetProperty("status").GetString()));

            // Saves the changed document so that publication has a draft revision to quote. It
            // uses the revision from the earlier update, not the one from the first save.
            var draft = await SendAsync(service, HttpMethod.Put, $"{reports}/{id}",
                new { document = changed, draftRevision = updated.GetProperty("draftRevision").GetString() });
            // Publishing again under the same code adds version 2 and makes it active. The
            // versions list comes back newest first, as [2, 1].
            var second = await service.PostJsonAsync($"{reports}/{id}/publication",
                new { code = "pg-siparisler", draftRevision = draft.GetProperty("draftRevision").GetString() });
            Assert.Equal(2, second.GetProperty("activeVersion").GetInt32());
            Assert.Equal([2, 1], second.GetProperty("versions").EnumerateArray().Select(version => version.GetProperty("number").GetInt32()));

            // Activating version 1 switches the active version back. The ERP parameters route then
            // reports version 1, which shows that routes by code follow the active version.
            var activated = await service.PostJsonAsync($"{reports}/{id}/publication/activate", new { version = 1 });
            Assert.Equal(1, activated.GetProperty("activeVersion").GetInt32());
            Assert.Equal(1, (await service.GetJsonAsync("/api/v1/reports/pg-siparisler/parameters")).GetProperty("version").GetInt32());
        }
        finally
        {
            // IF EXISTS keeps the cleanup from failing when the table is already gone.
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    [Fact]
    public async Task DesignXmlImportsWithItsQueryColumnAndParameterMappings()
    {
        var table = await ReportSetup.PostgreSqlTableAsync("ice_aktar");
        try
        {
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
            // Adds a filter tutar >= EnAz to the saved query, with EnAz an integer parameter whose
            // value here is 0.
            var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "public", table,
                ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"],
                [new { column = new { slot = 0, name = "tutar" }, @operator = ">=", valueKind = "parameter", value = "EnAz" }],
                [new { name = "EnAz", type = "integer" }], new { EnAz = 0 });
            // A design made elsewhere: its own query id, field names and parameter name.
            var xml = ReportSetup.Report("Dış tasarım", $"""
                <Query id="liste" savedQueryId="{Guid.NewGuid()}"><Column name="No" type="number" /><Column name="Ad" type="text" /><Column name="Tutar" type="number" /></Query>
                """, """<Parameters><Parameter name="AltSinir" type="number" required="true" /></Parameters>""", """
                <Band id="rows" type="data" minHeight="8" source="liste">
                  <Text id="no" x="0" y="0" width="20" height="6"><Value kind="field" source="liste" column="No" /></Text>
                  <Text id="ad" x="25" y="0" width="80" height="6"><Value kind="field" source="liste" column="Ad" /></Text>
                </Band>
                """);
            // All three mappings are keyed by the design's query id "liste". They point it at the
            // saved query, rename No and Ad to the query's SiparisId and Musteri, and bind the
            // query parameter EnAz to the design parameter AltSinir.
            var request = new
            {
                xml, title = "Aktarılan siparişler",
                queryMappings = new Dictionary<string, Guid> { ["liste"] = query },
                columnMappings = new Dictionary<string, Dictionary<string, string>> { ["liste"] = new() { ["No"] = "SiparisId", ["Ad"] = "Musteri" } },
                parameterBindings = new Dictionary<string, Dictionary<string, string>> { ["liste"] = new() { ["EnAz"] = "AltSinir" } },
            };
            var reports = $"/api/connections/{connection}/reports";
            // Validating the bare XML with no mappings gives 400 Bad Request.
            var unmapped = await service.Http.PostAsJsonAsync($"{reports}/import/validate", new { xml });
            Assert.Equal(HttpStatusCode.BadRequest, unmapped.StatusCode);
            // With mappings, validation succeeds and the request's title replaces the XML's own.
            // The following empty listing shows that validation stores nothing.
            var checkedReport = await service.PostJsonAsync($"{reports}/import/validate", request);
            Assert.Equal("Aktarılan siparişler", checkedReport.GetProperty("title").GetString());
            Assert.Empty((await service.GetJsonAsync(reports)).EnumerateArray());

            // Import stores the draft. Its exported XML carries the mappings as attributes:
            // savedQueryId, queryColumn and parameter.
            var imported = await service.JsonAsync(await service.Http.PostAsJsonAsync($"{reports}/import", request));
            var stored = await service.Http.GetStringAsync($"{reports}/{imported.GetProperty("id").GetGuid()}/xml");
            Assert.Contains($"savedQueryId=\"{query}\"", stored);
            Assert.Contains("""<Column name="No" type="number" queryColumn="SiparisId" />""", stored);
            Assert.Contains("""<Parameter name="EnAz" parameter="AltSinir" />""", stored);
            // The raw literal needs a space so that the value's closing quote does not touch the
            // literal's closing quotes; Trim removes that space. The stored inputType is integer,
            // taken from the query parameter, although the design declared number.
            Assert.Contains("""inputType="integer" """.Trim(), stored);

            // The imported design reads through its mappings once published.
            await ReportSetup.PublishDraftAsync(service, connection, imported.GetProperty("id").GetGuid(), "aktarilan");
            // Renders the published import by code with AltSinir 100. Through the binding this
            // becomes EnAz, so the tutar >= 100 filter decides which rows appear.
            using var render = new HttpRequestMessage(HttpMethod.Post, "/api/v1/reports/aktarilan/render")
                { Content = JsonContent.Create(new { siparisId = (int?)null, parameters = new { AltSinir = 100 } }) };
            render.Headers.Add("Accept", "application/pdf");
            var rendered = await service.Http.SendAsync(render);
            Assert.True(rendered.IsSuccessStatusCode, await rendered.Content.ReadAsStringAsync());
            var (ok, text) = await DesignerService.PopplerAsync("pdftotext", await rendered.Content.ReadAsByteArrayAsync());
            Assert.True(ok, text);
            // pdftotext separates words with spaces and newlines. Collapsing every run of them
            // into one space lets a row's id and name match as a single string, whatever the
            // layout.
            Assert.Contains("2 Mehmet", string.Join(' ', text.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries)));
            Assert.DoesNotContain("Ali", text);
        }
        finally
        {
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    [Fact]
    public async Task ErpApiListsParametersAndOptionsAndRendersPdfOrExcelByAccept()
    {
        var table = await ReportSetup.PostgreSqlTableAsync("erp");
        try
        {
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
            // The query keeps rows with siparis_id >= IlkSiparis. The parameter's label is
            // reported back by the parameters route.
            var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "public", table,
                ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"],
                [new { column = new { slot = 0, name = "siparis_id" }, @operator = ">=", valueKind = "parameter", value = "IlkSiparis" }],
                [new { name = "IlkSiparis", type = "integer", label = "İlk sipariş" }], new { IlkSiparis = 1 });
            // A second query over the same table, with columns Id and Ad, supplies the lookup
            // options for IlkSiparis.
            var choices = await ReportSetup.QueryAsync(service, connection, "Sipariş seçenekleri", "public", table, ["Id=siparis_id", "Ad=musteri"]);
            // Publishes the report under code erp-siparisler. The Lookup element takes each
            // option's value from the Id column and its label from the Ad column of the choices
            // query.
            await ReportSetup.PublishAsync(service, connection, "erp-siparisler", ReportSetup.Report("ERP siparişleri", ReportSetup.Source(query), $"""
                <Parameters><Parameter name="IlkSiparis" type="number" required="true" inputType="integer" label="İlk sipariş"><Lookup query="{choices}" valueColumn="Id" labelColumn="Ad" /></Parameter></Parameters>
                """ + ReportSetup.ExcelProfile, ReportSetup.Rows));

            // Describes the active version by code: its title, version number, and one input whose
            // type comes from inputType.
            var described = await service.GetJsonAsync("/api/v1/reports/erp-siparisler/parameters");
            Assert.Equal(("ERP siparişleri", 1), (described.GetProperty("title").GetString(), described.GetProperty("version").GetInt32()));
            var input = Assert.Single(described.GetProperty("inputs").EnumerateArray());
            Assert.Equal(("IlkSiparis", "integer"), (input.GetProperty("name").GetString(), input.GetProperty("type").GetString()));
            // Asks for options with a search text, quoting expectedVersion 1, which matches the
            // active version.
            var options = await service.PostJsonAsync("/api/v1/reports/erp-siparisler/options",
                new { name = "IlkSiparis", parameters = new { }, expectedVersion = 1, search = "Meh" });
            // Each option is formatted as "value label", so the assertion checks value and label
            // together.
            Assert.Equal(["2 Mehmet"], options.GetProperty("options").EnumerateArray()
                .Select(option => $"{option.GetProperty("value")} {option.GetProperty("label").GetString()}"));
            // Quoting expectedVersion 2 while version 1 is active gives 409 Conflict, so a caller
            // holding an outdated version is refused.
            Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync("/api/v1/reports/erp-siparisler/options",
                new { name = "IlkSiparis", parameters = new { }, expectedVersion = 2 })).StatusCode);

            // The two renders differ only in the Accept header. Both check for success and for an
            // X-Report-Version header of 1.
            async Task<HttpResponseMessage> Render(string accept)
            {
                using var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/reports/erp-siparisler/render")
                    { Content = JsonContent.Create(new { siparisId = (int?)null, parameters = new { IlkSiparis = 2 }, expectedVersion = 1 }) };
                message.Headers.Add("Accept", accept);
                var response = await service.Http.SendAsync(message);
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                Assert.Equal("1", response.Headers.GetValues("X-Report-Version").Single());
                return response;
            }
            // With IlkSiparis 2, the filter siparis_id >= 2 decides which customers appear in the
            // PDF text. The assertions check one excluded row and two included ones.
            var pdf = await Render("application/pdf");
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
            var (ok, text) = await DesignerService.PopplerAsync("pdftotext", await pdf.Content.ReadAsByteArrayAsync());
            Assert.True(ok, text);
            Assert.Contains("Mehmet", text);
            Assert.Contains("Ali", text);
            Assert.DoesNotContain("Ayse", text);
            // Asking for the spreadsheet media type returns an xlsx file whose download name is
            // the report code plus .xlsx.
            var excel = await Render("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            Assert.Equal("erp-siparisler.xlsx", excel.Content.Headers.ContentDisposition?.FileName);
            // An xlsx file is a zip archive. Its first worksheet part holds the cell values, and
            // the amount is checked there as a plain numeric value.
            using var workbook = new ZipArchive(await excel.Content.ReadAsStreamAsync());
            using var sheet = new StreamReader(workbook.GetEntry("xl/worksheets/sheet1.xml")!.Open());
            var cells = await sheet.ReadToEndAsync();
            Assert.Contains("<v>250.25</v>", cells);
        }
        finally
        {
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    [Fact]
    public async Task ErpPageShowsTheRenderedReportForACodeAndOrderInHeadlessChromium()
    {
        var table = await ReportSetup.PostgreSqlTableAsync("erp_sayfa");
        try
        {
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
            // valueKind siparisId binds the filter to the order id passed with each request, not
            // to a named parameter, so value stays empty. The query is saved with siparisId 1.
            var query = await ReportSetup.QueryAsync(service, connection, "Sipariş", "public", table,
                ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"],
                [new { column = new { slot = 0, name = "siparis_id" }, @operator = "=", valueKind = "siparisId", value = "" }], siparisId: 1);
            // The report declares a required number parameter named SiparisId.
            await ReportSetup.PublishAsync(service, connection, "siparis-formu", ReportSetup.Report("Sipariş formu", ReportSetup.Source(query),
                """<Parameters><Parameter name="SiparisId" type="number" required="true" /></Parameters>""", ReportSetup.Rows));
            // Its integer SiparisId makes it a report link target.
            var target = Assert.Single((await service.GetJsonAsync("/api/designer/report-link-targets")).EnumerateArray());
            // The single link target is the report just published.
            Assert.Equal("siparis-formu", target.GetProperty("code").GetString());

            // Playwright drives a headless Chromium with the browser sandbox turned on.
            using var playwright = await Playwright.CreateAsync();
            await using var browser = await playwright.Chromium.LaunchAsync(new() { ChromiumSandbox = true });
            var page = await browser.NewPageAsync();
            // Opens the ERP print page with the report code in kod and the order id 2 in
            // siparisId.
            await page.GotoAsync(new Uri(service.Http.BaseAddress!, "/erp/yazdir?kod=siparis-formu&siparisId=2").ToString());
            // The test treats an empty #durum element as the sign that loading has finished,
            // before it reads the title.
            await page.WaitForFunctionAsync("() => document.getElementById('durum').textContent === ''");
            Assert.Equal("Sipariş formu", await page.TextContentAsync("#baslik"));
            // The rendered report sits inside the #rapor iframe, with each page marked by
            // data-report-page. The test waits for the first page before reading its text.
            var pages = page.FrameLocator("#rapor").Locator("[data-report-page]");
            await pages.First.WaitForAsync();
            var report = await pages.First.TextContentAsync();
            Assert.Contains("Mehmet", report);
            Assert.DoesNotContain("Ayse", report);
            // The #pdf link's download attribute must end in .pdf.
            Assert.Equal(".pdf", Path.GetExtension(await page.GetAttributeAsync("#pdf", "download")));
            // Saves a screenshot to the temp directory for manual inspection. The test does not
            // assert anything on it.
            await page.ScreenshotAsync(new() { Path = Path.Combine(Path.GetTempPath(), "erp-yazdir.png") });
        }
        finally
        {
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    [Fact]
    public async Task XrmPortalUsersSearchAndCheckTheirCustomersAndAProtectedReportRendersOnlyTheirOrders()
    {
        // The XRM database: stubs/XrmDatabase/xrm.sql on a SQLite file behind the SQL Server stand-in.
        var directory = ServiceHost.NewDirectory();
        // The SQLite file lives in a fresh directory that the finally block deletes. Pooling=False
        // makes closing the connection release the file instead of keeping it open in a pool.
        var database = Path.Combine(directory, "xrm.sqlite");
        await using (var sqlite = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            await sqlite.OpenAsync();
            await using var seed = sqlite.CreateCommand();
            // xrm.sql is read from the test output directory and run as one command batch to
            // create and seed the database.
            seed.CommandText = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "xrm.sql"));
            await seed.ExecuteNonQueryAsync();
        }
        // StartTdsAsync returns the server process and its port. `using var tds` disposes the
        // process handle after the finally block has killed it.
        var (started, port) = await TestSources.StartTdsAsync(database, "xrm");
        using var tds = started;
        try
        {
            // Writes 32 random bytes as 64 lowercase hex characters to xrm.key. The service reads
            // that file through XrmOffice:KeyPath, and the tests send the same text as X-Xrm-Key.
            var key = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            await File.WriteAllTextAsync(Path.Combine(directory, "xrm.key"), key);
            // The XRM settings are passed as command-line configuration. The connection string
            // points at the local TDS port with mandatory encryption and a trusted server
            // certificate.
            await using var service = await ServiceHost.StartAsync("--XrmOffice:Enabled=true", $"--XrmOffice:KeyPath={Path.Combine(directory, "xrm.key")}",
                $"--XrmOffice:ConnectionString=Server=127.0.0.1,{port};Database=xrm;User Id=xrm;Password={TestSources.SqlPassword};Encrypt=Mandatory;TrustServerCertificate=true");

            // The designer publishes the order list over its own query; XRM columns are mapped by name.
            var connection = await ReportSetup.FileConnectionAsync(service, "Siparisler", ReportSetup.Orders);
            // The columns are named without aliases, so each keeps its table column name.
            var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "main", "Veri", ["SiparisId", "Musteri", "Tutar"]);
            // The Replace adds xrmColumn="Müşteri" to the Musteri column, which maps it to the XRM
            // column of that name. The report also declares two optional date parameters.
            await ReportSetup.PublishAsync(service, connection, "siparis-listesi", ReportSetup.Report("Sipariş listesi",
                ReportSetup.Source(query).Replace("\"Musteri\" type=\"text\"", "\"Musteri\" type=\"text\" xrmColumn=\"Müşteri\""),
                """<Parameters><Parameter name="Baslangic" type="date" /><Parameter name="Bitis" type="date" /></Parameters>""", ReportSetup.Rows));

            // Sends the key and the user id as headers. It returns the ticket on success, or
            // otherwise the status code's name, so that one assertion can compare either outcome.
            async Task<string> Ticket(int user, string withKey)
            {
                using var message = new HttpRequestMessage(HttpMethod.Post, "/api/xrm/tickets");
                message.Headers.Add("X-Xrm-Key", withKey);
                message.Headers.Add("X-Xrm-User", user.ToString());
                var response = await service.Http.SendAsync(message);
                return response.IsSuccessStatusCode ? (await service.JsonAsync(response)).GetProperty("ticket").GetString()! : response.StatusCode.ToString();
            }
            Assert.Equal(nameof(HttpStatusCode.Unauthorized), await Ticket(7, new string('0', 64)));
            // Gets tickets for users 7 and 8 with the correct key. The two calls run one after the
            // other.
            var (seven, eight) = (await Ticket(7, key), await Ticket(8, key));
            // Attaches the ticket header and the Accept header to each request, with JSON as the
            // default Accept.
            async Task<HttpResponseMessage> Post(string ticket, string path, object body, string accept = "application/json")
            {
                using var message = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
                message.Headers.Add("X-Xrm-Ticket", ticket);
                message.Headers.Add("Accept", accept);
                return await service.Http.SendAsync(message);
            }

            // Reads cari_id from each element of the cariler response, in the order returned.
            async Task<int[]> Customers(string ticket, string search) =>
                [.. (await service.JsonAsync(await Post(ticket, "/api/v1/reports/siparis-listesi/cariler", new { search })))
                    .EnumerateArray().Select(customer => customer.GetProperty("cari_id").GetInt32())];
            // User 7 sees customers 101, 102 and 104, and user 8 sees only 103, so each ticket is
            // limited to its own user's customers.
            Assert.Equal(new[] { 101, 102, 104 }, await Customers(seven, ""));
            // A search text narrows user 7's list to one customer.
            Assert.Equal(new[] { 104 }, await Customers(seven, "%50"));
            Assert.Equal(new[] { 103 }, await Customers(eight, ""));
            // cari-yetki gives 200 for a customer the user owns and 404 for another user's
            // customer, not 403.
            Assert.Equal(HttpStatusCode.OK, (await Post(seven, "/api/v1/reports/siparis-listesi/cari-yetki", new { customerId = 102 })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Post(seven, "/api/v1/reports/siparis-listesi/cari-yetki", new { customerId = 103 })).StatusCode);
            // An XRM ticket does not open the designer's report routes: the request gets 403
            // Forbidden.
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(seven, $"/api/connections/{connection}/reports", new { })).StatusCode);

            // The protected report reads the XRM orders of the ticket's user, never the designer's data.
            var period = new { siparisId = (int?)null, parameters = new { Baslangic = "2026-03-01", Bitis = "2026-04-30" } };
            // Renders the protected report as a PDF for one ticket and returns its extracted text.
            async Task<string> Render(string ticket)
            {
                var response = await Post(ticket, "/api/v1/reports/siparis-listesi/render", period, "application/pdf");
                var (ok, text) = await DesignerService.PopplerAsync("pdftotext", await response.Content.ReadAsByteArrayAsync());
                Assert.True(ok, text);
                return text;
            }
            // User 7's PDF holds only that user's XRM customers. It contains neither user 8's
            // customer nor a name from the designer's own file data.
            var own = await Render(seven);
            Assert.Contains("Anadolu Gıda Ltd.", own);
            Assert.Contains("Boğaziçi Yapı A.Ş.", own);
            Assert.DoesNotContain("Çukurova", own);
            Assert.DoesNotContain("Mehmet", own);
            var other = await Render(eight);
            Assert.Contains("Çukurova Tekstil", other);
            Assert.DoesNotContain("Anadolu", other);
            // Without a ticket, the protected report answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await service.Http.PostAsJsonAsync("/api/v1/reports/siparis-listesi/render", period)).StatusCode);
        }
        finally
        {
            // The TDS process is stopped and awaited before the directory is deleted, so the
            // SQLite file is no longer in use.
            tds.Kill();
            await tds.WaitForExitAsync();
            Directory.Delete(directory, true);
        }
    }
}
