namespace WebRaporMotoru;

public static partial class ReportExcel
{
    /// <summary>
    /// Number format ids of the workbook's cell style blocks: one per ReportTextFormat in
    /// declaration order, then one per chart currency. Ids from 164 on are declared in Styles.
    /// </summary>
    private static class ReportExcelStyleSource
    {
        internal static IEnumerable<(ReportTextFormat? Format, int NumberFormatId)> AllStyles() =>
            Enum.GetValues<ReportTextFormat>().Select(format => ((ReportTextFormat?)format, format switch
            {
                ReportTextFormat.Number0 => 3,
                ReportTextFormat.Number2 => 4,
                ReportTextFormat.Number4 => 164,
                ReportTextFormat.Percent2 => 10,
                ReportTextFormat.Date => 165,
                ReportTextFormat.DateTime => 166,
                ReportTextFormat.CurrencyTry => FirstCurrencyFormatId,
                _ => 0,
            })).Concat(ChartCurrencies.Select((_, index) => ((ReportTextFormat?)null, FirstCurrencyFormatId + index)));
    }
}
