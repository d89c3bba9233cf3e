/*
 * Checks an SMTP server by speaking just enough of the protocol: it connects, reads the 220
 * greeting, sends EHLO, and quits. When StartTls is set, it also requires the STARTTLS extension,
 * upgrades the same socket to TLS against the configured host name, and repeats EHLO before QUIT.
 * CheckAsync drives the exchange, WriteAsync sends one command, and ExpectAsync reads one possibly
 * multi-line reply. Protocol, TLS, timeout and socket failures come back as an
 * SmtpConnectionCheck, while cancellation by the caller propagates.
 */
using System.Buffers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace WebRaporMotoru.Web;

internal static class SmtpConnectionProbe
{
    public static async Task<SmtpConnectionCheck> CheckAsync(ReportDeliverySettings settings, CancellationToken cancellation)
    {
        // Disabled settings return at once without opening a socket.
        if (!settings.Enabled) return new SmtpConnectionCheck(false, false, "SMTP ayarı gerekli.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 10-second budget covers the whole exchange, including the TLS handshake; linking
        // keeps the caller's token effective too.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var token = timeout.Token;
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(settings.Host, settings.Port, token);
            using var stream = client.GetStream();
            // The reader leaves the network stream open because the same stream is wrapped in an
            // SslStream after STARTTLS.
            using var greeting = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
            await ExpectAsync(greeting, 220, "SMTP sunucusu karşılama isteğini kabul etmedi.", token);
            await WriteAsync(stream, "EHLO localhost", token);
            // Each entry is the text after the reply code, so a line such as "250-STARTTLS" yields
            // "STARTTLS" and the check below compares whole keywords.
            var extensions = await ExpectAsync(greeting, 250, "SMTP sunucusu EHLO isteğini kabul etmedi.", token);
            if (!settings.StartTls)
            {
                await WriteAsync(stream, "QUIT", token);
                return new SmtpConnectionCheck(true, true, "SMTP bağlantısı ve EHLO yanıtı doğrulandı.");
            }
            // When the extension is missing, the method returns without sending QUIT.
            if (!extensions.Any(extension => extension.Equals("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                return new SmtpConnectionCheck(true, false, "SMTP sunucusu STARTTLS sunmuyor.");
            await WriteAsync(stream, "STARTTLS", token);
            await ExpectAsync(greeting, 220, "SMTP sunucusu STARTTLS isteğini kabul etmedi.", token);
            using var tls = new SslStream(stream, leaveInnerStreamOpen: true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = settings.Host }, token);
            // After the upgrade, replies must be read through the TLS stream, so a second reader
            // is built; the plaintext reader is not used again.
            using var protectedGreeting = new StreamReader(tls, Encoding.ASCII, leaveOpen: true);
            // EHLO is sent again because the server's session state starts over once TLS is
            // negotiated.
            await WriteAsync(tls, "EHLO localhost", token);
            await ExpectAsync(protectedGreeting, 250, "SMTP sunucusu TLS üzerinden EHLO isteğini kabul etmedi.", token);
            await WriteAsync(tls, "QUIT", token);
            return new SmtpConnectionCheck(true, true, "SMTP bağlantısı, STARTTLS ve EHLO yanıtı doğrulandı.");
        }
        catch (InvalidDataException error)
        {
            return new SmtpConnectionCheck(true, false, error.Message);
        }
        catch (System.Security.Authentication.AuthenticationException)
        {
            return new SmtpConnectionCheck(true, false, "SMTP TLS bağlantısı veya sertifikası doğrulanamadı.");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new SmtpConnectionCheck(true, false, "SMTP bağlantı testi zaman aşımına uğradı.");
        }
        catch (Exception error) when (error is IOException or SocketException)
        {
            return new SmtpConnectionCheck(true, false, "SMTP sunucusuna bağlanılamadı veya bağlantı kesildi.");
        }
    }

    private static ValueTask WriteAsync(Stream stream, string command, CancellationToken token) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes(command + "\r\n"), token);

    /// <summary>
    /// Reads reply lines until one with a space after the code, or a bare code, ends the reply. For
    /// example, "250-SIZE 100" then "250 HELP" returns ["SIZE 100", "HELP"]. Any line with the
    /// wrong code or a bad separator throws InvalidDataException with the caller's message. After
    /// 64 continuation lines, it throws at the end of the loop.
    /// </summary>
    private static async Task<string[]> ExpectAsync(StreamReader reader, int expectedCode, string error, CancellationToken token)
    {
        var prefix = expectedCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var details = new List<string>();
        for (var count = 0; count < 64; count++)
        {
            var line = await reader.ReadLineAsync(token);
            // RFC 5321 reply lines are CRLF-delimited and at most 512 octets
            // including the terminator. Resource exhaustion is also an SMTP failure.
            if (line is null || line.Length < 3 || line.Length > 510 ||
                !line.StartsWith(prefix, StringComparison.Ordinal) ||
                line.Length > 3 && line[3] is not (' ' or '-')) throw new InvalidDataException(error);
            // A bare "250" or "250 " contributes an empty entry.
            details.Add(line.Length <= 4 ? "" : line[4..].Trim());
            if (line.Length == 3 || line[3] == ' ') return details.ToArray();
        }
        throw new InvalidDataException(error);
    }
}
