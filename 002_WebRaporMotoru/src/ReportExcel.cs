/*
 * Render and RenderSnapshot both pass the report, data and optional output profile id to Write:
 * Render keeps only the snapshot's File bytes with layout not retained, while RenderSnapshot
 * retains layout and returns the whole snapshot. The static fields hold the OpenXML namespaces, a
 * pattern for sheet-qualified cell references, and the number format id table that
 * ChartValueCellStyle turns into style indices. LinkedTable finds the report table a profile
 * points to, and UseLinkedColumns rebuilds the profile's columns from that table.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    public const string ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private static readonly XNamespace Sheet =
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    private static readonly XNamespace Types =
        "http://schemas.openxmlformats.org/package/2006/content-types";

    private static readonly XNamespace Relationships =
        "http://schemas.openxmlformats.org/package/2006/relationships";

    private static readonly XNamespace Office =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// A currency's position here is added to the start of the currency block at the end of
    /// Formats, so this order must match that block.
    /// </summary>
    private static readonly ReportChartNumberFormat[] ChartCurrencies = [ReportChartNumberFormat.Try, ReportChartNumberFormat.Usd, ReportChartNumberFormat.Eur];
    private const int FirstCurrencyFormatId = 167;
    /// <summary>
    /// One id per ReportTextFormat in declaration order, then one per chart currency, so each id
    /// has a fixed position, which ChartValueCellStyle turns into a style index.
    /// </summary>
    private static readonly int[] Formats = [..ReportExcelStyleSource.AllStyles().Select(s => s.NumberFormatId)];

    private static readonly XNamespace SpreadsheetDrawing =
        "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

    private static readonly XNamespace Excel2010 =
        "http://schemas.microsoft.com/office/spreadsheetml/2010/main";

    private static readonly XNamespace ExcelFormula =
        "http://schemas.microsoft.com/office/excel/2006/main";

    /// <summary>
    /// Matches a sheet-qualified single cell: a quoted sheet name with '' as an escaped quote
    /// (group 1), or one or two uppercase letter runs of up to three letters, each optionally with
    /// $ (groups 2 to 4), then '!' and a cell such as B2 or $C$10 (group 5); "'Sales'!B2" gives
    /// group 1 Sales and group 5 B2.
    /// </summary>
    private static readonly Regex TableCellAddress = new(
        @"^(?:'((?:[^']|'')+)'|(\$?[A-Z]{1,3})(?:(\$?)([A-Z]{1,3}))?)!(\$?[A-Z]{1,3}\$?\d{1,7})$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The result is always a format slot times 6.
    /// </summary>
    internal static int ChartValueCellStyle(
        ReportChartNumberFormat format,
        ReportChartAggregation aggregation)
    {
        int currencyIndex = Array.IndexOf(ChartCurrencies, format);
        // Currency formats take the last entries of Formats, so they rely on its order. Style
        // indices step by 6 per format: with eleven ids, Try gives (11-3+0)*6 = 48 and Eur gives
        // 60.
        if (currencyIndex >= 0) return (Formats.Length - ChartCurrencies.Length + currencyIndex) * 6;
        // Percent uses slot 4 (style 24), Number with Count uses slot 1 (style 6), and every other
        // case uses slot 2, so Number with Sum gives 12.
        int styleBase = format == ReportChartNumberFormat.Percent ? 4
                        : format == ReportChartNumberFormat.Number && aggregation == ReportChartAggregation.Count ? 1 : 2;
        return styleBase * 6;
    }

    public static byte[] Render(
        ReportDefinition report,
        ReportDataContext data,
        string? outputProfileId = null,
        CancellationToken cancellation = default) =>
        Write(report, data, retainLayout: false, outputProfileId, cancellation).File;

    public static ReportExcelSnapshot RenderSnapshot(
        ReportDefinition report,
        ReportDataContext data,
        string? outputProfileId = null,
        CancellationToken cancellation = default) =>
        Write(report, data, retainLayout: true, outputProfileId, cancellation);

    internal static ReportTableObject? LinkedTable(
        ReportDefinition report,
        ReportExcelProfile profile)
    {
        // Without a table id there is nothing to link, and UseLinkedColumns then returns the
        // profile unchanged.
        if (profile.TableObjectId is null) return null;
        // Pages are searched in this order: main page, additional pages, then subreport pages, and
        // null pages or bands add nothing. The first table matching both id and data source wins;
        // a table with the right id but another data source counts as not found and throws.
        return report.AdditionalPages.Prepend(report.Page)
            .Concat(report.SubreportPages)
            .SelectMany(page => page?.Bands ?? [])
            .SelectMany(band => band?.Objects ?? [])
            .OfType<ReportTableObject>()
            .FirstOrDefault(table =>
                table.Id == profile.TableObjectId && table.DataSourceId == profile.DataSourceId)
            ?? throw new InvalidDataException("Excel profiline bağlı tablo veya tablonun veri kaynağı bulunamadı.");
    }

    internal static ReportExcelProfile UseLinkedColumns(
        ReportDefinition report,
        ReportExcelProfile profile)
    {
        ReportTableObject? table = LinkedTable(report, profile);
        if (table is null) return profile;
        // Columns are checked before the lookup is built, so a null column list or any null column
        // stops the rebuild.
        if (table.Columns is null || table.Columns.Any(column => column is null))
            throw new InvalidDataException("Excel profiline bağlı tablonun sütunları geçersiz.");
        // Only profile columns that have a DataBar are kept, keyed by exact ordinal name; a null
        // Columns list leaves bars null, so no data bars carry over.
        var bars = profile.Columns?.Where(column => column?.DataBar is not null).ToLookup(
            column => column.Name, StringComparer.Ordinal);
        // The new columns follow the table's order and set, so profile columns without a matching
        // table column are dropped. A name missing from the lookup gives an empty group and so a
        // null DataBar, and with duplicate names the first one wins.
        return profile with
        {
            Columns = table.Columns.Select(column => new ReportExcelColumn(
                column.Name, column.Heading, column.Format, column.Rule,
                DataBar: bars?[column.Name].FirstOrDefault()?.DataBar)).ToArray(),
        };
    }
}
