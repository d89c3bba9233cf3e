/*
 * Immutable records for a laid-out report. PreparedPage holds a page's size, placed objects, and
 * internal section, numbering and watermark data. PreparedReport groups the pages with resources,
 * fonts and matrix results. ReportPdfResult pairs a prepared report with its SVG pages, PDF bytes
 * and font CSS.
 */
namespace WebRaporMotoru;

/// <summary>PreparedPage.</summary>
public sealed record PreparedPage(decimal Width, decimal Height, PreparedObject[] Objects) {
    /// <summary>ReportHorizontalPage.</summary>
    public ReportHorizontalPage? Horizontal { get; init; }
    internal string? SectionHeading { get; init; }
    internal ReportWatermark? Watermark { get; init; }
    internal int PrintedNumber { get; init; }
    internal bool FirstSectionPage { get; init; }
    internal bool LastSectionPage { get; init; }
    internal int SectionPageCount { get; init; }
    internal ReportOutlineEntry[] SheetOutline { get; init; }
}

/// <summary>PreparedReport.</summary>
public sealed record PreparedReport(string? Title, PreparedPage[] Pages, ReportResource[] Resources) {
    /// <summary>
    /// Defaults to an empty array, so the property is non-null unless an initializer sets it to
    /// null.
    /// </summary>
    internal ReportFontFace[] Fonts { get; init; } = Array.Empty<ReportFontFace>();
    /// <summary>Raporda ölçülmüş matrislerin sonuçları.</summary>
    public IReadOnlyList<ReportMatrixResult> Matrices { get; init; } = Array.Empty<ReportMatrixResult>();
}

/// <summary>ReportPdfResult.</summary>
public sealed record ReportPdfResult(PreparedReport Prepared, string[] SvgPages, byte[] Pdf, string FontCss);
