// Stand-in for the SMTP server that ReportDelivery:SmtpHost names (scheduled report e-mail): listens
// on 127.0.0.1 and speaks EHLO/HELO, STARTTLS, AUTH PLAIN/LOGIN (when --user is given), MAIL, RCPT,
// DATA, RSET, NOOP and QUIT; each message it accepts is written to --dir as an .eml file.
// Start: dotnet run --project stubs/smtp -- --port <port> --dir <folder> [--user u --password p]
//        [--cert server.pfx [--cert-password x]]   (--port 0 picks a free port; the port is printed)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
if (!options.TryGetValue("dir", out var dir) || !int.TryParse(options.GetValueOrDefault("port", "25"), out var port)
    || options.ContainsKey("user") != options.ContainsKey("password"))
{
    Console.Error.WriteLine("usage: SmtpServer --port <port> --dir <folder> [--user u --password p] [--cert file.pfx [--cert-password x]]");
    return 2;
}
Directory.CreateDirectory(dir);
var certificate = options.TryGetValue("cert", out var pfx)
    ? X509CertificateLoader.LoadPkcs12FromFile(pfx, options.GetValueOrDefault("cert-password"))
    : SelfSigned();
var server = new ServerOptions(Path.GetFullPath(dir), certificate, options.GetValueOrDefault("user"), options.GetValueOrDefault("password"));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
listener.Start();
Console.WriteLine($"SmtpServer listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, writing to {server.Directory}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new SmtpSession(client, server).RunAsync());
}

// A self-signed certificate for localhost and 127.0.0.1, made at start when none is given.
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

namespace SmtpServer
{
    internal sealed record ServerOptions(string Directory, X509Certificate2 Certificate, string? User, string? Password);
}
