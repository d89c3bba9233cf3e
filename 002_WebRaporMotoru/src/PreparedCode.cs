/*
 * Immutable record pairing a column and row count with a path and caption.
 */
namespace WebRaporMotoru;

public sealed record PreparedCode(int Columns, int Rows, string Path, string Caption);
