/*
 * Turns rendered report HTML into one multipart/related MIME message, the layout MHT readers open.
 * Wrap replaces each base64 data URI the pattern matches with a cid: reference and keeps one
 * resource part for each distinct type and payload. The rewritten HTML becomes the first part, in
 * quoted-printable, and each resource follows as a base64 part with its Content-ID. The subject is
 * split into UTF-8 encoded words, so the text can be returned as ASCII bytes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WebRaporMotoru;

/// <summary>
/// Aynı HTML zarfı Web Archive, single file biçiminde çok parçalı bir mesaja yerleştirilir.
/// Veri URI'leri Content-ID parçalarına ayrılır ve belge kaynak listeleri cid: kullanır.
/// </summary>
public static partial class ReportMht
{
    public const string ContentType = "message/rfc822";
    public const string Boundary = "----=_RaporMht_3f9a1c7e";

    private const int MaxQuotedLine = 75;
    /// <summary>
    /// Each subject encoded word holds this many UTF-8 bytes; 36 bytes make 48 base64 characters,
    /// so each word is at most 60 characters long.
    /// </summary>
    private const int SubjectChunkBytes = 36;

    public static async Task<byte[]> RenderAsync(
        ReportDefinition report, ReportDataContext data,
        CancellationToken cancellation = default,
        string? outputProfileId = null)
    {
        string html = await ReportPdfRenderer.RenderHtmlAsync(report, data, cancellation,
            outputProfileId);
        // Passing no date stamps the message with the current UTC time.
        return Wrap(html, report.Title, date: null);
    }

    public static byte[] Wrap(string html, string title, DateTimeOffset? date = null)
    {
        var resources = new List<(string Id, string Type, string Data)>();
        var known = new Dictionary<(string Type, string Data), string>();
        string body = DataUri().Replace(html, match =>
        {
            var key = (Type: match.Groups["type"].Value, Data: match.Groups["data"].Value);
            if (!known.TryGetValue(key, out string? id))
            {
                id = $"kaynak-{resources.Count + 1}@rapor.mht";
                known[key] = id;
                resources.Add((id, key.Type, key.Data));
            }

            return "cid:" + id;
        });
        // Appends the cid: scheme to each img-src and font-src source list, up to the next ';' or
        // double quote, so a Content-Security-Policy in the page still admits the rewritten
        // references.
        body = SourceList().Replace(body, "$1$2 cid:");

        var sb = new StringBuilder();
        sb.Append("From: <MineReport>\r\n");
        sb.Append("Subject: ").Append(Subject(title)).Append("\r\n");
        // Formatting the UTC value with the invariant culture keeps the day and month names in
        // English and makes the fixed +0000 offset correct.
        sb.Append("Date: ").Append((date ?? DateTimeOffset.UtcNow).UtcDateTime
            .ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)).Append(" +0000\r\n");
        sb.Append("MIME-Version: 1.0\r\n");
        sb.Append("Content-Type: multipart/related;\r\n\ttype=\"text/html\";\r\n\tboundary=\"")
            .Append(Boundary).Append("\"\r\n\r\n");
        sb.Append("--").Append(Boundary).Append("\r\n");
        sb.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
        sb.Append("Content-Transfer-Encoding: quoted-printable\r\n\r\n");
        sb.Append(QuotedPrintable(body)).Append("\r\n");
        foreach (var (id, type, encoded) in resources)
        {
            sb.Append("--").Append(Boundary).Append("\r\n");
            sb.Append("Content-Type: ").Append(type).Append("\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append("Content-ID: <").Append(id).Append(">\r\n\r\n");
            sb.Append(Base64Lines(encoded)).Append("\r\n");
        }

        sb.Append("--").Append(Boundary).Append("--\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>75 karakterlik satırlarla soft line break ve byte kaçışı.</summary>
    internal static string QuotedPrintable(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        var sb = new StringBuilder(bytes.Length + bytes.Length / 16);
        int length = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            byte value = bytes[i];
            // A LF, or a CRLF pair, becomes a hard CRLF break and resets the line count; a lone CR
            // is not a break and falls through to be escaped as =0D.
            if (value == '\n' || (value == '\r' && i + 1 < bytes.Length && bytes[i + 1] == '\n'))
            {
                sb.Append("\r\n");
                length = 0;
                if (value == '\r')
                    i++;
                continue;
            }

            // A space or tab just before a line end, or at the end of the text, is escaped as =20
            // or =09, because trailing whitespace may be stripped in transit.
            bool trailingWhitespace = (value == '\t' || value == ' ') &&
                                      (i + 1 == bytes.Length || bytes[i + 1] == '\n' ||
                                       bytes[i + 1] == '\r');
            // Printable ASCII other than '=' passes through unchanged; '=' becomes =3D, and each
            // byte of a multi-byte UTF-8 character is escaped, so 'ş' becomes =C5=9F.
            bool literal = value is >= 33 and <= 126 and not (byte)'=' ||
                           ((value == '\t' || value == ' ') && !trailingWhitespace);
            int width = literal ? 1 : 3;
            // Checking the full width first keeps a three-character escape whole: at length 73 an
            // escape would reach 76, so a soft break comes before it.
            if (length + width > MaxQuotedLine)
            {
                sb.Append("=\r\n");
                length = 0;
            }

            if (literal)
                sb.Append((char)value);
            else
                sb.Append('=').Append(value.ToString("X2", CultureInfo.InvariantCulture));
            length += width;
        }

        return sb.ToString();
    }

    private static string Base64Lines(string base64)
    {
        var sb = new StringBuilder(base64.Length + base64.Length / 38);
        for (int i = 0; i < base64.Length; i += 76)
        {
            if (i > 0) sb.Append("\r\n");
            sb.Append(base64, i, Math.Min(76, base64.Length - i));
        }

        return sb.ToString();
    }

    private static string Subject(string title)
    {
        var words = new List<string>();
        var bytes = new List<byte>();
        // Walking runes keeps all UTF-8 bytes of a character in one chunk, so no encoded word ends
        // inside a character; a new chunk starts when the next rune would pass 36 bytes.
        foreach (Rune rune in title.EnumerateRunes())
        {
            byte[] encoded = Encoding.UTF8.GetBytes(rune.ToString());
            if (bytes.Count + encoded.Length > SubjectChunkBytes)
            {
                words.Add(Word(bytes));
                bytes.Clear();
            }

            bytes.AddRange(encoded);
        }

        if (bytes.Count > 0)
            words.Add(Word(bytes));
        return string.Join("\r\n ", words);
    }

    private static string Word(List<byte> bytes) =>
        "=?utf-8?B?" + Convert.ToBase64String(bytes.ToArray()) + "?=";

    /// <summary>
    /// Only base64 data URIs with a type/subtype are matched, and the payload is the run of base64
    /// characters plus up to two '=' pads.
    /// </summary>
    [GeneratedRegex(@"data:(?<type>[A-Za-z0-9.+-]+/[A-Za-z0-9.+-]+);base64,(?<data>[A-Za-z0-9+/]+={0,2})")]
    private static partial Regex DataUri();

    [GeneratedRegex(@"(img-src|font-src)([^;""]*)")]
    private static partial Regex SourceList();
}
