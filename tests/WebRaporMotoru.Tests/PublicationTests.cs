using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebRaporMotoru.Tests;

/// <summary>
/// Drafts, design import, publication and the ERP routes by report code, through the running
/// service, over a Siparişler table on the test PostgreSQL (ReportSetup).
/// </summary>
public class PublicationTests
{
    private static async Task<JsonElement> SendAsync(ServiceHost service, HttpMethod method, string path, object body)
    {
        using var message = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) };
        return await service.JsonAsync(await service.Http.SendAsync(message));
    }

    [Fact]
    public async Task DraftIsSavedReadUpdatedPublishedComparedAndAnEarlierVersionActivated()
    {
        var table = await ReportSetup.PostgreSqlTableAsync("taslak");
        try
        {
            await using var service = await ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);
            var connection = await ReportSetup.PostgreSqlConnectionAsync(service, "Rapor veritabanı");
            var query = await ReportSetup.QueryAsync(service, connection, "Siparisler", "public", table,
                ["SiparisId=siparis_id", "Musteri=musteri", "Tutar=tutar"]);
            var reports = $"/api/connections/{connection}/reports";
            // The designer holds the design as JSON; validating an import gives it that form.
            var document = JsonNode.Parse((await service.PostJsonAsync($"{reports}/import/validate", new
            {
                xml = ReportSetup.Report("PG siparişler", ReportSetup.Source(query), ReportSetup.ExcelProfile, ReportSetup.Rows),
            })).GetRawText())!;

            var created = await service.Http.PostAsJsonAsync(reports, new { document });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var saved = await service.JsonAsync(created);
            var id = saved.GetProperty("id").GetGuid();
            var listed = Assert.Single((await service.GetJsonAsync(reports)).EnumerateArray());
            Assert.Equal(id, listed.GetProperty("id").GetGuid());
            var read = await service.GetJsonAsync($"{reports}/{id}");
            Assert.Equal(("PG siparişler", saved.GetProperty("draftRevision").GetString()),
                (read.GetProperty("document").GetProperty("title").GetString(), read.GetProperty("draftRevision").GetString()));
            Assert.Contains($"savedQueryId=\"{query}\"", await service.Http.GetStringAsync($"{reports}/{id}/xml"));

            // An update needs the revision it was based on; the old one is refused after it.
            document["title"] = "PG sipariş listesi";
            var updated = await SendAsync(service, HttpMethod.Put, $"{reports}/{id}",
                new { document, draftRevision = saved.GetProperty("draftRevision").GetString() });
            Assert.NotEqual(saved.GetProperty("draftRevision").GetString(), updated.GetProperty("draftRevision").GetString());
            using (var stale = new HttpRequestMessage(HttpMethod.Put, $"{reports}/{id}")
                   { Content = JsonContent.Create(new { document, draftRevision = saved.GetProperty("draftRevision").GetString() }) })
                Assert.Equal(HttpStatusCode.Conflict, (await service.Http.SendAsync(stale)).StatusCode);

            var first = await service.PostJsonAsync($"{reports}/{id}/publication",
                new { code = "pg-siparisler", draftRevision = updated.GetProperty("draftRevision").GetString(), note = "İlk yayın" });
            Assert.Equal(("pg-siparisler", 1), (first.GetProperty("code").GetString(), first.GetProperty("activeVersion").GetInt32()));

            // A draft without the customer column: the comparison renders both and names what changed.
            var changed = document.DeepClone();
            changed["page"]!["bands"]![0]!["objects"]!.AsArray().RemoveAt(1);
            var comparison = await service.PostJsonAsync($"{reports}/{id}/publication/compare", new { document = changed });
            Assert.Equal(1, comparison.GetProperty("activeVersion").GetInt32());
            Assert.Equal([1], comparison.GetProperty("changedPages").EnumerateArray().Select(page => page.GetInt32()));
            Assert.Equal(3, comparison.GetProperty("draft").GetProperty("rowCount").GetInt32());
            var design = await service.PostJsonAsync($"{reports}/{id}/publication/compare-design", new { document = changed, version = 1 });
            var removed = Assert.Single(design.GetProperty("items").EnumerateArray());
            Assert.Equal(("customer", "removed"), (removed.GetProperty("id").GetString(), removed.GetProperty("status").GetString()));

            var draft = await SendAsync(service, HttpMethod.Put, $"{reports}/{id}",
                new { document = changed, draftRevision = updated.GetProperty("draftRevision").GetString() });
            var second = await service.PostJsonAsync($"{reports}/{id}/publication",
                new { code = "pg-siparisler", draftRevision = draft.GetProperty("draftRevision").GetString() });
            Assert.Equal(2, second.GetProperty("activeVersion").GetInt32());
            Assert.Equal([2, 1], second.GetProperty("versions").EnumerateArray().Select(version => version.GetProperty("number").GetInt32()));

            var activated = await service.PostJsonAsync($"{reports}/{id}/publication/activate", new { version = 1 });
            Assert.Equal(1, activated.GetProperty("activeVersion").GetInt32());
            Assert.Equal(1, (await service.GetJsonAsync("/api/v1/reports/pg-siparisler/parameters")).GetProperty("version").GetInt32());
        }
        finally
        {
            await ReportSetup.PostgreSqlAsync($"DROP TABLE IF EXISTS public.{table}");
        }
    }
}
