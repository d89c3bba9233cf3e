using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>
/// Represents the typed table written by the web file query export.
/// </summary>
/// <param name="Columns">Output columns in file order.</param>
/// <param name="Rows">Export rows in execution order; null values stay distinguishable from empty strings.</param>
internal sealed record FileData(QueryResultColumn[] Columns, string?[][] Rows)
{
    /// <summary>
    /// Catalog schema that exposes the uploaded file as the stable data object.
    /// </summary>
    internal const string Schema = "main";

    /// <summary>
    /// Catalog table that exposes the uploaded file to query tools.
    /// </summary>
    internal const string Table = "Veri";
    /// <summary>
    /// Describes the staged file object for metadata-only query tools.
    /// </summary>
    internal CatalogObject Catalog() =>
        new(1, Schema, Table, "table", Columns.Select((column, index) =>
            new CatalogColumn(
                column.Name,
                column.Type,
                Rows.Any(row => row[index] is null))).ToList());
}
