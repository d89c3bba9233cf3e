using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace WebRaporMotoru.Tests;

/// <summary>
/// Signed report packages between two data directories, signing-key trust, and chain batches with
/// their PDF + Excel + Word acceptance.
/// </summary>
public class PackageTests
{
    /// <summary>An RSA key pair written as PKCS#8 PEM; its id is the SHA-256 of the public key.</summary>
    private sealed record SigningKey(string PrivateKeyPath, string Id, string PublicPem)
    {
        public static SigningKey Create()
        {
            using var rsa = RSA.Create(2048);
            var path = Path.Combine(ServiceHost.NewDirectory(), "imza.pem");
            File.WriteAllText(path, rsa.ExportPkcs8PrivateKeyPem());
            return new(path, Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo())), rsa.ExportSubjectPublicKeyInfoPem());
        }

        /// <summary>A directory holding this key as &lt;keyid&gt;.pem, as ReportPackages:TrustedKeysDirectory reads it.</summary>
        public string TrustedDirectory()
        {
            var directory = ServiceHost.NewDirectory();
            File.WriteAllText(Path.Combine(directory, Id + ".pem"), PublicPem);
            return directory;
        }
    }

    private const string Summary = """
        <Band id="summary" type="reportSummary" minHeight="8">
          <Text id="total" x="110" y="0" width="40" height="6" format="number2"><Value kind="aggregate" source="sales" column="Tutar" function="sum" /></Text>
        </Band>
        """;

    private static string Reports(Guid connection) => $"/api/connections/{connection}/reports";

    private static string SharedSource(Guid query, Guid dataset) => $"""
        <Query id="sales" savedQueryId="{query}" label="Siparişler">
          <Column name="SiparisId" type="number" />
          <Column name="Musteri" type="text" />
          <Column name="Tutar" type="number" defaultFormat="number2" />
          <SharedDataset id="{dataset}" version="1"><Field name="SiparisId" key="SiparisNo" /><Field name="Musteri" key="Musteri" /><Field name="Tutar" key="Tutar" /></SharedDataset>
        </Query>
        """;

    /// <summary>
    /// A file connection with a saved query, a dictionary and a shared dataset over it, and two
    /// published reports: one reads the shared dataset, one the query itself.
    /// </summary>
    private static async Task<(Guid Connection, Guid[] Reports)> PublishedReportsAsync(ServiceHost service)
    {
        var connection = await ReportSetup.FileConnectionAsync(service, "Siparisler", ReportSetup.Orders);
        var query = await ReportSetup.QueryAsync(service, connection, "Siparişler", "main", "Veri", ["SiparisId", "Musteri", "Tutar"]);
        var datasets = $"/api/connections/{connection}/datasets";
        await service.JsonAsync(await service.Http.PutAsJsonAsync($"{datasets}/dictionary", new
        {
            expectedVersion = 0,
            fields = new object[]
            {
                new { key = "SiparisNo", label = "Sipariş No", type = "Number", format = "Number0" },
                new { key = "Musteri", label = "Müşteri", type = "Text" },
                new { key = "Tutar", label = "Tutar", type = "Number", format = "Number2" },
            },
        }));
        var dataset = (await service.PostJsonAsync(datasets, new
        {
            expectedVersion = 0, name = "Siparişler", queryId = query, queryVersion = 1, dictionaryVersion = 1,
            columns = new Dictionary<string, string> { ["SiparisNo"] = "SiparisId", ["Musteri"] = "Musteri", ["Tutar"] = "Tutar" },
        })).GetProperty("definition").GetProperty("id").GetGuid();
        var shared = await ReportSetup.PublishAsync(service, connection, "siparis-listesi",
            ReportSetup.Report("Sipariş listesi", SharedSource(query, dataset), ReportSetup.ExcelProfile, ReportSetup.Rows + Summary));
        var plain = await ReportSetup.PublishAsync(service, connection, "musteri-listesi",
            ReportSetup.Report("Müşteri listesi", ReportSetup.Source(query), "", ReportSetup.Rows));
        return (connection, [shared, plain]);
    }

    private static async Task<byte[]> ExportAsync(ServiceHost service, Guid connection, Guid[] reports)
    {
        var response = await service.Http.PostAsJsonAsync($"{Reports(connection)}/package/export",
            new { reportIds = reports, published = true, includeQueries = true });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static Task<HttpResponseMessage> PackageAsync(ServiceHost service, Guid connection, string action, byte[] package, object? options = null)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(package), "package", "rapor-paketi.zip" } };
        if (options is not null) form.Add(new StringContent(JsonSerializer.Serialize(options, JsonSerializerOptions.Web)), "options");
        return service.Http.PostAsync($"{Reports(connection)}/package/{action}", form);
    }

    private static JsonElement[] Items(JsonElement array) => [.. array.EnumerateArray()];

    [Fact]
    public async Task TwoPublishedReportsExportInspectValidateAndImportIntoASecondDirectoryAsABatchThatPublishesAndRollsBack()
    {
        var key = SigningKey.Create();
        byte[] package;
        await using (var source = await ServiceHost.StartAsync($"--ReportPackages:SigningKeyPath={key.PrivateKeyPath}"))
        {
            var (connection, reports) = await PublishedReportsAsync(source);
            package = await ExportAsync(source, connection, reports);
            using (var zip = new ZipArchive(new MemoryStream(package)))
                Assert.Equal(["imza.json", "manifest.json", "reports/1.rapor.xml", "reports/2.rapor.xml", "veri-setleri.json"],
                    zip.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
            var exported = Items(await source.GetJsonAsync("/api/pilot/report-package-history")).Single();
            Assert.Equal(("export", 200, key.Id), (exported.GetProperty("action").GetString(), exported.GetProperty("status").GetInt32(),
                exported.GetProperty("keyId").GetString()));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), exported.GetProperty("packageHash").GetString());
        }

        await using var target = await ServiceHost.StartAsync($"--ReportPackages:TrustedKeysDirectory={key.TrustedDirectory()}");
        var connectionB = await ReportSetup.FileConnectionAsync(target, "Siparisler", ReportSetup.Orders);
        var inspected = await target.JsonAsync(await PackageAsync(target, connectionB, "inspect", package));
        Assert.Equal(key.Id, inspected.GetProperty("signedBy").GetString());
        Assert.Equal(["Sipariş listesi", "Müşteri listesi"], Items(inspected.GetProperty("reports")).Select(item => item.GetProperty("title").GetString()));
        var query = Items(inspected.GetProperty("queries")).Single();
        Assert.Equal("Siparişler", query.GetProperty("name").GetString());

        // Validate plans the query and the dictionary and dataset versions to create.
        var options = new Dictionary<string, object?>
        {
            ["titles"] = new[] { "Sipariş listesi", "Müşteri listesi" },
            ["queries"] = new Dictionary<string, object> { [query.GetProperty("id").GetString()!] = new { newName = "Siparişler" } },
        };
        var validated = await target.JsonAsync(await PackageAsync(target, connectionB, "validate", package, options));
        Assert.Equal((2, 0, 1), (validated.GetProperty("reports").GetInt32(), validated.GetProperty("updates").GetInt32(), validated.GetProperty("savedQueries").GetInt32()));
        var plan = validated.GetProperty("chignoreMoves");
        Assert.Equal((1, true), (plan.GetProperty("dictionaryVersions")[0].GetProperty("targetVersion").GetInt32(), plan.GetProperty("dictionaryVersions")[0].GetProperty("added").GetBoolean()));
        var datasetMove = Items(plan.GetProperty("datasetVersions")).Single();
        Assert.Equal(("Siparişler", 1, true), (datasetMove.GetProperty("name").GetString(), datasetMove.GetProperty("targetVersion").GetInt32(), datasetMove.GetProperty("added").GetBoolean()));
        options["preview"] = validated.GetProperty("preview").GetString();

        var imported = await target.JsonAsync(await PackageAsync(target, connectionB, "import", package, options));
        var ids = Items(imported.GetProperty("reports")).Select(item => item.GetProperty("id").GetGuid()).ToArray();
        Assert.Equal(JsonValueKind.Null, imported.GetProperty("batchId").ValueKind);
        Assert.Single((await target.GetJsonAsync($"/api/connections/{connectionB}/queries")).EnumerateArray());
        await ReportSetup.PublishDraftAsync(target, connectionB, ids[0], "siparis-listesi");
        await ReportSetup.PublishDraftAsync(target, connectionB, ids[1], "musteri-listesi");

        // The same package imported again over the published reports becomes a batch; its query and
        // dataset are reused.
        options["updates"] = await Task.WhenAll(ids.Select(async id => (object)new
        {
            reportId = id,
            draftRevision = (await target.GetJsonAsync($"{Reports(connectionB)}/{id}")).GetProperty("draftRevision").GetString(),
        }));
        options.Remove("preview");
        validated = await target.JsonAsync(await PackageAsync(target, connectionB, "validate", package, options));
        Assert.Equal((2, 0), (validated.GetProperty("updates").GetInt32(), validated.GetProperty("savedQueries").GetInt32()));
        Assert.False(validated.GetProperty("chignoreMoves").GetProperty("datasetVersions")[0].GetProperty("added").GetBoolean());
        options["preview"] = validated.GetProperty("preview").GetString();
        var batchId = (await target.JsonAsync(await PackageAsync(target, connectionB, "import", package, options))).GetProperty("batchId").GetGuid();

        // A member that binds a shared dataset publishes only with passed acceptance cases for
        // its imported draft: a first run approved as the reference, then a passing run.
        var acceptance = $"{Reports(connectionB)}/{ids[0]}/acceptance";
        await target.JsonAsync(await target.Http.PutAsJsonAsync(acceptance, new
        {
            revision = (Guid?)null,
            cases = new[] { new { id = Guid.NewGuid(), name = "Tümü", parameters = new { }, rows = 3, pages = 1, grandTotal = 350.75m } },
        }));
        var first = (await target.PostJsonAsync(acceptance + "/run", new { })).GetProperty("run");
        await target.PostJsonAsync(acceptance + "/approve", new { runId = first.GetProperty("id").GetGuid() });
        Assert.True((await target.PostJsonAsync(acceptance + "/run", new { })).GetProperty("run").GetProperty("approvable").GetBoolean());

        var batches = $"{Reports(connectionB)}/package/batches";
        var batch = Items(await target.GetJsonAsync(batches)).Single();
        Assert.Equal((batchId, key.Id), (batch.GetProperty("id").GetGuid(), batch.GetProperty("signingKeyId").GetString()));
        Assert.Equal([1, 1], Items(batch.GetProperty("reports")).Select(member => member.GetProperty("fromVersion").GetInt32()));
        var published = await target.PostJsonAsync($"{batches}/{batchId}/publish", new { });
        Assert.Equal([2, 2], Items(published.GetProperty("reports")).Select(member => member.GetProperty("toVersion").GetInt32()));
        foreach (var id in ids)
            Assert.Equal(2, (await target.GetJsonAsync($"{Reports(connectionB)}/{id}/publication")).GetProperty("activeVersion").GetInt32());
        var rolledBack = await target.PostJsonAsync($"{batches}/{batchId}/rollback", new { });
        Assert.NotEqual(JsonValueKind.Null, rolledBack.GetProperty("rolledBackAt").ValueKind);
        foreach (var id in ids)
            Assert.Equal(1, (await target.GetJsonAsync($"{Reports(connectionB)}/{id}/publication")).GetProperty("activeVersion").GetInt32());

        // History, newest first, and the distribution report of this package.
        var history = Items(await target.GetJsonAsync("/api/pilot/report-package-history"));
        Assert.Equal(["rollback", "publish", "import", "validate", "import", "validate", "inspect"],
            history.Select(item => item.GetProperty("action").GetString()));
        Assert.All(history, item => Assert.Equal(key.Id, item.GetProperty("keyId").GetString()));
        Assert.Equal([2, 2], Items(history[1].GetProperty("reports")).Select(report => report.GetProperty("activeVersion").GetInt32()));
        var distribution = await target.GetJsonAsync($"/api/pilot/report-package-distribution?packageHash={Convert.ToHexString(SHA256.HashData(package))}");
        Assert.Equal("Siparisler", Items(distribution.GetProperty("connections")).Single().GetProperty("name").GetString());
        Assert.Equal(7, distribution.GetProperty("events").GetArrayLength());
    }

    [Fact]
    public async Task PackagesSignedByAnUntrustedOrRevokedKeyAreRefusedAndKeysAreTrustedListedAndRevoked()
    {
        var key = SigningKey.Create();
        var configured = SigningKey.Create();
        byte[] package;
        await using (var source = await ServiceHost.StartAsync($"--ReportPackages:SigningKeyPath={key.PrivateKeyPath}"))
        {
            var (connection, reports) = await PublishedReportsAsync(source);
            package = await ExportAsync(source, connection, reports);
        }
        // The target trusts only another, configured key.
        await using var target = await ServiceHost.StartAsync($"--ReportPackages:TrustedKeysDirectory={configured.TrustedDirectory()}");
        var connectionB = await ReportSetup.FileConnectionAsync(target, "Siparisler", ReportSetup.Orders);
        const string keys = "/api/pilot/report-package-keys";
        var listed = Items(await target.GetJsonAsync(keys)).Single();
        Assert.Equal((configured.Id, "configuration"), (listed.GetProperty("keyId").GetString(), listed.GetProperty("source").GetString()));

        var untrusted = await PackageAsync(target, connectionB, "inspect", package);
        Assert.Equal(HttpStatusCode.BadRequest, untrusted.StatusCode);
        Assert.Contains("imzası geçersiz", await untrusted.Content.ReadAsStringAsync());

        // A public key that does not match the given id is refused; the right one is trusted once.
        Assert.Equal(HttpStatusCode.BadRequest, (await target.Http.PostAsJsonAsync(keys, new { keyId = configured.Id, publicKey = key.PublicPem })).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await target.Http.PostAsJsonAsync(keys, new { keyId = key.Id.ToLowerInvariant(), publicKey = key.PublicPem })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsJsonAsync(keys, new { keyId = key.Id, publicKey = key.PublicPem })).StatusCode);
        Assert.Equal(key.Id, (await target.JsonAsync(await PackageAsync(target, connectionB, "inspect", package))).GetProperty("signedBy").GetString());

        // Revoked, the managed key and the configured key are both listed as revoked, and the
        // package is refused again; a revoked key cannot be trusted again.
        Assert.Equal(key.Id, (await target.PostJsonAsync($"{keys}/{key.Id}/revoke", new { })).GetProperty("keyId").GetString());
        await target.PostJsonAsync($"{keys}/{configured.Id}/revoke", new { });
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsync($"{keys}/{key.Id}/revoke", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await target.Http.PostAsync($"{keys}/{new string('A', 64)}/revoke", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsJsonAsync(keys, new { keyId = key.Id, publicKey = key.PublicPem })).StatusCode);
        var revoked = Items(await target.GetJsonAsync(keys));
        Assert.Equal(new[] { key.Id, configured.Id }.Order(StringComparer.Ordinal).Select(id => (id, id == key.Id ? "managed" : "configuration")),
            revoked.Select(item => (item.GetProperty("keyId").GetString()!, item.GetProperty("source").GetString()!)));
        Assert.All(revoked, item => Assert.NotEqual(JsonValueKind.Null, item.GetProperty("revokedAt").ValueKind));
        foreach (var action in new[] { "inspect", "import" })
        {
            var refused = await PackageAsync(target, connectionB, action, package, new { titles = new[] { "A", "B" }, queries = new { } });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("iptal edilmiş", await refused.Content.ReadAsStringAsync());
        }
        Assert.Empty((await target.GetJsonAsync($"/api/connections/{connectionB}/reports")).EnumerateArray());

        var history = Items(await target.GetJsonAsync("/api/pilot/report-package-history"));
        Assert.Equal([("import", 400, "revoked-key"), ("inspect", 400, "revoked-key"), ("trust-key", 409, "revoked-key"), ("revoke-key", 404, "unknown-key"),
                ("revoke-key", 409, "revoked-key"), ("revoke-key", 200, null), ("revoke-key", 200, null), ("inspect", 200, null), ("trust-key", 409, "already-trusted"),
                ("trust-key", 201, null), ("trust-key", 400, "key-mismatch"), ("inspect", 400, "invalid-signature")],
            history.Select(item => (item.GetProperty("action").GetString()!, item.GetProperty("status").GetInt32(), item.GetProperty("reason").GetString())));
    }
}
