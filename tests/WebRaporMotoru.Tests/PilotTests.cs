/*
 * Drives the report service end to end through its HTTP API to test the office pilot features:
 * health and probe runs, release rollouts moved along by an external Python agent, the maintenance
 * pause, signed CI acceptance receipts, and the first-run demo. Each test starts its own service
 * through ServiceHost, passing settings as command-line options. Most tests give it a fresh
 * directory for security files, databases or inboxes, and delete that directory at the end.
 * Receipts are built here as JSON payloads signed with a throwaway RSA key. The matching public
 * key is written as PEM for the service to verify with. Steps that happen in the background, such
 * as run logging, inbox import or demo seeding, are awaited by polling with EventuallyAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WebRaporMotoru.Web;

namespace WebRaporMotoru.Tests;

public class PilotTests
{
    /// <summary>
    /// The five rollout phases in order. Target reads the matching entry of an index-aligned
    /// version list {1,2,3,2,1}, so the active version goes up to 3 and back down to 1.
    /// </summary>
    private static readonly string[] Phases = ["ilk-yayin", "guncelleme-v2", "guncelleme-v3", "geri-donus-v2", "geri-donus-v1"];
    /// <summary>
    /// Gives a 64-character lowercase SHA-256 hex digest of the seed's bytes. Equal seeds give
    /// equal digests, which lets two receipts match or differ on purpose.
    /// </summary>
    private static string Hex(int seed) => Convert.ToHexStringLower(SHA256.HashData(BitConverter.GetBytes(seed)));
    /// <summary>
    /// A 32-character hex run or rollout id, made from a GUID without hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>A CI release acceptance run as CI writes it, signed with the given key.</summary>
    private static byte[] Receipt(RSA key, string runId, string version, string changedPart = "")
    {
        // Builds one target's results for a list of report codes. Each phase lists every report in
        // PDF, Excel and Word with a file hash and one "sayfa-1" part hash. Only the first three
        // reports get active versions.
        object Target(string[] reports) => new
        {
            status = "passed",
            installation = new { id = Guid.NewGuid(), name = "Pilot ofis" },
            phases = Phases.Select((phase, index) => new
            {
                phase,
                status = "passed",
                activeVersions = reports.Take(3).ToDictionary(code => code, _ => new[] { 1, 2, 3, 2, 1 }[index]),
                reportZipSha256 = Hex(index),
                outputs = new[] { "PDF", "Excel", "Word" }.ToDictionary(format => format, format => reports.ToDictionary(code => code, code => new
                {
                    fileSha256 = Hex(code.Length),
                    profile = format + "-profil",
                    parts = new Dictionary<string, string> { ["sayfa-1"] = Hex(reports.Length == 5 && phase == "ilk-yayin" && format == "PDF" && code == "fatura" ? changedPart.Length : 0) }
                })),
                failedReport = (string?)null,
                failedFormat = (string?)null
            }).ToArray(),
            failure = (string?)null
        };
        // The signed payload is serialized once to bytes. Those exact bytes are both
        // base64-encoded into the envelope and signed, so the service can check the signature over
        // what it decodes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            kind = "ci-release-acceptance",
            runId,
            version,
            state = "passed",
            startedAt = DateTimeOffset.UtcNow.AddMinutes(-20),
            finishedAt = DateTimeOffset.UtcNow.AddMinutes(-1),
            archives = new Dictionary<string, string> { ["debian"] = Hex(101), ["windows"] = Hex(102) },
            checks = new[] { "layout", "xrmDocuments", "debian", "windows" }.ToDictionary(check => check, _ => "passed"),
            targets = new Dictionary<string, object>
            {
                ["xrm"] = Target(["fatura", "satis-ozeti", "cari-hareketleri", "satis-ozeti-tumu", "fatura-1043"]),
                ["customer"] = Target(["fatura", "satis-ozeti", "cari-hareketleri"])
            }
        });
        // The envelope identifies the key by the SHA-256 hex of its SubjectPublicKeyInfo DER bytes
        // and signs with RSA PKCS#1 v1.5 over SHA-256. A receipt from another key therefore
        // carries a keyId the service does not know.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            keyId = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo())),
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        });
    }

    /// <summary>
    /// Writes the public half of the key as PEM into the given directory and returns its path for
    /// the ReleaseAcceptancePublicKeyPath setting.
    /// </summary>
    private static string PublicKey(RSA key, string directory)
    {
        var path = Path.Combine(directory, "ci-kabul.pem");
        File.WriteAllText(path, key.ExportSubjectPublicKeyInfoPem());
        return path;
    }

    /// <summary>A security directory for office mode behind the proxy, with its key and roles.</summary>
    internal static (string Directory, string Key) Office(string roles)
    {
        // The key is 32 random bytes written as uppercase hex to proxy.key. Requests then send it
        // in X-Office-Key, while roles.json maps user names to roles.
        var security = ServiceHost.NewDirectory();
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(Path.Combine(security, "proxy.key"), key);
        File.WriteAllText(Path.Combine(security, "roles.json"), roles);
        return (security, key);
    }

    /// <summary>
    /// Calls read every 250 ms until it returns a value, failing the test once the deadline has
    /// passed. The struct constraint makes T? a Nullable&lt;T&gt;, so callers signal "not yet" with
    /// null. read runs at least once even with a zero timeout.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T?>> read, int seconds = 30) where T : struct
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await read() is { } value) return value;
            Assert.True(DateTime.UtcNow < until, "zaman aşımı");
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// The RAPOR_FLEET_AGENT variable overrides the script path. Otherwise the path is resolved two
    /// directories above this source file, whose location CallerFilePath supplies at compile time.
    /// </summary>
    private static string Agent([CallerFilePath] string source = "") =>
        Environment.GetEnvironmentVariable("RAPOR_FLEET_AGENT")
        ?? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "../../stubs/fleet-agent/fleet-agent.py"));

    /// <summary>Runs the fleet agent stand-in and returns what it printed.</summary>
    private static async Task<string> AgentAsync(params string[] arguments)
    {
        // Runs the agent script with python3, passing the script path first and then the given
        // arguments, with both output streams captured.
        using var agent = Process.Start(new ProcessStartInfo("python3", [Agent(), .. arguments])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = await agent.StandardOutput.ReadToEndAsync();
        var error = await agent.StandardError.ReadToEndAsync();
        await agent.WaitForExitAsync();
        // A nonzero exit fails the test and shows the agent's stderr as the message. Output is
        // trimmed so callers can compare lines such as "kasa-1 preparing" exactly.
        Assert.True(agent.ExitCode == 0, error);
        return output.Trim();
    }

    [Fact]
    public async Task HealthRunsAndProbeAnswerInLocalAndProxyOfficeMode()
    {
        var (security, key) = Office("""{"mina":"publisher","ayse":"designer"}""");
        // Runs the same checks twice on a fresh service each time. First comes local mode, where
        // the run's actor is "yerel". Then comes proxy office mode, where the actor is the user
        // named in X-Office-User.
        foreach (var (settings, user) in new[] { (Array.Empty<string>(), "yerel"),
            (new[] { "--OfficePilot:Enabled=true", $"--OfficePilot:SecurityDirectory={security}" }, "mina") })
        {
            await using var service = await ServiceHost.StartAsync(settings);
            if (user != "yerel")
            {
                // The key is added to the default headers before the designer check, so the 403
                // for ayse comes from her role and not from a missing key. Only afterwards is mina
                // (publisher) set as the default user.
                service.Http.DefaultRequestHeaders.Add("X-Office-Key", key);
                using var designer = new HttpRequestMessage(HttpMethod.Get, "/api/pilot/health");
                designer.Headers.Add("X-Office-User", "ayse");
                Assert.Equal(HttpStatusCode.Forbidden, (await service.Http.SendAsync(designer)).StatusCode);
                service.Http.DefaultRequestHeaders.Add("X-Office-User", user);
            }
            var probe = await service.PostJsonAsync("/api/pilot/probe", new { });
            Assert.Equal("ok", probe.GetProperty("status").GetString());
            Assert.True(probe.GetProperty("bytes").GetInt32() > 0);

            // The probe's run is logged in the background, so the list is polled until it holds an
            // entry. SingleOrDefault gives null while empty and throws if more than one run shows
            // up.
            var run = await EventuallyAsync(async () =>
                (await service.GetJsonAsync("/api/pilot/runs?limit=10")).EnumerateArray().Cast<JsonElement?>().SingleOrDefault());
            Assert.Equal((user, "Denetim", "PDF", 200), (run.GetProperty("actor").GetString(), run.GetProperty("operation").GetString(),
                run.GetProperty("format").GetString(), run.GetProperty("status").GetInt32()));
            var health = await service.GetJsonAsync("/api/pilot/health");
            // The health result must report storage as true, two report workers, and the probe run
            // as the last PDF. No Excel run has happened, so lastExcel is null.
            Assert.Equal(("ok", true, 2), (health.GetProperty("status").GetString(), health.GetProperty("storage").GetBoolean(),
                health.GetProperty("reportWorkers").GetInt32()));
            Assert.Equal(run.GetProperty("id").GetInt64(), health.GetProperty("lastPdf").GetProperty("id").GetInt64());
            Assert.Equal(JsonValueKind.Null, health.GetProperty("lastExcel").ValueKind);
        }
        Directory.Delete(security, true);
    }

    [Fact]
    public async Task RolloutOverTwoAgentTargetsIsApprovedMovedOnCanceledRetriedAndReconciled()
    {
        var (security, key) = Office("""{"selin":"admin"}""");
        var work = ServiceHost.NewDirectory();
        var database = Path.Combine(work, "filo.db");
        using var ci = RSA.Create(2048);
        await using var service = await ServiceHost.StartAsync("--OfficePilot:Enabled=true", $"--OfficePilot:SecurityDirectory={security}",
            $"--OfficePilot:RolloutDatabase={database}", $"--OfficePilot:ReleaseAcceptancePublicKeyPath={PublicKey(ci, work)}");
        service.Http.DefaultRequestHeaders.Add("X-Office-Key", key);
        service.Http.DefaultRequestHeaders.Add("X-Office-User", "selin");
        var runId = NewId();
        // The rollout refers to runId, so the signed acceptance run must be imported before a
        // rollout can be created for it.
        var imported = await service.Http.PostAsync("/api/pilot/release-acceptance/import", new ByteArrayContent(Receipt(ci, runId, "1.4.0-rc.1")));
        Assert.Equal(HttpStatusCode.Created, imported.StatusCode);

        // The agent registers both targets at version 1.3.0 straight in the rollout database file
        // that the service was given.
        await AgentAsync(database, "register", "kasa-1", "--platform", "debian", "--version", "1.3.0");
        await AgentAsync(database, "register", "kasa-2", "--platform", "windows", "--version", "1.3.0");
        var fleet = await service.GetJsonAsync("/api/pilot/release-rollouts");
        Assert.Equal(["kasa-1", "kasa-2"], fleet.GetProperty("targets").EnumerateArray().Select(target => target.GetProperty("id").GetString()));

        var id = NewId();
        var rollouts = "/api/pilot/release-rollouts";
        var created = await service.Http.PostAsJsonAsync(rollouts, new { id, runId, targets = new[] { "kasa-1", "kasa-2" } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // Posting a rollout id that already exists answers 409, even with a different target list.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync(rollouts, new { id, runId, targets = new[] { "kasa-2" } })).StatusCode);
        async Task<string?> Step(string target, string action, object? window = null) =>
            (await service.PostJsonAsync($"{rollouts}/{id}/{target}/{action}", window ?? new { })).GetProperty("status").GetString();
        // The approval window opened a minute ago and lasts an hour, so approved targets can be
        // advanced at once.
        var window = new { from = DateTimeOffset.UtcNow.AddMinutes(-1), until = DateTimeOffset.UtcNow.AddHours(1) };
        Assert.Equal("approved", await Step("kasa-1", "approve", window));
        Assert.Equal("approved", await Step("kasa-2", "approve", window));
        Assert.Equal("canceled", await Step("kasa-2", "cancel"));
        // A canceled target cannot be retried, so only kasa-1 is moved on by the agent's advance
        // calls below.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync($"{rollouts}/{id}/kasa-2/retry", new { })).StatusCode);

        Assert.Equal("kasa-1 preparing", await AgentAsync(database, "advance", id));
        foreach (var stage in new[] { "draining", "backing-up", "installing" })
            Assert.Equal($"kasa-1 {stage}", await AgentAsync(database, "advance", id));
        // After fail, the next advance output is not checked. The one after it must report
        // rolled-back, and retry then takes kasa-1 back to draft for a second attempt.
        await AgentAsync(database, "fail", id, "kasa-1");
        await AgentAsync(database, "advance", id);
        Assert.Equal("kasa-1 rolled-back", await AgentAsync(database, "advance", id));
        Assert.Equal("draft", await Step("kasa-1", "retry"));
        Assert.Equal("approved", await Step("kasa-1", "approve", window));
        foreach (var stage in new[] { "preparing", "draining", "backing-up", "installing", "verifying" })
            Assert.Equal($"kasa-1 {stage}", await AgentAsync(database, "advance", id));
        // Taking the target offline while verifying moves it to inspection. An admin reconcile
        // returns it to verifying before commit.
        Assert.Equal("kasa-1 inspection", await AgentAsync(database, "offline", id, "kasa-1"));
        Assert.Equal("verifying", await Step("kasa-1", "reconcile"));
        Assert.Equal("kasa-1 committing", await AgentAsync(database, "advance", id));
        Assert.Equal("kasa-1 completed", await AgentAsync(database, "advance", id));

        var detail = await service.GetJsonAsync($"{rollouts}/{id}");
        // kasa-1 finished on attempt 2 after its rollback, while kasa-2 stayed at attempt 1. The
        // events record who caused each status: selin for API steps and fleet-agent for agent
        // steps.
        Assert.Equal([("kasa-1", "completed", 2), ("kasa-2", "canceled", 1)], detail.GetProperty("targets").EnumerateArray()
            .Select(step => (step.GetProperty("targetId").GetString(), step.GetProperty("status").GetString(), step.GetProperty("attempt").GetInt32())));
        var events = detail.GetProperty("events").EnumerateArray().Where(item => item.GetProperty("targetId").GetString() == "kasa-1")
            .Select(item => (item.GetProperty("status").GetString(), item.GetProperty("actor").GetString())).ToArray();
        Assert.Contains(("draft", "selin"), events);
        Assert.Contains(("inspection", "fleet-agent"), events);
        Assert.Contains(("verifying", "selin"), events);
        fleet = await service.GetJsonAsync(rollouts);
        // Only the completed target reports the new version; the canceled one keeps 1.3.0.
        Assert.Equal(["1.4.0-rc.1", "1.3.0"], fleet.GetProperty("targets").EnumerateArray().Select(target => target.GetProperty("version").GetString()));
        Directory.Delete(security, true);
        Directory.Delete(work, true);
    }

    [Fact]
    public async Task MaintenancePauseRefusesWritingApiCallsButLetsReadsAndTheAgentTokenThrough()
    {
        var work = ServiceHost.NewDirectory();
        var marker = Path.Combine(work, "bakim");
        // The service is paused while the marker file exists. The file's content is a token that
        // lets matching requests through during the pause.
        await using var service = await ServiceHost.StartAsync($"--OfficePilot:MaintenanceMarker={marker}");
        Assert.False((await service.GetJsonAsync("/api/pilot/rollout-readiness")).GetProperty("paused").GetBoolean());
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(marker, token + "\n");

        // During the pause a write answers 503 with Retry-After 30, while a read still succeeds
        // and readiness reports paused.
        var refused = await service.Http.PostAsJsonAsync("/api/connections", new { name = "bakımda" });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        Assert.Equal("30", refused.Headers.GetValues("Retry-After").Single());
        Assert.Equal(HttpStatusCode.OK, (await service.Http.GetAsync("/api/connections")).StatusCode);
        Assert.True((await service.GetJsonAsync("/api/pilot/rollout-readiness")).GetProperty("paused").GetBoolean());

        // Random ids are used because the test only checks that the pause does not block the
        // request. Any status other than 503 counts as let through.
        var acceptance = $"/api/connections/{Guid.NewGuid()}/reports/{Guid.NewGuid()}/publication/chain-batches/acceptance/run";
        using (var wrong = new HttpRequestMessage(HttpMethod.Post, acceptance) { Content = JsonContent.Create(new { }) })
        {
            // A header value that is not the marker's token is refused like any other write.
            wrong.Headers.Add("X-Pilot-Acceptance", new string('0', 64));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await service.Http.SendAsync(wrong)).StatusCode);
        }
        using (var agent = new HttpRequestMessage(HttpMethod.Post, acceptance) { Content = JsonContent.Create(new { }) })
        {
            agent.Headers.Add("X-Pilot-Acceptance", token);
            Assert.NotEqual(HttpStatusCode.ServiceUnavailable, (await service.Http.SendAsync(agent)).StatusCode);
        }
        // Removing the marker ends the pause without a restart.
        File.Delete(marker);
        Assert.NotEqual(HttpStatusCode.ServiceUnavailable, (await service.Http.PostAsJsonAsync("/api/connections", new { name = "bakımda" })).StatusCode);
        Directory.Delete(work, true);
    }

    [Fact]
    public async Task SignedReceiptsImportThroughTheRouteAndTheInboxTamperedOnesAreRefusedAndRunsCompare()
    {
        var work = ServiceHost.NewDirectory();
        // Receipts dropped in this inbox directory are imported in the background and logged with
        // source "ci".
        var inbox = Directory.CreateDirectory(Path.Combine(work, "gelen")).FullName;
        using var ci = RSA.Create(2048);
        string first = NewId(), second = NewId();
        File.WriteAllBytes(Path.Combine(inbox, first + ".json"), Receipt(ci, first, "1.4.0-rc.1"));
        var legacy = Path.Combine(work, "eski-kabul.json");
        // An unsigned legacy receipt at a separate path is expected to appear as the list's
        // archive entry, not among the signed runs.
        File.WriteAllText(legacy, """{"schemaVersion":1,"kind":"ci-release-acceptance","runId":"00000000000000000000000000000001","version":"1.2.0-rc.1","state":"passed"}""");
        await using var service = await ServiceHost.StartAsync($"--OfficePilot:ReleaseAcceptancePublicKeyPath={PublicKey(ci, work)}",
            $"--OfficePilot:ReleaseAcceptanceDirectory={inbox}", $"--OfficePilot:ReleaseAcceptanceLegacyPath={legacy}");
        const string acceptance = "/api/pilot/release-acceptance";

        // Polls until the inbox receipt can be fetched. Any non-success answer counts as not
        // imported yet.
        var fromInbox = await EventuallyAsync(async () => await service.Http.GetAsync($"{acceptance}/{first}") is { IsSuccessStatusCode: true } found
            ? await service.JsonAsync(found) : (JsonElement?)null);
        Assert.Equal("1.4.0-rc.1", fromInbox.GetProperty("run").GetProperty("version").GetString());

        var receipt = Receipt(ci, second, "1.4.0-rc.2", changedPart: "yeni");
        var imported = await service.Http.PostAsync($"{acceptance}/import", new ByteArrayContent(receipt));
        Assert.Equal(HttpStatusCode.Created, imported.StatusCode);
        Assert.Equal("imported", (await service.JsonAsync(imported)).GetProperty("status").GetString());
        // Importing identical bytes again answers 200 instead of 201, and the import log records
        // it as a duplicate.
        Assert.Equal(HttpStatusCode.OK, (await service.Http.PostAsync($"{acceptance}/import", new ByteArrayContent(receipt))).StatusCode);

        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(Receipt(ci, NewId(), "1.4.0-rc.3"))!;
        // Rewrites "passed" to "failed" inside the decoded payload but keeps the old keyId and
        // signature, so the signature no longer matches the payload.
        envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(
            Convert.FromBase64String(envelope["payload"])).Replace("\"passed\"", "\"failed\"")));
        var tampered = await service.Http.PostAsJsonAsync($"{acceptance}/import", envelope);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, tampered.StatusCode);
        // A receipt signed by an unknown key is refused with 422 and logged as unknown-key.
        using var stranger = RSA.Create(2048);
        Assert.Equal(HttpStatusCode.UnprocessableEntity,
            (await service.Http.PostAsync($"{acceptance}/import", new ByteArrayContent(Receipt(stranger, NewId(), "1.4.0-rc.4")))).StatusCode);
        var imports = (await service.GetJsonAsync($"{acceptance}/imports")).EnumerateArray()
            .Select(entry => (entry.GetProperty("source").GetString(), entry.GetProperty("result").GetString())).ToArray();
        // The import log is newest first: the two refused imports, the duplicate, the manual
        // import, and then the inbox import.
        Assert.Equal([("manual", "unknown-key"), ("manual", "invalid-signature"), ("manual", "duplicate"), ("manual", "imported"), ("ci", "imported")], imports);

        var list = await service.GetJsonAsync(acceptance);
        Assert.Equal([second, first], list.GetProperty("runs").EnumerateArray().Select(run => run.GetProperty("runId").GetString()));
        Assert.Equal("1.2.0-rc.1", list.GetProperty("archive").GetProperty("version").GetString());
        // The evidence route must return the exact bytes that were imported.
        Assert.Equal(receipt, await service.Http.GetByteArrayAsync($"{acceptance}/{second}/evidence"));

        var compared = await service.GetJsonAsync($"{acceptance}/compare?before={first}&after={second}");
        var differences = compared.GetProperty("differences").EnumerateArray().ToArray();
        // Only the one part changed through changedPart may differ between the two runs. Every
        // other entry must be matched.
        var changed = Assert.Single(differences, difference => difference.GetProperty("status").GetString() != "matched");
        Assert.Equal(("xrm", "ilk-yayin", "PDF", "fatura", "changed", "sayfa-1"), (changed.GetProperty("target").GetString(),
            changed.GetProperty("phase").GetString(), changed.GetProperty("format").GetString(), changed.GetProperty("report").GetString(),
            changed.GetProperty("status").GetString(), changed.GetProperty("changedParts")[0].GetString()));
        // There is one entry per phase, format and report: 5 phases × 3 formats × (5 xrm + 3
        // customer reports) = 120.
        Assert.Equal(5 * 3 * (5 + 3), differences.Length);
        Directory.Delete(work, true);
    }

    [Fact]
    public async Task FirstRunDemoSeedsAConnectionAQueryAndAReportThatRenders()
    {
        await using var service = await ServiceHost.StartAsync("--Demo:Seed=true");
        // Seeding runs in the background. The marker file in the data directory shows that it
        // finished, and the wait is allowed up to 60 seconds.
        await EventuallyAsync(() => Task.FromResult(File.Exists(Path.Combine(service.DataDirectory, FirstRunDemo.Marker)) ? true : (bool?)null), 60);

        var connection = Assert.Single((await service.GetJsonAsync("/api/connections")).GetProperty("items").EnumerateArray());
        Assert.Equal(FirstRunDemo.ConnectionName, connection.GetProperty("name").GetString());
        var id = connection.GetProperty("id").GetString();
        var query = Assert.Single((await service.GetJsonAsync($"/api/connections/{id}/queries")).EnumerateArray());
        Assert.Equal("Tüm siparişler", query.GetProperty("name").GetString());
        var report = Assert.Single((await service.GetJsonAsync($"/api/connections/{id}/reports")).EnumerateArray());
        Assert.Equal(FirstRunDemo.ReportTitle, report.GetProperty("title").GetString());

        var draft = await service.GetJsonAsync($"/api/connections/{id}/reports/{report.GetProperty("id").GetString()}");
        // Previews the stored report document against the seeded connection. The demo data must
        // render on one page with three rows.
        var preview = await service.PostJsonAsync("/api/designer/preview", new { document = draft.GetProperty("document"), connectionId = id });
        Assert.Equal(1, preview.GetProperty("pageCount").GetInt32());
        Assert.Equal(3, preview.GetProperty("rowCount").GetInt32());
        // The PDF comes back base64-encoded, and its first four bytes must be the PDF header.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(preview.GetProperty("pdf").GetBytesFromBase64()[..4]));
        var svg = string.Concat(preview.GetProperty("svgPages").EnumerateArray().Select(page => page.GetString()));
        // The SVG pages are joined so the text checks see every page: one text must appear in the
        // rendered output and another must not.
        Assert.Contains("Dosya klasörü", svg);
        Assert.DoesNotContain("Zımba makinesi", svg);
    }
}
