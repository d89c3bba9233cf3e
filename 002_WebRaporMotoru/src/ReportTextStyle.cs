/*
 * Holds immutable text formatting for report content; as a record, styles compare by value, and
 * with-expressions can derive variants from these defaults.
 */
namespace WebRaporMotoru;

public sealed record ReportTextStyle
{
    public string FontFamily { get; init; } = "ReportSans";

    /// <summary>
    /// Point unit.
    /// </summary>
    public decimal FontSizePt { get; init; } = 10m;

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    public string Color { get; init; } = "#000000";

    public decimal LineHeight { get; init; } = 1.2m;

    /// <summary>
    /// All four insets start at zero, so text gets no padding unless one is set.
    /// </summary>
    public ReportInsets Padding { get; init; } = new(0m, 0m, 0m, 0m);

    public ReportHorizontalAlignment Alignment { get; init; } = ReportHorizontalAlignment.Left;

    public ReportVerticalAlignment VerticalAlignment { get; init; } = ReportVerticalAlignment.Top;
}
