// Stand-in for the SMTP server that ReportDelivery:SmtpHost names: one client connection, following
// RFC 5321 (commands and replies), RFC 3207 (STARTTLS) and RFC 4954 (AUTH PLAIN and LOGIN).
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace SmtpServer;

/// <summary>
/// Runs one SMTP conversation for an accepted connection: RunAsync reads lines through a shared
/// buffer, acts on the verb, and keeps the HELO name, the TLS and login flags, and the current
/// sender and recipients between commands. STARTTLS swaps the stream and clears that state, so the
/// client has to send EHLO again. After DATA, ReceiveAsync gathers the body and saves it as an .eml
/// file in the configured folder instead of relaying it, then clears the envelope for the next
/// message.
/// </summary>
internal sealed class SmtpSession(TcpClient client, ServerOptions options)
{
    private const int MaxLine = 1000, MaxMessage = 32 * 1024 * 1024;
    private Stream _stream = client.GetStream();
    private readonly byte[] _buffer = new byte[8192];
    private int _start, _end;
    private string? _helo;
    private bool _tls, _authenticated;
    private string? _from;
    private readonly List<string> _recipients = [];

    public async Task RunAsync()
    {
        using var _ = client;
        try
        {
            await ReplyAsync("220 localhost ESMTP stand-in ready");
            while (await ReadLineAsync() is { } bytes)
            {
                if (bytes.Length > MaxLine) { await ReplyAsync("500 5.5.2 Line too long"); continue; }
                var line = Encoding.UTF8.GetString(bytes);
                var space = line.IndexOf(' ');
                var verb = (space < 0 ? line : line[..space]).ToUpperInvariant();
                var argument = space < 0 ? "" : line[(space + 1)..].Trim();
                switch (verb)
                {
                    case "EHLO":
                    case "HELO":
                        if (argument.Length == 0) { await ReplyAsync("501 5.5.4 Domain required"); break; }
                        _helo = argument;
                        Reset();
                        if (verb == "HELO") { await ReplyAsync("250 localhost"); break; }
                        var lines = new List<string> { "localhost", "8BITMIME", "SIZE " + MaxMessage };
                        if (!_tls) lines.Add("STARTTLS");
                        if (options.User is not null && !_authenticated) lines.Add("AUTH PLAIN LOGIN");
                        await ReplyAsync(string.Join("\r\n", lines.Select((text, i) => (i == lines.Count - 1 ? "250 " : "250-") + text)));
                        break;
                    case "STARTTLS":
                        if (_tls) { await ReplyAsync("503 5.5.1 TLS already active"); break; }
                        await ReplyAsync("220 2.0.0 Ready to start TLS");
                        // Anything the client sent before the handshake is dropped (RFC 3207 §4.2).
                        _start = _end = 0;
                        var tls = new SslStream(_stream);
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = options.Certificate });
                        _stream = tls;
                        _tls = true;
                        _helo = null;
                        Reset();
                        break;
                    case "AUTH":
                        await AuthenticateAsync(argument);
                        break;
                    case "MAIL":
                        // A SIZE= parameter after the address is ignored. A server following RFC
                        // 1870 can refuse MAIL at once when the declared size is over its limit;
                        // this stub only counts bytes while DATA is being received.
                        if (_helo is null) await ReplyAsync("503 5.5.1 Send EHLO first");
                        else if (options.User is not null && !_authenticated) await ReplyAsync("530 5.7.0 Authentication required");
                        else if (_from is not null) await ReplyAsync("503 5.5.1 Sender already given");
                        else if (Path(argument, "FROM:") is not { } from) await ReplyAsync("501 5.5.4 Syntax: MAIL FROM:<address>");
                        else { _from = from; await ReplyAsync("250 2.1.0 Sender OK"); }
                        break;
                    case "RCPT":
                        // Every recipient in angle brackets that is not empty is accepted, with no
                        // check that the mailbox exists. A real server can refuse recipients it
                        // won't take, for example with 550.
                        if (_from is null) await ReplyAsync("503 5.5.1 Send MAIL first");
                        else if (Path(argument, "TO:") is not { Length: > 0 } to) await ReplyAsync("501 5.5.4 Syntax: RCPT TO:<address>");
                        else { _recipients.Add(to); await ReplyAsync("250 2.1.5 Recipient OK"); }
                        break;
                    case "DATA":
                        if (_recipients.Count == 0) { await ReplyAsync("503 5.5.1 Send RCPT first"); break; }
                        await ReplyAsync("354 End data with <CR><LF>.<CR><LF>");
                        await ReceiveAsync();
                        break;
                    case "RSET":
                        Reset();
                        await ReplyAsync("250 2.0.0 OK");
                        break;
                    case "NOOP":
                        await ReplyAsync("250 2.0.0 OK");
                        break;
                    case "QUIT":
                        await ReplyAsync("221 2.0.0 Bye");
                        return;
                    default:
                        await ReplyAsync("502 5.5.2 Command not recognized");
                        break;
                }
            }
        }
        catch (Exception error) when (error is IOException or SocketException or System.Security.Authentication.AuthenticationException)
        {
            // The client went away or the TLS handshake failed: the connection just ends.
        }
    }

    private void Reset()
    {
        _from = null;
        _recipients.Clear();
    }

    /// <summary>Reads "FROM:&lt;a@b&gt; SIZE=10" or "TO:&lt;a@b&gt;" and returns the address ("" for &lt;&gt;).</summary>
    private static string? Path(string argument, string prefix)
    {
        if (!argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = argument[prefix.Length..].TrimStart();
        var close = rest.IndexOf('>');
        return rest.StartsWith('<') && close > 0 ? rest[1..close] : null;
    }

    private async Task AuthenticateAsync(string argument)
    {
        if (options.User is null) { await ReplyAsync("502 5.5.1 AUTH not available"); return; }
        if (_authenticated || _from is not null) { await ReplyAsync("503 5.5.1 AUTH not allowed now"); return; }
        var parts = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        var initial = parts.Length > 1 ? parts[1] : null;
        string? user, password;
        if (mechanism == "PLAIN")
        {
            // authzid NUL authcid NUL password
            if (Decode(initial ?? await ChallengeAsync("")) is not { } plain || plain.Split('\0') is not [_, var name, var secret])
            { await ReplyAsync("501 5.5.2 Malformed AUTH PLAIN"); return; }
            (user, password) = (name, secret);
        }
        else if (mechanism == "LOGIN")
        {
            user = Decode(initial ?? await ChallengeAsync("Username:"));
            password = user is null ? null : Decode(await ChallengeAsync("Password:"));
            if (password is null) { await ReplyAsync("501 5.5.2 Malformed AUTH LOGIN"); return; }
        }
        else
        {
            await ReplyAsync("504 5.5.4 Unrecognized authentication type");
            return;
        }
        _authenticated = user == options.User && password == options.Password;
        await ReplyAsync(_authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
    }

    private async Task<string> ChallengeAsync(string prompt)
    {
        await ReplyAsync("334 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(prompt)));
        return await ReadLineAsync() is { } line ? Encoding.ASCII.GetString(line) : throw new IOException("Connection closed");
    }

    private static string? Decode(string text)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim())); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Reads the message up to the lone "." line, undoing dot-stuffing, and writes it with a
    /// Return-Path, one Delivered-To per recipient and a Received line in front.
    /// </summary>
    private async Task ReceiveAsync()
    {
        using var message = new MemoryStream();
        var tooBig = false;
        var tooLong = false;
        while (true)
        {
            var line = await ReadLineAsync() ?? throw new IOException("Connection closed in DATA");
            if (line is [(byte)'.']) break;
            tooLong |= line.Length > MaxLine;
            if (tooBig || tooLong) continue;
            var start = line is [(byte)'.', ..] ? 1 : 0;
            message.Write(line, start, line.Length - start);
            message.Write("\r\n"u8);
            tooBig = message.Length > MaxMessage;
        }
        if (tooBig || tooLong)
        {
            Reset();
            await ReplyAsync(tooLong ? "500 5.5.2 Line too long" : "552 5.3.4 Message too big");
            return;
        }
        var header = new StringBuilder();
        header.Append("Return-Path: <").Append(_from).Append(">\r\n");
        foreach (var recipient in _recipients) header.Append("Delivered-To: ").Append(recipient).Append("\r\n");
        header.Append("Received: from ").Append(_helo).Append(" by localhost (SMTP stand-in) with ")
            .Append(_tls ? "ESMTPS" : "ESMTP").Append("; ")
            .Append(DateTimeOffset.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture)).Append("\r\n");
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        var temporary = System.IO.Path.Combine(options.Directory, name + ".tmp");
        await using (var file = File.Create(temporary))
        {
            await file.WriteAsync(Encoding.UTF8.GetBytes(header.ToString()));
            message.Position = 0;
            await message.CopyToAsync(file);
        }
        // Renamed when complete, so a reader never sees half a message.
        File.Move(temporary, System.IO.Path.Combine(options.Directory, name + ".eml"));
        Console.WriteLine($"{name}.eml from <{_from}> to {string.Join(", ", _recipients.Select(r => "<" + r + ">"))}");
        Reset();
        await ReplyAsync("250 2.0.0 OK queued as " + name);
    }

    private async Task ReplyAsync(string text)
    {
        await _stream.WriteAsync(Encoding.ASCII.GetBytes(text + "\r\n"));
        await _stream.FlushAsync();
    }

    /// <summary>One line without its CRLF (a bare LF also ends it), or null at end of stream.
    /// Lines longer than the buffer are cut at MaxLine + 1 bytes so the caller can refuse them.</summary>
    private async Task<byte[]?> ReadLineAsync()
    {
        var line = new List<byte>();
        while (true)
        {
            if (_start == _end)
            {
                _start = 0;
                _end = await _stream.ReadAsync(_buffer);
                if (_end == 0) return null;
            }
            var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
            var stop = newline < 0 ? _end : newline;
            if (line.Count <= MaxLine) line.AddRange(_buffer.AsSpan(_start, Math.Min(stop - _start, MaxLine + 1 - line.Count)));
            _start = newline < 0 ? _end : newline + 1;
            if (newline >= 0)
            {
                if (line is [.., (byte)'\r']) line.RemoveAt(line.Count - 1);
                return line.ToArray();
            }
        }
    }
}
