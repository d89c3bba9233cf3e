/*
 * Turns a parenthesised GS1 string such as "(01)…(10)…" into barcode data and a human-readable
 * copy, rejecting anything outside a fixed set of application identifiers. Parse walks the input
 * one identifier at a time, looks up or derives each field's rule, validates the field through
 * ValidateField, and appends it to both outputs. Once every field has passed, ValidateCombination
 * checks which identifiers must or must not appear together. WithCheckDigit verifies or appends a
 * GS1 mod-10 check digit.
 */
using System.Globalization;
using System.Text;

namespace WebRaporMotoru;

/// <summary>
/// Parses the restricted GS1 alphanumeric data form and assigns GS separators to variable fields in order.
/// </summary>
internal static class ReportGs1
{
    /// <summary>
    /// Positional arguments follow Identifier: maximum length, then Fixed, Numeric and CheckDigit.
    /// So new(18, true, true, true) is exactly 18 digits with a check digit, while new(20) is 1 to
    /// 20 text characters.
    /// </summary>
    private static readonly Dictionary<string, Identifier> Identifiers = new(StringComparer.Ordinal)
    {
        ["00"] = new(18, true, true, true),
        ["01"] = new(14, true, true, true),
        ["02"] = new(14, true, true, true),
        ["03"] = new(14, true, true, true),
        ["10"] = new(20), ["11"] = new(6, true, true, Date: true),
        ["13"] = new(6, true, true, Date: true), ["15"] = new(6, true, true, Date: true),
        ["16"] = new(6, true, true, Date: true), ["17"] = new(6, true, true, Date: true),
        ["20"] = new(2, true, true),
        ["21"] = new(20), ["22"] = new(20), ["30"] = new(8, Numeric: true),
        ["37"] = new(8, Numeric: true), ["240"] = new(30), ["241"] = new(30),
        ["242"] = new(6, Numeric: true), ["250"] = new(30), ["251"] = new(30),
        ["400"] = new(30), ["403"] = new(30), ["410"] = new(13, true, true, true),
        ["411"] = new(13, true, true, true), ["412"] = new(13, true, true, true), ["413"] = new(13, true, true, true),
        ["414"] = new(13, true, true, true), ["416"] = new(13, true, true, true), ["417"] = new(13, true, true, true),
        ["420"] = new(20)
    };

    private const string TextCharacters = "!\"%&'*+,-./:;<=>?_";
    /// <summary>
    /// ASCII group separator (0x1D), used to end a variable-length field that is followed by
    /// another field.
    /// </summary>
    internal const char Separator = '\x1d';

    internal static (string Data, string ReadableData) Parse(string value, int maxEncoded)
    {
        // A quick length cap before parsing; the exact limit is applied to the encoded result
        // after the loop.
        if (value.Length > maxEncoded * 2) throw new InvalidDataException("GS1 barkod içeriği çok uzun.");
        var encoded = new StringBuilder();
        var readable = new StringBuilder();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var measurements = new HashSet<string>(StringComparer.Ordinal);
        for (var position = 0; position < value.Length;)
        {
            var close = value.IndexOf(')', position);
            // The closing parenthesis must sit 3 to 5 characters after the opening one, which
            // limits the identifier to 2 to 4 characters. A missing ')' gives -1 and is rejected
            // here too.
            if (value[position] != '(' || close < position + 3 || close > position + 5)
                throw new InvalidDataException("GS1 alanları (01) ile başlayan parantezli tanıtıcılarla yazılmalı.");
            var ai = value[(position + 1)..close];
            // A field runs up to the next '(' or the end of the input, so field text can never
            // contain '('.
            var next = value.IndexOf('(', close + 1);
            if (next < 0) next = value.Length;
            var field = value[(close + 1)..next];
            // Weight identifiers 3100–3165 get a fixed six-digit rule here, with the last
            // character as the decimal-place digit 0–5. For example, "3102" qualifies and "3106"
            // does not.
            var measurement = ai.Length == 4 && ai[..3] is "310" or "311" or "312" or "313" or "314" or "315" or "316"
                              && ai[3] is >= '0' and <= '5';
            var rule = measurement
                ? new Identifier(6, true, true)
                : Identifiers.GetValueOrDefault(ai) ?? throw new InvalidDataException("Bu GS1 uygulama tanıtıcısı desteklenmiyor.");
            // The second set stores the three-digit prefix, so "3102" and "3103" in one barcode
            // are rejected as a repeat.
            if (!seen.Add(ai) || (measurement && !measurements.Add(ai[..3])))
                throw new InvalidDataException("GS1 (" + ai + ") alanı bir barkodda bir kez kullanılabilir.");
            field = ValidateField(ai, field, rule);
            encoded.Append(ai).Append(field);
            // No separator follows a fixed-length field or the last field. For example, (01)<14
            // digits>(10)ABC(21)X encodes as 01<14 digits>10ABC<GS>21X.
            if (!rule.Fixed && next < value.Length) encoded.Append(Separator);
            readable.Append('(').Append(ai).Append(')').Append(field);
            position = next;
        }
        // Empty input never enters the loop and fails here. The count includes separators.
        if (encoded.Length == 0 || encoded.Length > maxEncoded)
            throw new InvalidDataException("GS1 barkodu en fazla " + maxEncoded + " kodlanmış veri karakteri içerebilir.");
        ValidateCombination(seen, measurements.Count > 0);
        return (encoded.ToString(), readable.ToString());
    }

