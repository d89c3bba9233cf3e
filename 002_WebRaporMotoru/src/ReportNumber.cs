/*
 * Parses and orders the numeric text of report fields exactly. Compare reduces each string to a
 * sign, an exponent and its significant digits, so no precision is lost. Parse accepts text only
 * when a decimal holds it without rounding, and Display formats those values with the report
 * culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WebRaporMotoru;

/// <summary>Rapor sayı metinlerinin ayrıştırılması ve kesin sayısal karşılaştırması.</summary>
internal static class ReportNumber
{
    private static readonly Regex Pattern = new(
        @"\A([+-]?)([0-9]*)(?:\.([0-9]*))?(?:[eE]([+-]?[0-9]+))?\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Text that decimal would round, such as a fraction with 31 digits after the point, compares
    /// unequal to its parsed value and yields null.
    /// </summary>
    public static decimal? Parse(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) &&
        Compare(value.Trim(), number.ToString(CultureInfo.InvariantCulture)) == 0
            ? number
            : null;

    public static string Display(string value) =>
        Parse(value) is { } number ? number.ToString(ReportCulture.Current.Info) : value;

    public static int Compare(string left, string right)
    {
        var first = Key(left);
        var second = Key(right);
        int sign = first.Sign.CompareTo(second.Sign);
        // Different signs decide the result at once, and two zeros are equal whatever their
        // written form.
        if (sign != 0 || first.Sign == 0) return sign;
        int exponent = first.Exponent.CompareTo(second.Exponent);
        int width = Math.Max(first.Digits.Length, second.Digits.Length);
        // With the same sign and exponent, the digit strings are compared after padding them with
        // zeros to equal length; the result is negated for negatives, so -5 sorts below -2.
        return first.Sign * (exponent != 0
            ? exponent
            : string.CompareOrdinal(first.Digits.PadRight(width, '0'),
                second.Digits.PadRight(width, '0')));
    }

    private static (int Sign, int Exponent, string Digits) Key(string value)
    {
        Match match = value.Length <= 128 ? Pattern.Match(value) : Match.Empty;
        int exponent = 0;
        // Text over 128 characters, text with no digit, or an exponent outside ±1000 ends in
        // InvalidDataException.
        bool valid = match.Success && match.Groups[2].Length + match.Groups[3].Length > 0;
        if (valid && match.Groups[4].Success)
        {
            valid = int.TryParse(match.Groups[4].Value,
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent) &&
                exponent is >= -1000 and <= 1000;
        }

        if (!valid)
            throw new InvalidDataException("Sıralama alanındaki sayı geçersiz.");

        string digits = (match.Groups[2].Value + match.Groups[3].Value).TrimStart('0');
        // The value is read as 0.digits × 10^exponent: "12.5" gives digits 125 and exponent 3 + 0
        // - 1 = 2, and "1.25e1" gives the same with 3 + 1 - 2; zero in any form, including -0,
        // becomes (0, 0, "").
        return digits.Length == 0
            ? (0, 0, "")
            : (match.Groups[1].Value == "-" ? -1 : 1,
                digits.Length + exponent - match.Groups[3].Length, digits);
    }
}
