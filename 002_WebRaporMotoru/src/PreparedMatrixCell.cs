/*
 * Immutable positioned matrix cell with heading flag, laid-out text and internal colors.
 */
namespace WebRaporMotoru;

public sealed record PreparedMatrixCell(decimal X, decimal Y, decimal Width, decimal Height, bool Heading, PreparedTextLayout Text)
{
    internal MatrixCellColors Colors { get; init; }
}
