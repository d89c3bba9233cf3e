/*
 * Integration tests that drive the report service over HTTP with separately started hosts. The
 * exporting host is given a private signing key and turns published reports into a signed zip; the
 * receiving host is given a directory of trusted public keys and inspects, validates and imports
 * that zip. The call order is fixed: validate returns a preview token that the following import
 * must carry, imports become drafts or a batch, and acceptance runs are approved before a batch
 * publishes. The package history and distribution endpoints are read last to check which actions
 * were recorded and in what order. Other tests trust and revoke keys through the keys endpoint,
 * and link three reports into a chain that is batched, accepted, exported and rebuilt.
 */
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
    /// <summary>
    /// An RSA key pair written as PKCS#8 PEM in a directory of its own; its id is the SHA-256 of
    /// the public key. The directory goes on Dispose.
    /// </summary>
    private sealed record SigningKey(string Directory, string Id, string PublicPem) : IDisposable
    {
        /// <summary>
        /// Create writes the private key to this fixed name inside the key's own directory, and the
        /// tests pass this path to the exporting host as ReportPackages:SigningKeyPath.
        /// </summary>
        public string PrivateKeyPath => Path.Combine(Directory, "imza.pem");

        /// <summary>
        /// The id is Convert.ToHexString over SHA-256 of the DER SubjectPublicKeyInfo, so it is 64
        /// uppercase hex characters; the trust tests rely on this when they send it lowercased.
        /// </summary>
        public static SigningKey Create()
        {
            // The RSA object is disposed when Create returns; afterwards the key exists only as
            // the two PEM texts, the public one on the record and the private one on disk.
            using var rsa = RSA.Create(2048);
            var key = new SigningKey(ServiceHost.NewDirectory(), Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo())), rsa.ExportSubjectPublicKeyInfoPem());
            // The record is built before this write so that PrivateKeyPath already resolves
            // against the fresh directory.
            File.WriteAllText(key.PrivateKeyPath, rsa.ExportPkcs8PrivateKeyPem());
            return key;
        }

        /// <summary>A directory holding this key as &lt;keyid&gt;.pem, as ReportPackages:TrustedKeysDirectory reads it.</summary>
        public string TrustedDirectory()
        {
            // The trusted directory is nested inside the key's directory, so Dispose removes it
            // too. CreateDirectory does not fail if the folder exists, and a second call simply
            // rewrites the same file.
            var directory = System.IO.Directory.CreateDirectory(Path.Combine(Directory, "guvenilen")).FullName;
            // The file name is the uppercase id plus .pem and holds only the public key, so the
            // receiving host can check signatures but never sign.
            File.WriteAllText(Path.Combine(directory, Id + ".pem"), PublicPem);
            return directory;
        }

        /// <summary>
        /// The recursive delete removes the private key and any trusted directory. Each test
        /// declares its key before the hosts, so both hosts are disposed before this runs.
        /// </summary>
        public void Dispose() => System.IO.Directory.Delete(Directory, true);
    }

    /// <summary>
    /// The summary band sums Tutar over source sales and formats it as number2. Only the
    /// shared-dataset report gets it, so the two exported reports differ in layout.
    /// </summary>
    private const string Summary = """
        <Band id="summary" type="reportSummary" minHeight="8">
          <Text id="total" x="110" y="0" width="40" height="6" format="number2"><Value kind="aggregate" source="sales" column="Tutar" function="sum" /></Text>
        </Band>
        """;

    /// <summary>
    /// Route prefix for the reports of one connection. Connection ids differ between the two hosts,
    /// so each host's own id must be used.
    /// </summary>
    private static string Reports(Guid connection) => $"/api/connections/{connection}/reports";

    /// <summary>
    /// The Field elements map each report column to a dictionary key; for example SiparisId maps to
    /// SiparisNo, which is the key PublishedReportsAsync defines in the dictionary and maps back to
    /// SiparisId in the dataset.
    /// </summary>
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
        // The connection name and data are repeated on the receiving host, so the imported reports
        // can run against an equivalent source there.
        var connection = await ReportSetup.FileConnectionAsync(service, "Siparisler", ReportSetup.Orders);
        var query = await ReportSetup.QueryAsync(service, connection, "Siparişler", "main", "Veri", ["SiparisId", "Musteri", "Tutar"]);
        var datasets = $"/api/connections/{connection}/datasets";
        // The put sends expectedVersion 0, and the dataset below names dictionaryVersion 1 and
        // queryVersion 1. This helper therefore only works on a connection where the dictionary
        // and the query are written for the first time.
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
        // The columns map goes from dictionary key to query column. The new dataset id is read
        // from definition.id and placed in the report's SharedDataset element.
        var dataset = (await service.PostJsonAsync(datasets, new
        {
            expectedVersion = 0, name = "Siparişler", queryId = query, queryVersion = 1, dictionaryVersion = 1,
            columns = new Dictionary<string, string> { ["SiparisNo"] = "SiparisId", ["Musteri"] = "Musteri", ["Tutar"] = "Tutar" },
        })).GetProperty("definition").GetProperty("id").GetGuid();
        // The shared report is published first and gets the Excel profile and the summary band, so
        // it becomes reports/1 in the package and the first title on inspection.
        var shared = await ReportSetup.PublishAsync(service, connection, "siparis-listesi",
            ReportSetup.Report("Sipariş listesi", SharedSource(query, dataset), ReportSetup.ExcelProfile, ReportSetup.Rows + Summary));
        // The plain report reads the saved query directly through ReportSetup.Source and passes an
        // empty profile string instead of the Excel profile.
        var plain = await ReportSetup.PublishAsync(service, connection, "musteri-listesi",
            ReportSetup.Report("Müşteri listesi", ReportSetup.Source(query), "", ReportSetup.Rows));
        // The order of this array is the export order, and the tests later compare titles and
        // import results by position.
        return (connection, [shared, plain]);
    }

    /// <summary>
    /// Exports the published versions together with their saved queries. The body text becomes the
    /// assertion message on failure, and the raw bytes are returned so tests can hash them and
    /// compare the hash with packageHash in the history.
    /// </summary>
    private static async Task<byte[]> ExportAsync(ServiceHost service, Guid connection, Guid[] reports)
    {
        var response = await service.Http.PostAsJsonAsync($"{Reports(connection)}/package/export",
            new { reportIds = reports, published = true, includeQueries = true });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Posts the zip as a multipart file part named package. Options, if given, are serialized with
    /// the Web defaults, which use camelCase names, into a second part named options. The raw
    /// response is returned so callers can check refusal codes themselves.
    /// </summary>
    private static Task<HttpResponseMessage> PackageAsync(ServiceHost service, Guid connection, string action, byte[] package, object? options = null)
    {
        // A file name is supplied so the zip travels as a file upload rather than a plain form
        // value.
        var form = new MultipartFormDataContent { { new ByteArrayContent(package), "package", "rapor-paketi.zip" } };
        // When options is null the options part is left out, which is how the inspect calls are
        // made.
        if (options is not null) form.Add(new StringContent(JsonSerializer.Serialize(options, JsonSerializerOptions.Web)), "options");
        return service.Http.PostAsync($"{Reports(connection)}/package/{action}", form);
    }

    /// <summary>
    /// Copies a JSON array into a C# array for indexing and LINQ; EnumerateArray throws if the
    /// element is not an array.
    /// </summary>
    private static JsonElement[] Items(JsonElement array) => [.. array.EnumerateArray()];

    /// <summary>
    /// Follows one signed package through export, inspect, validate and import, then imports it
    /// again over the published copies as a batch that is accepted, published and rolled back.
    /// </summary>
    [Fact]
    public async Task TwoPublishedReportsExportInspectValidateAndImportIntoASecondDirectoryAsABatchThatPublishesAndRollsBack()
    {
        // The key outlives both hosts, so the source can sign with it and the target can read its
        // trusted copy.
        using var key = SigningKey.Create();
        byte[] package;
        // The source host sits in its own block and is disposed before the target starts; only the
        // package bytes cross between them.
        await using (var source = await ServiceHost.StartAsync($"--ReportPackages:SigningKeyPath={key.PrivateKeyPath}"))
        {
            var (connection, reports) = await PublishedReportsAsync(source);
            package = await ExportAsync(source, connection, reports);
            // The entry names are sorted ordinally before comparison, so the zip's internal order
            // does not matter; the list must contain exactly these five names.
            using (var zip = new ZipArchive(new MemoryStream(package)))
                Assert.Equal(["imza.json", "manifest.json", "reports/1.rapor.xml", "reports/2.rapor.xml", "veri-setleri.json"],
                    zip.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
            // Single requires that the export recorded exactly one event on the source host.
            var exported = Items(await source.GetJsonAsync("/api/pilot/report-package-history")).Single();
            Assert.Equal(("export", 200, key.Id), (exported.GetProperty("action").GetString(), exported.GetProperty("status").GetInt32(),
                exported.GetProperty("keyId").GetString()));
            // The recorded hash must equal the uppercase hex SHA-256 of the exact bytes returned
            // by the export.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), exported.GetProperty("packageHash").GetString());
        }

        // The target trusts only this key's public PEM, so inspection succeeds only because the
        // package was signed with its private half.
        await using var target = await ServiceHost.StartAsync($"--ReportPackages:TrustedKeysDirectory={key.TrustedDirectory()}");
        var connectionB = await ReportSetup.FileConnectionAsync(target, "Siparisler", ReportSetup.Orders);
        // Inspection takes no options and reports the signer and the package's contents.
        var inspected = await target.JsonAsync(await PackageAsync(target, connectionB, "inspect", package));
        Assert.Equal(key.Id, inspected.GetProperty("signedBy").GetString());
        Assert.Equal(["Sipariş listesi", "Müşteri listesi"], Items(inspected.GetProperty("reports")).Select(item => item.GetProperty("title").GetString()));
        // Both reports use the same saved query, so the package holds exactly one.
        var query = Items(inspected.GetProperty("queries")).Single();
        Assert.Equal("Siparişler", query.GetProperty("name").GetString());

        // Validate plans the query and the dictionary and dataset versions to create.
        var options = new Dictionary<string, object?>
        {
            ["titles"] = new[] { "Sipariş listesi", "Müşteri listesi" },
            ["queries"] = new Dictionary<string, object> { [query.GetProperty("id").GetString()!] = new { newName = "Siparişler" } },
        };
        // Expected counts are 2 reports, 0 updates and 1 saved query to create, because the target
        // connection is empty.
        var validated = await target.JsonAsync(await PackageAsync(target, connectionB, "validate", package, options));
        Assert.Equal((2, 0, 1), (validated.GetProperty("reports").GetInt32(), validated.GetProperty("updates").GetInt32(), validated.GetProperty("savedQueries").GetInt32()));
        // The plan property name is used as the service returns it. Its first dictionary entry
        // must target version 1 with added true, because the target has no dictionary yet.
        var plan = validated.GetProperty("chignoreMoves");
        Assert.Equal((1, true), (plan.GetProperty("dictionaryVersions")[0].GetProperty("targetVersion").GetInt32(), plan.GetProperty("dictionaryVersions")[0].GetProperty("added").GetBoolean()));
        var datasetMove = Items(plan.GetProperty("datasetVersions")).Single();
        Assert.Equal(("Siparişler", 1, true), (datasetMove.GetProperty("name").GetString(), datasetMove.GetProperty("targetVersion").GetInt32(), datasetMove.GetProperty("added").GetBoolean()));
        // The preview token from validate is placed in the options, so the import below runs the
        // plan that was just validated.
        options["preview"] = validated.GetProperty("preview").GetString();

        var imported = await target.JsonAsync(await PackageAsync(target, connectionB, "import", package, options));
        var ids = Items(imported.GetProperty("reports")).Select(item => item.GetProperty("id").GetGuid()).ToArray();
        // A first import creates new reports, and batchId is null for it.
        Assert.Equal(JsonValueKind.Null, imported.GetProperty("batchId").ValueKind);
        // Exactly one saved query exists on the target after import, the one the validate plan
        // counted.
        Assert.Single((await target.GetJsonAsync($"/api/connections/{connectionB}/queries")).EnumerateArray());
        // Imported reports arrive as drafts, and publishing each under its code gives both an
        // active version of 1.
        await ReportSetup.PublishDraftAsync(target, connectionB, ids[0], "siparis-listesi");
        await ReportSetup.PublishDraftAsync(target, connectionB, ids[1], "musteri-listesi");

        // The same package imported again over the published reports becomes a batch; its query and
        // dataset are reused.
        options["updates"] = await Task.WhenAll(ids.Select(async id => (object)new
        {
            // Each update names the report it replaces and that report's current draftRevision,
            // which the service can use to detect a draft that changed in the meantime.
            reportId = id,
            draftRevision = (await target.GetJsonAsync($"{Reports(connectionB)}/{id}")).GetProperty("draftRevision").GetString(),
        }));
        // The old preview token belonged to options without updates, so it is removed and a fresh
        // validate issues a new one.
        options.Remove("preview");
        validated = await target.JsonAsync(await PackageAsync(target, connectionB, "validate", package, options));
        // Now 2 updates and 0 saved queries: the existing query is reused rather than created
        // again.
        Assert.Equal((2, 0), (validated.GetProperty("updates").GetInt32(), validated.GetProperty("savedQueries").GetInt32()));
        // The dataset version is not added again on the target, which matches the reuse described
        // above.
        Assert.False(validated.GetProperty("chignoreMoves").GetProperty("datasetVersions")[0].GetProperty("added").GetBoolean());
        options["preview"] = validated.GetProperty("preview").GetString();
        // An import that updates published reports returns a batch id instead of null.
        var batchId = (await target.JsonAsync(await PackageAsync(target, connectionB, "import", package, options))).GetProperty("batchId").GetGuid();

        // A member that binds a shared dataset publishes only with passed acceptance cases for
        // its imported draft: a first run approved as the reference, then a passing run.
        var acceptance = $"{Reports(connectionB)}/{ids[0]}/acceptance";
        // The first save of acceptance cases sends a null revision. The one case expects 3 rows, 1
        // page and a grand total of 350.75 for the report with no parameters.
        await target.JsonAsync(await target.Http.PutAsJsonAsync(acceptance, new
        {
            revision = (Guid?)null,
            cases = new[] { new { id = Guid.NewGuid(), name = "Tümü", parameters = new { }, rows = 3, pages = 1, grandTotal = 350.75m } },
        }));
        // The first run has no approved reference yet; approving it makes its results the
        // reference.
        var first = (await target.PostJsonAsync(acceptance + "/run", new { })).GetProperty("run");
        await target.PostJsonAsync(acceptance + "/approve", new { runId = first.GetProperty("id").GetGuid() });
        // The second run is compared against that reference and must come back approvable.
        Assert.True((await target.PostJsonAsync(acceptance + "/run", new { })).GetProperty("run").GetProperty("approvable").GetBoolean());

        var batches = $"{Reports(connectionB)}/package/batches";
        // The batch list must hold exactly this batch, signed by the same key id.
        var batch = Items(await target.GetJsonAsync(batches)).Single();
        Assert.Equal((batchId, key.Id), (batch.GetProperty("id").GetGuid(), batch.GetProperty("signingKeyId").GetString()));
        // Both members start from active version 1, the versions published after the first import.
        Assert.Equal([1, 1], Items(batch.GetProperty("reports")).Select(member => member.GetProperty("fromVersion").GetInt32()));
        // Before publishing, a member's inputs read and its draft compares with its active version.
        Assert.Empty((await target.GetJsonAsync($"{batches}/{batchId}/reports/{ids[1]}/inputs")).EnumerateArray());
        // Comparing the plain report's draft with its active version under empty parameters gives
        // active version 1 and no changed pages or rows.
        var compared = await target.PostJsonAsync($"{batches}/{batchId}/reports/{ids[1]}/compare", new { parameters = new { } });
        Assert.Equal((1, 0, 0), (compared.GetProperty("activeVersion").GetInt32(), compared.GetProperty("changedPages").GetArrayLength(), compared.GetProperty("changedRows").GetInt32()));
        // Publishing the batch moves both members to version 2 together.
        var published = await target.PostJsonAsync($"{batches}/{batchId}/publish", new { });
        Assert.Equal([2, 2], Items(published.GetProperty("reports")).Select(member => member.GetProperty("toVersion").GetInt32()));
        foreach (var id in ids)
            Assert.Equal(2, (await target.GetJsonAsync($"{Reports(connectionB)}/{id}/publication")).GetProperty("activeVersion").GetInt32());
        // Rollback sets rolledBackAt and returns both reports to active version 1.
        var rolledBack = await target.PostJsonAsync($"{batches}/{batchId}/rollback", new { });
        Assert.NotEqual(JsonValueKind.Null, rolledBack.GetProperty("rolledBackAt").ValueKind);
        foreach (var id in ids)
            Assert.Equal(1, (await target.GetJsonAsync($"{Reports(connectionB)}/{id}/publication")).GetProperty("activeVersion").GetInt32());

        // History, newest first, and the distribution report of this package.
        var history = Items(await target.GetJsonAsync("/api/pilot/report-package-history"));
        // Seven events, oldest last: one inspect, two rounds of validate and import, then publish
        // and rollback.
        Assert.Equal(["rollback", "publish", "import", "validate", "import", "validate", "inspect"],
            history.Select(item => item.GetProperty("action").GetString()));
        // Every event on the target carries the signing key id, including the batch publish and
        // rollback.
        Assert.All(history, item => Assert.Equal(key.Id, item.GetProperty("keyId").GetString()));
        // history[1] is the publish event, and its report entries record active version 2 for both
        // members.
        Assert.Equal([2, 2], Items(history[1].GetProperty("reports")).Select(report => report.GetProperty("activeVersion").GetInt32()));
        // Distribution is looked up by the same uppercase SHA-256 of the package bytes; it names
        // the target connection and counts the same seven events.
        var distribution = await target.GetJsonAsync($"/api/pilot/report-package-distribution?packageHash={Convert.ToHexString(SHA256.HashData(package))}");
        Assert.Equal("Siparisler", Items(distribution.GetProperty("connections")).Single().GetProperty("name").GetString());
        Assert.Equal(7, distribution.GetProperty("events").GetArrayLength());
    }

    /// <summary>
    /// Covers refusing a package from an untrusted key, trusting a key through the API, revoking
    /// managed and configured keys, and the reason codes each outcome writes to the history.
    /// </summary>
    [Fact]
    public async Task PackagesSignedByAnUntrustedOrRevokedKeyAreRefusedAndKeysAreTrustedListedAndRevoked()
    {
        // key signs the package; configured is a second key whose public half is the only one the
        // target trusts at start.
        using var key = SigningKey.Create();
        using var configured = SigningKey.Create();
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
        // Before any API call the list holds only the key loaded from the trusted directory,
        // marked with source configuration.
        var listed = Items(await target.GetJsonAsync(keys)).Single();
        Assert.Equal((configured.Id, "configuration"), (listed.GetProperty("keyId").GetString(), listed.GetProperty("source").GetString()));

        // The package's signer is not trusted, so inspection is refused with 400 and the message
        // text is checked.
        var untrusted = await PackageAsync(target, connectionB, "inspect", package);
        Assert.Equal(HttpStatusCode.BadRequest, untrusted.StatusCode);
        Assert.Contains("imzası geçersiz", await untrusted.Content.ReadAsStringAsync());

        // A public key that does not match the given id is refused; the right one is trusted once.
        Assert.Equal(HttpStatusCode.BadRequest, (await target.Http.PostAsJsonAsync(keys, new { keyId = configured.Id, publicKey = key.PublicPem })).StatusCode);
        // The lowercase id is accepted with 201, so the id check does not depend on letter case
        // here.
        Assert.Equal(HttpStatusCode.Created, (await target.Http.PostAsJsonAsync(keys, new { keyId = key.Id.ToLowerInvariant(), publicKey = key.PublicPem })).StatusCode);
        // Sending the same key again with the uppercase id gives 409, so the duplicate check
        // ignores case as well.
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsJsonAsync(keys, new { keyId = key.Id, publicKey = key.PublicPem })).StatusCode);
        // Once the key is trusted, inspection of the same package succeeds and names it as signer.
        Assert.Equal(key.Id, (await target.JsonAsync(await PackageAsync(target, connectionB, "inspect", package))).GetProperty("signedBy").GetString());

        // Revoked, the managed key and the configured key are both listed as revoked, and the
        // package is refused again; a revoked key cannot be trusted again.
        Assert.Equal(key.Id, (await target.PostJsonAsync($"{keys}/{key.Id}/revoke", new { })).GetProperty("keyId").GetString());
        // A key loaded from configuration can also be revoked through the API.
        await target.PostJsonAsync($"{keys}/{configured.Id}/revoke", new { });
        // Revoking an already revoked key gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsync($"{keys}/{key.Id}/revoke", null)).StatusCode);
        // A well-formed 64-character id that no list holds gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await target.Http.PostAsync($"{keys}/{new string('A', 64)}/revoke", null)).StatusCode);
        // A revoked key cannot be trusted again; the post gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsJsonAsync(keys, new { keyId = key.Id, publicKey = key.PublicPem })).StatusCode);
        // The list keeps revoked keys. Sorted ordinally by id, each entry keeps its source:
        // managed for the key added through the API, configuration for the one from the directory.
        var revoked = Items(await target.GetJsonAsync(keys));
        Assert.Equal(new[] { key.Id, configured.Id }.Order(StringComparer.Ordinal).Select(id => (id, id == key.Id ? "managed" : "configuration")),
            revoked.Select(item => (item.GetProperty("keyId").GetString()!, item.GetProperty("source").GetString()!)));
        Assert.All(revoked, item => Assert.NotEqual(JsonValueKind.Null, item.GetProperty("revokedAt").ValueKind));
        foreach (var action in new[] { "inspect", "import" })
        {
            // Import needs titles and queries, so placeholder options are sent; both calls are
            // refused for the revoked key before any report is created.
            var refused = await PackageAsync(target, connectionB, action, package, new { titles = new[] { "A", "B" }, queries = new { } });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("iptal edilmiş", await refused.Content.ReadAsStringAsync());
        }
        // No report exists on the target connection, so neither refused import left anything
        // behind.
        Assert.Empty((await target.GetJsonAsync($"/api/connections/{connectionB}/reports")).EnumerateArray());

        // Twelve events newest first, each with its status and reason code; a successful revoke or
        // trust has a null reason, and a successful inspect records preview-only.
        var history = Items(await target.GetJsonAsync("/api/pilot/report-package-history"));
        Assert.Equal([("import", 400, "revoked-key"), ("inspect", 400, "revoked-key"), ("trust-key", 409, "revoked-key"), ("revoke-key", 404, "unknown-key"),
                ("revoke-key", 409, "revoked-key"), ("revoke-key", 200, null), ("revoke-key", 200, null), ("inspect", 200, "preview-only"), ("trust-key", 409, "already-trusted"),
                ("trust-key", 201, null), ("trust-key", 400, "key-mismatch"), ("inspect", 400, "invalid-signature")],
            history.Select(item => (item.GetProperty("action").GetString()!, item.GetProperty("status").GetInt32(), item.GetProperty("reason").GetString())));
    }

    /// <summary>
    /// Three orders for customer ids 1, 2 and 1, so customer 1 has orders 1 and 3. The chain's
    /// worked example follows from this: the summary shows 3 rows, the customer 1 movements show 2
    /// and the invoice for order 3 shows 1.
    /// </summary>
    private const string Movements = "SiparisId,CariId,Musteri,Tutar\n1,1,Ayse,100.50\n2,2,Mehmet,200.25\n3,1,Ayse,50\n";
    private static readonly string[] MovementColumns = ["SiparisId", "CariId", "Musteri", "Tutar"];

    /// <summary>
    /// The same column list serves all three chain reports; only savedQueryId changes.
    /// </summary>
    private static string MovementSource(Guid query) => $"""
        <Query id="sales" savedQueryId="{query}" label="Hareketler">
          <Column name="SiparisId" type="number" />
          <Column name="CariId" type="number" />
          <Column name="Musteri" type="text" />
          <Column name="Tutar" type="number" defaultFormat="number2" />
        </Query>
        """;

    /// <summary>
    /// Two required date parameters shared by the summary and the movements; they become the
    /// chain's only free inputs.
    /// </summary>
    private const string Period = """<Parameter name="Baslangic" type="date" required="true" /><Parameter name="Bitis" type="date" required="true" />""";

    /// <summary>
    /// Three linked reports: the sales summary's customer subtotals open the customer movements,
    /// whose order rows open the invoice. Published invoice first, so each link finds its target.
    /// </summary>
    private static async Task<(Guid Connection, Guid Summary, Guid Movements, Guid Invoice)> ChainAsync(ServiceHost service)
    {
        var connection = await ReportSetup.FileConnectionAsync(service, "Hareketler", Movements);
        var all = await ReportSetup.QueryAsync(service, connection, "Satışlar", "main", "Veri", MovementColumns);
        // The movements query filters CariId against a parameter of the same name, declared as an
        // integer with sample value 1.
        var byCustomer = await ReportSetup.QueryAsync(service, connection, "Cari hareketleri", "main", "Veri", MovementColumns,
            [new { column = new { slot = 0, name = "CariId" }, @operator = "=", valueKind = "parameter", value = "CariId" }], [new { name = "CariId", type = "integer" }], new { CariId = 1 });
        // The invoice query filters SiparisId with value kind siparisId and a null value, and is
        // given a siparisId of 1.
        var byOrder = await ReportSetup.QueryAsync(service, connection, "Fatura", "main", "Veri", MovementColumns,
            [new { column = new { slot = 0, name = "SiparisId" }, @operator = "=", valueKind = "siparisId", value = (string?)null }], siparisId: 1);

        // The invoice is published first because the movements report links to it by code fatura,
        // and the summary in turn links to the movements by code cari-hareketleri.
        var invoice = await ReportSetup.PublishAsync(service, connection, "fatura", ReportSetup.Report("Fatura", MovementSource(byOrder),
            """<Parameters><Parameter name="SiparisId" type="number" required="true" inputType="integer" /></Parameters>""" + ReportSetup.ExcelProfile,
            ReportSetup.Rows));
        // rowLinks makes each SiparisId in the movement rows open the invoice with that value as
        // its SiparisId parameter.
        var movements = await ReportSetup.PublishAsync(service, connection, "cari-hareketleri", ReportSetup.Report("Cari hareketleri", MovementSource(byCustomer),
            $"""<Parameters><Parameter name="CariId" type="number" required="true" inputType="integer" />{Period}</Parameters>""" +
            """<InvoiceLink source="sales" column="SiparisId" targetCode="fatura" targetParameter="SiparisId" rowLinks="true" />""" + ReportSetup.ExcelProfile,
            ReportSetup.Rows));
        // The summary groups and sorts by CariId. The group link sends each group's CariId to the
        // movements report, and the group footer shows the per-customer sum of Tutar.
        var summary = await ReportSetup.PublishAsync(service, connection, "satis-ozeti", ReportSetup.Report("Satış özeti", MovementSource(all),
            $"""<Parameters>{Period}</Parameters><GroupLink group="cari" column="CariId" targetCode="cari-hareketleri" targetParameter="CariId" />""" +
            """<Groups><Group id="cari" source="sales" column="CariId" /></Groups><Sort><Field source="sales" column="CariId" /></Sort>""" + ReportSetup.ExcelProfile,
            ReportSetup.Rows + """
                <Band id="customerFooter" type="groupFooter" group="cari" minHeight="8">
                  <Text id="customerTotal" x="110" y="0" width="40" height="6" format="number2"><Value kind="aggregate" source="sales" column="Tutar" function="sum" group="cari" /></Text>
                </Band>
                """));
        return (connection, summary, movements, invoice);
    }

    /// <summary>
    /// Scenario on the chain root: customer 1 and invoice 3 pick the path through the links, and
    /// the two period dates fill the summary's parameters.
    /// </summary>
    private static readonly object Scenario = new
    {
        name = "Ayşe'nin ikinci siparişi", customerId = 1, invoiceId = 3,
        parameters = new { Baslangic = "2024-03-01", Bitis = "2024-03-31" },
    };

    /// <summary>
    /// Saves the chain's acceptance scenario on the summary, runs it over the active chain and
    /// approves that run as the reference. Returns the chain-batches route.
    /// </summary>
    private static async Task<string> ApprovedChainAsync(ServiceHost service, Guid connection, Guid summary)
    {
        // Chain batches hang off the root report's publication, here the summary.
        var chain = $"{Reports(connection)}/{summary}/publication/chain-batches";
        var acceptance = chain + "/acceptance";
        // The first save of the scenario sends a null revision; a second save with null conflicts,
        // so later writes need the current revision.
        var configured = await service.JsonAsync(await service.Http.PutAsJsonAsync(acceptance, new { revision = (Guid?)null, scenario = Scenario }));
        // Only the period parameters are chain inputs; CariId and SiparisId come from the
        // scenario's customer and invoice through the links.
        Assert.Equal(["Baslangic", "Bitis"], Items((await service.GetJsonAsync(acceptance)).GetProperty("inputs")).Select(input => input.GetProperty("name").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync(acceptance, new { revision = (Guid?)null, scenario = Scenario })).StatusCode);

        // The first run renders all three reports without references: the subtotal of customer 1
        // opens the movements, whose row of order 3 opens the invoice. Its approval makes their
        // PDF, Excel and Word fingerprints the references.
        var first = (await service.PostJsonAsync(acceptance + "/run", new { batchId = (Guid?)null })).GetProperty("run");
        // With no references yet, the first run completes but cannot pass.
        Assert.Equal((true, false), (first.GetProperty("complete").GetBoolean(), first.GetProperty("passed").GetBoolean()));
        // Step rows follow the data: 3 orders in the summary, customer 1's 2 orders in the
        // movements, and 1 row for order 3 in the invoice.
        Assert.Equal([("satis-ozeti", 3), ("cari-hareketleri", 2), ("fatura", 1)],
            Items(first.GetProperty("steps")).Select(step => (step.GetProperty("code").GetString(), step.GetProperty("rows").GetInt32())));
        // Approval stores the PDF, Excel and Word fingerprints of this run as references and
        // records a fixed approver value.
        var approved = await service.PostJsonAsync(acceptance + "/approve", new { runId = first.GetProperty("id").GetGuid() });
        Assert.Equal("yerel", approved.GetProperty("approvedBy").GetString());
        // Approval yields a new acceptance id, different from the one returned when the scenario
        // was saved.
        Assert.NotEqual(configured.GetProperty("acceptance").GetGuid(), approved.GetProperty("acceptance").GetGuid());
        return chain;
    }

    /// <summary>
    /// Changes one chain draft, prepares a chain batch, and shows that publishing waits until an
    /// acceptance run on the batch is approved.
    /// </summary>
    [Fact]
    public async Task AChainOfLinkedReportsPreparesABatchWhoseAcceptanceIsConfiguredRunApprovedAndThenPublishes()
    {
        await using var service = await ServiceHost.StartAsync();
        var (connection, summary, movements, invoice) = await ChainAsync(service);
        var chain = await ApprovedChainAsync(service, connection, summary);
        var acceptance = chain + "/acceptance";

        // The invoice draft gains a heading; the chain batch pins the three drafts.
        var draft = await service.GetJsonAsync($"{Reports(connection)}/{invoice}");
        // The invoice draft is read as XML and parsed with ReportXml so a band can be added
        // through the document model.
        var document = ReportXml.Read(await service.Http.GetStringAsync($"{Reports(connection)}/{invoice}/xml"));
        // A report title band is put before the existing bands, so only the invoice's rendered
        // pages change.
        document = document with { Page = document.Page with { Bands = [new ReportBand { Id = "baslik", Kind = ReportBandKind.ReportTitle, MinHeight = 10,
            Objects = [TemplateKit.Text("yazi", TemplateKit.Lit("Fatura dökümü"), 0, 0, 80, 8)] }, .. document.Page.Bands] } };
        // The draft is saved with the draftRevision read just before.
        await service.JsonAsync(await service.Http.PutAsJsonAsync($"{Reports(connection)}/{invoice}",
            new { document, draftRevision = draft.GetProperty("draftRevision").GetString() }));
        // Prepare pins the current drafts of all three reports. Members are compared sorted by
        // code, each starting from version 1.
        var batch = await service.PostJsonAsync(chain + "/prepare", new { });
        var batchId = batch.GetProperty("id").GetGuid();
        Assert.Equal([("cari-hareketleri", 1), ("fatura", 1), ("satis-ozeti", 1)],
            Items(batch.GetProperty("reports")).Select(member => (member.GetProperty("code").GetString()!, member.GetProperty("fromVersion").GetInt32())).Order());
        // Without an approved run on this batch, publish gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsync($"{chain}/{batchId}/publish", null)).StatusCode);

        // The draft run shows the changed invoice page; approving it records the new references
        // and the compared snapshots, and the batch publishes and rolls back.
        var run = (await service.PostJsonAsync(acceptance + "/run", new { batchId })).GetProperty("run");
        // The run is tied to the batch and renders its drafts. It completes but does not pass,
        // because the invoice differs from its reference.
        Assert.Equal((true, false, batchId), (run.GetProperty("complete").GetBoolean(), run.GetProperty("passed").GetBoolean(), run.GetProperty("batchId").GetGuid()));
        // One PDF change on the invoice and none on the other two reports, which matches the
        // single added title band.
        Assert.Equal([("satis-ozeti", 0), ("cari-hareketleri", 0), ("fatura", 1)],
            Items(run.GetProperty("steps")).Select(step => (step.GetProperty("code").GetString(), step.GetProperty("pdfChanges").GetArrayLength())));
        // Approving the batch run makes its output the new reference and unlocks publish.
        await service.PostJsonAsync(acceptance + "/approve", new { runId = run.GetProperty("id").GetGuid() });
        var published = await service.PostJsonAsync($"{chain}/{batchId}/publish", new { });
        // Every member moves to version 2, and each report's publication then shows active version
        // 2.
        Assert.All(Items(published.GetProperty("reports")), member => Assert.Equal(2, member.GetProperty("toVersion").GetInt32()));
        foreach (var report in new[] { summary, movements, invoice })
            Assert.Equal(2, (await service.GetJsonAsync($"{Reports(connection)}/{report}/publication")).GetProperty("activeVersion").GetInt32());
        // The chain's batch list holds this batch only.
        Assert.Equal(batchId, Items(await service.GetJsonAsync(chain)).Single().GetProperty("id").GetGuid());
        Assert.NotEqual(JsonValueKind.Null, (await service.PostJsonAsync($"{chain}/{batchId}/rollback", new { })).GetProperty("rolledBackAt").ValueKind);
        // After rollback the invoice is back at active version 1.
        Assert.Equal(1, (await service.GetJsonAsync($"{Reports(connection)}/{invoice}/publication")).GetProperty("activeVersion").GetInt32());

        // The package history holds both runs and approvals with their evidence; the distribution
        // report narrows them to the batch.
        var history = Items(await service.GetJsonAsync("/api/pilot/report-package-history"));
        // Four events newest first: the batch run and approval, then the initial run and approval,
        // each with result complete.
        Assert.Equal([("acceptance-approve", "complete"), ("acceptance-run", "complete"), ("acceptance-approve", "complete"), ("acceptance-run", "complete")],
            history.Select(item => (item.GetProperty("action").GetString(), item.GetProperty("acceptance").GetProperty("result").GetString())));
        // The newest approval, the one for the batch run, records create-signed-package as its
        // reason.
        Assert.Equal("create-signed-package", history[0].GetProperty("reason").GetString());
        // Filtering by batch id drops the initial run and approval, leaving the batch's approval
        // and run.
        var distribution = await service.GetJsonAsync($"/api/pilot/report-package-distribution?batchId={batchId}");
        Assert.Equal(["acceptance-approve", "acceptance-run"], Items(distribution.GetProperty("events")).Select(item => item.GetProperty("action").GetString()));
        // events[1] is the batch run, and its evidence has one step per chain report.
        Assert.Equal(3, distribution.GetProperty("events")[1].GetProperty("acceptance").GetProperty("steps").GetArrayLength());
    }

    /// <summary>
    /// Exports an approved chain with its references, imports it into another host, and checks that
    /// the rebuilt batch passes against those references before it publishes.
    /// </summary>
    [Fact]
    public async Task AnApprovedChainImportsAsASignedChainBatchWhoseReferencesAreRunApprovedAndPublished()
    {
        using var key = SigningKey.Create();
        byte[] package;
        await using (var source = await ServiceHost.StartAsync($"--ReportPackages:SigningKeyPath={key.PrivateKeyPath}"))
        {
            // The chain is built and approved on the source, so the package carries references and
            // the scenario.
            var (connection, summary, movements, invoice) = await ChainAsync(source);
            await ApprovedChainAsync(source, connection, summary);
            package = await ExportAsync(source, connection, [summary, movements, invoice]);
        }
        await using var target = await ServiceHost.StartAsync($"--ReportPackages:TrustedKeysDirectory={key.TrustedDirectory()}");
        var connectionB = await ReportSetup.FileConnectionAsync(target, "Hareketler", Movements);
        // Inspection shows the chain's reference count and the scenario name from the package.
        var inspected = await target.JsonAsync(await PackageAsync(target, connectionB, "inspect", package));
        Assert.Equal((3, "Ayşe'nin ikinci siparişi"), (inspected.GetProperty("chain").GetProperty("references").GetInt32(),
            inspected.GetProperty("chain").GetProperty("scenario").GetString()));
        // Titles are given in export order, and each query keeps its own name on the target.
        var imported = await target.JsonAsync(await PackageAsync(target, connectionB, "import", package, new
        {
            titles = new[] { "Satış özeti", "Cari hareketleri", "Fatura" },
            queries = Items(inspected.GetProperty("queries")).ToDictionary(query => query.GetProperty("id").GetString()!,
                query => new { newName = query.GetProperty("name").GetString() }),
        }));
        // The import returns the new root report id, which forms the chain routes on the target,
        // and a batch id.
        var root = imported.GetProperty("chainRootId").GetGuid();
        var batchId = imported.GetProperty("batchId").GetGuid();
        var chain = $"{Reports(connectionB)}/{root}/publication/chain-batches";
        var acceptance = chain + "/acceptance";
        // The signed references wait for a local approval, so acceptance is pending and publish
        // gives 409.
        Assert.True((await target.GetJsonAsync(acceptance)).GetProperty("pending").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await target.Http.PostAsync($"{chain}/{batchId}/publish", null)).StatusCode);

        // The imported drafts render as the signed references; approving the passing run clears
        // the pending references and the chain publishes as three new reports.
        var run = (await target.PostJsonAsync(acceptance + "/run", new { batchId })).GetProperty("run");
        // The imported drafts render the same as the signed references, so the run passes.
        Assert.True(run.GetProperty("passed").GetBoolean());
        var approved = await target.PostJsonAsync(acceptance + "/approve", new { runId = run.GetProperty("id").GetGuid() });
        // Approval clears the pending state, which allows publish.
        Assert.False(approved.GetProperty("pending").GetBoolean());
        // The target had no such reports, so each member goes from version 0 to 1.
        var published = await target.PostJsonAsync($"{chain}/{batchId}/publish", new { });
        Assert.All(Items(published.GetProperty("reports")), member =>
            Assert.Equal((0, 1), (member.GetProperty("fromVersion").GetInt32(), member.GetProperty("toVersion").GetInt32())));

        // History filtered by the batch lists publish, approval, run and import, newest first.
        var history = Items(await target.GetJsonAsync($"/api/pilot/report-package-history?batchId={batchId}"));
        Assert.Equal(["publish", "acceptance-approve", "acceptance-run", "import"], history.Select(item => item.GetProperty("action").GetString()));
        // The approval here is recorded with the reason rebuild-signed-package, and every event
        // carries the signing key id.
        Assert.Equal("rebuild-signed-package", history[1].GetProperty("reason").GetString());
        Assert.All(history, item => Assert.Equal(key.Id, item.GetProperty("keyId").GetString()));
    }
}
