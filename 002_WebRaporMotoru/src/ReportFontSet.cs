using System.Buffers.Binary;
using System.Text;

namespace WebRaporMotoru;

internal sealed class ReportFontSet
{
    private readonly ReportFontFace[] _fonts;
    private readonly Dictionary<(string Family, bool Bold, bool Italic), TrueTypeFace> _faces = [];

    public ReportFontSet(ReportFontFace[] fonts)
    {
        if (fonts is not { Length: <= 16 } ||
            fonts.Any(face => face is not { Data.Length: > 0 and <= 1_572_864 }) ||
            fonts.Sum(face => face.Data.Length) > 4_194_304)
            throw new InvalidDataException(
                "En fazla 16 yüz ve toplam 4 MiB TTF font ekleyin. Tek yüz sınırı 1,5 MiB."
            );
        _fonts = fonts;
        foreach (var face in fonts)
        {
            if (face.Family is not { Length: >= 1 and <= 48 } || !char.IsAsciiLetter(face.Family[0]) ||
                face.Family.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                    character is not ' ' and not '-' and not '_') ||
                face.Family.Trim() != face.Family ||
                face.Family.Equals("ReportSans", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Font ailesi adı geçersiz. Harf, sayı, boşluk, tire ve alt çizgi kullanın."
                );
            if (!_faces.TryAdd((face.Family.ToUpperInvariant(), face.Bold, face.Italic), TrueTypeFace.Read(face)))
                throw new InvalidDataException("'" + face.Family + "' font yüzü tekrar eklenmiş.");
        }
    }

    public string Css(bool embedBuiltIn) =>
        ReportFonts.Css(embedBuiltIn) + string.Concat(_fonts.Select(face =>
            $"\n@font-face{{font-family:\"{face.Family}\";src:url('data:font/ttf;base64,{Convert.ToBase64String(face.Data)}') format('truetype');font-weight:{(face.Bold ? 700 : 400)};font-style:{(face.Italic ? "italic" : "normal")};font-display:block;}}"
        ));

    public IEnumerable<string> BrowserFonts() => _fonts.Select(face =>
        (face.Italic ? "italic" : "normal") + " " + (face.Bold ? 700 : 400) + " 12px " +
        "\"" + face.Family + "\"");

    public void Validate(ReportTextStyle style, string value)
    {
        if (style.FontFamily == "ReportSans")
        {
            ReportFonts.Validate(style, value);
            return;
        }
        if (!_faces.TryGetValue((style.FontFamily.ToUpperInvariant(), style.Bold, style.Italic), out var face))
            throw new InvalidDataException("'" + style.FontFamily + "' için gereken font yüzü kayıtlı değil.");
        foreach (var rune in value.EnumerateRunes())
            if (!Rune.IsWhiteSpace(rune) && !face.Scalars.Contains(rune.Value))
                throw new InvalidDataException($"'{style.FontFamily}' fontunda U+{rune.Value:X4} karakteri bulunmuyor.");
    }

    public string OfficeName(string family, string defaultName) => family == "ReportSans" ?
        defaultName : _faces.First(entry => entry.Key.Family == family.ToUpperInvariant()).Value.Name;
}
