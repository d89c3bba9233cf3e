/*
 * Implements the numeric functions of report expressions on decimal values and reports bad input
 * as InvalidDataException. Directed rounding starts from a value truncated toward zero and moves
 * it by one step in the last kept place. The division-based functions reject a zero divisor before
 * dividing. Integer turns a decimal into a long only when it is whole and no larger than 9×10^15.
 * Logarithms and EXP are computed in double. Roman numerals and number bases each share one lookup
 * table between the conversion and its inverse.
 */
using System.Globalization;
using System.Text;

namespace WebRaporMotoru;

/// <summary>
/// Rapor İfadesi sayı işlevleri. Yuvarlama Excel/LibreOffice biçimlerini izler:
/// yarım sayı sıfırdan uzağa yuvarlanabilir, "down" sıfıra doğru keser ve
/// QUOTIENT bölümün sıfıra doğru tam kısmını alır.
/// LN/LOG10/LOG/EXP çift hassasiyetle hesaplanıp ondalık sayıya çevrilir.
/// </summary>
internal static class ReportNumberFunctions
{
    internal static readonly string[] RoundMethods =
    {
        "away", "even", "down", "up", "floor", "ceiling"
    };

    internal static bool IsRoundMethod(string name) => RoundMethods.Contains(name);

    internal static decimal Round(decimal value, int digits, string method)
    {
        // Adım eklenirken oluşan üst taşma çökme yerine veri hatasıdır.
        try
        {
            // step is one unit in the last kept place, 10^-digits, built from mantissa 1 and scale
            // digits: digits 2 gives 0.01.
            var step = new decimal(1, 0, 0, false, (byte)digits);
            // Each directed method starts from this truncated value; "up", "floor" and "ceiling"
            // move by one step only when digits were dropped, so 2.341 at two digits gives 2.35
            // with "up", -2.341 gives -2.35 with "floor", and an exact 2.34 stays unchanged.
            decimal down = decimal.Round(value, digits, MidpointRounding.ToZero);
            // The last branch serves "ceiling" and any other name not matched above.
            return method switch
            {
                "away" => decimal.Round(value, digits, MidpointRounding.AwayFromZero),
                "even" => decimal.Round(value, digits, MidpointRounding.ToEven),
                "down" => down,
                "up" => down != value ? down + Math.Sign(value) * step : down,
                "floor" => value < 0 && down != value ? down - step : down,
                _ => value > 0 && down != value ? down + step : down,
            };
        }
        catch (OverflowException e)
        {
            throw new InvalidDataException("Yuvarlama sonucu ondalık sayı aralığı dışında.", e);
        }
    }

    internal static decimal RoundToMultiple(decimal value, decimal multiple)
    {
        if (multiple == 0)
            throw new InvalidDataException("MROUND katı sıfır olamaz.");
        // Rounds the quotient half away from zero and scales it back: 7 to a multiple of 5 is 1.4
        // → 1 → 5, while 7.5 is 1.5 → 2 → 10.
        return decimal.Round(value / multiple, 0, MidpointRounding.AwayFromZero) * multiple;
    }

    internal static decimal Clamp(decimal value, decimal low, decimal high)
    {
        if (low > high)
            throw new InvalidDataException("CLAMP alt sınırı üst sınırdan büyük olamaz.");
        return Math.Min(Math.Max(value, low), high);
    }

    internal static decimal Percent(decimal part, decimal total, int digits)
    {
        if (total == 0)
            throw new InvalidDataException("PERCENT toplamı sıfır olamaz.");
        return decimal.Round(part * 100m / total, digits, MidpointRounding.AwayFromZero);
    }

    internal static decimal Ratio(decimal first, decimal second)
    {
        if (second == 0)
            throw new InvalidDataException("RATIO paydası sıfır olamaz.");
        return first / second;
    }

    internal static decimal PercentChange(decimal previous, decimal current, int digits)
    {
        if (previous == 0)
            throw new InvalidDataException("PERCENTCHANGE başlangıç değeri sıfır olamaz.");
        // Dividing by the absolute previous value ties the sign to the direction of change: going
        // from -50 to -25 gives +50, not -50.
        return decimal.Round((current - previous) * 100m / Math.Abs(previous),
            digits, MidpointRounding.AwayFromZero);
    }

    internal static decimal Quotient(decimal dividend, decimal divisor)
    {
        if (divisor == 0)
            throw new InvalidDataException("QUOTIENT sıfıra bölemez.");
        // Truncate drops the fraction toward zero, so -7 divided by 2 is -3, not -4.
        return decimal.Truncate(dividend / divisor);
    }

    /// <summary>
    /// This limit lies below long.MaxValue, so the cast in Integer cannot overflow.
    /// </summary>
    private const decimal MaxWhole = 9_000_000_000_000_000m;

