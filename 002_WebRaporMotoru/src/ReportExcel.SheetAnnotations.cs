/*
 * Private nested types hold a picture's grid cell and size, a picture list, and link targets.
 */
namespace WebRaporMotoru;

public static partial class ReportExcel
{
    private sealed partial record StructuredSheet;
    private sealed record GridPicture(string Image, int Row, int Column, decimal Width, decimal Height);
    /// <summary>
    /// Items has no setter, but the list it returns can still be modified.
    /// </summary>
    private sealed class GridPictures { public List<GridPicture> Items { get; } = []; }
    private sealed record RichSheetLinks(string[] Targets);
}
