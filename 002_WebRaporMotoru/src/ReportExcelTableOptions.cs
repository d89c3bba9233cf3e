namespace WebRaporMotoru
{
    /// <summary>Tablo nesnesinin (ListObject) stil/filtre seçenekleri.</summary>
    public sealed record ReportExcelTableOptions(
        string? Name,
        ReportExcelTableTheme Theme = ReportExcelTableTheme.Blue,
        bool AutoFilter = true,
        bool BandedRows = true,
        bool BandedColumns = false,
        bool FilterTotals = false);
}
