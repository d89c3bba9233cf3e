namespace WebRaporMotoru
{
    /// <summary>Veri çubuğu (data bar) kuralı: satırlara göre orantılı doldurulan şerit.</summary>
    public sealed record ReportExcelDataBar(
        string Color = "#20736F",
        decimal? Minimum = null,
        decimal? Maximum = null,
        bool ShowValue = true);
}
