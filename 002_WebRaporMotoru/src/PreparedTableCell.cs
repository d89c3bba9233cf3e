/*
 * Immutable table cell where position, width, header flag and text are required, while vertical
 * position, height, color and fill are optional.
 */
namespace WebRaporMotoru;

public sealed record PreparedTableCell(decimal X, decimal Width, bool Header, PreparedTextLayout Text,
    decimal Y = 0, decimal? Height = null, string? Color = null, string? Fill = null)
{
    internal string Value { get; init; } = "";
    internal ReportHorizontalAlignment Alignment { get; init; }
    internal int GridColumn { get; init; }
    internal int GridRow { get; init; }
    /// <summary>
    /// Spans default to one, so a cell given no span covers a single grid slot.
    /// </summary>
    internal int GridColumns { get; init; } = 1;
    internal int GridRows { get; init; } = 1;
    internal ReportTextStyle GridStyle { get; init; }
    internal string? ResourceId { get; init; }
}