    internal static long Integer(decimal value, string function)
    {
        if (value != decimal.Truncate(value) || Math.Abs(value) > MaxWhole)
        {
            throw new InvalidDataException(
                function + " için en çok 9×10^15 büyüklüğünde tam sayı gerekir.");
        }

        return (long)value;
    }

    internal static decimal GreatestCommonDivisor(long first, long second)
    {
        first = Math.Abs(first);
        second = Math.Abs(second);
        // Euclid's algorithm on absolute values: (12, 18) → (18, 12) → (12, 6) → (6, 0) gives 6; a
        // single zero argument returns the other value's magnitude, and (0, 0) returns 0.
        while (second != 0)
        {
            long remainder = second;
            second = first % second;
            first = remainder;
        }

        return first;
    }

    internal static decimal LeastCommonMultiple(long first, long second)
    {
        if (first == 0 || second == 0)
            return 0;
        long gcd = (long)GreatestCommonDivisor(first, second);
        // Dividing before multiplying keeps the intermediate small, so 4 and 6 give 4 / 2 * 6 =
        // 12; checked arithmetic throws OverflowException if the product passes the range of long.
        return Math.Abs(checked(first / gcd * second));
    }

    internal static decimal Factorial(int number)
    {
        // 27! is about 1.09×10^28 and fits in a decimal; 28! is about 3.05×10^29 and would not.
        if (number < 0 || number > 27)
            throw new InvalidDataException("FACTORIAL için 0–27 arasında tam sayı gerekir.");

        decimal result = 1m;
        for (int i = 2; i <= number; i++)
            result *= i;
        return result;
    }

    private static decimal Approximate(double value, string function)
    {
        // Logarithms and EXP can yield NaN or an infinity in double; those values are rejected
        // here, before the cast to decimal.
        if (!double.IsFinite(value))
            throw new InvalidDataException(function + " sonucu hesaplanamadı.");
        // Çok küçük değer 0'a düşer.
        return (decimal)value / 1.0000000000000000000000000000m;
    }

    internal static decimal NaturalLog(decimal value)
    {
        if (value <= 0)
            throw new InvalidDataException("LN pozitif sayı gerektirir.");
        return Approximate(Math.Log((double)value), "LN");
    }

    internal static decimal Log10(decimal value)
    {
        if (value <= 0)
            throw new InvalidDataException("LOG10 pozitif sayı gerektirir.");
        return Approximate(Math.Log10((double)value), "LOG10");
    }

    internal static decimal Log(decimal value, decimal logBase)
    {
        // Base 1 is excluded because its logarithm is zero and would be the divisor below.
        if (value <= 0 || logBase <= 0 || logBase == 1)
        {
            throw new InvalidDataException(
                "LOG pozitif sayı ve 1'den farklı pozitif taban gerektirir.");
        }

        return Approximate(Math.Log((double)value) / Math.Log((double)logBase), "LOG");
    }

    internal static decimal Exponent(decimal value)
    {
        return Approximate(Math.Exp((double)value), "EXP");
    }

    /// <summary>1024 adımıyla bayt sayısını insanın okuyacağı metne çevirir.</summary>
    internal static string FileSize(decimal bytes, CultureInfo culture)
    {
        if (bytes < 0)
            throw new InvalidDataException("FILESIZE negatif olamaz.");

        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        int unit = 0;
        decimal remaining = bytes;
        // Divides by 1024 until the amount is below 1024 or the unit reaches PB, so 1536 becomes
        // 1.5 KB and larger amounts stay in PB, for example 2048 PB.
        while (remaining >= 1024 && unit < units.Length - 1)
        {
            remaining /= 1024;
            unit++;
        }

        // Plain bytes are truncated to a whole number, so 512.7 shows as 512 B; the other units
        // get one decimal place in the given culture's format.
        string number = unit == 0
            ? decimal.Truncate(remaining).ToString("N0", culture)
            : remaining.ToString("N1", culture);
        return number + " " + units[unit];
    }

    /// <summary>Üst çizgi kullanılmaz; 4000 ve üstü kapsam dışı.</summary>
    internal static string Roman(int number)
    {
        if (number < 1 || number > 3999)
            throw new InvalidDataException("ROMAN için 1–3999 arasında tam sayı gerekir.");

        var result = new StringBuilder();
        // Greedy subtraction through the descending table: 1994 takes M, CM, XC and IV, giving
        // MCMXCIV.
        foreach (var (value, symbol) in RomanSymbols)
        {
            while (number >= value)
            {
                result.Append(symbol);
                number -= value;
            }
        }

        return result.ToString();
    }

