/*
 * Holds one Excel export setup as an immutable record: a data source, columns, group ids and
 * summary rows, plus an optional sheet name, table object, print options, group splitting and
 * structured table. When it is written as JSON, unset optional settings are left out.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru
{
    /// <summary>
    /// The property: target puts each JsonIgnore on the generated property, where System.Text.Json
    /// reads it.
    /// </summary>
    public sealed record ReportExcelProfile(
        string DataSourceId,
        ReportExcelColumn[] Columns,
        string[] GroupIds,
        ReportExcelSummary[] Summaries,
        string? SheetName = null,
        string? TableObjectId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        ReportExcelPrintOptions? Print = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? SplitByGroup = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        bool OmitCombinedSheet = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        ReportExcelTableOptions? StructuredTable = null);
}
