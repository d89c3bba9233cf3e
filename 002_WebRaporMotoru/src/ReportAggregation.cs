/*
 * Computes report summary values (sum, average, extremes, counts, mode, quantiles, variance,
 * deviation, product) over one column of string rows, and maps summary names to labels and Excel
 * function numbers. Cell text is parsed to decimals, scaled to shared integer units and combined
 * with BigInteger, so sums and ratios stay exact. Each result carries both a decimal approximation
 * and the exact numerator/denominator. ReportAggregate uses those to decide whether the decimal
 * can be shown as is or must be rounded from the ratio.
 */
using System.Globalization;
using System.Numerics;

namespace WebRaporMotoru;

/// <summary>
/// Number is the decimal form of the result; Numerator/Denominator hold the exact ratio it was
/// derived from.
/// </summary>
internal sealed record ReportAggregate(decimal Number, BigInteger Numerator, BigInteger Denominator)
{
    /// <summary>
    /// Cross-multiplies instead of dividing, e.g. Number 0.5 (units 5, scale 1) against 1/2 gives
    /// 5*2 == 1*10.
    /// </summary>
    public bool IsExact => ReportAggregation.IsExact(Number, Numerator, Denominator);

    public string Display(bool count = false)
    {
        var culture = ReportCulture.Current.Info;
        // When the decimal is exact it is formatted directly; otherwise the ratio is rounded half
        // away from zero, e.g. 1/3 at scale 2 gives units 33, shown as whole 0 plus fraction "33".
        if (IsExact) return Number.ToString(count ? "N0" : "N2", culture);
        var scale = count ? 0 : 2;
        var units = ReportAggregation.Round(Numerator, Denominator, scale);
        var whole = BigInteger.DivRem(BigInteger.Abs(units), BigInteger.Pow(10, scale), out var fraction);
        return (units.Sign < 0 ? culture.NumberFormat.NegativeSign : "") + whole.ToString("N0", culture) +
            (scale == 0 ? "" : culture.NumberFormat.NumberDecimalSeparator + fraction.ToString("D2", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Null when the rounded units still exceed the 96-bit decimal mantissa.
    /// </summary>
    public decimal? Rounded(int scale) => ReportAggregation.TryDecimal(ReportAggregation.Round(Numerator, Denominator, scale), scale);
}

internal static class ReportAggregation
{
    /// <summary>
    /// Caps both the product's bit length and its accumulated decimal scale.
    /// </summary>
    private const int MaxProductBits = 4096;
    private const int RootScale = 28;
    private const string OutOfRange = "Özet alanındaki değer sayısal aralık dışında.";
    /// <summary>
    /// Largest magnitude a decimal mantissa can hold (96 bits).
    /// </summary>
    private static readonly BigInteger Maximum = (BigInteger.One << 96) - 1;
    /// <summary>
    /// Functions that Numeric accepts besides the four it names directly.
    /// </summary>
    internal static readonly ReportAggregateFunction[] NumericOnly = [ReportAggregateFunction.Median, ReportAggregateFunction.StdDev, ReportAggregateFunction.Variance, ReportAggregateFunction.Product, ReportAggregateFunction.Percentile];

    public static ReportAggregate? Calculate(IReadOnlyList<string[]> rows, int index, string function, decimal? percentile = null, ReportValueType type = ReportValueType.Number)
    {
        // Count and distinct count only test for non-null cells and never parse them, so they work
        // on any column.
        if (function == "count") return Scalar(rows.Count(row => row[index] is not null));
        if (function == "distinctcount") return Scalar(DistinctCount(rows, index, type));
        if (function is "first" or "last" or "mode")
        {
            var picked = Pick(rows, index, function, type);
            // First, last and mode choose original cell text, and only the chosen text is parsed;
            // unparsable text throws.
            return picked is null ? null : Scalar(ReportNumber.Parse(picked) ?? throw new InvalidDataException(OutOfRange));
        }
        var values = rows.Where(row => row[index] is not null)
            .Select(row => ReportNumber.Parse(row[index]!) ?? throw new InvalidDataException(OutOfRange))
            .ToArray();
        // With no values, a null function or sum yields zero and every other function yields null.
        if (values.Length == 0) return function is null or "sum" ? Scalar(0) : null;
        if (function == "minimum") return Scalar(values.Min());
        if (function == "maximum") return Scalar(values.Max());
        if (function == "median") return Quantile(values, 50);
        if (function == "percentile") return Quantile(values, percentile ?? throw new InvalidDataException("Yüzdelik özeti için 0 ile 100 arasında bir yüzde gerekir."));
        if (function == "variance") return Variance(values);
        if (function == "stddev") return Deviation(values);
        if (function == "product") return Product(values);
        // Null and any name not matched above reach this path. Values are scaled to the largest
        // scale and added as integers, e.g. 1.5 and 2.25 become 150 + 225 = 375 over 100.
        var parts = values.Select(Parts).ToArray();
        var scale = parts.Max(part => part.Scale);
        var units = parts.Aggregate(BigInteger.Zero, (sum, part) => sum + (part.Unit * BigInteger.Pow(10, scale - part.Scale)));
        var denominator = BigInteger.Pow(10, scale);
        if (function == "average")
        {
            // The average keeps the exact ratio, e.g. 375 / 200, and approximates it as 1.875.
            denominator *= values.Length;
            return new(Approximate(units, denominator, "Rapor ortalaması sayısal aralık dışında."), units, denominator);
        }
        // A sum that cannot fit a decimal, even after dropping trailing zeros, throws instead of
        // being approximated.
        return TryDecimal(units, scale) is { } total
            ? new ReportAggregate(total, units, denominator)
            : throw new InvalidDataException("Rapor toplamı sayısal aralık veya hassasiyet dışında.");
    }

    /// <summary>
    /// decimal.GetBits gives three 32-bit mantissa words and a flags word: the sign is bit 31 and
    /// the scale is bits 16–23. For example, -1.25 becomes (-125, 2).
    /// </summary>
    internal static (BigInteger Unit, int Scale) Parts(decimal value)
    {
        var bits = decimal.GetBits(value);
        var unit = (BigInteger)(uint)bits[0] | ((BigInteger)(uint)bits[1] << 32) | ((BigInteger)(uint)bits[2] << 64);
        return (bits[3] < 0 ? -unit : unit, (bits[3] >> 16) & 0xFF);
    }

    internal static ReportAggregate Scalar(decimal value)
    {
        var (units, scale) = Parts(value);
        return new(value, units, BigInteger.Pow(10, scale));
    }

    public static bool IsExact(decimal number, BigInteger numerator, BigInteger denominator)
    {
        var (units, scale) = Parts(number);
        return units * denominator == numerator * BigInteger.Pow(10, scale);
    }

    /// <summary>
    /// Rounds numerator/denominator to scale digits, half away from zero. It assumes a positive
    /// denominator, e.g. 2/3 at scale 0 leaves remainder 2, and 4 &gt;= 3 gives 1.
    /// </summary>
    public static BigInteger Round(BigInteger numerator, BigInteger denominator, int scale)
    {
        var units = BigInteger.DivRem(BigInteger.Abs(numerator) * BigInteger.Pow(10, scale), denominator, out var rest);
        if (rest * 2 >= denominator) units++;
        return numerator.Sign < 0 ? -units : units;
    }

    public static decimal? TryDecimal(BigInteger units, int scale)
    {
        // Trailing zeros are removed only while the value is too large and scale remains, so 1.50
        // within range keeps its scale.
        while (BigInteger.Abs(units) > Maximum && scale > 0 && units % 10 == 0) { units /= 10; scale--; }
        return BigInteger.Abs(units) > Maximum ? null : Decimal(units, scale);
    }

    /// <summary>
    /// Callers must pass a magnitude within Maximum and a scale of at most 28.
    /// </summary>
    private static decimal Decimal(BigInteger units, int scale)
    {
        var magnitude = BigInteger.Abs(units);
        return new((int)(uint)(magnitude & uint.MaxValue), (int)(uint)((magnitude >> 32) & uint.MaxValue), (int)(uint)((magnitude >> 64) & uint.MaxValue), units.Sign < 0, (byte)scale);
    }

    internal static decimal Approximate(BigInteger numerator, BigInteger denominator, string failure = "Rapor ortalaması sayısal aralık dışında.")
    {
        // Tries the finest scale first and gives up precision only when the units overflow. 1/3
        // fits at scale 28 as 0.3333333333333333333333333333.
        for (var scale = RootScale; scale >= 0; scale--)
        {
            var units = BigInteger.DivRem(BigInteger.Abs(numerator) * BigInteger.Pow(10, scale), denominator, out var rest);
            // Unlike Round, ties here round to the even unit.
            if (rest * 2 > denominator || (rest * 2 == denominator && !units.IsEven)) units++;
            if (units <= Maximum) return Decimal(numerator.Sign < 0 ? -units : units, scale);
        }
        throw new InvalidDataException(failure);
    }

    public static string Label(string? function, bool grand = false)
    {
        var text = function switch
        {
            null or "sum" => "Toplam",
            "average" => "Ortalama",
            "minimum" => "En Küçük",
            "maximum" => "En Büyük",
            "count" => "Değer Sayısı",
            _ => throw new InvalidDataException("Özet işlemi geçersiz.")
        };
        // Only the five listed functions have labels. A non-grand sum gets the subtotal label, and
        // grand labels get a prefix.
        return grand ? $"Genel {text}" : function is null or "sum" ? "Ara Toplam" : text;
    }

    /// <summary>
    /// Accepts the same five functions as Label and maps each to a fixed Excel function number.
    /// </summary>
    public static int ExcelFunction(string? function) => function switch
    {
        null or "sum" => 9,
        "average" => 1,
        "minimum" => 5,
        "maximum" => 4,
        "count" => 2,
        _ => throw new InvalidDataException("Özet işlemi geçersiz.")
    };

    internal static bool Numeric(ReportAggregateFunction function) => function is ReportAggregateFunction.Sum or ReportAggregateFunction.Average or ReportAggregateFunction.CountRows or ReportAggregateFunction.DistinctCount ||
        ((ReadOnlySpan<ReportAggregateFunction>)NumericOnly).Contains(function);

    /// <summary>
    /// Returns an error message when a percentile is given without the Percentile function, or the
    /// function lacks one, or the value lies outside 0–100; null otherwise.
    /// </summary>
    internal static string? PercentileProblem(ReportAggregateFunction function, decimal? percentile) =>
        (function == ReportAggregateFunction.Percentile) != percentile.HasValue
            ? "Yalnız yüzdelik özeti 0 ile 100 arasında bir yüzde taşır ve ona zorunludur."
            : (percentile is < 0 or > 100 ? "Yüzdelik değeri 0 ile 100 arasında olmalı." : null);

    internal static string Key(ReportValueType type, string value) => type switch
    {
        ReportValueType.Number when ReportNumber.Parse(value) is { } number => (number / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture),
        ReportValueType.Date or ReportValueType.DateTime when ReportDates.Date(value) is not null => ReportDates.Ticks(value).ToString(CultureInfo.InvariantCulture),
        _ => value
    };

    internal static int DistinctCount(IReadOnlyList<string[]> rows, int index, ReportValueType type)
    {
        // Ordinal comparison over normalized keys, so only numeric and date equivalence merges
        // values.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var row in rows)
            if (row[index] is { } value) seen.Add(Key(type, value));
        return seen.Count;
    }

    internal static string? Pick(IReadOnlyList<string[]> rows, int index, string function, ReportValueType type)
    {
        string? first = null;
        string? last = null;
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        // Records each key once in first-seen order with its original text, so ties resolve to the
        // earliest value.
        List<(string Key, string Original)> modes = [];
        foreach (var row in rows)
        {
            if (row[index] is not { } value) continue;
            first ??= value;
            last = value;
            if (function != "mode") continue;
            var key = Key(type, value);
            if (counts.TryGetValue(key, out var count)) counts[key] = count + 1;
            else { counts.Add(key, 1); modes.Add((key, value)); }
        }
        if (function == "first") return first;
        if (function == "last") return last;
        var best = modes.Count == 0 ? 0 : counts.Values.Max();
        // A mode exists only when some key repeats. For "2","3","3.0","2" both keys count 2, and
        // "2" wins as first seen.
        return best < 2 ? null : modes.First(item => counts[item.Key] == best).Original;
    }

    internal static ReportAggregate Fraction(BigInteger numerator, BigInteger denominator, string failure)
    {
        // Reducing first keeps the stored ratio small; with numerator zero the GCD is the
        // denominator, giving 0/1.
        var divisor = BigInteger.GreatestCommonDivisor(numerator, denominator);
        if (divisor > 1) { numerator /= divisor; denominator /= divisor; }
        // The decimal approximation is normalized to drop trailing zeros.
        return new(Approximate(numerator, denominator, failure) / 1.0000000000000000000000000000m, numerator, denominator);
    }

    private static (BigInteger[] Units, int Scale) Aligned(decimal[] values)
    {
        var parts = values.Select(Parts).ToArray();
        var scale = parts.Max(part => part.Scale);
        return (parts.Select(part => part.Unit * BigInteger.Pow(10, scale - part.Scale)).ToArray(), scale);
    }

    private static ReportAggregate Quantile(decimal[] values, decimal percent)
    {
        if (percent is < 0 or > 100) throw new InvalidDataException("Yüzdelik değeri 0 ile 100 arasında olmalı.");
        var (units, scale) = Aligned(values);
        var ordered = units.Order().ToArray();
        var (amount, amountScale) = Parts(percent);
        // Interpolates linearly at position percent*(n-1)/100 over the sorted units. For
        // 10,20,30,40 at 50, position 150/100 gives lower 1, rest 50, and (20*50 + 30*50)/100 =
        // 25.
        var position = amount * (ordered.Length - 1);
        var shared = BigInteger.Pow(10, scale);
        var denominator = 100 * BigInteger.Pow(10, amountScale);
        var lower = (int)BigInteger.DivRem(position, denominator, out var rest);
        // A zero remainder, including percent 100 at the last index, avoids reading past the end.
        if (rest.IsZero) return Fraction(ordered[lower], shared, OutOfRange);
        return Fraction((ordered[lower] * (denominator - rest)) + (ordered[lower + 1] * rest), shared * denominator, OutOfRange);
    }

    private static ReportAggregate? Variance(decimal[] values)
    {
        if (values.Length < 2) return null;
        var (units, scale) = Aligned(values);
        var sum = units.Aggregate(BigInteger.Zero, (total, unit) => total + unit);
        var squares = units.Aggregate(BigInteger.Zero, (total, unit) => total + (unit * unit));
        // Sample variance as (n·Σx² − (Σx)²) / (n(n−1)), with the denominator scaled by
        // 10^(2·scale) because the units are squared.
        return Fraction((values.Length * squares) - (sum * sum), (BigInteger)values.Length * (values.Length - 1) * BigInteger.Pow(10, 2 * scale), "Varyans sayısal aralık dışında.");
    }

    private static ReportAggregate? Deviation(decimal[] values)
    {
        var variance = Variance(values);
        if (variance is null) return null;
        // Takes the integer square root of the variance times 10^(2·scale), starting at scale 28
        // and lowering the scale until the root fits a decimal.
        for (var scale = RootScale; scale >= 0; scale--)
        {
            var numerator = variance.Numerator * BigInteger.Pow(10, 2 * scale);
            var candidate = SquareRoot(numerator / variance.Denominator);
            if (candidate + 1 > Maximum) continue;
            if (candidate * candidate * variance.Denominator == numerator)
            {
                // Perfect squares stay exact; variance 4 at scale 28 gives 2·10^28, trimmed to 2
                // at scale 0.
                while (scale > 0 && candidate % 10 == 0) { candidate /= 10; scale--; }
                return new(Decimal(candidate, scale), candidate, BigInteger.Pow(10, scale));
            }
            // Rounds half up by testing (2c+1)² against 4·value. The stored ratio is the midpoint
            // c + 0.5, so IsExact is false here and Display rounds from that midpoint.
            return new(Decimal((2 * candidate + 1) * (2 * candidate + 1) * variance.Denominator <= 4 * numerator ? candidate + 1 : candidate, scale), 2 * candidate + 1, 2 * BigInteger.Pow(10, scale));
        }
        throw new InvalidDataException("Standart sapma sayısal aralık dışında.");
    }

    private static ReportAggregate Product(decimal[] values)
    {
        var product = BigInteger.One;
        var exponent = 0;
        foreach (var value in values)
        {
            // Values are normalized first so trailing zeros do not inflate the exponent; 1.50 × 2
            // becomes 15 × 2 over 10, reduced to 3.
            var (unit, scale) = Parts(value / 1.0000000000000000000000000000m);
            product *= unit;
            exponent += scale;
            if (exponent > MaxProductBits || product.GetBitLength() > MaxProductBits) throw new InvalidDataException("Çarpım sayısal aralık dışında.");
        }
        return Fraction(product, BigInteger.Pow(10, exponent), "Çarpım sayısal aralık dışında.");
    }

    private static BigInteger SquareRoot(BigInteger value)
    {
        if (value < 2) return value;
        // Newton's method starts from a power of two at or above the root and stops once it no
        // longer decreases, returning the floor of the square root.
        var x = BigInteger.One << (int)((value.GetBitLength() + 1) / 2);
        while (true)
        {
            var next = (x + value / x) >> 1;
            if (next >= x) return x;
            x = next;
        }
    }
}
