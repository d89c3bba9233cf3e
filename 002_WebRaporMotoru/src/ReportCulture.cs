/*
 * Holds six report cultures, each pairing a .NET CultureInfo with tuned separators, date patterns,
 * percent and lira placement, plus Excel format codes derived from those date patterns. The
 * culture in effect rides an AsyncLocal: Use sets it and returns a Scope whose Dispose restores
 * the prior value, and Current falls back to Default when nothing is set.
 */
using System.Globalization;

namespace WebRaporMotoru;

/// <summary>Raporun okunaklı biçim dili. Veri modeli ve sorgular sabit kalır; yalnız sayı ve tarihin
/// yazı biçimi ile Excel kopyasındaki numFmt'ler değişir.</summary>
internal sealed class ReportCulture
{
    public const string DefaultName = "tr-TR";

    private static readonly AsyncLocal<ReportCulture> Ambient = new();

    public static ReportCulture Current => Ambient.Value ?? Default;

    public static string SupportedNames => string.Join(", ",
        All.Select(culture => culture.Name));

    /// <summary>
    /// Order matters: Default is the first entry, and Find's language-code lookup takes the first
    /// culture of a language, so "en" gives en-US; a null decimal separator keeps the framework's
    /// own number format.
    /// </summary>
    public static IReadOnlyList<ReportCulture> All { get; } =
    [
        new("tr-TR", "tr", null, null, "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", " %", "₺", ""),
        new("en-US", "en", ".", ",", "MM/dd/yyyy", "MM/dd/yyyy hh:mm:ss tt", "%", "₺", ""),
        new("en-GB", "en", ".", ",", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "%", "₺", ""),
        new("de-DE", "de", ",", ".", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "\u00A0%", "", "\u00A0₺"),
        new("fr-FR", "fr", ",", "\u202F", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "\u00A0%", "", "\u00A0₺"),
        new("es-ES", "es", ",", ".", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "\u00A0%", "", "\u00A0₺"),
    ];

    /// <summary>
    /// Must stay declared after All, since static initializers run in text order and All would
    /// still be null otherwise.
    /// </summary>
    public static ReportCulture Default { get; } = All[0];
    public string Name { get; }
    public string WordsLanguage { get; }
    public CultureInfo Info { get; }
    public string DatePattern { get; }
    public string DateTimePattern { get; }
    public string PercentSuffix { get; }
    private readonly string _liraPrefix;
    private readonly string _liraSuffix;

    public string ExcelDatePattern { get; }
    public string ExcelDateTimePattern { get; }

    private ReportCulture(
        string name,
        string wordsLanguage,
        string? decimalSeparator,
        string? groupSeparator,
        string datePattern,
        string dateTimePattern,
        string percentSuffix,
        string liraPrefix,
        string liraSuffix)
    {
        Name = name;
        WordsLanguage = wordsLanguage;
        DatePattern = datePattern;
        DateTimePattern = dateTimePattern;
        PercentSuffix = percentSuffix;
        _liraPrefix = liraPrefix;
        _liraSuffix = liraSuffix;
        // Lowercasing turns "MM/dd/yyyy" into "mm/dd/yyyy" for Excel codes.
        ExcelDatePattern = datePattern.ToLowerInvariant();
        // Only hours and minutes are kept; a pattern with tt maps to a 12-hour code, so en-US gets
        // "mm/dd/yyyy hh:mm AM/PM".
        ExcelDateTimePattern = dateTimePattern.Contains("tt", StringComparison.Ordinal)
            ? ExcelDatePattern + " hh:mm AM/PM"
            : ExcelDatePattern + " hh:mm";
        // GetCultureInfo returns a shared read-only instance, so it is cloned before editing.
        var target = (CultureInfo)CultureInfo.GetCultureInfo(name).Clone();
        if (decimalSeparator is not null)
        {
            var numbers = target.NumberFormat;
            numbers.NumberDecimalSeparator =
                numbers.CurrencyDecimalSeparator =
                numbers.PercentDecimalSeparator = decimalSeparator;
            numbers.NumberGroupSeparator =
                numbers.CurrencyGroupSeparator =
                numbers.PercentGroupSeparator = groupSeparator!;
            // Pattern 1 is "-n", so the sign leads the number, which Lira relies on when moving
            // the sign before the prefix.
            numbers.NumberNegativePattern = 1;
            // A one-character suffix ("%") selects "n%"; a longer one such as no-break-space plus
            // "%" selects the spaced "n %".
            numbers.PercentPositivePattern = percentSuffix.Length == 1 ? 1 : 0;
        }
        Info = CultureInfo.ReadOnly(target);
    }

    public static bool IsSupported(string name) =>
        name is not null && All.Any(culture => culture.Name == name);

    /// <summary>Boş ad varsayılan kültürü verir; tanınmayan ad geçersiz kabul edilir.</summary>
    public static ReportCulture Get(string? name) => string.IsNullOrEmpty(name)
        ? Default
        : All.FirstOrDefault(culture => culture.Name == name)
          ?? throw new InvalidDataException($"Rapor kültürü {SupportedNames} değerlerinden biri olmalı.");

    /// <summary>Tam kültür adını ya da iki haneli dil kodunu kabul eder; dil kodu o dildeki ilk kültüre düşer.</summary>
    public static ReportCulture Find(string name)
    {
        // " EN_gb " becomes "EN-gb" and matches en-GB ignoring case; a bare "de" misses the first
        // search and matches by language.
        var key = name.Trim().Replace('_', '-');
        return All.FirstOrDefault(culture => culture.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? All.FirstOrDefault(culture => culture.WordsLanguage.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidDataException(
                   $"Kültür {SupportedNames} değerlerinden biri (ya da tr, en, de, fr, es dil kodu) olmalı.");
    }

    /// <summary>Kapanış önceki değeri geri verir, iç içe açılabilsin diye.</summary>
    public static Scope Use(ReportCulture culture)
    {
        var previous = Ambient.Value;
        // If the culture is already in effect, default(Scope) comes back; its _active is false, so
        // disposing it changes nothing.
        if ((previous ?? Default) == culture)
            return default;
        Ambient.Value = culture;
        // The raw previous value, possibly null, is kept so disposal restores exactly the outer
        // state.
        return new Scope(previous);
    }

    public string Lira(decimal amount)
    {
        // Example: en-US -1234.5 gives "-1,234.50", then "-₺1,234.50"; de-DE 1234.5 gives
        // "1.234,50" plus no-break space and "₺".
        var text = amount.ToString("N2", Info);
        var sign = Info.NumberFormat.NegativeSign;
        return text.StartsWith(sign, StringComparison.Ordinal)
            ? sign + _liraPrefix + text[sign.Length..] + _liraSuffix
            : _liraPrefix + text + _liraSuffix;
    }

    public readonly struct Scope : IDisposable
    {
        private readonly ReportCulture? _previous;
        private readonly bool _active;

        internal Scope(ReportCulture? previous)
        {
            _previous = previous;
            _active = true;
        }

        public void Dispose()
        {
            if (_active)
                Ambient.Value = _previous;
        }
    }
}