    private static string ValidateField(string ai, string field, Identifier rule)
    {
        // Check-digit fields skip the checks below; WithCheckDigit enforces digits and length
        // itself and returns the completed value.
        if (rule.CheckDigit) return WithCheckDigit(field, rule.Maximum, "GS1 (" + ai + ")");
        if (field.Length == 0 || field.Length > rule.Maximum || rule.Fixed && field.Length != rule.Maximum)
            throw new InvalidDataException(rule.Fixed ? "GS1 (" + ai + ") alanı " + rule.Maximum + " karakter olmalı."
                : "GS1 (" + ai + ") alanı 1 ile " + rule.Maximum + " karakter içermeli.");
        // Text fields allow ASCII letters, digits and TextCharacters only.
        if (rule.Numeric ? !field.All(char.IsAsciiDigit) : field.Any(character => !char.IsAsciiLetterOrDigit(character) && !TextCharacters.Contains(character)))
            throw new InvalidDataException("GS1 (" + ai + ") alanında geçersiz karakter var.");
        if (rule.Date)
        {
            // The year is always taken as 20YY. Only the upper bound is checked for the day, so
            // "240229" passes and "230229" fails.
            var year = 2000 + int.Parse(field[..2], CultureInfo.InvariantCulture);
            var month = int.Parse(field.Substring(2, 2), CultureInfo.InvariantCulture);
            var day = int.Parse(field[4..], CultureInfo.InvariantCulture);
            if (month is < 1 or > 12 || day > DateTime.DaysInMonth(year, month))
                throw new InvalidDataException("GS1 (" + ai + ") tarihi YYAAGG biçiminde geçerli bir tarih olmalı.");
        }
        return field;
    }

    private static void ValidateCombination(HashSet<string> seen, bool measurement)
    {
        // Only one of (01), (02) or (03) may appear, and (02) and (37) must appear together or not
        // at all.
        var productIdentifierCount = new[] { "01", "02", "03" }.Count(seen.Contains);
        if (productIdentifierCount > 1 || seen.Contains("02") != seen.Contains("37"))
            throw new InvalidDataException("GS1 ürün tanıtıcılarından birini kullanın. (02) ile (37) birlikte kullanılmalı.");
        if (productIdentifierCount == 0 && (measurement || seen.Overlaps(["10", "11", "13", "15", "16", "17", "20", "21", "22",
            "30", "240", "241", "242", "250", "251"])))
            throw new InvalidDataException("GS1 ürün bilgileri için (01), (02) veya (03) ürün tanıtıcısı gerekli.");
        // && binds tighter than ||, so each clause is a separate pairing rule checked on its own.
        if (seen.Overlaps(["22", "250", "251"]) && !seen.Contains("01") || seen.Contains("250") && !seen.Contains("21")
            || seen.Contains("21") && seen.Contains("02") || seen.Contains("403") && !seen.Contains("00"))
            throw new InvalidDataException("GS1 tanıtıcılarının gerekli eşleşmeleri eksik veya çakışıyor.");
    }

    internal static string WithCheckDigit(string value, int length, string label)
    {
        // The value may be given with its check digit (length) or without it (length − 1).
        if (value.Length != length && value.Length != length - 1 || !value.All(char.IsAsciiDigit))
            throw new InvalidDataException(label + " kontrol hanesiyle " + length + ", kontrol hanesi olmadan " + (length - 1) + " rakam içermeli.");
        var data = value.AsSpan(0, length - 1);
        var sum = 0;
        // Weights start at 3 on the rightmost data digit and alternate with 1. For "123" with
        // length 4: 3×3 + 2×1 + 1×3 = 14, so the check digit is (10 − 4) % 10 = 6, giving "1236".
        for (var index = data.Length - 1; index >= 0; index--) sum += (data[index] - '0') * ((data.Length - index) % 2 == 0 ? 1 : 3);
        var check = (char)('0' + (10 - sum % 10) % 10);
        if (value.Length == length && value[^1] != check) throw new InvalidDataException(label + " kontrol hanesi yanlış.");
        return value.Length == length ? value : value + check;
    }

    /// <summary>
    /// Maximum is the exact length when Fixed is set. Date fields are also Numeric, which is why
    /// the int.Parse calls on them always see digits.
    /// </summary>
    private sealed record Identifier(int Maximum, bool Fixed = false, bool Numeric = false, bool CheckDigit = false, bool Date = false);
}
