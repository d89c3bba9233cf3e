/*
 * Builds a flat table from one detail data source of a report. Extract takes the source and
 * columns from the report's Excel profile. An output profile can reorder those columns and filter
 * rows by visibility. A typed cell is made for each kept row and column, and the record adds
 * numeric flags and de-duplicated headings per column.
 */
namespace WebRaporMotoru;

internal sealed record ReportTableData(string Title,string[] Headings,ReportTableCell[][] Rows)
{
    /// <summary>
    /// A column is numeric only if there is at least one row, every non-null cell in it is a
    /// number, and at least one cell is non-null. An all-null column gives false.
    /// </summary>
    internal bool[] NumericColumns => Enumerable.Range(0,Headings.Length)
        .Select(column => Rows.Length>0
            && Rows.All(row => row[column].Value == null || row[column].IsNumber)
            && Rows.Any(row => row[column].Value != null)).ToArray();

    internal string[] UniqueHeadings()
    {
        HashSet<string> used = new(StringComparer.Ordinal);
        // Repeated headings get a suffix counting from 2, so A, A, A become A, A_2, A_3. The loop
        // keeps counting until the name has not been used.
        return Headings.Select(heading => { string name=heading; int suffix=2; while(!used.Add(name)) name=heading+"_"+suffix++; return name; }).ToArray();
    }
}
internal static class ReportTable
{
    internal static ReportTableData Extract(ReportDefinition report,ReportDataContext data,string outputProfileId,CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        ReportXml.Validate(report);
        ReportExcelProfile profile=ReportExcel.UseLinkedColumns(report,report.Excel??throw new InvalidDataException("Tablo çıktısı için kaynak ve sütunları seçin."));
        ReportOutputProfile? output=ReportOutputProfiles.Resolve(report,outputProfileId);
        string sourceId=profile.DataSourceId;
        if(ReportExcel.SkippedSources(report,data,output).Contains(sourceId))
            throw new InvalidDataException("Seçilen çıktı profilinde tablo veri kaynağı yok.");
        // ColumnOrder picks and orders profile columns by name. Single throws if a name matches no
        // column or more than one.
        ReportExcelColumn[] columns=output?.ColumnOrder is {} order
            ?order.Select(name=>profile.Columns.Single(column=>column.Name==name)).ToArray():profile.Columns;
        bool visibleOnly=output?.ExcelVisibleDetailsOnly??report.ExcelVisibleDetailsOnly;
        // Visibility is computed only when rows are filtered or totals use visible rows only, and
        // it follows this output profile's section print order.
        IReadOnlyDictionary<string,bool[]>? visibility=visibleOnly||report.VisibleTotalsOnly
            ?data.DetailVisibility(report,ReportSections.PrintOrder(report,data,output,true)):null;
        bool[]? shown=visibleOnly?visibility?.GetValueOrDefault(sourceId):null;
        Dictionary<string,(ReportColumnDefinition column,int index)> sourceColumns=data.Columns(sourceId)
            .Select((column,index)=>(column,index))
            .ToDictionary(entry=>entry.column.Name,StringComparer.Ordinal);
        Dictionary<string,(ReportBand band,ReportTextObject item)> expressions=ReportExcel.DetailExpressions(report,sourceId);
        IReadOnlyList<string[]> rows=data.Rows(sourceId);
        List<ReportTableCell[]> output2=new();
        // A row is skipped when a visibility array exists and is empty or marks that row hidden.
        // Expression columns give a default cell when a matching rule hides them and resolved text
        // otherwise. Running-field columns read the value at the row index. Plain columns take the
        // raw string with the source column type and the column's format.
        for(int id=0;id<rows.Count;id++){cancellation.ThrowIfCancellationRequested();if(shown!=null&&(shown.Length==0||!shown[id]))continue;ReportTableCell[] cells=new ReportTableCell[columns.Length];for(int column=0;column<columns.Length;column++){ReportExcelColumn current=columns[column];if(current.TextExpressionId is {} expressionId){(ReportBand band,ReportTextObject item)=expressions[expressionId];cells[column]=data.MatchingRule(item,sourceId,id)?.Hide==true?default:new ReportTableCell(data.ResolveText(item,sourceId,id,null,report.VisibleTotalsOnly?visibility:null,1,1,band,1),ReportValueType.Text,ReportTextFormat.General,data.Culture);}else if(current.RunningFieldId is {} runningId)cells[column]=new(data.RunningValues(runningId,shown)[id],ReportValueType.Number,ReportTextFormat.General,data.Culture);else {(ReportColumnDefinition sourceColumn,int sourceIndex)=sourceColumns[current.Name];cells[column]=new(rows[id][sourceIndex],sourceColumn.Type,current.Format,data.Culture);}}output2.Add(cells);}
        return new(report.Title,columns.Select(column=>column.Heading).ToArray(),output2.ToArray());
    }
}
