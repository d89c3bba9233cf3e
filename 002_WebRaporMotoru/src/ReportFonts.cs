using System.Buffers.Binary;
using System.Text;

namespace WebRaporMotoru;

public static class ReportFonts
{
    internal const int DesignSize = 2048;
    private static readonly string[] Files = {
        "DejaVuSans.ttf",
        "DejaVuSans-Bold.ttf",
        "DejaVuSans-Oblique.ttf",
        "DejaVuSans-BoldOblique.ttf"
    };
    private static readonly Lazy<byte[][]> Data = new(() => Files.Select(file => ReadResource("Fonts." + file)).ToArray());
    private static readonly Lazy<HashSet<int>[]> Coverage = new(() => Data.Value.Select(ReadCoverage).ToArray());

    public static byte[] Face(int index)
    {
        if (index is < 0 or >= 4) throw new InvalidDataException("Font yüzü bulunamadı.");
        return Data.Value[index];
    }

    public static void ValidateUpload(ReportFontFace face) => new ReportFontSet([face]);

    internal static string LayoutScript =>
        Encoding.UTF8.GetString(ReadResource("ReportTextLayout.js")).Replace("export ", "", StringComparison.Ordinal);

    public static string Css(bool embed) => string.Join('\n', Enumerable.Range(0, 4).Select(index =>
        $"@font-face{{font-family:ReportSans;src:url('{(embed ? "data:font/ttf;base64," + Convert.ToBase64String(Face(index)) : "/api/designer/fonts/" + index)}') format('truetype');font-weight:{(index % 2 == 1 ? 700 : 400)};font-style:{(index >= 2 ? "italic" : "normal")};font-display:block;}}"));

    internal static void Validate(ReportTextStyle style, string value)
    {
        var face = Coverage.Value[(style.Italic ? 2 : 0) + (style.Bold ? 1 : 0)];
        foreach (var rune in value.EnumerateRunes())
            if (!Rune.IsWhiteSpace(rune) && !face.Contains(rune.Value))
                throw new InvalidDataException($"ReportSans fontunda U+{rune.Value:X4} karakteri bulunmuyor.");
    }

    private static byte[] ReadResource(string name)
    {
        using var stream = typeof(ReportFonts).Assembly.GetManifestResourceStream("WebRaporMotoru." + name) ??
            throw new InvalidOperationException("Ortak rapor kaynağı bulunamadı: " + name);
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    private static HashSet<int> ReadCoverage(byte[] bytes)
    {
        int U16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset));
        int U32(int offset) => checked((int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset)));
        int cmap = 0;
        for (int i = 0; i < U16(4); i++)
        {
            var table = 12 + i * 16;
            if (bytes.AsSpan(table, 4).SequenceEqual("cmap"u8)) cmap = U32(table + 8);
        }
        if (cmap == 0) throw new InvalidOperationException("Ortak font karakter tablosu eksik.");
        var values = new HashSet<int>();
        for (int i = 0; i < U16(cmap + 2); i++)
        {
            var record = cmap + 4 + i * 8;
            if (U16(record) != 0 &&
                (U16(record) != 3 || (U16(record + 2) != 1 && U16(record + 2) != 10))) continue;
            var subtable = cmap + U32(record + 4);
            if (U16(subtable) == 12)
                for (int group = 0; group < U32(subtable + 12); group++)
                {
                    var map = subtable + 16 + group * 12;
                    for (int code = U32(map); code <= U32(map + 4); code++)
                        if (U32(map + 8) + code - U32(map) != 0) values.Add(code);
                }
            else if (U16(subtable) == 4)
            {
                var segments = U16(subtable + 6) / 2;
                var end = subtable + 14;
                var start = end + segments * 2 + 2;
                var delta = start + segments * 2;
                var rangeOffset = delta + segments * 2;
                for (int segment = 0; segment < segments; segment++)
                {
                    for (int code = U16(start + segment * 2);
                         code <= U16(end + segment * 2) && code < 0xffff;
                         code++)
                    {
                        int glyphOffset = U16(rangeOffset + segment * 2);
                        int glyph = glyphOffset == 0 ? code :
                            U16(rangeOffset + segment * 2 + glyphOffset + 2 * (code - U16(start + segment * 2)));
                        if (glyphOffset == 0 || glyph != 0) glyph = glyph + U16(delta + segment * 2) & 0xffff;
                        if (glyph != 0) values.Add(code);
                    }
                }
            }
        }
        return values;
    }
}
