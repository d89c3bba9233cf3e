using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace WebRaporMotoru.Web;

/// <summary>
/// One catalog column: its name, its type name and whether it is nullable.
/// </summary>
internal sealed record CatalogColumn(string Name, string Type, bool Nullable);

/// <summary>
/// One readable table or view. Ids are 1-based in catalog order; Columns stays a list because the
/// catalog readers fill it row by row.
/// </summary>
internal sealed record CatalogObject(int Id, string Schema, string Name, string Kind, List<CatalogColumn> Columns);

internal interface ISqlServerCatalog
{
    Task TestAsync(string connectionString, CancellationToken cancellation);
    Task<IReadOnlyList<CatalogObject>> ReadAsync(string connectionString, CancellationToken cancellation);
}

internal interface ISqlQueryPreview
{
    Task<QueryResult> ReadAsync(string connectionString, PreparedQuery query, CancellationToken cancellation, bool forReport = false);
}

/// <summary>
/// Reads the tables and views the login can see, with bare type names ("int", "nvarchar",
/// "decimal", "datetime2", ...). INFORMATION_SCHEMA lists only objects the login has rights on.
/// </summary>
internal sealed class SqlServerCatalog : ISqlServerCatalog
{
    public async Task TestAsync(string connectionString, CancellationToken cancellation)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
    }

    public async Task<IReadOnlyList<CatalogObject>> ReadAsync(string connectionString, CancellationToken cancellation)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = 15;
        command.CommandText = """
            SELECT c.TABLE_SCHEMA, c.TABLE_NAME, t.TABLE_TYPE, c.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE
            FROM INFORMATION_SCHEMA.COLUMNS c
            JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
            ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION
            """;
        var objects = new List<CatalogObject>();
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            var schema = reader.GetString(0);
            var name = reader.GetString(1);
            if (objects.Count == 0 || objects[^1].Schema != schema || objects[^1].Name != name)
                objects.Add(new(objects.Count + 1, schema, name, reader.GetString(2) == "VIEW" ? "view" : "table", []));
            objects[^1].Columns.Add(new(reader.GetString(3), reader.GetString(4), reader.GetString(5) == "YES"));
        }
        return objects;
    }
}
