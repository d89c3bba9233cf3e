/*
 * Parses date text in fixed invariant-culture formats and falls back to formats that carry an
 * offset. Date returns clock values and drops any offset. Ticks returns a number for ordering,
 * using UTC ticks for offset values, and throws when no format matches.
 */
using System.Globalization;

namespace WebRaporMotoru;

// Tarih, XML tarih/saat ve zaman dilimli değerlerin karşılaştırılabilir dönüşümü.
internal static class ReportDates
{
    private static readonly string[] Formats =
    [
        "yyyy-MM-dd", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss",
        "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF"
    ];

    public static DateTime? Date(string value) => DateTime.TryParseExact(value, Formats,
        CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var result) ? result : OffsetDate(value)?.DateTime;

    /// <summary>
    /// The 'K' specifier in the last format accepts either Z or a numeric offset.
    /// </summary>
    private static readonly string[] OffsetFormats = ["MM/dd/yyyy HH:mm:ss zzz", "MM/dd/yyyy HH:mm:ss.FFFFFFF zzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];

    public static DateTimeOffset? OffsetDate(string value) => DateTimeOffset.TryParseExact(value, OffsetFormats,
        CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var result) ? result : null;

    public static long Ticks(string value) => DateTime.TryParseExact(value, Formats, CultureInfo.InvariantCulture,
        DateTimeStyles.AllowWhiteSpaces, out var plain) ? plain.Ticks : OffsetDate(value)?.UtcTicks ??
        throw new InvalidDataException("Tarih değeri karşılaştırılamadı.");
}
