/*
 * Recipient groups, the SMTP probe and scheduled e-mail delivery are tested over HTTP, with a
 * SmtpStandIn child process that writes each received message as an .eml file into a folder.
 * ScheduleAsync uploads a JSON file connection, publishes the order list, creates a recipient
 * group and a daily schedule, then moves a ShiftedClock to the schedule's run time. ShiftedClock
 * is registered as the service's TimeProvider, so its shift makes schedules and automatic retries
 * come due without waiting. UntilAsync polls until a probe returns a value, and Attachments
 * decodes the base64 parts of a saved message for the PDF and workbook checks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;

namespace WebRaporMotoru.Tests;

/// <summary>
/// E-mail delivery of scheduled outputs against the SMTP stand-in (stubs/smtp). The service sends
/// plain SMTP to 127.0.0.1 (ReportDelivery:UseStartTls=false), which ReportDeliverySettings allows
/// only for a loopback IP literal: System.Net.Mail would not trust the stand-in's self-signed
/// certificate. Schedules render through Chromium, so those tests pass only as a non-root user.
/// </summary>
public class ReportDeliveryTests
{
    /// <summary>
    /// Two orders. The Musteri value of the first one is later looked for inside the mailed
    /// workbook.
    /// </summary>
    private const string Orders = """[{"SiparisId":1,"Musteri":"Anka Ltd","Tutar":120.5},{"SiparisId":2,"Musteri":"Bora AŞ","Tutar":80}]""";

    /// <summary>
    /// The import maps the "orders" query id to a real query through queryMappings. The "tum"
    /// profile is the one the schedule names, and the Excel block sets the workbook's sheet and
    /// columns.
    /// </summary>
    private const string Report = """
        <ReportDefinition schemaVersion="1" unit="mm" title="Sipariş listesi">
          <DataSources>
            <Query id="orders" savedQueryId="00000000-0000-0000-0000-000000000001" label="Siparişler">
              <Column name="SiparisId" type="number" />
              <Column name="Musteri" type="text" />
              <Column name="Tutar" type="number" defaultFormat="number2" />
            </Query>
          </DataSources>
          <FilterProfiles>
            <Profile id="tum" name="Tüm siparişler" />
          </FilterProfiles>
          <Excel source="orders" sheet="Siparişler">
            <Column name="Musteri" heading="Müşteri" format="general" />
            <Column name="Tutar" heading="Tutar" format="number2" />
          </Excel>
          <Page id="main" name="Ana sayfa" width="210" height="297" marginLeft="12" marginTop="12" marginRight="12" marginBottom="12">
            <Band id="rows" type="data" minHeight="8" source="orders">
              <Text id="customer" x="0" y="0" width="100" height="6"><Value kind="field" source="orders" column="Musteri" /></Text>
              <Text id="amount" x="110" y="0" width="40" height="6" format="number2"><Value kind="field" source="orders" column="Tutar" /></Text>
            </Band>
          </Page>
        </ReportDefinition>
        """;

    [Fact]
    public async Task RecipientGroupOfTwoAddressesIsCreatedAndEdited()
    {
        // A fresh service is started for this test, which is why the group list below holds
        // exactly one group.
        await using var service = await ServiceHost.StartAsync();
        var created = await service.Http.PostAsJsonAsync("/api/pilot/recipient-groups",
            new { name = "Satış", recipients = new[] { "ayse@example.test", "mehmet@example.test" } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await service.JsonAsync(created)).GetProperty("id").GetGuid();

        var edited = await service.JsonAsync(await service.Http.PutAsJsonAsync($"/api/pilot/recipient-groups/{id}",
            new { name = "Satış ekibi", recipients = new[] { "ayse@example.test", "can@example.test" }, revision = 0 }));
        // The create leaves the group at revision 0, so an edit sent with revision 0 moves it to
        // 1.
        Assert.Equal(1, edited.GetProperty("revision").GetInt64());
        var group = Assert.Single((await service.GetJsonAsync("/api/pilot/recipient-groups")).EnumerateArray());
        Assert.Equal(("Satış ekibi", "ayse@example.test,can@example.test", 1L), (group.GetProperty("name").GetString(),
            string.Join(",", group.GetProperty("recipients").EnumerateArray().Select(item => item.GetString())),
            group.GetProperty("revision").GetInt64()));

        // Sending revision 0 again after the edit is a stale write and must be refused with 409.
        var stale = await service.Http.PutAsJsonAsync($"/api/pilot/recipient-groups/{id}",
            new { name = "Satış", recipients = new[] { "ayse@example.test" }, revision = 0 });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task SmtpTestPassesAgainstTheStandInAndFailsForAClosedPort()
    {
        // One SmtpStandIn process serves all three service starts below. Only the service settings
        // change between them.
        using var smtp = SmtpStandIn.Start(ServiceHost.NewDirectory());
        // Each call starts its own service with the sender set plus the given settings, and
        // disposes it before returning the status and parsed body.
        async Task<(HttpStatusCode, JsonElement)> TestAsync(params string[] settings)
        {
            await using var service = await ServiceHost.StartAsync(["--ReportDelivery:Sender=rapor@example.test", .. settings]);
            var response = await service.Http.PostAsync("/api/pilot/deliveries/test", null);
            return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }

        // Plain SMTP to the loopback IP on the listening port answers 200 with ok true.
        var (status, result) = await TestAsync("--ReportDelivery:SmtpHost=127.0.0.1", $"--ReportDelivery:SmtpPort={smtp.Port}",
            "--ReportDelivery:UseStartTls=false");
        Assert.Equal((HttpStatusCode.OK, true), (status, result.GetProperty("ok").GetBoolean()));

        (status, result) = await TestAsync("--ReportDelivery:SmtpHost=127.0.0.1", $"--ReportDelivery:SmtpPort={ClosedPort()}",
            "--ReportDelivery:UseStartTls=false");
        Assert.Equal((HttpStatusCode.ServiceUnavailable, false, "SMTP sunucusuna bağlanılamadı veya bağlantı kesildi."),
            (status, result.GetProperty("ok").GetBoolean(), result.GetProperty("message").GetString()));

        // With STARTTLS the probe upgrades the connection and refuses the stand-in's self-signed certificate.
        (status, result) = await TestAsync("--ReportDelivery:SmtpHost=localhost", $"--ReportDelivery:SmtpPort={smtp.Port}");
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "SMTP TLS bağlantısı veya sertifikası doğrulanamadı."),
            (status, result.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task ScheduleBoundToTheGroupMailsThePdfAndExcelToBothRecipients()
    {
        using var smtp = SmtpStandIn.Start(ServiceHost.NewDirectory());
        var clock = new ShiftedClock();
        // The shifted clock replaces the TimeProvider in the service's container, so the schedule
        // and the delivery retries read its time.
        await using var service = await ServiceHost.StartAsync(services => services.AddSingleton<TimeProvider>(clock),
            "--ReportDelivery:SmtpHost=127.0.0.1", $"--ReportDelivery:SmtpPort={smtp.Port}",
            "--ReportDelivery:UseStartTls=false", "--ReportDelivery:Sender=rapor@example.test");
        await ScheduleAsync(service, clock, "ayse@example.test", "mehmet@example.test");

        // The probe returns null until exactly two .eml files exist, one per recipient.
        var messages = await UntilAsync(() => Task.FromResult(Directory.GetFiles(smtp.Directory, "*.eml") is { Length: 2 } files ? files : null));
        // Each file's Delivered-To header is sorted and compared, so the order in which the
        // messages were written does not matter.
        Assert.Equal(["ayse@example.test", "mehmet@example.test"], messages
            .Select(file => Regex.Match(File.ReadAllText(file), @"^Delivered-To: (\S+)", RegexOptions.Multiline).Groups[1].Value).Order());
        foreach (var message in messages)
        {
            var files = Attachments(File.ReadAllText(message));
            Assert.Equal([".pdf", ".xlsx"], files.Keys.Select(Path.GetExtension).Order());
            // Attachment names start with the report's publication code.
            Assert.All(files.Keys, name => Assert.StartsWith("siparis-listesi-", name));
            var pdf = files.Single(file => file.Key.EndsWith(".pdf")).Value;
            // The PDF must start with its header magic and contain an end-of-file marker after it.
            Assert.True(pdf.AsSpan().StartsWith("%PDF-"u8) && pdf.AsSpan().IndexOf("%%EOF"u8) > 0);
            using var workbook = new ZipArchive(new MemoryStream(files.Single(file => file.Key.EndsWith(".xlsx")).Value));
            // The workbook is a zip archive, and at least one entry under xl/ must contain the
            // first order's customer text.
            Assert.Contains(workbook.Entries, entry => entry.FullName.StartsWith("xl/") && new StreamReader(entry.Open()).ReadToEnd().Contains("Anka Ltd"));
        }
        // The user's own list shows the deliveries their schedule made.
        var own = (await service.GetJsonAsync("/api/v1/reports/siparis-listesi/deliveries")).GetProperty("deliveries").EnumerateArray().ToArray();
        // The deliveries endpoint under the report code lists one sent delivery per recipient.
        Assert.Equal(["sent", "sent"], own.Select(item => item.GetProperty("state").GetString()));
    }

    [Fact]
    public async Task DeliveryToAStoppedServerFailsShowsInAlertsAndARetrySendsAfterRestart()
    {
        var folder = ServiceHost.NewDirectory();
        int port;
        // The SmtpStandIn process is started only to obtain a port and is disposed at once, so
        // deliveries meet a closed port until it is restarted on the same port.
        using (var first = SmtpStandIn.Start(folder)) port = first.Port;
        var clock = new ShiftedClock();
        await using var service = await ServiceHost.StartAsync(services => services.AddSingleton<TimeProvider>(clock),
            "--ReportDelivery:SmtpHost=127.0.0.1", $"--ReportDelivery:SmtpPort={port}",
            "--ReportDelivery:UseStartTls=false", "--ReportDelivery:Sender=rapor@example.test");
        await ScheduleAsync(service, clock, "ayse@example.test");

        // An unreachable server is retried automatically 5, 10 and 20 minutes later, then the
        // delivery counts as failed; each attempt shows in the alerts.
        JsonElement delivery;
        // Each pass waits for the alert with the next attempt count. If nextRetryAt is set, the
        // delivery must be waiting and the clock jumps to that time. Attempts 1 to 3 carry retry
        // times 5, 10 and 20 minutes out; attempt 4 has none and ends the loop.
        for (var attempt = 1; ; attempt++)
        {
            delivery = (await UntilAsync(async () => (await service.GetJsonAsync("/api/pilot/deliveries/alerts"))
                .GetProperty("deliveries").EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.Object } item
                && item.GetProperty("attempts").GetInt32() == attempt ? new[] { item } : null))[0];
            Assert.StartsWith("E-posta gönderilemedi:", delivery.GetProperty("error").GetString());
            if (delivery.GetProperty("nextRetryAt").ValueKind == JsonValueKind.Null) break;
            Assert.Equal("waiting", delivery.GetProperty("state").GetString());
            clock.MoveTo(delivery.GetProperty("nextRetryAt").GetInt64());
        }
        // After the automatic retries run out the delivery is failed at 4 attempts, and a manual
        // retry is still offered.
        Assert.Equal(("failed", 4, true), (delivery.GetProperty("state").GetString(), delivery.GetProperty("attempts").GetInt32(),
            delivery.GetProperty("canRetry").GetBoolean()));

        // The restart reuses the folder and the port the service is configured for, so the next
        // send reaches it.
        using var again = SmtpStandIn.Start(folder, port);
        var retry = await service.Http.PostAsJsonAsync($"/api/v1/reports/siparis-listesi/deliveries/{delivery.GetProperty("id").GetGuid()}/retry",
            new { attempts = 4 });
        Assert.Equal(HttpStatusCode.Accepted, retry.StatusCode);
        var message = await UntilAsync(() => Task.FromResult(Directory.GetFiles(folder, "*.eml").SingleOrDefault()));
        Assert.Equal(2, Attachments(File.ReadAllText(message)).Count);
        var sent = (await service.GetJsonAsync("/api/v1/reports/siparis-listesi/deliveries")).GetProperty("deliveries")[0];
        // The manual retry counts as the fifth attempt and succeeds.
        Assert.Equal(("sent", 5), (sent.GetProperty("state").GetString(), sent.GetProperty("attempts").GetInt32()));
    }

    /// <summary>
    /// Publishes the order list from a JSON file connection, makes a recipient group and a daily
    /// schedule bound to it, and moves the clock to the schedule's first run.
    /// </summary>
    private static async Task ScheduleAsync(ServiceHost service, ShiftedClock clock, params string[] recipients)
    {
        // The multipart fields name the provider, the connection name and the uploaded file, built
        // from the Orders JSON.
        using var upload = new MultipartFormDataContent
        {
            { new StringContent("json"), "provider" },
            { new StringContent("Siparişler"), "name" },
            { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(Orders)), "file", "siparisler.json" },
        };
        var connection = (await service.JsonAsync(await service.Http.PostAsync("/api/connections/files", upload))).GetProperty("id").GetGuid();
        // The query reads table "Veri" in "main" and lists the three columns the report definition
        // declares.
        var query = await ReportSetup.QueryAsync(service, connection, "Siparişler", "main", "Veri", ["SiparisId", "Musteri", "Tutar"]);
        var draft = await service.PostJsonAsync($"/api/connections/{connection}/reports/import", new
        {
            xml = Report, title = "Sipariş listesi",
            queryMappings = new Dictionary<string, Guid> { ["orders"] = query },
        });
        // Publishing sends the draft's revision along with the publication code that the delivery
        // URLs and attachment names use.
        await service.PostJsonAsync($"/api/connections/{connection}/reports/{draft.GetProperty("id").GetGuid()}/publication",
            new { code = "siparis-listesi", draftRevision = draft.GetProperty("draftRevision").GetString() });
        var group = await service.JsonAsync(await service.Http.PostAsJsonAsync("/api/pilot/recipient-groups",
            new { name = "Satış", recipients }));
        var schedule = await service.JsonAsync(await service.Http.PostAsJsonAsync("/api/v1/reports/siparis-listesi/schedules", new
        {
            profileId = "tum", frequency = "daily", time = DateTime.Now.AddMinutes(2).ToString("HH:mm"),
            recipientGroupId = group.GetProperty("id").GetGuid(),
        }));
        // MoveTo puts the service clock one second past nextRunAt, so the run is due at the next
        // check.
        clock.MoveTo(schedule.GetProperty("nextRunAt").GetInt64());
    }

    /// <summary>System.Net.Mail writes each attachment as a base64 part whose (possibly folded) Content-Type names the file.</summary>
    private static Dictionary<string, byte[]> Attachments(string message) =>
        Regex.Matches(message, @";\s+name=(?<name>\S+)\r\n(?:.+\r\n)*\r\n(?<body>[A-Za-z0-9+/=\r\n]+?)\r\n--")
            .ToDictionary(part => part.Groups["name"].Value, part => Convert.FromBase64String(part.Groups["body"].Value));

    private static int ClosedPort()
    {
        // Binding to port 0 lets the system choose a free loopback port, and stopping the listener
        // leaves nothing accepting on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<T> UntilAsync<T>(Func<Task<T?>> probe) where T : class
    {
        // The deadline is two minutes, with a 500 ms pause between failed probes and none before
        // the first one.
        for (var deadline = DateTime.UtcNow.AddMinutes(2); ; await Task.Delay(500))
        {
            // A probe signals "not yet" with null, so the value returned is always non-null.
            if (await probe() is { } value) return value;
            Assert.True(DateTime.UtcNow < deadline, "Beklenen durum iki dakikada oluşmadı.");
        }
    }

    /// <summary>The system clock moved ahead, so schedules and automatic retries come due at once; timers stay real.</summary>
    private sealed class ShiftedClock : TimeProvider
    {
        /// <summary>
        /// The offset in ticks added to real time. It only grows, because each MoveTo adds to it.
        /// </summary>
        private long _shift;
        /// <summary>
        /// Interlocked.Read keeps the 64-bit offset whole when the service's threads read it while
        /// a test thread moves it.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow().AddTicks(Interlocked.Read(ref _shift));
        /// <summary>
        /// Adds the gap between the target and the current shifted time plus one second. For
        /// example, if the shifted time is 1,000 ms and the target is 61,000 ms, 61 s are added and
        /// the new time reads 62,000 ms.
        /// </summary>
        public void MoveTo(long unixMilliseconds) => Interlocked.Add(ref _shift,
            (DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds) - GetUtcNow() + TimeSpan.FromSeconds(1)).Ticks);
    }

    /// <summary>
    /// Runs stubs/smtp (RAPOR_SMTP names its dll; else the repository's build output) and reads the
    /// port it prints.
    /// </summary>
    private sealed class SmtpStandIn : IDisposable
    {
        private readonly Process _process;
        public int Port { get; }
        public string Directory { get; }

        private SmtpStandIn(Process process, int port, string directory) => (_process, Port, Directory) = (process, port, directory);

        /// <summary>
        /// With port 0 the process picks a port itself; passing a port reuses one an earlier
        /// process had.
        /// </summary>
        public static SmtpStandIn Start(string directory, int port = 0)
        {
            // The RAPOR_SMTP environment variable wins over searching the build output.
            var dll = Environment.GetEnvironmentVariable("RAPOR_SMTP") ?? BuildOutput();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", [dll, "--port", port.ToString(), "--dir", directory])
                    { RedirectStandardOutput = true, RedirectStandardError = true },
            };
            // Completed from the first stdout line that reports the listening address and port,
            // and TrySetResult ignores any later match.
            var listening = new TaskCompletionSource<int>();
            process.OutputDataReceived += (_, line) =>
            {
                if (line.Data is { } text && Regex.Match(text, @"listening on 127\.0\.0\.1:(\d+)") is { Success: true } match)
                    listening.TrySetResult(int.Parse(match.Groups[1].Value));
            };
            process.Start();
            process.BeginOutputReadLine();
            // Standard error is redirected, so it is read as well, even though nothing is done
            // with it.
            process.BeginErrorReadLine();
            // This blocks up to 30 seconds for the listening line, and the port read from that
            // line becomes Port.
            Assert.True(listening.Task.Wait(TimeSpan.FromSeconds(30)), "SMTP yerine geçen sunucu başlamadı.");
            return new SmtpStandIn(process, listening.Task.Result, directory);
        }

        private static string BuildOutput()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (root is not null && !File.Exists(Path.Combine(root.FullName, "WebRaporMotoru.sln"))) root = root.Parent;
            // Release output is tried before Debug output. If neither file exists, a
            // FileNotFoundException says how to point RAPOR_SMTP at the dll.
            return new[] { "Release", "Debug" }.Select(configuration => Path.Combine(root?.FullName ?? "", "stubs", "smtp", "bin",
                configuration, "net10.0", "SmtpServer.dll")).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("stubs/smtp derlenmemiş; RAPOR_SMTP ile SmtpServer.dll yolunu verin.");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and WaitForExit makes sure it is gone before
            // the port is reused.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
