using System.Globalization;
using System.IO;

namespace WebRaporMotoru;

public static class ReportUnits
{
    public const decimal MillimetresPerInch = 25.4M;
    public const decimal PixelsPerInch = 96M;
    public const decimal PointsPerInch = 72M;

    // Design space is millimetres; pixels exist only for rendering (96 dpi).
    public static decimal ToPixels(decimal millimetres) => millimetres * PixelsPerInch / MillimetresPerInch;
    /// <summary>
    /// 96 px is 25.4 mm, so 10 mm is about 37.795 px. The decimal division is inexact; Normalize
    /// rounds to 3 places.
    /// </summary>
    public static decimal FromPixels(decimal pixels) => pixels * MillimetresPerInch / PixelsPerInch;

    // Font sizes elsewhere in the engine are points, so the layout engine measures
    // in points: one millimetre is 72/25.4 point.
    public static decimal ToPoints(decimal millimetres) => millimetres * PointsPerInch / MillimetresPerInch;
    public static decimal FromPoints(decimal points) => points * MillimetresPerInch / PointsPerInch;

    public static decimal Normalize(decimal millimetres) =>
        decimal.Round(millimetres, 3, MidpointRounding.AwayFromZero);

    public static decimal ParseMillimetres(string value, CultureInfo culture)
    {
        // Digits use the culture's decimal mark, so tr-TR accepts "12,5". Group separators,
        // exponents and surrounding blanks are rejected.
        if (!decimal.TryParse(value,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, culture, out decimal result))
            throw new InvalidDataException("Ölçü geçerli bir ondalık sayı olmalı.");

        return result;
    }
}
