/*
 * Describes a checkbox report object: the bound value whose text sets the checked state, the mark
 * style and colour, and the size of its square.
 */
namespace WebRaporMotoru;

public sealed record ReportCheckBoxObject : ReportObject
{
    public required ReportValueBinding Value { get; init; } =
        new() { Kind = ReportValueKind.Literal, Text = "true" };

    public ReportCheckMark Mark { get; init; } = ReportCheckMark.Check;

    // The checked state is an explicit boolean object value. Absent remains unchecked, unrecognised text is rejected.
    internal static bool TryParseFlag(string? raw, out bool state)
    {
        state = false;
        // Text is trimmed and lower-cased first, so " TRUE " counts as checked.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case null or "": return true;
            case "true" or "1": state = true; return true;
            case "false" or "0": return true;
            default: return false;
        }
    }

    public decimal Size { get; init; }

    public string MarkColor { get; init; } = "#000000";

    /// <summary>
    /// A Size of zero or less falls back to the smaller of Width and Height, so the square fits the
    /// box.
    /// </summary>
    internal decimal Side => Size > 0m ? Size : Math.Min(Width, Height);
}
