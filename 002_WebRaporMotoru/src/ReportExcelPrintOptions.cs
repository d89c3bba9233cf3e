namespace WebRaporMotoru
{
    /// <summary>
    /// Excel çıkışı için sayfa kurulumu.
    /// </summary>
    public sealed record ReportExcelPrintOptions(
        ReportExcelPaper Paper = ReportExcelPaper.A4,
        bool Landscape = false,
        ReportInsets? Margins = null,
        bool FitWidth = false,
        bool RepeatHeader = true,
        int? RepeatColumns = null,
        bool CenterHorizontally = false,
        bool BlackAndWhite = false,
        bool Gridlines = false,
        bool PrintArea = true,
        string? Header = null,
        string? Footer = null,
        bool PageNumbers = true);
}
