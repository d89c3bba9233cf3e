/*
 * Test host that runs the real service in-process over HTTP. StartAsync makes a fresh data
 * directory, builds the app with loopback, port and storage settings plus any extra settings,
 * starts it, and only then creates the HttpClient, because the bound address is known only after
 * start. The JSON helpers fail the test on a non-success status, and DisposeAsync stops the app
 * and removes its directory.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using WebRaporMotoru.Web;

namespace WebRaporMotoru.Tests;

/// <summary>
/// Starts the service the way Main does (ConnectionApplication.Build), on a free loopback port
/// with its own 0700 data directory, and talks to it over HTTP.
/// </summary>
public sealed class ServiceHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string DataDirectory { get; }

    /// <summary>The CA of the test PostgreSQL (tests/start-postgres.sh) and its superuser connection.</summary>
    public static string PostgreSqlCa => Environment.GetEnvironmentVariable("RAPOR_PG_CA") ?? "/tmp/rapor-run/postgres/ca.pem";
    /// <summary>
    /// SslMode=VerifyFull makes the connection check that the server certificate chains to
    /// PostgreSqlCa and matches the host.
    /// </summary>
    public static string PostgreSqlAdmin =>
        $"Host=localhost;Database=rapor;Username=rapor_admin;Password=rapor_admin;SslMode=VerifyFull;RootCertificate={PostgreSqlCa}";
    public HttpClient Http { get; }

    /// <summary>
    /// Called after the app has started: with port 0 the OS picks the port, and app.Urls.First()
    /// gives the real bound address only then.
    /// </summary>
    private ServiceHost(WebApplication app, string directory)
    {
        _app = app;
        DataDirectory = directory;
        // The long timeout leaves room for slow requests such as rendering.
        Http = new HttpClient { BaseAddress = new Uri(app.Urls.First()), Timeout = TimeSpan.FromMinutes(3) };
    }

    public static Task<ServiceHost> StartAsync(params string[] settings) => StartAsync(null, settings);

    public static async Task<ServiceHost> StartAsync(Action<IServiceCollection>? configure, params string[] settings)
    {
        var directory = NewDirectory();
        // Caller settings come after the defaults in the argument list.
        var app = ConnectionApplication.Build(["--urls", "http://127.0.0.1:0", "--environment", "Production",
            "--contentRoot", AppContext.BaseDirectory,
            $"--ConnectionStorage:Directory={directory}", "--Logging:LogLevel:Default=Warning", .. settings], configure);
        await app.StartAsync();
        return new ServiceHost(app, directory);
    }

    public static string NewDirectory()
    {
        // The "N" format gives 32 hex digits without dashes, so each directory name is unique per
        // call.
        var directory = Path.Combine(Path.GetTempPath(), "rapor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return directory;
    }

    public async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        // The body is read before the status check so a failing assert message shows both the
        // status code and what the service sent back.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    public async Task<JsonElement> GetJsonAsync(string path) => await JsonAsync(await Http.GetAsync(path));

    public async Task<JsonElement> PostJsonAsync(string path, object body) =>
        await JsonAsync(await Http.PostAsJsonAsync(path, body));

    /// <summary>
    /// The client is disposed first, then the app is stopped and disposed, and the directory is
    /// removed last, once nothing can still write to it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        // An IOException while deleting is ignored, so disposal still completes.
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}
