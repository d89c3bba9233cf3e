namespace WebRaporMotoru;

/// <summary>
/// Records a measured report band with its height, prepared objects and the fill of its definition.
/// </summary>
internal sealed record MeasuredBand(ReportBand Definition, decimal Height, PreparedObject[] Objects)
{
    /// <summary>
    /// Defaults to the definition's fill; an object initializer can override it.
    /// </summary>
    internal string Fill { get; init; } = Definition.Fill;
}
