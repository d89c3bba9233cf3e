using System.Text.Json.Serialization;

namespace WebRaporMotoru
{
    /// <summary>Özet tablosundaki bir satırı tanımlar.</summary>
    public sealed record ReportExcelSummary(
        string Heading,
        string Column,
        ReportAggregateFunction Function,
        string? GroupId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        decimal? Percentile = null);
}