    // Açgözlü ayrıştırma; kanonik yazımla tam eşleşmeyen metin reddedilir (ör. "IIII").
    internal static int FromRoman(string text)
    {
        string upper = text.Trim().ToUpperInvariant();
        string rest = upper;
        int value = 0;
        foreach (var (amount, symbol) in RomanSymbols)
        {
            while (rest.StartsWith(symbol, StringComparison.Ordinal))
            {
                value += amount;
                rest = rest[symbol.Length..];
            }
        }

        // The order of checks matters: empty text, leftover characters and values over 3999 are
        // rejected before Roman is called, because Roman throws outside 1–3999; the round trip
        // then rejects non-canonical forms such as IIII, whose value 4 renders as IV.
        if (upper.Length == 0 || rest.Length != 0 || value > 3999 || Roman(value) != upper)
        {
            throw new InvalidDataException(
                "FROMROMAN geçerli bir Roma rakamı (I–MMMCMXCIX) gerektirir.");
        }

        return value;
    }

    private const string BaseDigits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    internal static string ToBase(long value, int radix)
    {
        if (radix is < 2 or > 36)
            throw new InvalidDataException("Taban 2–36 arasında olmalı.");
        if (value == 0)
            return "0";

        var result = new StringBuilder();
        // Digits come out least significant first and are inserted at the front, so 255 in base 16
        // gives F, then F, making FF; the sign is added separately.
        for (long rest = Math.Abs(value); rest > 0; rest /= radix)
            result.Insert(0, BaseDigits[(int)(rest % radix)]);
        return (value < 0 ? "-" : "") + result;
    }

    internal static decimal FromBase(string text, int radix)
    {
        if (radix is < 2 or > 36)
            throw new InvalidDataException("Taban 2–36 arasında olmalı.");

        string trimmed = text.Trim();
        // Only a leading '-' is recognised; a '+' or any character outside the base's digits
        // throws.
        bool negative = trimmed.StartsWith('-');
        if (negative)
            trimmed = trimmed[1..];
        if (trimmed.Length == 0)
            throw new InvalidDataException("FROMBASE boş metni sayıya çeviremez.");

        decimal result = 0;
        foreach (char character in trimmed.ToUpperInvariant())
        {
            int digit = BaseDigits.IndexOf(character);
            if (digit < 0 || digit >= radix)
                throw new InvalidDataException($"FROMBASE '{character}' karakterini {radix} tabanında okuyamaz.");
            // Horner accumulation: "ff" in base 16 is 0 * 16 + 15 = 15, then 15 * 16 + 15 = 255.
            result = result * radix + digit;
            // Checking after every digit keeps result far inside the decimal range, so the next
            // multiplication cannot overflow.
            if (result > MaxWhole)
                throw new InvalidDataException("FROMBASE sonucu 9×10^15 sınırını aşıyor.");
        }

        return negative ? -result : result;
    }

    /// <summary>"ikinci", "yirminci", "yüz ikinci" gibi sıra sayıları; son kelime sıra biçimine çevrilir.</summary>
    internal static string Ordinal(decimal value, Func<string, string> cardinal)
    {
        if (value < 0 || value != decimal.Truncate(value))
            throw new InvalidDataException("ORDINAL negatif olmayan tam sayı gerektirir.");

        // The cardinal delegate receives the whole number as invariant digits, so 102 is passed as
        // "102".
        string words = cardinal(value.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        int space = words.LastIndexOf(' ') + 1;
        // Only the word after the last space changes, so "yüz iki" becomes "yüz ikinci" and a
        // single word is replaced whole; a last word that is missing from OrdinalWords makes the
        // indexer throw KeyNotFoundException.
        return words[..space] + OrdinalWords[words[space..]];
    }

    // Türkçe sayı okuyucunun son kelimeleri ve sıra biçimleri.
    private static readonly Dictionary<string, string> OrdinalWords = new()
    {
        ["sıfır"] = "sıfırıncı", ["bir"] = "birinci", ["iki"] = "ikinci", ["üç"] = "üçüncü",
        ["dört"] = "dördüncü", ["beş"] = "beşinci", ["altı"] = "altıncı", ["yedi"] = "yedinci",
        ["sekiz"] = "sekizinci", ["dokuz"] = "dokuzuncu", ["on"] = "onuncu",
        ["yirmi"] = "yirminci", ["otuz"] = "otuzuncu", ["kırk"] = "kırkıncı",
        ["elli"] = "ellinci", ["altmış"] = "altmışıncı", ["yetmiş"] = "yetmişinci",
        ["seksen"] = "sekseninci", ["doksan"] = "doksanıncı", ["yüz"] = "yüzüncü",
        ["bin"] = "bininci", ["milyon"] = "milyonuncu", ["milyar"] = "milyarıncı",
        ["trilyon"] = "trilyonuncu", ["katrilyon"] = "katrilyonuncu",
        ["kentilyon"] = "kentilyonuncu", ["sekstilyon"] = "sekstilyonuncu",
        ["septilyon"] = "septilyonuncu", ["oktilyon"] = "oktilyonuncu",
    };

    // Büyükten küçüğe sembol değerleri; Roman ve FromRoman bu sırayla açgözlü çalışır.
    private static readonly (int, string)[] RomanSymbols =
    {
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"),
        (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"),
        (5, "V"), (4, "IV"), (1, "I"),
    };
}
