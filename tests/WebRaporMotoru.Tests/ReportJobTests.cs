/*
 * Builds a published report entirely through the service's HTTP routes, then drives report jobs
 * and checks what they produce. The helpers must be called in order: a file or PostgreSQL
 * connection, then a saved query on that connection, then an XML design that names the query
 * through Source, imported and published under a code. Only then can jobs be started and polled by
 * that code. The tests cover idempotent job starts, history, PDF, HTML and Excel results, matrix
 * drill-down and invoice links, cancelling mid-render, retrying after a database grant is
 * restored, and schedule dispatch. The PostgreSQL helpers bypass the service and connect with the
 * admin connection string.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace WebRaporMotoru.Tests;

/// <summary>
/// Makes what a published report needs through the service's own routes: a connection, saved
/// queries, an imported design and its publication. PostgreSQL is the one tests/start-postgres.sh
/// starts (CA in RAPOR_PG_CA).
/// </summary>
internal static class ReportSetup
{
    /// <summary>
    /// Header plus three orders whose Tutar values add to 100.50 + 200.25 + 50 = 350.75, the grand
    /// total the Excel check expects; orders 1 and 3 share the Ege region, so the matrix has two
    /// region rows.
    /// </summary>
    public const string Orders = "SiparisId,Musteri,Bolge,Tutar\n1,Ayse,Ege,100.50\n2,Mehmet,Marmara,200.25\n3,Ali,Ege,50\n";
    /// <summary>
    /// Passed to ServiceHost.StartAsync as a command-line style setting, so the service checks the
    /// PostgreSQL server certificate against this CA; the connection below sends
    /// trustServerCertificate false and depends on it.
    /// </summary>
    public static string PostgreSqlSetting => $"--ReportSources:PostgreSqlRootCertificate={ServiceHost.PostgreSqlCa}";

    /// <summary>
    /// Uploads the CSV as a multipart form with provider, name and a file part named after the
    /// connection, and returns the id of the new connection.
    /// </summary>
    public static async Task<Guid> FileConnectionAsync(ServiceHost service, string name, string csv)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent("csv"), "provider" },
            { new StringContent(name), "name" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", name + ".csv" },
        };
        // GetGuid throws when the response has no id that parses as a GUID, so a refused upload
        // fails here rather than later.
        return (await service.JsonAsync(await service.Http.PostAsync("/api/connections/files", form))).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Registers the database with the read-only rapor_okur role that PostgreSqlTableAsync grants
    /// SELECT to; the service must have been started with PostgreSqlSetting.
    /// </summary>
    public static async Task<Guid> PostgreSqlConnectionAsync(ServiceHost service, string name) =>
        (await service.PostJsonAsync("/api/connections", new
        {
            name, server = "localhost", database = "rapor", authentication = "password", username = "rapor_okur",
            password = "rapor_okur", trustServerCertificate = false, provider = "postgresql", port = 5432,
        })).GetProperty("id").GetGuid();

    /// <summary>A visual query over one table; filters and inputs as the designer sends them.</summary>
    public static async Task<Guid> QueryAsync(ServiceHost service, Guid connection, string name, string schema, string table,
        string[] columns, object[]? filters = null, object[]? inputs = null, object? values = null, int? siparisId = null) =>
        (await service.PostJsonAsync($"/api/connections/{connection}/queries", new
        {
            name,
            design = new
            {
                mode = "visual", sql = "", parameters = inputs,
                visual = new
                {
                    source = new { schema, name = table }, joins = Array.Empty<object>(), filters = filters ?? [],
                    columns = columns.Select(column => column.Split('=')).Select(pair => new
                    {
                        column = new { slot = 0, name = pair[^1] }, alias = pair[0],
                    }),
                },
            },
            siparisId, parameters = values,
        })).GetProperty("id").GetGuid();

    /// <summary>Imports the design and publishes its draft under the code; returns the report id.</summary>
    public static async Task<Guid> PublishAsync(ServiceHost service, Guid connection, string code, string xml)
    {
        // The import returns the new draft, whose id is also the report id used by jobs and
        // publication.
        var draft = await service.PostJsonAsync($"/api/connections/{connection}/reports/import", new { xml });
        var id = draft.GetProperty("id").GetGuid();
        // The import alone does not publish; PublishDraftAsync does.
        await PublishDraftAsync(service, connection, id, code);
        return id;
    }

    /// <summary>
    /// Reads the draft first so the publication request carries its current draftRevision, which
    /// the service matches against the draft it publishes.
    /// </summary>
    public static async Task<JsonElement> PublishDraftAsync(ServiceHost service, Guid connection, Guid report, string code)
    {
        var draft = await service.GetJsonAsync($"/api/connections/{connection}/reports/{report}");
        return await service.PostJsonAsync($"/api/connections/{connection}/reports/{report}/publication",
            new { code, draftRevision = draft.GetProperty("draftRevision").GetString() });
    }

    /// <summary>The Siparişler columns as a report data source.</summary>
    public static string Source(Guid query, string id = "sales") => $"""
        <Query id="{id}" savedQueryId="{query}" label="Siparişler">
          <Column name="SiparisId" type="number" />
          <Column name="Musteri" type="text" />
          <Column name="Tutar" type="number" defaultFormat="number2" />
        </Query>
        """;

    /// <summary>
    /// Excel layout for the source id "sales", the default id given by Source; the Summary sums
    /// Tutar under "Genel Toplam", which the Excel check looks for.
    /// </summary>
    public const string ExcelProfile = """
        <Excel source="sales" sheet="Siparişler"><Column name="SiparisId" heading="Sipariş" format="number0" /><Column name="Musteri" heading="Müşteri" format="general" /><Column name="Tutar" heading="Tutar" format="number2" /><Summary heading="Genel Toplam" column="Tutar" function="sum" /></Excel>
        """;

    /// <summary>
    /// A data band that repeats once per row of the "sales" source, with one text box each for
    /// SiparisId, Musteri and Tutar; Tutar is formatted number2.
    /// </summary>
    public const string Rows = """
        <Band id="rows" type="data" minHeight="8" source="sales">
          <Text id="id" x="0" y="0" width="20" height="6"><Value kind="field" source="sales" column="SiparisId" /></Text>
          <Text id="customer" x="25" y="0" width="80" height="6"><Value kind="field" source="sales" column="Musteri" /></Text>
          <Text id="amount" x="110" y="0" width="40" height="6" format="number2"><Value kind="field" source="sales" column="Tutar" /></Text>
        </Band>
        """;

    /// <summary>
    /// Settings is placed between DataSources and Page and may be empty. The tests use it for
    /// Parameters, InvoiceLink, FilterProfiles and the Excel profile.
    /// </summary>
    public static string Report(string title, string sources, string settings, string bands) => $"""
        <ReportDefinition schemaVersion="1" unit="mm" title="{title}">
          <DataSources>{sources}</DataSources>
          {settings}
          <Page id="main" name="Ana sayfa" width="210" height="297" marginLeft="12" marginTop="12" marginRight="12" marginBottom="12">{bands}</Page>
        </ReportDefinition>
        """;

    /// <summary>
    /// Starts a job without an Idempotency-Key, so each call creates a new job; returns the
    /// response body, which carries the job id.
    /// </summary>
    public static async Task<JsonElement> StartJobAsync(ServiceHost service, string code, object request) =>
        await service.JsonAsync(await service.Http.PostAsJsonAsync($"/api/v1/reports/{code}/jobs", request));

    /// <summary>
    /// Polls the job every 250 ms for up to two minutes. After the deadline it returns the job in
    /// whatever state it has, so callers still assert the state themselves.
    /// </summary>
    public static async Task<JsonElement> WaitJobAsync(ServiceHost service, string code, Guid id, params string[] states)
    {
        // With no states given, waits for any of the three final states.
        states = states.Length == 0 ? ["completed", "failed", "canceled"] : states;
        // Task.Delay runs as the loop's step, so the first read happens at once and each later one
        // 250 ms after the previous.
        for (var until = DateTime.UtcNow.AddMinutes(2); ; await Task.Delay(250))
        {
            var job = await service.GetJsonAsync($"/api/v1/reports/{code}/jobs/{id}");
            // Returns either on a wanted state or on timeout; the timeout case is not marked in
            // any way.
            if (states.Contains(job.GetProperty("state").GetString()) || DateTime.UtcNow > until) return job;
        }
    }

    /// <summary>
    /// Runs one batch of statements as the admin user, outside the service, for setup, grants and
    /// cleanup.
    /// </summary>
    public static async Task PostgreSqlAsync(string sql)
    {
        // The data source and command are disposed when the method returns.
        await using var source = NpgsqlDataSource.Create(ServiceHost.PostgreSqlAdmin);
        await using var command = source.CreateCommand(sql);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>A fresh Siparişler table (siparis_id, musteri, tutar) that rapor_okur may read.</summary>
    public static async Task<string> PostgreSqlTableAsync(string prefix)
    {
        // Appends the first eight hex digits of a new GUID, so each run gets its own table; the
        // name is interpolated into SQL unquoted, so the prefix must be a plain identifier.
        var table = prefix + "_" + Guid.NewGuid().ToString("N")[..8];
        // Creates, fills and grants the table in one batch; the rows match Orders without the
        // Bolge column.
        await PostgreSqlAsync($"""
            CREATE TABLE public.{table} (siparis_id int PRIMARY KEY, musteri text NOT NULL, tutar numeric(12,2) NOT NULL);
            INSERT INTO public.{table} VALUES (1, 'Ayse', 100.50), (2, 'Mehmet', 200.25), (3, 'Ali', 50);
            GRANT SELECT ON public.{table} TO rapor_okur;
            """);
        return table;
    }
}

public class ReportJobTests
{
    [Fact]
    public async Task PublishedReportRendersAsPdfAndExcelJobsWithPreviewsMatrixAndLinks()
    {
        // Each test starts its own host, so job lists and schedules start empty.
        await using var service = await ServiceHost.StartAsync();
        var connection = await ReportSetup.FileConnectionAsync(service, "Siparisler", ReportSetup.Orders);
        string[] columns = ["SiparisId", "Musteri", "Tutar"];
        // The filter compares SiparisId with the job's siparisId value (valueKind "siparisId",
        // empty literal); siparisId 2 is sent with the saved query.
        var invoiceQuery = await ReportSetup.QueryAsync(service, connection, "Fatura", "main", "Veri", columns,
            [new { column = new { slot = 0, name = "SiparisId" }, @operator = "=", valueKind = "siparisId", value = "" }], siparisId: 2);
        // The summary query also selects Bolge, which the matrix uses as its row field.
        var ordersQuery = await ReportSetup.QueryAsync(service, connection, "Siparisler", "main", "Veri", [.. columns, "Bolge"]);
        // The invoice report requires a numeric SiparisId parameter, which the later invoice job
        // supplies as siparisId.
        await ReportSetup.PublishAsync(service, connection, "fatura", ReportSetup.Report("Fatura", ReportSetup.Source(invoiceQuery),
            """<Parameters><Parameter name="SiparisId" type="number" required="true" /></Parameters>""", ReportSetup.Rows));
        // Source declares only three columns, so Bolge is spliced in before the closing tag.
        var sources = ReportSetup.Source(ordersQuery).Replace("</Query>", """<Column name="Bolge" type="text" /></Query>""");
        // The summary links each SiparisId to the fatura report and ends with a matrix that sums
        // Tutar by Bolge rows and Musteri columns.
        await ReportSetup.PublishAsync(service, connection, "satis-ozeti", ReportSetup.Report("Satış özeti", sources,
            """<InvoiceLink source="sales" column="SiparisId" targetCode="fatura" targetParameter="SiparisId" />""" + ReportSetup.ExcelProfile,
            ReportSetup.Rows + """
                <Band id="summary" type="reportSummary" minHeight="30">
                  <Matrix id="bolgeler" x="0" y="0" width="180" height="30" source="sales" row="Bolge" column="Musteri" value="Tutar" aggregation="sum">
                    <Layout orderColumn="SiparisId"><Row column="Bolge" group="value" /><Column column="Musteri" group="value" /><Measure label="Tutar" column="Tutar" aggregation="sum" /></Layout>
                  </Matrix>
                </Band>
                """));

        // The same Idempotency-Key gives the same job back; another payload under it is refused.
        var request = new { format = "pdf", report = new { siparisId = (int?)null } };
        // Sends the job request with an optional Idempotency-Key header so the key cases can be
        // compared.
        async Task<HttpResponseMessage> Start(object body, string? key)
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/reports/satis-ozeti/jobs") { Content = JsonContent.Create(body) };
            if (key is not null) message.Headers.Add("Idempotency-Key", key);
            return await service.Http.SendAsync(message);
        }
        // A first start under a key is accepted as a new job.
        var first = await Start(request, "siparis-1");
        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        var pdfId = (await service.JsonAsync(first)).GetProperty("id").GetGuid();
        // Repeating the same body under the same key returns the first job's id instead of a
        // second job.
        Assert.Equal(pdfId, (await service.JsonAsync(await Start(request, "siparis-1"))).GetProperty("id").GetGuid());
        // The same key with a different format is refused with Conflict rather than reusing or
        // replacing the PDF job.
        Assert.Equal(HttpStatusCode.Conflict, (await Start(new { format = "excel", report = new { siparisId = (int?)null } }, "siparis-1")).StatusCode);
        // Without a key the Excel request creates its own job.
        var excelId = (await ReportSetup.StartJobAsync(service, "satis-ozeti", new { format = "excel", report = new { siparisId = (int?)null } })).GetProperty("id").GetGuid();

        // Both jobs must complete before their history and results are read.
        Assert.Equal("completed", (await ReportSetup.WaitJobAsync(service, "satis-ozeti", pdfId)).GetProperty("state").GetString());
        Assert.Equal("completed", (await ReportSetup.WaitJobAsync(service, "satis-ozeti", excelId)).GetProperty("state").GetString());
        // Filters the job history to completed jobs.
        var history = await service.GetJsonAsync("/api/v1/reports/satis-ozeti/jobs?state=completed");
        // The history reports a 24-hour retention period.
        Assert.Equal(24, history.GetProperty("retentionHours").GetInt32());
        // Listed newest first: the Excel job was started after the PDF job, so it comes first.
        Assert.Equal([excelId, pdfId], history.GetProperty("jobs").EnumerateArray().Select(job => job.GetProperty("id").GetGuid()));
        // An unknown state filter is rejected with BadRequest instead of returning an empty list.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync("/api/v1/reports/satis-ozeti/jobs?state=bitti")).StatusCode);

        // The PDF, its JSON preview and its row preview; the workbook with its grand total.
        var pdf = await service.Http.GetAsync($"/api/v1/reports/satis-ozeti/jobs/{pdfId}/result");
        // With no Accept header the result route returns the PDF itself.
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        var pdfBytes = await pdf.Content.ReadAsByteArrayAsync();
        // A PDF file starts with the "%PDF-" header.
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdfBytes, 0, 5));
        // The "%%EOF" marker is searched for only in the last 32 bytes, where it ends a PDF file.
        Assert.Contains("%%EOF", Encoding.ASCII.GetString(pdfBytes[^32..]));
        using var jsonPreview = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/reports/satis-ozeti/jobs/{pdfId}/result");
        // The same result route with Accept application/json returns an object whose html property
        // holds the rendered rows.
        jsonPreview.Headers.Add("Accept", "application/json");
        Assert.Contains("Mehmet", (await service.JsonAsync(await service.Http.SendAsync(jsonPreview))).GetProperty("html").GetString());
        using var rowPreview = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/reports/satis-ozeti/jobs/{pdfId}/result");
        // Accept text/html returns the row preview as a page of its own.
        rowPreview.Headers.Add("Accept", "text/html");
        var html = await service.Http.SendAsync(rowPreview);
        Assert.Equal("text/html", html.Content.Headers.ContentType?.MediaType);
        // The page is sent with a Content-Security-Policy whose default-src is 'none'.
        Assert.Contains("default-src 'none'", html.Headers.GetValues("Content-Security-Policy").Single());
        // number2 renders 200.25 with a comma decimal separator, as "200,25".
        Assert.Contains("200,25", await html.Content.ReadAsStringAsync());
        // An xlsx workbook is a ZIP archive, and the first sheet's cells are in
        // xl/worksheets/sheet1.xml.
        using (var workbook = new ZipArchive(await (await service.Http.GetAsync($"/api/v1/reports/satis-ozeti/jobs/{excelId}/result")).Content.ReadAsStreamAsync()))
        {
            using var sheet = new StreamReader(workbook.GetEntry("xl/worksheets/sheet1.xml")!.Open());
            var cells = await sheet.ReadToEndAsync();
            Assert.Contains("Genel Toplam", cells);
            // 100.50 + 200.25 + 50 gives the grand total 350.75, stored as a plain cell value.
            Assert.Contains("<v>350.75</v>", cells);
        }

        // The matrix lists its view, and each cell gives the orders behind it.
        var views = await service.GetJsonAsync($"/api/v1/reports/satis-ozeti/jobs/{pdfId}/matrix");
        // The report defines one matrix, so the job lists exactly one view, identified by the
        // Matrix element's id.
        var view = Assert.Single(views.EnumerateArray());
        Assert.Equal("bolgeler", view.GetProperty("id").GetString());
        var orders = new Dictionary<string, int[]>();
        // Cells without a key are skipped; each keyed cell's key is sent back to the matrix route
        // to fetch the order ids behind it, stored under the cell's text.
        foreach (var cell in view.GetProperty("rows").EnumerateArray().SelectMany(row => row.GetProperty("cells").EnumerateArray()))
            if (cell.GetProperty("key").GetString() is { } key)
                orders[cell.GetProperty("text").GetString()!] = (await service.GetJsonAsync($"/api/v1/reports/satis-ozeti/jobs/{pdfId}/matrix?matrixId=bolgeler&cell={key}"))
                    .GetProperty("orders").EnumerateArray().Select(order => order.GetInt32()).ToArray();
        // The Marmara row's Mehmet cell shows 200,25 and comes from order 2 alone.
        Assert.Equal([2], orders["200,25"]);
        // Taken together, the keyed cells cover all three orders.
        Assert.Equal([1, 2, 3], orders.Values.SelectMany(ids => ids).Distinct().Order());

        // The invoice link leads from the summary job to the invoice of one of its orders only.
        Assert.Equal([1, 2, 3], (await service.GetJsonAsync($"/api/v1/reports/satis-ozeti/jobs/{pdfId}/invoice-links")).EnumerateArray().Select(id => id.GetInt32()));
        // The report-link route names the linked report and parameter from the InvoiceLink
        // element.
        var link = (await service.GetJsonAsync($"/api/v1/reports/satis-ozeti/jobs/{pdfId}/report-link")).GetProperty("link");
        Assert.Equal(("fatura", "SiparisId"), (link.GetProperty("code").GetString(), link.GetProperty("parameter").GetString()));
        // The invoice job names the summary job it was opened from, so the service can check that
        // order 2 appears in that job.
        var invoice = await ReportSetup.StartJobAsync(service, "fatura", new
        {
            format = "pdf", report = new { siparisId = 2, invoiceSourceJobId = pdfId, linkedFromCode = "satis-ozeti" },
        });
        Assert.Equal("completed", (await ReportSetup.WaitJobAsync(service, "fatura", invoice.GetProperty("id").GetGuid())).GetProperty("state").GetString());
        using var invoicePreview = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/reports/fatura/jobs/{invoice.GetProperty("id").GetGuid()}/result");
        invoicePreview.Headers.Add("Accept", "text/html");
        var invoiceHtml = await (await service.Http.SendAsync(invoicePreview)).Content.ReadAsStringAsync();
        // The invoice is filtered to order 2, so only Mehmet's row is rendered.
        Assert.Contains("Mehmet", invoiceHtml);
        Assert.DoesNotContain("Ayse", invoiceHtml);
        // Order 9 is not among the source job's orders, so the linked start is refused with
        // NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.PostAsJsonAsync("/api/v1/reports/fatura/jobs", new
        {
            format = "pdf", report = new { siparisId = 9, invoiceSourceJobId = pdfId, linkedFromCode = "satis-ozeti" },
        })).StatusCode);
    }

    [Fact]
    public async Task LongJobIsCancelledWhileRendering()
    {
        await using var service = await ServiceHost.StartAsync();
        // 5000 generated rows make rendering long enough for the job to be seen in the rendering
        // state and cancelled there.
        var rows = string.Join("\n", Enumerable.Range(1, 5000).Select(id => $"{id},Müşteri {id % 97},Bölge {id % 5},{id % 1000}.25"));
        var connection = await ReportSetup.FileConnectionAsync(service, "Uzun", "SiparisId,Musteri,Bolge,Tutar\n" + rows + "\n");
        var query = await ReportSetup.QueryAsync(service, connection, "Uzun", "main", "Veri", ["SiparisId", "Musteri", "Tutar"]);
        await ReportSetup.PublishAsync(service, connection, "uzun-liste", ReportSetup.Report("Uzun liste", ReportSetup.Source(query), "", ReportSetup.Rows));

        var id = (await ReportSetup.StartJobAsync(service, "uzun-liste", new { format = "pdf", report = new { siparisId = (int?)null } })).GetProperty("id").GetGuid();
        // Waiting also stops on completed or failed so the test cannot hang, but it asserts
        // rendering so the cancel arrives mid-render.
        Assert.Equal("rendering", (await ReportSetup.WaitJobAsync(service, "uzun-liste", id, "rendering", "completed", "failed")).GetProperty("state").GetString());
        var cancel = await service.JsonAsync(await service.Http.PostAsync($"/api/v1/reports/uzun-liste/jobs/{id}/cancel", null));
        // The cancel may be answered while the job is still stopping or after it has already
        // stopped.
        Assert.Contains(cancel.GetProperty("state").GetString(), new[] { "cancelling", "canceled" });
        var job = await ReportSetup.WaitJobAsync(service, "uzun-liste", id, "canceled", "completed", "failed");
        // A cancelled job cannot be retried.
        Assert.Equal(("canceled", false), (job.GetProperty("state").GetString(), job.GetProperty("canRetry").GetBoolean()));
        // A cancelled job has no result, and asking for one returns Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.GetAsync($"/api/v1/reports/uzun-liste/jobs/{id}/result")).StatusCode);
        // The retry route agrees with canRetry false and returns Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsync($"/api/v1/reports/uzun-liste/jobs/{id}/retry", null)).StatusCode);
    }

    [Fact]
    public async Task FailedJobRetriesOnceTheCauseIsMended()
    {
        // The table is created before the service starts and dropped in the finally block, even if
        // an assertion fails.
        var table = await ReportSetup.PostgreSqlTableAsync("is_tekrar");
        try
        {
            // Starts the host with the CA setting that the PostgreSQL connection needs.
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
            // Each entry splits at '=' into the alias the report uses and the table's column name;
            // entries without '=' use one name for both.
            var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "public", table,
                ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"]);
            await ReportSetup.PublishAsync(service, connection, "pg-liste", ReportSetup.Report("PG liste", ReportSetup.Source(query), "", ReportSetup.Rows));

            // The report role loses its read grant, so the job fails and keeps its plan for a retry.
            await ReportSetup.PostgreSqlAsync($"REVOKE SELECT ON public.{table} FROM rapor_okur");
            // With the grant revoked, the query fails when the job reads its data.
            var id = (await ReportSetup.StartJobAsync(service, "pg-liste", new { format = "pdf", report = new { siparisId = (int?)null } })).GetProperty("id").GetGuid();
            var failed = await ReportSetup.WaitJobAsync(service, "pg-liste", id);
            // A failure of this kind leaves the job retryable.
            Assert.Equal(("failed", true), (failed.GetProperty("state").GetString(), failed.GetProperty("canRetry").GetBoolean()));
            // The job carries a non-empty error text.
            Assert.False(string.IsNullOrEmpty(failed.GetProperty("error").GetString()));

            // Restoring the grant removes the cause before the retry.
            await ReportSetup.PostgreSqlAsync($"GRANT SELECT ON public.{table} TO rapor_okur");
            // A retry reuses the same job id and puts it back in the queue.
            var retry = await service.Http.PostAsync($"/api/v1/reports/pg-liste/jobs/{id}/retry", null);
            Assert.Equal(HttpStatusCode.Accepted, retry.StatusCode);
            Assert.Equal("queued", (await service.JsonAsync(retry)).GetProperty("state").GetString());
            var done = await ReportSetup.WaitJobAsync(service, "pg-liste", id);
            // After the retried run completes, the job reports attempts as 1.
            Assert.Equal(("completed", 1), (done.GetProperty("state").GetString(), done.GetProperty("attempts").GetInt32()));
            var pdf = await (await service.Http.GetAsync($"/api/v1/reports/pg-liste/jobs/{id}/result")).Content.ReadAsByteArrayAsync();
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        }
        finally
        {
            // DROP TABLE IF EXISTS keeps the cleanup from failing when the table is already gone.
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    [Fact]
    public async Task ScheduleDispatchesItsDueSlotIntoPdfAndExcelJobsAndADisabledOneDoesNot()
    {
        await using var service = await ServiceHost.StartAsync();
        var connection = await ReportSetup.FileConnectionAsync(service, "Siparisler", ReportSetup.Orders);
        var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "main", "Veri", ["SiparisId", "Musteri", "Tutar"]);
        // The filter profile is the one the schedules name as profileId, and the Excel profile
        // allows an Excel output next to the PDF.
        await ReportSetup.PublishAsync(service, connection, "siparis-listesi", ReportSetup.Report("Sipariş listesi", ReportSetup.Source(query),
            """<FilterProfiles default="tumu"><Profile id="tumu" name="Tüm siparişler" /></FilterProfiles>""" + ReportSetup.ExcelProfile,
            ReportSetup.Rows));

        // Schedules belong to the published report's code.
        const string path = "/api/v1/reports/siparis-listesi/schedules";
        // Both schedules must be saved within the same minute.
        if (DateTime.Now.Second >= 55) await Task.Delay(TimeSpan.FromSeconds(6));
        // Schedule times are given in local wall-clock time.
        var now = DateTime.Now;
        // The next minute in "HH:mm", e.g. 14:07 at 14:06:30, so the daily slot falls due within
        // about a minute.
        var time = now.AddMinutes(1).ToString("HH:mm");
        // A daily schedule with a weekday is rejected with BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.PostAsJsonAsync(path,
            new { profileId = "tumu", frequency = "daily", weekday = 1, time })).StatusCode);
        var daily = await service.JsonAsync(await service.Http.PostAsJsonAsync(path, new { profileId = "tumu", frequency = "daily", time }));
        // The weekday is taken from the same next-minute time, so the weekly slot falls on the
        // same instant as the daily one.
        var weekly = await service.JsonAsync(await service.Http.PostAsJsonAsync(path,
            new { profileId = "tumu", frequency = "weekly", weekday = (int)now.AddMinutes(1).DayOfWeek, time }));
        // Both schedules report the same next run, as milliseconds.
        Assert.Equal(daily.GetProperty("nextRunAt").GetInt64(), weekly.GetProperty("nextRunAt").GetInt64());
        var weeklyId = weekly.GetProperty("id").GetGuid();
        // A POST with enabled false turns off the weekly schedule and returns its new state and
        // revision.
        var disabled = await service.PostJsonAsync($"{path}/{weeklyId}", new { enabled = false });
        Assert.False(disabled.GetProperty("enabled").GetBoolean());
        // An edit needs the revision it was based on.
        var edit = new { profileId = "tumu", frequency = "weekly", weekday = (int)now.AddMinutes(1).DayOfWeek, time, revision = disabled.GetProperty("revision").GetInt64() };
        // A PUT with the current revision succeeds and raises the revision by one.
        Assert.Equal(disabled.GetProperty("revision").GetInt64() + 1,
            (await service.JsonAsync(await service.Http.PutAsJsonAsync($"{path}/{weeklyId}", edit))).GetProperty("revision").GetInt64());
        // Sending the same, now stale, revision again is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync($"{path}/{weeklyId}", edit)).StatusCode);
        // The pilot route lists schedules across reports; the fresh host holds just these two,
        // disabled or not.
        var all = await service.GetJsonAsync("/api/pilot/schedules");
        Assert.Equal(2, all.GetProperty("schedules").GetArrayLength());

        // The 15-second loop dispatches the daily slot as one PDF and one Excel job.
        JsonElement[] jobs = [];
        // Polls every second for up to three minutes until the list shows two jobs.
        for (var until = DateTime.UtcNow.AddMinutes(3); jobs.Length < 2 && DateTime.UtcNow < until; await Task.Delay(1000))
            jobs = [.. (await service.GetJsonAsync("/api/v1/reports/siparis-listesi/jobs")).GetProperty("jobs").EnumerateArray()];
        // The formats are sorted so the order in which the jobs were created does not matter.
        Assert.Equal(["excel", "pdf"], jobs.Select(job => job.GetProperty("format").GetString()).Order());
        // Each dispatched job carries the daily slot's time as scheduledAt.
        Assert.All(jobs, job => Assert.Equal(daily.GetProperty("nextRunAt").GetInt64(), job.GetProperty("scheduledAt").GetInt64()));
        foreach (var job in jobs)
        {
            var id = job.GetProperty("id").GetGuid();
            Assert.Equal("completed", (await ReportSetup.WaitJobAsync(service, "siparis-listesi", id)).GetProperty("state").GetString());
            var file = await (await service.Http.GetAsync($"/api/v1/reports/siparis-listesi/jobs/{id}/result")).Content.ReadAsByteArrayAsync();
            // The PDF job's file must start with the PDF header.
            if (job.GetProperty("format").GetString() == "pdf") Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(file, 0, 5));
            else Assert.NotNull(new ZipArchive(new MemoryStream(file)).GetEntry("xl/workbook.xml"));
        }

        // The calendar shows both outputs under the daily schedule and none under the disabled one.
        var list = await service.GetJsonAsync(path);
        // Only calendar entries that produced outputs are kept.
        var slots = list.GetProperty("calendar").EnumerateArray().Where(entry => entry.GetProperty("outputs").GetArrayLength() > 0).ToArray();
        // Exactly one such entry exists, and it belongs to the daily schedule.
        var slot = Assert.Single(slots);
        Assert.Equal(daily.GetProperty("id").GetGuid(), slot.GetProperty("id").GetGuid());
        Assert.Equal(2, slot.GetProperty("outputs").GetArrayLength());
        // The disabled weekly schedule, although due at the same instant, added no jobs.
        Assert.Equal(2, (await service.GetJsonAsync("/api/v1/reports/siparis-listesi/jobs")).GetProperty("jobs").GetArrayLength());
    }
}
