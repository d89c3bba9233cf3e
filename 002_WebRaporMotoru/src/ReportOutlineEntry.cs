namespace WebRaporMotoru;

/// <summary>
/// Stores one PDF navigation bookmark target.
/// </summary>
/// <param name="Page">Page index where the target starts.</param>
/// <param name="Label">Bookmark display text.</param>
public sealed record ReportOutlineEntry(int Page, string Label)
{
    /// <summary>Horizontal target position.</summary>
    internal decimal X { get; init; }

    /// <summary>Vertical target position.</summary>
    internal decimal Y { get; init; }

    /// <summary>Hierarchy level of the bookmark.</summary>
    internal int Level { get; init; } = 2;

    /// <summary>Optional navigation anchor.</summary>
    internal string? Anchor { get; init; }
}
