/*
 * Runs a prepared query against SQL Server and turns the first result set into string rows. A
 * preview keeps 50 rows and 240-character cells; a report keeps 5000 rows and 1024-character
 * cells. ReadAsync binds parameters, checks column count and names, and passes configured image
 * columns in report mode to query.Images. Every other cell goes to ReadCellAsync, which uses
 * SerializeValue for values that are not text, binary, XML or decimal. Truncated tells the caller
 * that the source held more rows than were returned.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace WebRaporMotoru.Web;

internal sealed record QueryResultColumn(string Name, string Type);
internal sealed record QueryResult(IReadOnlyList<QueryResultColumn> Columns, IReadOnlyList<string[]> Rows, bool Truncated)
{
    public Dictionary<(int Row, int Column), string>? ImageCells { get; init; }
}

internal sealed class SqlQueryPreview : ISqlQueryPreview
{
    private const int RowLimit = 50;
    private const int TextLimit = 240;
    public const int ReportRowLimit = 5000;
    private const int ReportTextLimit = 1024;

    public async Task<QueryResult> ReadAsync(string connectionString, PreparedQuery query, CancellationToken cancellation, bool forReport = false)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        var rowLimit = forReport ? ReportRowLimit : RowLimit;
        // Asking the server for one row beyond the limit proves truncation. A preview fetches up
        // to 51 rows, and the 51st triggers the early return in the loop.
        command.CommandText = FormattableString.Invariant($"SET ROWCOUNT {rowLimit + 1};\n") + query.Sql;
        command.CommandTimeout = 15;
        foreach (var parameter in query.Parameters)
        {
            // Ints, or parameters declared "integer", bind as Int. DateOnly binds as Date at
            // midnight. Everything else binds as nvarchar(512).
            if (parameter.Value is int || parameter.Type == "integer")
                command.Parameters.Add(parameter.Name, System.Data.SqlDbType.Int).Value = parameter.Value;
            else if (parameter.Value is DateOnly date)
                command.Parameters.Add(parameter.Name, System.Data.SqlDbType.Date).Value = date.ToDateTime(TimeOnly.MinValue);
            else command.Parameters.Add(parameter.Name, System.Data.SqlDbType.NVarChar, 512).Value = parameter.Value;
        }
        // SingleResult ignores later result sets. SequentialAccess requires columns to be read in
        // increasing index order, which the inner loop keeps, and lets text stream through
        // GetTextReader.
        await using SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess, cancellation);
        if (reader.FieldCount < 1 || reader.FieldCount > 100) throw new QueryDesignException("Önizlemede 1–100 sonuç kolonu kullanılabilir.");
        var columns = Enumerable.Range(0, reader.FieldCount).Select(index => new QueryResultColumn(reader.GetName(index), reader.GetDataTypeName(index))).ToArray();
        // Names must be non-blank and unique ignoring case, for example "Id" and "ID" clash.
        if (columns.Any(column => string.IsNullOrWhiteSpace(column.Name)) || columns.Select(column => column.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Length)
            throw new QueryDesignException("Her sonuç kolonuna benzersiz bir ad verin. SQL modunda AS kullanabilirsiniz.");
        var images = forReport ? query.Images : null;
        images?.Validate(columns, "varbinary");
        Dictionary<(int Row, int Column), string>? cells = images is null ? null : new();
        var selected = columns.Select(column => images?.Includes(column) == true).ToArray();
        // Capacity is capped at 50 so a report read does not preallocate 5000 slots.
        var rows = new List<string[]>(Math.Min(rowLimit, RowLimit));
        while (await reader.ReadAsync(cancellation))
        {
            // The extra row is read only to detect overflow; it is discarded before any cell is
            // read.
            if (rows.Count == rowLimit) return new QueryResult(columns, rows, true);
            var row = new string[columns.Length];
            for (var index = 0; index < row.Length; index++)
                if (!selected[index])
                    row[index] = await ReadCellAsync(reader, index, columns[index].Type, forReport, cancellation);
                else if (await images!.ReadAsync(reader, index, cancellation) is { } image)
                { cells!.Add((rows.Count, index), image); row[index] = "[İkili veri]"; }
            rows.Add(row);
        }
        return new QueryResult(columns, rows, false) { ImageCells = cells };
    }

    private static async Task<string?> ReadCellAsync(SqlDataReader reader, int index, string type, bool forReport, CancellationToken cancellation)
    {
        // Database nulls stay null in the row array rather than becoming text.
        if (await reader.IsDBNullAsync(index, cancellation)) return null;
        if (type is "binary" or "varbinary" or "image" or "timestamp" or "rowversion") return "[İkili veri]";
        if (type == "xml") return "[XML]";
        if (reader.GetFieldType(index) == typeof(string))
        {
            using var text = reader.GetTextReader(index);
            var limit = forReport ? ReportTextLimit : TextLimit;
            // One extra character shows whether the value is longer than the limit. Reading 241
            // characters in preview mode keeps 240 plus "…", and in report mode it throws.
            var buffer = new char[limit + 1];
            var length = await text.ReadBlockAsync(buffer.AsMemory(), cancellation);
            if (forReport && length > limit)
                throw new QueryDesignException($"PDF için bir sorgu hücresi en fazla {limit} karakter içerebilir.");
            return length > limit ? new string(buffer, 0, limit) + "…" : new string(buffer, 0, length);
        }
        // SqlDecimal keeps the full SQL precision, which can exceed what .NET decimal holds.
        if (type is "decimal" or "numeric") return reader.GetSqlDecimal(index).ToString();
        return SerializeValue(reader.GetValue(index));
    }

    /// <summary>
    /// Uses invariant formats so output does not depend on the server culture. The F specifiers
    /// drop trailing zero fractions of a second.
    /// </summary>
    internal static string SerializeValue(object value) => value switch
    {
        bool boolean => boolean ? "true" : "false",
        DateTime date => date.ToString("MM/dd/yyyy HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset offset => offset.ToString("MM/dd/yyyy HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)!
    };
}
