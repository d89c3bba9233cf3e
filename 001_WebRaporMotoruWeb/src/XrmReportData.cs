/*
 * Checks report definitions against a fixed XRM column projection and maps data-source columns
 * onto query results by their resolved XRM names. Validate ensures every bound plain column exists
 * in the projection with the same value type. For protected reports it also requires a single data
 * source, with invoice links, group links and matrix order columns tied to the order or customer
 * id. Map rewrites each plain column's QueryColumn to its resolved name before handing off to
 * DesignerDataLoader.MapColumns.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru.Web;

internal static class XrmReportColumns
{
    /// <summary>
    /// Resolution order is an explicit XrmColumn, then a QueryColumn only if it is a projection
    /// name, then the column Name. For example, QueryColumn "Tutar" resolves to "Tutar", while an
    /// unknown QueryColumn falls back to Name.
    /// </summary>
    private static string Resolve(ReportColumnDefinition column) => column.XrmColumn ?? (column.QueryColumn is { } bound && Types.ContainsKey(bound) ? bound : column.Name);

    internal static void Validate(ReportDefinition report, bool protectedReport = false)
    {
        if (protectedReport && report.DataSources is not { Length: 1 })
            throw new InvalidDataException("XRM yayını tek sipariş veri kaynağı kullanmalı.");

        // Expression columns are never checked. In protected mode every other column must resolve,
        // but otherwise only columns with an explicit XrmColumn are checked.
        foreach (var column in report.DataSources.SelectMany(source => source.Columns).Where(column => column.Expression is null && (protectedReport || column.XrmColumn is not null)))
        {
            var name = Resolve(column);
            if (!Types.TryGetValue(name, out var type))
            {
                throw new InvalidDataException($"'{report.Title}' raporundaki '{column.Name}' alanı için '{name}' XRM kolonu bulunamadı. XRM alan eşlemesini düzeltin.");
            }
            if (type != column.Type)
            {
                throw new InvalidDataException($"'{report.Title}' raporundaki '{column.Name}' alanının türü '{name}' XRM kolonuyla uyuşmuyor.");
            }
        }

        if (protectedReport && report.InvoiceLink is { } link)
        {
            // Single throws if the linked column name is missing or duplicated in the sole data
            // source.
            var resolved = Resolve(report.DataSources.Single().Columns.Single(column => column.Name == link.Column));
            if (resolved is not ("SiparisId" or "Sipariş No")) throw new InvalidDataException("Fatura bağlantısını XRM sipariş kimliğine bağlayın.");
        }
        if (protectedReport && report.GroupLink is { } group && Resolve(report.DataSources.Single().Columns.Single(column => column.Name == group.Column)) != "Cari Id")
            throw new InvalidDataException("Ara toplam bağlantısını XRM cari kimliğine bağlayın.");
        // An unprotected report with no explicit XRM mapping skips the matrix checks.
        if (!protectedReport && !report.DataSources.SelectMany(source => source.Columns).Any(column => column.XrmColumn is not null)) return;

        foreach (var matrix in report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).SelectMany(page => page.Bands).SelectMany(band => band.Objects).OfType<ReportMatrixObject>())
        {
            if (matrix.Layout?.OrderColumn is not { } key) continue;
            var order = report.DataSources.SingleOrDefault(source => source.Id == matrix.DataSourceId)?.Columns.SingleOrDefault(item => item.Name == key);
            // In unprotected mode a matrix is checked only when its order column carries an
            // explicit XrmColumn.
            if (!protectedReport && order?.XrmColumn is null) continue;
            if (order is null || order.Expression is not null || Resolve(order) is not ("SiparisId" or "Sipariş No"))
                throw new InvalidDataException($"'{report.Title}' raporunda XRM çapraz tablo detayı için '{key}' alanını sipariş kimliğine bağlayın.");
        }
    }

    /// <summary>
    /// Expression columns pass through unchanged, and the with-copy leaves the caller's source
    /// untouched.
    /// </summary>
    internal static int[] Map(ReportDataSource source, IReadOnlyList<QueryResultColumn> columns) =>
        DesignerDataLoader.MapColumns(source with
        {
            Columns = source.Columns.Select(column => column.Expression is null
                ? column with { QueryColumn = Resolve(column) }
                : column).ToArray()
        }, columns);

    internal static IReadOnlyList<QueryResultColumn> Projection { get; } =
    [
        new("SiparisId","int"), new("Sipariş No","int"), new("Sipariş Tarihi","date"), new("Cari Id","int"),
        new("Cari","nvarchar"), new("Müşteri","nvarchar"), new("Kalem Kodu","varchar"), new("Kalem No","nvarchar"),
        new("Ürün Adı","nvarchar"), new("Adet","int"), new("Birim Fiyat","decimal"), new("Tutar","decimal"),
    ];

    /// <summary>
    /// Ordinal comparison makes lookups match the Turkish column names exactly, including case.
    /// </summary>
    private static readonly Dictionary<string, ReportValueType> Types = Projection.ToDictionary(
        column => column.Name,
        column => DesignerDataLoader.ColumnType(column.Type),
        StringComparer.Ordinal);
}

internal sealed record XrmOrderAccess(int OrderId, int CustomerId);
internal sealed record XrmReportScope(XrmOrderAccess[] Orders, int[] Customers);
internal sealed record XrmReportData(QueryResultColumn[] Columns, string[][] Rows, XrmReportScope Scope);

/// <summary>
/// JSON names map the snake_case customer fields onto these properties.
/// </summary>
internal sealed record XrmCustomer(
    [property: JsonPropertyName("cari_id")] int CariId,
    [property: JsonPropertyName("cari_kodu")] string CariKodu,
    [property: JsonPropertyName("cari_unvani")] string CariUnvani);
internal sealed record XrmCustomerAccess(int CustomerId);
internal sealed record XrmCustomerSearch(string Search, int Page = 1);
