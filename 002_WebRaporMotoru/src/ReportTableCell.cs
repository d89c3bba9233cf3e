namespace WebRaporMotoru;

/// <summary>Kaynaktan gelen ve üretilen alanlara bağlamayı kolaylaştıran neutral veri değeri.</summary>
internal readonly record struct ReportTableCell(
    string Value,
    ReportValueType Type,
    ReportTextFormat Format,
    ReportCulture? Culture = null)
{
    /// <summary>
    /// Formats under the cell's culture, or the current one when unset, only while the getter runs.
    /// </summary>
    internal string Display
    {
        get
        {
            using var scope = ReportCulture.Use(Culture ?? ReportCulture.Current);
            return ReportDataContext.Format(Value, Type, Format);
        }
    }
}
