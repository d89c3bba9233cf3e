/*
 * These tests start the real service and check its access rules at the HTTP edge. In local mode it
 * must answer only loopback Host headers and treat the caller as an admin. In office mode the user
 * comes from proxy headers carrying a shared key, and roles limit what each user may reach. With a
 * licence required, licensed runs are refused, and the verify-license command exits with an error
 * on a licence that does not verify.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace WebRaporMotoru.Tests;

public class ServiceStartTests
{
    [Fact]
    public async Task StartsInLocalModeAndServesOnlyLoopbackHosts()
    {
        await using var service = await ServiceHost.StartAsync();
        Assert.Equal("ok", (await service.GetJsonAsync("/health/live")).GetProperty("status").GetString());
        // After startup the data directory must still be owner-only, and the two databases below
        // must already exist.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            File.GetUnixFileMode(service.DataDirectory));
        Assert.True(File.Exists(Path.Combine(service.DataDirectory, "connections.db")));
        Assert.True(File.Exists(Path.Combine(service.DataDirectory, "jobs", "jobs.db")));

        // The request still arrives on loopback; only its Host header names another host, and that
        // alone must be refused with 403.
        using var foreign = new HttpRequestMessage(HttpMethod.Get, "/health/live");
        foreign.Headers.Host = "rapor.example.com";
        Assert.Equal(HttpStatusCode.Forbidden, (await service.Http.SendAsync(foreign)).StatusCode);

        // With no proxy headers in local mode, the session reports the user "yerel" with the admin
        // role.
        var session = await service.GetJsonAsync("/api/pilot/session");
        Assert.Equal(("yerel", "admin"), (session.GetProperty("user").GetString(), session.GetProperty("role").GetString()));
    }

    [Fact]
    public async Task OfficeModeTakesTheProxyUserAndRefusesMissingKeysAndRoles()
    {
        // Office gets a user-to-role map and returns the security directory the service reads plus
        // the proxy key it expects.
        var (security, key) = PilotTests.Office("""{"ayse":"designer","mehmet":"operator"}""");
        await using var service = await ServiceHost.StartAsync("--OfficePilot:Enabled=true",
            $"--OfficePilot:SecurityDirectory={security}");

        // Both headers are sent only when a user is given; the key defaults to the one from
        // Office, so a test can swap in another key.
        async Task<HttpResponseMessage> As(string path, string? user, string? proxyKey = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (user is not null)
            {
                request.Headers.Add("X-Office-Key", proxyKey ?? key);
                request.Headers.Add("X-Office-User", user);
            }
            return await service.Http.SendAsync(request);
        }

        var session = await service.JsonAsync(await As("/api/pilot/session", "ayse"));
        Assert.Equal(("ayse", "designer", true), (session.GetProperty("user").GetString(),
            session.GetProperty("role").GetString(), session.GetProperty("canDesign").GetBoolean()));
        // No proxy headers means 401, while a known key with an unmapped user means 403, so a
        // missing caller and a refused caller stay apart.
        Assert.Equal(HttpStatusCode.Unauthorized, (await As("/api/pilot/session", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await As("/api/pilot/session", "ayse", new string('0', 64))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await As("/api/pilot/session", "kimse")).StatusCode);
        // The operator role cannot reach connections but the designer can, so the rule depends on
        // role and not only on being signed in.
        Assert.Equal(HttpStatusCode.Forbidden, (await As("/api/connections", "mehmet")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await As("/api/connections", "ayse")).StatusCode);
        // The health check needs no proxy headers even in office mode.
        Assert.Equal(HttpStatusCode.OK, (await As("/health/live", null)).StatusCode);
    }

    [Fact]
    public async Task LicenceGateRefusesLicensedRunsAndTheVerbRefusesABadLicence()
    {
        await using var service = await ServiceHost.StartAsync("--OfficePilot:LicenseRequired=true");
        // Preview must answer 403 with a body that mentions "lisans", telling a licence refusal
        // apart from other 403s.
        var response = await service.Http.PostAsJsonAsync("/api/designer/preview", new { });
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("lisans", await response.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);

        var licence = Path.Combine(service.DataDirectory, "lisans.json");
        // The public key is freshly generated and did not sign this licence, so verification must
        // fail.
        File.WriteAllText(licence, """{"payload":"e30=","signature":"AAAA"}""");
        using var rsa = RSA.Create(2048);
        var publicKey = Path.Combine(service.DataDirectory, "lisans.pem");
        File.WriteAllText(publicKey, rsa.ExportSubjectPublicKeyInfoPem());
        // The built web assembly runs as its own process with the verify-license verb, the
        // licence, the key and a fresh GUID as arguments.
        using var verb = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "WebRaporMotoru.Web.dll"), "verify-license", licence, publicKey, Guid.NewGuid().ToString()])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        await verb.WaitForExitAsync();
        // Failure must give exit code 1 and the message on standard error.
        Assert.Equal(1, verb.ExitCode);
        Assert.Contains("Lisans doğrulanamadı.", await verb.StandardError.ReadToEndAsync());
    }
}
