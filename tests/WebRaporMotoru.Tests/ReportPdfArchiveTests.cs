/*
 * Runs the archival PDF features against a time-stamp server and a signing certificate set up once
 * for the "PdfArchive" collection. The fixture picks a free loopback port, starts TsaServer from
 * the worker jar there, then issues a signing certificate from the CA files in the tsa folder with
 * a CRL distribution point on that server's /crl. It writes the certificate as PKCS#12 with a
 * password file, both mode 0600. Tests start hosts with that evidence configuration and signer
 * settings, publish a report with three archive profiles, run jobs, and check the files with
 * pdfsig and a PDF/A validator. All tests share one TSA process; the renewal test stops it and
 * restarts it in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace WebRaporMotoru.Tests;

/// <summary>
/// Every test class marked [Collection("PdfArchive")] shares one PdfArchiveFixture, created before
/// the first such test and disposed after the last.
/// </summary>
[CollectionDefinition("PdfArchive")]
public sealed class PdfArchiveCollection : ICollectionFixture<PdfArchiveFixture>;

/// <summary>
/// The time-stamp authority stand-in (TsaServer from RAPOR_PDF_WORKER's archive-worker.jar) on a
/// free loopback port, and a signing certificate the test issues from the TSA's test CA, so the
/// TSA's /crl answers for both. The PKCS#12 file and its password file are 0600.
/// </summary>
public sealed class PdfArchiveFixture : IAsyncLifetime
{
    /// <summary>
    /// Protects the PKCS#12 file and is written to PasswordFile, which the service reads.
    /// </summary>
    public const string Password = "imza-parola";
    /// <summary>
    /// Set by StartTsaAsync and replaced on each restart.
    /// </summary>
    private Process _tsa = null!;
    private int _port;
    /// <summary>
    /// A new folder for the fixture, holding the tsa folder and the signing files; DisposeAsync
    /// deletes it.
    /// </summary>
    public string Directory { get; } = ServiceHost.NewDirectory();
    /// <summary>
    /// Throws when the variable is unset, so the fixture fails before starting java.
    /// </summary>
    public static string Worker => Environment.GetEnvironmentVariable("RAPOR_PDF_WORKER")
        ?? throw new InvalidOperationException("RAPOR_PDF_WORKER must name the folder of the built stubs/pdf-worker jars.");
    /// <summary>
    /// The evidence configuration in the tsa folder, passed to every host as EvidenceConfigPath.
    /// </summary>
    public string Evidence => Path.Combine(Directory, "tsa", "tsa.properties");
    public string Root => Path.Combine(Directory, "tsa", "ca.pem");
    public string Certificate => Path.Combine(Directory, "imza.p12");
    public string PasswordFile => Path.Combine(Directory, "imza.parola");
    /// <summary>
    /// Lowercase hex SHA-256 of the issued certificate's DER bytes, compared with the fingerprint
    /// the service reports for the identity.
    /// </summary>
    public string Fingerprint { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once
        // so TsaServer can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The CA files in the tsa folder are read only after the server has started.
        await StartTsaAsync();

        using var ca = X509Certificate2.CreateFromPemFile(Root, Path.Combine(Directory, "tsa", "ca-key.pem"));
        using var key = RSA.Create(2048);
        // The common name is what pdfsig must later print as the signer.
        var request = new CertificateRequest("CN=Rapor İmza Testi, O=WebRaporMotoru Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as an end entity, not a CA, as a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        // Limits the key to digital signature and non-repudiation.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        // Links the certificate to the issuing CA's key.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        // The CRL address is the TSA's port, so revocation checks reach the same server.
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://127.0.0.1:{_port}/crl"]));
        // Valid from one day ago for a year, with a random 8-byte serial; starting a day early
        // makes it valid at once.
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(365), RandomNumberGenerator.GetBytes(8));
        // The certificate returned by Create has no private key; CopyWithPrivateKey adds it so the
        // export includes the key.
        using var signer = issued.CopyWithPrivateKey(key);
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(issued.RawData));
        // The PKCS#12 file holds the certificate and its key, encrypted with Password.
        await File.WriteAllBytesAsync(Certificate, signer.Export(X509ContentType.Pkcs12, Password));
        // The password file ends in a newline.
        await File.WriteAllTextAsync(PasswordFile, Password + "\n");
        // Both files are limited to owner read and write (0600).
        File.SetUnixFileMode(Certificate, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.SetUnixFileMode(PasswordFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>Starts the TSA on its port; a restart keeps its CA, certificate and tsa.properties.</summary>
    public async Task StartTsaAsync()
    {
        // Runs TsaServer from archive-worker.jar on the fixture's port with the tsa folder; only
        // standard output is redirected, so the first line can be read.
        _tsa = Process.Start(new ProcessStartInfo("java", ["-cp", Path.Combine(Worker, "archive-worker.jar"), "TsaServer",
            "--port", _port.ToString(), "--dir", Path.Combine(Directory, "tsa")]) { RedirectStandardOutput = true })!;
        // Blocks until the server prints its first line and requires it to start with "TSA hazır",
        // so no test calls the TSA before it is ready.
        Assert.StartsWith("TSA hazır", await _tsa.StandardOutput.ReadLineAsync());
    }

    public async Task StopTsaAsync()
    {
        // Kills the TSA and waits for it to exit.
        _tsa.Kill();
        await _tsa.WaitForExitAsync();
    }

    /// <summary>The archive tools, the TSA as the default evidence configuration, and the given settings.</summary>
    public Task<ServiceHost> StartAsync(params string[] settings) =>
        ServiceHost.StartAsync([.. DesignerService.Settings(), $"--ReportPdfArchive:EvidenceConfigPath={Evidence}", .. settings]);

    /// <summary>The certificate as the default signer, or as identity {id}.</summary>
    public string[] Signer(string? id = null)
    {
        // Without an id the settings go under the default signer; with one, under Identities:{id}.
        var prefix = id is null ? "--ReportPdfArchive:" : $"--ReportPdfArchive:Identities:{id}:";
        // The certificate, its password file and the CA as trust root.
        return [$"{prefix}CertificatePath={Certificate}", $"{prefix}PasswordPath={PasswordFile}", $"{prefix}TrustRoot={Root}"];
    }

    /// <summary>
    /// A one-band report on a CSV connection with an archive profile for each signed level,
    /// saved and published under the code; returns the code.
    /// </summary>
    public static async Task<string> PublishAsync(ServiceHost service, string code)
    {
        // Uploads the sample CSV and keeps the connection id as a string.
        var connection = (await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files", "csv", SampleFiles.Csv(),
            [.. SampleFiles.CsvFields, ("name", "Arşiv siparişleri")]))).GetProperty("id").GetString();
        // Saves the report object directly instead of importing XML; the response gives the id and
        // draftRevision.
        var saved = await service.JsonAsync(await service.Http.PostAsJsonAsync($"/api/connections/{connection}/reports", new { document = Report() }));
        // Publishes that draft revision under the code.
        await service.JsonAsync(await service.Http.PostAsJsonAsync($"/api/connections/{connection}/reports/{saved.GetProperty("id").GetString()}/publication",
            new { code, draftRevision = saved.GetProperty("draftRevision").GetString() }));
        return code;
    }

    /// <summary>
    /// One output profile per archive policy: arsiv is PDF/A-2b, uzun long-term and damgali
    /// archival. Jobs pick one by this id through outputProfileId.
    /// </summary>
    internal static ReportDefinition Report() => new()
    {
        Title = "Arşiv raporu",
        OutputProfiles = [new("arsiv", "Arşiv", [], ArchivePdf: ReportArchivePdfPolicy.PdfA2b),
            new("uzun", "Uzun dönem", [], ArchivePdf: ReportArchivePdfPolicy.LongTermPdfA2b),
            new("damgali", "Arşiv damgalı", [], ArchivePdf: ReportArchivePdfPolicy.ArchivalPdfA2b)],
        Page = new ReportPage { Bands = [TemplateKit.Band("baslik", ReportBandKind.ReportTitle, 12, null,
            TemplateKit.Label("metin", "Arşivlenecek rapor", 0, 0, 120, 10, 14, true))] }
    };

    /// <summary>Polls until the value holds or a minute and a half has passed.</summary>
    public static async Task<JsonElement> UntilAsync(Func<Task<JsonElement>> read, Func<JsonElement, bool> done)
    {
        // Reads once before waiting, so an already-true value returns without delay.
        var value = await read();
        // At most 180 waits of 500 ms, about 90 seconds; after that the last value is returned
        // whether or not done holds.
        for (var wait = 0; !done(value) && wait < 180; wait++)
        {
            await Task.Delay(500);
            value = await read();
        }
        return value;
    }

    public async Task DisposeAsync()
    {
        // Stops the TSA before the folder it writes to is deleted.
        await StopTsaAsync();
        // Deletes the fixture folder recursively, including the key files.
        System.IO.Directory.Delete(Directory, true);
    }
}

[Collection("PdfArchive")]
public class ReportPdfArchiveTests(PdfArchiveFixture fixture)
{
    /// <summary>
    /// Arguments for the PDF/A validator jar: JSON output and the 2b flavour; PopplerAsync runs
    /// them with java.
    /// </summary>
    private static readonly string[] Pdf = ["-jar", Path.Combine(PdfArchiveFixture.Worker, "pdfa-validator.jar"), "--format", "json", "--flavour", "2b"];

    [Fact]
    public async Task DesignerPdfaPassesTheValidator()
    {
        await using var service = await fixture.StartAsync();
        var connection = (await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files", "csv", SampleFiles.Csv(),
            [.. SampleFiles.CsvFields, ("name", "Siparişler")]))).GetProperty("id").GetString();
        // The designer route renders the report straight to PDF/A with the arsiv profile, without
        // publishing.
        var response = await service.Http.PostAsJsonAsync("/api/designer/pdfa",
            new { document = PdfArchiveFixture.Report(), connectionId = connection, outputProfileId = "arsiv" });
        var pdf = await response.Content.ReadAsByteArrayAsync();
        // On failure the response body is shown as the assertion message.
        Assert.True(response.IsSuccessStatusCode, System.Text.Encoding.UTF8.GetString(pdf));
        // The validator must exit successfully and report the file compliant.
        var (ok, output) = await DesignerService.PopplerAsync("java", pdf, Pdf);
        Assert.True(ok, output);
        Assert.Contains("\"compliant\":true", output);
    }

    [Fact]
    public async Task IdentityIsAddedActivatedProbedAndDisabled()
    {
        // Provisions the certificate as identity kurum.
        await using var service = await fixture.StartAsync(fixture.Signer("kurum"));
        var health = await service.GetJsonAsync("/api/pilot/pdf-archive");
        // A provisioned identity is listed before it becomes a candidate.
        Assert.Equal(["kurum"], health.GetProperty("provisioned").EnumerateArray().Select(item => item.GetString()));

        // Making kurum a candidate adds it to the identities with the certificate's fingerprint.
        Assert.Equal(HttpStatusCode.NoContent, (await service.Http.PostAsync("/api/pilot/pdf-archive/identities/kurum/candidate", null)).StatusCode);
        var identity = (await service.GetJsonAsync("/api/pilot/pdf-archive")).GetProperty("identities")[0];
        Assert.Equal(("kurum", fixture.Fingerprint, "candidate"), (identity.GetProperty("id").GetString(),
            identity.GetProperty("fingerprint").GetString(), identity.GetProperty("state").GetString()));

        // expectedActive null states that no identity is active yet.
        Assert.Equal(HttpStatusCode.NoContent, (await service.Http.PostAsJsonAsync("/api/pilot/pdf-archive/identities/kurum/activate",
            new { expectedActive = (string?)null })).StatusCode);
        // The probe signs with the active identity at the B-LT level and returns a time stamp.
        var probe = await service.PostJsonAsync("/api/pilot/pdf-archive/probe", new { });
        Assert.Equal(("B-LT", "kurum", fixture.Fingerprint), (probe.GetProperty("level").GetString(),
            probe.GetProperty("identityId").GetString(), probe.GetProperty("fingerprint").GetString()));
        Assert.Equal(JsonValueKind.String, probe.GetProperty("timestampAt").ValueKind);
        health = await service.GetJsonAsync("/api/pilot/pdf-archive");
        // After a successful probe the archive reports ready, with the active fingerprint.
        Assert.True(health.GetProperty("ready").GetBoolean(), health.ToString());
        Assert.Equal(fixture.Fingerprint, health.GetProperty("fingerprint").GetString());

        // Disabling the only active identity leaves the archive not ready.
        Assert.Equal(HttpStatusCode.NoContent, (await service.Http.PostAsync("/api/pilot/pdf-archive/identities/kurum/disable", null)).StatusCode);
        health = await service.GetJsonAsync("/api/pilot/pdf-archive");
        Assert.False(health.GetProperty("ready").GetBoolean());
        Assert.Equal("disabled", health.GetProperty("identities")[0].GetProperty("state").GetString());
        // Events are listed newest first.
        Assert.Equal(["disable", "activate", "candidate"], health.GetProperty("events").EnumerateArray()
            .Select(item => item.GetProperty("action").GetString()));
        // With no active identity the probe is refused as UnprocessableEntity.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await service.Http.PostAsync("/api/pilot/pdf-archive/probe", null)).StatusCode);
    }

    [Fact]
    public async Task TsaProfileIsAddedAndActivated()
    {
        // Adds a second TSA profile, yedek, with the same evidence configuration as the default.
        await using var service = await fixture.StartAsync($"--ReportPdfArchive:TsaProfiles:yedek:EvidenceConfigPath={fixture.Evidence}");
        var tsa = await service.GetJsonAsync("/api/pilot/pdf-archive/tsa");
        Assert.Equal(["default", "yedek"], tsa.GetProperty("provisioned").EnumerateArray().Select(item => item.GetString()).Order());

        // The candidate reports the TSA certificate's fingerprint and its root's, each a lowercase
        // hex SHA-256 of the DER bytes.
        var candidate = await service.PostJsonAsync("/api/pilot/pdf-archive/tsa/yedek/candidate", new { });
        using var tsaCertificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(fixture.Directory, "tsa", "tsa.pem")));
        using var root = X509Certificate2.CreateFromPem(File.ReadAllText(fixture.Root));
        Assert.Equal(("candidate", Convert.ToHexStringLower(SHA256.HashData(tsaCertificate.RawData)), Convert.ToHexStringLower(SHA256.HashData(root.RawData))),
            (candidate.GetProperty("state").GetString(), candidate.GetProperty("fingerprint").GetString(), candidate.GetProperty("rootFingerprint").GetString()));

        // expectedActive null states that no TSA profile was activated before.
        Assert.Equal(HttpStatusCode.NoContent, (await service.Http.PostAsJsonAsync("/api/pilot/pdf-archive/tsa/yedek/activate",
            new { expectedActive = (string?)null })).StatusCode);
        tsa = await service.GetJsonAsync("/api/pilot/pdf-archive/tsa");
        // yedek is listed first and is active.
        Assert.Equal(("yedek", "active"), (tsa.GetProperty("profiles")[0].GetProperty("id").GetString(), tsa.GetProperty("profiles")[0].GetProperty("state").GetString()));
        // Events are listed newest first.
        Assert.Equal(["activate", "candidate"], tsa.GetProperty("events").EnumerateArray().Select(item => item.GetProperty("action").GetString()));
    }

    [Fact]
    public async Task BltaJobIsArchivedListedDownloadedAndRenewed()
    {
        // The certificate is the default signer here, not a named identity.
        await using var service = await fixture.StartAsync(fixture.Signer());
        var code = await PdfArchiveFixture.PublishAsync(service, "arsiv-raporu");
        // The damgali profile produces an archival PDF with one archive time stamp.
        var id = await JobAsync(service, code, "archival-pdfa", "damgali");

        var listed = await service.GetJsonAsync("/api/pilot/pdf-archive/documents");
        // The finished job is listed under its own id, at revision 0 and ready.
        Assert.Contains(listed.GetProperty("values").EnumerateArray(), item => item.GetProperty("id").GetString() == id
            && item.GetProperty("revision").GetInt32() == 0 && item.GetProperty("status").GetString() == "ready");
        var mine = await service.GetJsonAsync($"/api/v1/reports/{code}/archives");
        Assert.Equal(id, mine.GetProperty("values")[0].GetProperty("id").GetString());
        var first = await service.GetJsonAsync($"/api/v1/reports/{code}/archives/{id}");
        // Revision 0 carries one archive stamp.
        Assert.Equal(1, first.GetProperty("revisions")[0].GetProperty("stamp").GetProperty("count").GetInt32());

        // Revision 0 is downloaded by its index.
        var download = await service.Http.GetAsync($"/api/v1/reports/{code}/archives/{id}/0");
        var pdf = await download.Content.ReadAsByteArrayAsync();
        Assert.True(download.IsSuccessStatusCode);
        // The X-Report-File-SHA256 header holds the lowercase hex SHA-256 of the body.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(pdf)), download.Headers.GetValues("X-Report-File-SHA256").Single());
        // pdfsig must find the signer, a CAdES detached signature that is valid, and the TSA's
        // certificate.
        var (_, signatures) = await DesignerService.PopplerAsync("pdfsig", pdf);
        Assert.Contains("Signer Certificate Common Name: Rapor İmza Testi", signatures);
        Assert.Contains("Signature Type: ETSI.CAdES.detached", signatures);
        Assert.Contains("Signature is Valid.", signatures);
        Assert.Contains("Signer Certificate Common Name: Rapor Test TSA", signatures);
        // The signed file must still pass the PDF/A-2b validator.
        Assert.Contains("\"compliant\":true", (await DesignerService.PopplerAsync("java", pdf, Pdf)).Output);

        // expectedRevision 0 names the revision the renewal is based on; the renewal runs in the
        // background.
        Assert.Equal(HttpStatusCode.Accepted, (await service.Http.PostAsJsonAsync($"/api/pilot/pdf-archive/documents/{id}/renew",
            new { expectedRevision = 0 })).StatusCode);
        // Polls until the record reaches revision 1.
        var renewed = await PdfArchiveFixture.UntilAsync(() => service.GetJsonAsync($"/api/pilot/pdf-archive/documents/{id}"),
            value => value.GetProperty("record").GetProperty("revision").GetInt32() == 1);
        Assert.Equal(1, renewed.GetProperty("record").GetProperty("revision").GetInt32());
        // The renewed revision carries two stamps.
        Assert.Equal(2, renewed.GetProperty("revisions")[1].GetProperty("stamp").GetProperty("count").GetInt32());
        var (_, again) = await DesignerService.PopplerAsync("pdfsig", await service.Http.GetByteArrayAsync($"/api/v1/reports/{code}/archives/{id}/1"));
        // pdfsig lists a third signature in revision 1.
        Assert.Contains("Signature #3", again);

        // With the TSA down the renewal fails as TSA_UNAVAILABLE and is queued for a retry in 15 minutes.
        await fixture.StopTsaAsync();
        try
        {
            // The renewal is still accepted and fails in the background.
            Assert.Equal(HttpStatusCode.Accepted, (await service.Http.PostAsJsonAsync($"/api/pilot/pdf-archive/documents/{id}/renew",
                new { expectedRevision = 1 })).StatusCode);
            var waiting = await PdfArchiveFixture.UntilAsync(() => service.GetJsonAsync($"/api/pilot/pdf-archive/documents/{id}"),
                value => value.GetProperty("events")[0].GetProperty("operation").GetString() is "retry" or "fail");
            // The failed renewal leaves the record queued at revision 1, with retry as the newest
            // event.
            Assert.Equal(("queued", "retry", 1), (waiting.GetProperty("record").GetProperty("status").GetString(),
                waiting.GetProperty("events")[0].GetProperty("operation").GetString(), waiting.GetProperty("record").GetProperty("revision").GetInt32()));
        }
        finally
        {
            // Restarts the TSA for the other tests in the collection; restarting keeps its CA and
            // certificate.
            await fixture.StartTsaAsync();
        }
    }

    [Fact]
    public async Task BltJobIsEnrolledAndTheLoopStampsIt()
    {
        await using var service = await fixture.StartAsync(fixture.Signer());
        var code = await PdfArchiveFixture.PublishAsync(service, "uzun-donem");
        // The long-term profile leaves the job's document out of the archive list until it is
        // enrolled.
        var id = await JobAsync(service, code, "long-term-pdfa", "uzun");
        // Not yet enrolled, the document is unknown to the archive route.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync($"/api/pilot/pdf-archive/documents/{id}")).StatusCode);

        // Enrolling the job's document returns NoContent.
        Assert.Equal(HttpStatusCode.NoContent, (await service.Http.PostAsync($"/api/pilot/pdf-archive/documents/enroll/{id}", null)).StatusCode);
        // Enrolled without an archive stamp, the document is due at once and the 3-second loop stamps it.
        var stamped = await PdfArchiveFixture.UntilAsync(() => service.GetJsonAsync($"/api/pilot/pdf-archive/documents/{id}"),
            value => value.GetProperty("record").GetProperty("revision").GetInt32() == 1);
        // Revision 0 has no stamp; revision 1 adds the first one.
        Assert.Equal(JsonValueKind.Null, stamped.GetProperty("revisions")[0].GetProperty("stamp").ValueKind);
        Assert.Equal(1, stamped.GetProperty("revisions")[1].GetProperty("stamp").GetProperty("count").GetInt32());
        // Events are listed newest first: enroll, then the loop's renew.
        Assert.Equal(["renew", "enroll"], stamped.GetProperty("events").EnumerateArray().Select(item => item.GetProperty("operation").GetString()));
        // After stamping, the next renewal is more than 300 days away.
        Assert.True(stamped.GetProperty("record").GetProperty("nextAt").GetInt64() > DateTimeOffset.UtcNow.AddDays(300).ToUnixTimeMilliseconds());
    }

    /// <summary>Starts a job in the format with the output profile and waits until it completes; returns its id.</summary>
    private static async Task<string> JobAsync(ServiceHost service, string code, string format, string profile)
    {
        // Passes outputProfileId next to siparisId in the report options.
        var id = (await ReportSetup.StartJobAsync(service, code, new { format, report = new { siparisId = (int?)null, outputProfileId = profile } }))
            .GetProperty("id").GetString()!;
        // Stops on completed or failed, so a failed job is reported with its details instead of
        // waiting out the timeout.
        var job = await ReportSetup.WaitJobAsync(service, code, Guid.Parse(id), "completed", "failed");
        // The whole job JSON is the message when the job did not complete.
        Assert.True(job.GetProperty("state").GetString() == "completed", job.ToString());
        return id;
    }
}
