// Stand-in for Microsoft SQL Server used by tests: listens on 127.0.0.1 and serves one SQLite file
// over TDS 7.4 to Microsoft.Data.SqlClient (TLS inside PRELOGIN, SQL logins, batches and RPCs).
// Start: dotnet run --project stubs/TdsServer -- --db <file.sqlite> --port <port> [--user u --password p]
//        [--cert server.pfx [--cert-password x]]   (--port 0 picks a free port; the port is printed)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TdsServer;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
if (!options.TryGetValue("db", out var db) || !File.Exists(db))
{
    Console.Error.WriteLine("usage: TdsServer --db <file.sqlite> --port <port> [--user u --password p] [--cert file.pfx [--cert-password x]]");
    return 2;
}
var certificate = options.TryGetValue("cert", out var pfx)
    ? X509CertificateLoader.LoadPkcs12FromFile(pfx, options.GetValueOrDefault("cert-password"))
    : SelfSigned();
var server = new ServerOptions(Path.GetFullPath(db), options.GetValueOrDefault("user"), options.GetValueOrDefault("password"));
var listener = new TcpListener(IPAddress.Loopback, int.Parse(options.GetValueOrDefault("port", "1433")));
listener.Start();
Console.WriteLine($"TdsServer listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port} for {server.Database}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, certificate, server).Run()) { IsBackground = true }.Start();
}

// A self-signed certificate for localhost, made at start when none is given.
static X509Certificate2 SelfSigned()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}

namespace TdsServer
{
    internal sealed record ServerOptions(string Database, string? User, string? Password);
}
