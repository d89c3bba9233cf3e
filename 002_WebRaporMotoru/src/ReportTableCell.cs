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

    /// <summary>A number cell whose Value parses exactly; exporters then write the parsed number.</summary>
    internal bool IsNumber => Type == ReportValueType.Number && Value is not null && ReportNumber.Parse(Value) is not null;
}
