/*
 * Acceptance checks are driven over HTTP against a real PostgreSQL table. ReportAsync imports a
 * report whose EnAz parameter filters orders by amount, and ApprovedAndPublishedAsync saves two
 * cases, approves a first run as the reference, confirms a passing run and publishes. The tests
 * then change a row and expect every case to fail, run a scheduled check and a retry through the
 * pilot endpoints, and start a service that requires a licence to see runs refused. CheckAsync
 * polls the pilot history until a matching check has left the queued and running states, and each
 * database test drops its table in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WebRaporMotoru.Tests;

public class ReportAcceptanceTests
{
    /// <summary>
    /// Fixed case ids, sent with the cases, let the failure loop tell which case an item belongs to
    /// and so which grand total it should name.
    /// </summary>
    private static readonly Guid All = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid AboveHundred = Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>
    /// A PostgreSQL report whose EnAz parameter filters the orders by amount, with a grand total
    /// in its summary band and its workbook. Returns the connection and report ids.
    /// </summary>
    private static async Task<(Guid Connection, Guid Report)> ReportAsync(ServiceHost service, string table)
    {
        var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
        // The single filter keeps rows whose tutar is at least the EnAz parameter, with 0 as the
        // query's default value.
        var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "public", table,
            ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"],
            [new { column = new { slot = 0, name = "tutar" }, @operator = ">=", valueKind = "parameter", value = "EnAz" }],
            [new { name = "EnAz", type = "integer" }], new { EnAz = 0 });
        // EnAz is a required number, rows are sorted by SiparisId, and the summary band sums Tutar
        // with format number2, which is the grand total the cases check in both the PDF and the
        // workbook.
        var xml = ReportSetup.Report("Kabul listesi", ReportSetup.Source(query),
            """<Parameters><Parameter name="EnAz" type="number" required="true" /></Parameters><Sort><Field source="sales" column="SiparisId" /></Sort>""" + ReportSetup.ExcelProfile,
            ReportSetup.Rows + """
                <Band id="summary" type="reportSummary" minHeight="8">
                  <Text id="label" x="0" y="0" width="80" height="6"><Value kind="literal">Genel Toplam</Value></Text>
                  <Text id="total" x="110" y="0" width="40" height="6" format="number2"><Value kind="aggregate" source="sales" column="Tutar" function="sum" /></Text>
                </Band>
                """);
        // The import answers with the draft, and its id is the report id that every acceptance
        // path below is built from.
        var draft = await service.PostJsonAsync($"/api/connections/{connection}/reports/import", new { xml });
        return (connection, draft.GetProperty("id").GetGuid());
    }

    /// <summary>
    /// The EnAz 0 case expects 3 rows and a 350.75 total, plus a piece of PDF text; the EnAz 100
    /// case expects 2 rows and 300.75. The property builds a new array on each read, but both PUTs
    /// send the same content.
    /// </summary>
    private static object[] Cases =>
    [
        new { id = All, name = "Tümü", parameters = new { EnAz = 0 }, rows = 3, pages = 1, grandTotal = 350.75m, pdfText = new[] { "Ayse" } },
        new { id = AboveHundred, name = "Yüz üstü", parameters = new { EnAz = 100 }, rows = 2, pages = 1, grandTotal = 300.75m },
    ];

    /// <summary>Cases saved, a first run approved as the reference, a passing run, then publishing.</summary>
    private static async Task<string> ApprovedAndPublishedAsync(ServiceHost service, Guid connection, Guid report, string code)
    {
        var path = $"/api/connections/{connection}/reports/{report}/acceptance";
        // A null revision asks to create the case set, so a second PUT with a null revision after
        // the first one succeeds must be refused with 409 rather than overwrite it.
        var saved = await service.JsonAsync(await service.Http.PutAsJsonAsync(path, new { revision = (Guid?)null, cases = Cases }));
        Assert.Equal(2, saved.GetProperty("cases").GetArrayLength());
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync(path, new { revision = (Guid?)null, cases = Cases })).StatusCode);

        // Without references the first run has no errors but cannot pass yet; approving it makes
        // its fingerprints the references.
        var first = (await service.PostJsonAsync(path + "/run", new { })).GetProperty("run");
        // Each case of the first run must have zero errors, no reference and not passed, because
        // nothing has been approved yet.
        Assert.All(first.GetProperty("cases").EnumerateArray(), item =>
            Assert.Equal((0, false, false), (item.GetProperty("errors").GetArrayLength(), item.GetProperty("hasReference").GetBoolean(), item.GetProperty("passed").GetBoolean())));
        // Approval names the run by id, so the next run compares against these fingerprints.
        await service.PostJsonAsync(path + "/approve", new { runId = first.GetProperty("id").GetGuid() });
        var passed = (await service.PostJsonAsync(path + "/run", new { })).GetProperty("run");
        // Only a run in which every case passed is expected to report itself approvable.
        Assert.True(passed.GetProperty("approvable").GetBoolean());
        Assert.All(passed.GetProperty("cases").EnumerateArray(), item => Assert.True(item.GetProperty("passed").GetBoolean()));

        var publication = await ReportSetup.PublishDraftAsync(service, connection, report, code);
        var version = publication.GetProperty("versions")[0];
        // The published version records the passing second run, not the approved first one, as its
        // acceptance run.
        Assert.Equal(passed.GetProperty("id").GetGuid(), version.GetProperty("acceptance").GetProperty("runId").GetGuid());
        return path;
    }

    [Fact]
    public async Task CasesPassThenAChangedRowFailsThemAndTheActiveVersionIsBound()
    {
        var table = await ReportSetup.PostgreSqlTableAsync("kabul");
        try
        {
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var (connection, report) = await ReportAsync(service, table);
            var path = await ApprovedAndPublishedAsync(service, connection, report, "kabul-listesi");
            // Binding the acceptance set to published version 1 answers 204.
            var bind = await service.Http.PostAsJsonAsync(path + "/bind-active", new { version = 1 });
            Assert.Equal(HttpStatusCode.NoContent, bind.StatusCode);
            // Binding a second time, to version 2, which this publication did not create, is
            // refused with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync(path + "/bind-active", new { version = 2 })).StatusCode);
            // The pilot overview must list this report with a baseline once it is published and
            // bound.
            Assert.True((await service.GetJsonAsync("/api/pilot/acceptance")).GetProperty("reports").EnumerateArray()
                .Single(item => item.GetProperty("id").GetGuid() == report).GetProperty("hasBaseline").GetBoolean());

            // Mehmet's amount changes in the database: both cases name the grand total they miss
            // and the page and sheet that differ from the reference.
            await ReportSetup.PostgreSqlAsync($"UPDATE public.{table} SET tutar = 250.25 WHERE siparis_id = 2");
            // Changing order 2's amount alters the grand total of both cases, since both the EnAz
            // 0 and EnAz 100 filters keep a row worth 250.25.
            var failed = await service.PostJsonAsync(path + "/run", new { });
            var run = failed.GetProperty("run");
            Assert.False(run.GetProperty("approvable").GetBoolean());
            foreach (var item in run.GetProperty("cases").EnumerateArray())
            {
                Assert.False(item.GetProperty("passed").GetBoolean());
                var errors = item.GetProperty("errors").EnumerateArray().Select(error => error.GetString()).ToArray();
                // Amounts in the messages use a comma decimal separator, so 350.75 is looked for
                // as "350,75".
                var expected = item.GetProperty("id").GetGuid() == All ? "350,75" : "300,75";
                Assert.Contains($"PDF genel toplamı beklenen {expected} değerini içermiyor.", errors);
                Assert.Contains($"Excel genel toplamı beklenen {expected} sayısal değerini içermiyor.", errors);
                // Only page 1 and the workbook part sheet1.xml may differ from the reference,
                // which pins the difference to the total rather than to layout.
                Assert.Equal([1], item.GetProperty("changedPages").EnumerateArray().Select(page => page.GetInt32()));
                Assert.Equal(["xl/worksheets/sheet1.xml"], item.GetProperty("changedExcel").EnumerateArray().Select(part => part.GetString()));
            }
            // The status view reads the failing run as current for this draft.
            var status = await service.GetJsonAsync(path);
            // The status view must read the failing run as current, so a later run replaces the
            // passing one there.
            Assert.Equal((true, run.GetProperty("id").GetGuid()), (status.GetProperty("current").GetBoolean(), status.GetProperty("run").GetProperty("id").GetGuid()));
        }
        finally
        {
            // The table name is put into the SQL as it is, and the drop runs even when an
            // assertion above fails.
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    [Fact]
    public async Task ScheduledCheckRunsInTheBackgroundIsListedExportedAndRetried()
    {
        var table = await ReportSetup.PostgreSqlTableAsync("kabul_plan");
        try
        {
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var (connection, report) = await ReportAsync(service, table);
            await ApprovedAndPublishedAsync(service, connection, report, "kabul-plani");
            // The row is changed before the schedule is set, so the scheduled check is bound to
            // find differences.
            await ReportSetup.PostgreSqlAsync($"UPDATE public.{table} SET tutar = 250.25 WHERE siparis_id = 2");

            // Daily at the next minute of Istanbul time; the background loop picks it up when due.
            if (DateTime.UtcNow.Second >= 55) await Task.Delay(TimeSpan.FromSeconds(6));
            var istanbul = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
            // The schedule time is written as Istanbul wall-clock time in HH:mm form, one minute
            // ahead of now.
            var time = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow.AddMinutes(1), istanbul).ToString("HH:mm");
            var schedule = await service.JsonAsync(await service.Http.PutAsJsonAsync($"/api/pilot/acceptance/{report}/schedule",
                new { frequency = "daily", weekday = (int?)null, time, enabled = true, revision = 0 }));
            // Saving with revision 0 leaves the schedule at revision 1, so repeating the same
            // request with revision 0 is a stale write and gets 409.
            Assert.Equal((time, 1L), (schedule.GetProperty("time").GetString(), schedule.GetProperty("revision").GetInt64()));
            Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync($"/api/pilot/acceptance/{report}/schedule",
                new { frequency = "daily", weekday = (int?)null, time, enabled = true, revision = 0 })).StatusCode);
            var due = schedule.GetProperty("nextAt").GetInt64();

            // The predicate picks the check that carries a numeric dueAt, and it must match the
            // schedule's nextAt, be attributed to "zamanlama" and end in the difference state.
            var scheduled = await CheckAsync(service, check => check.GetProperty("dueAt").ValueKind == JsonValueKind.Number);
            Assert.Equal((due, "zamanlama", "difference"), (scheduled.GetProperty("dueAt").GetInt64(),
                scheduled.GetProperty("actor").GetString(), scheduled.GetProperty("state").GetString()));
            Assert.Contains("PDF genel toplamı beklenen 350,75 değerini içermiyor.", scheduled.GetProperty("cases")[0].GetProperty("errors")
                .EnumerateArray().Select(error => error.GetString()));
            var list = await service.GetJsonAsync($"/api/pilot/acceptance?reportId={report}&state=difference");
            Assert.Equal(2, list.GetProperty("alerts").GetArrayLength());
            // Once the schedule has fired, its next run must lie after the due time just used.
            Assert.True(list.GetProperty("schedules")[0].GetProperty("nextAt").GetInt64() > due);
            var export = await service.Http.GetAsync($"/api/pilot/acceptance/export?reportId={report}&state=difference");
            Assert.Equal("rapor-kabul-gecmisi.json", export.Content.Headers.ContentDisposition?.FileName);
            var exported = JsonDocument.Parse(await export.Content.ReadAsStringAsync()).RootElement;
            // The export, filtered the same way as the list, must hold exactly one check: the
            // scheduled one.
            Assert.Equal(scheduled.GetProperty("id").GetGuid(), Assert.Single(exported.EnumerateArray()).GetProperty("id").GetGuid());

            // The amount is mended and the failed check retried: the new check records the one it
            // repeats and passes, and its alerts close.
            await ReportSetup.PostgreSqlAsync($"UPDATE public.{table} SET tutar = 200.25 WHERE siparis_id = 2");
            var retry = await service.JsonAsync(await service.Http.PostAsync(
                $"/api/pilot/acceptance/{report}/runs/{scheduled.GetProperty("id").GetGuid()}/retry", null));
            var retried = await CheckAsync(service, check => check.GetProperty("id").GetGuid() == retry.GetProperty("id").GetGuid());
            // The retry is a new check that passes and points back through retryOf to the failed
            // check.
            Assert.Equal(("passed", scheduled.GetProperty("id").GetGuid()), (retried.GetProperty("state").GetString(), retried.GetProperty("retryOf").GetGuid()));
            Assert.Equal(0, (await service.GetJsonAsync("/api/pilot/acceptance")).GetProperty("alerts").GetArrayLength());
            // Retrying a check that passed is refused with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsync(
                $"/api/pilot/acceptance/{report}/runs/{retried.GetProperty("id").GetGuid()}/retry", null)).StatusCode);
            var manual = await service.JsonAsync(await service.Http.PostAsync($"/api/pilot/acceptance/{report}/run", null));
            var checkedNow = await CheckAsync(service, check => check.GetProperty("id").GetGuid() == manual.GetProperty("id").GetGuid());
            // A check started by hand through the pilot run endpoint is attributed to "yerel"
            // instead of "zamanlama".
            Assert.Equal(("passed", "yerel"), (checkedNow.GetProperty("state").GetString(), checkedNow.GetProperty("actor").GetString()));
        }
        finally
        {
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }

    /// <summary>Waits for a finished check that matches.</summary>
    private static async Task<JsonElement> CheckAsync(ServiceHost service, Func<JsonElement, bool> match)
    {
        // The deadline is three minutes, and the delay runs in the loop's iterator, so it sits
        // between polls and not before the first one.
        for (var until = DateTime.UtcNow.AddMinutes(3); ; await Task.Delay(500))
        {
            var found = (await service.GetJsonAsync("/api/pilot/acceptance")).GetProperty("history").EnumerateArray()
                .Where(match).FirstOrDefault(check => check.GetProperty("state").GetString() is not ("queued" or "running"));
            if (found.ValueKind != JsonValueKind.Undefined) return found;
            // This assertion fails the test with its message once the deadline passes without a
            // finished match.
            Assert.True(DateTime.UtcNow < until, "Kabul denetimi zamanında bitmedi.");
        }
    }

    [Fact]
    public async Task WithoutALicenceRunsAreRefused()
    {
        // The service starts with OfficePilot:LicenseRequired set and no licence, so every guarded
        // endpoint should refuse.
        await using var service = await ServiceHost.StartAsync("--OfficePilot:LicenseRequired=true");
        // Five guarded endpoints are called with random ids: the acceptance runs, a retry, and the
        // report job endpoints. All responses are collected before any is checked.
        var responses = new[]
        {
            await service.Http.PostAsync($"/api/connections/{Guid.NewGuid()}/reports/{Guid.NewGuid()}/acceptance/run", null),
            await service.Http.PostAsync($"/api/pilot/acceptance/{Guid.NewGuid()}/run", null),
            await service.Http.PostAsync($"/api/pilot/acceptance/{Guid.NewGuid()}/runs/{Guid.NewGuid()}/retry", null),
            await service.Http.PostAsJsonAsync("/api/v1/reports/satis-ozeti/jobs", new { format = "pdf", report = new { siparisId = (int?)null } }),
            await service.Http.PostAsync($"/api/v1/reports/satis-ozeti/jobs/{Guid.NewGuid()}/retry", null),
        };
        foreach (var response in responses)
        {
            // With random ids, a 403 whose body mentions "lisans" shows the licence check answers
            // before any of these ids is looked up.
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("lisans", await response.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
