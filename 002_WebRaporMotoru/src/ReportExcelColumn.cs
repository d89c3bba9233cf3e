using System.Text.Json.Serialization;

namespace WebRaporMotoru;

/// <summary>
/// Excel çıktı şemasının bir sütunu. <c>Name</c> veri datasource'unun
/// sütun adı; <c>Heading</c> Excel'deki gösterim başlığı.
/// </summary>
public sealed record ReportExcelColumn(
    string Name,
    string Heading,
    ReportTextFormat Format = ReportTextFormat.General,
    ReportConditionalFormat? Rule = null,
    string? RunningFieldId = null,
    string? TextExpressionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ReportExcelDataBar? DataBar = null);
