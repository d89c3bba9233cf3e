/*
 * Connects to PostgreSQL from user-entered settings, lists readable relations, checks that the
 * login role lacks admin and create rights, and runs report queries. Build validates the request
 * and produces the connection string. TestAsync, CatalogAsync, TestRoleAsync and ReadAsync each
 * open their own short-lived connection from it. ReadAsync runs inside a read-only transaction
 * with a statement timeout. For positional (hand-written) queries it also pins search_path and
 * repeats the role check on that same connection. It then limits rows, binds typed parameters and
 * turns each cell into display text. Error maps Npgsql failures to user messages.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Npgsql;
using NpgsqlTypes;

namespace WebRaporMotoru.Web;

/// <summary>Builds PostgreSQL connections and runs read-only report SELECTs.</summary>
internal static class PostgreSqlSource
{
    public static SourceConnection Build(ConnectionRequest request, IConfiguration configuration)
    {
        // Values are validated before trimming. Port may be null and then defaults to 5432. Server
        // may not contain commas or slashes, so it names one host. The password is length-checked
        // but never trimmed.
        if (!Valid(request.Server, 253) || request.Server.Any(character => character == ',' || character == '/' || character == '\\') ||
            !Valid(request.Database, 128) || !Valid(request.Username, 128) || request.Password is not { Length: > 0 and <= 128 } ||
            request.Password.Contains('\0') || request.Port is < 1 or > 65535)
            throw new QueryDesignException("Geçerli PostgreSQL sunucusu, portu, veritabanı ve kullanıcı bilgilerini girin.");
        // VerifyFull requires a certificate that chains to the configured root and matches the
        // host name. Timeout is the connect limit in seconds. With pooling off, each open makes a
        // fresh physical connection.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = request.Server.Trim(),
            Port = request.Port ?? 5432,
            Database = request.Database.Trim(),
            Username = request.Username.Trim(),
            Password = request.Password,
            SslMode = SslMode.VerifyFull,
            RootCertificate = configuration["ReportSources:PostgreSqlRootCertificate"],
            GssEncryptionMode = GssEncryptionMode.Disable,
            IncludeErrorDetail = false,
            Timeout = 5,
            CommandTimeout = 15,
            Pooling = false,
            ApplicationName = "WebRaporMotoru"
        };
        return new("postgresql", builder.ConnectionString);
    }

    /// <summary>
    /// Rejects null or blank input, input longer than the limit, and any control character.
    /// </summary>
    internal static bool Valid(string value, int limit) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= limit && !value.Any(char.IsControl);

    /// <summary>
    /// Success only means a connection opened; any failure propagates as an exception.
    /// </summary>
    public static async Task TestAsync(string connectionString, CancellationToken cancellation)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
    }

    public static async Task<IReadOnlyList<CatalogObject>> CatalogAsync(string connectionString, CancellationToken cancellation)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        // Relkind r and p are ordinary and partitioned tables, v and m are views and materialized
        // views. System schemas, system columns (attnum <= 0) and dropped columns are excluded.
        // Only columns the role may SELECT in schemas it can USE remain. The last field is true
        // when the column allows nulls.
        command.CommandText = """
            SELECT n.nspname, c.relname, c.relkind IN ('v','m'), a.attname,
                   pg_catalog.format_type(a.atttypid, a.atttypmod), NOT a.attnotnull
            FROM pg_catalog.pg_class c
            JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
            JOIN pg_catalog.pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
            WHERE c.relkind IN ('r','p','v','m')
              AND n.nspname <> 'information_schema' AND left(n.nspname, 3) <> 'pg_'
              AND pg_catalog.has_schema_privilege(n.oid, 'USAGE')
              AND pg_catalog.has_column_privilege(c.oid, a.attnum, 'SELECT')
            ORDER BY n.nspname, c.relname, a.attnum
            """;
        var objects = new List<CatalogObject>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            var schema = reader.GetString(0);
            var name = reader.GetString(1);
            // Grouping depends on the ORDER BY: a new object starts whenever schema or name
            // changes. Rows (s,a,x), (s,a,y), (s,b,z) give id 1 with columns x and y, and id 2
            // with z. A relation with no visible columns never appears.
            if (objects.Count == 0 || objects[^1].Schema != schema || objects[^1].Name != name)
                objects.Add(new(objects.Count + 1, schema, name, reader.GetBoolean(2) ? "view" : "table", []));
            objects[^1].Columns.Add(new(reader.GetString(3), reader.GetString(4), reader.GetBoolean(5)));
        }
        return objects;
    }

    /// <summary>Proves that the report role is neither a PostgreSQL admin nor able to create objects in the given schemas.</summary>
    public static async Task TestRoleAsync(string connectionString, string[]? schemas, CancellationToken cancellation)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        await RequireReadRoleAsync(command, schemas, cancellation);
    }

    /// <summary>
    /// The query yields one row for current_user. Anything other than true, including false or
    /// null, fails the check.
    /// </summary>
    private static async Task RequireReadRoleAsync(NpgsqlCommand command, string[]? schemas, CancellationToken cancellation)
    {
        // The role must not be a superuser/bypass or able to create schema objects.
        command.CommandText = """
            SELECT NOT (r.rolsuper OR r.rolcreaterole OR r.rolcreatedb OR r.rolreplication OR r.rolbypassrls)
              AND NOT EXISTS (SELECT 1 FROM pg_catalog.unnest($1::text[]) AS s(name)
                              WHERE pg_catalog.has_schema_privilege(s.name, 'CREATE'))
            FROM pg_catalog.pg_roles r WHERE r.rolname = current_user
            """;
        command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text, Value = schemas });
        if (await command.ExecuteScalarAsync(cancellation) is not true)
            throw new QueryDesignException("Elle SQL için yönetim ve şema oluşturma yetkisi olmayan rapor hesabı kullanın.");
        // Clearing the parameter lets ReadAsync reuse this command for the report query and its
        // own parameters.
        command.Parameters.Clear();
    }

    public static async Task<QueryResult> ReadAsync(string connectionString, PreparedQuery prepared, bool forReport, string[]? schemas, CancellationToken cancellation)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellation);
        await using var transaction = await connection.BeginTransactionAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // SET LOCAL settings last only for this transaction, so they end when the transaction is
        // disposed.
        command.CommandText = "SET TRANSACTION READ ONLY; SET LOCAL statement_timeout = '15s'";
        await command.ExecuteNonQueryAsync(cancellation);
        if (prepared.Positional)
        {
            // Pin search_path and string literal handling before the report role runs validated SQL.
            if (schemas is not { Length: > 0 }) throw new QueryDesignException("Bu PostgreSQL bağlantısında elle SQL kapalı.");
            // With search_path limited to pg_catalog, unqualified names cannot resolve to user
            // schemas.
            command.CommandText = "SET LOCAL search_path TO pg_catalog; SET LOCAL standard_conforming_strings TO on";
            await command.ExecuteNonQueryAsync(cancellation);
            // The role check runs again on the connection that executes the query, not just at
            // setup time.
            await RequireReadRoleAsync(command, schemas, cancellation);
        }
        // One extra row is fetched to detect truncation: a preview asks for LIMIT 51, and reading
        // a 51st row returns the first 50 with the truncated flag set.
        var limit = forReport ? SqlQueryPreview.ReportRowLimit : 50;
        // Trailing semicolons are removed so the text can be wrapped or suffixed.
        var source = prepared.Sql.TrimEnd().TrimEnd(';');
        // Hand-written SQL is wrapped as a subquery so its own ORDER BY or LIMIT stay inside.
        // Other queries get LIMIT appended directly.
        command.CommandText = prepared.Positional ? FormattableString.Invariant($"SELECT * FROM (\n{source}\n) AS rapor_sorgusu LIMIT {limit + 1}") : source + FormattableString.Invariant($"\nLIMIT {limit + 1}");
        foreach (var parameter in prepared.Parameters)
        {
            // Any unrecognized type binds as Integer when the value is an int, otherwise as Text.
            var type = parameter.Type switch
            {
                "date" => NpgsqlDbType.Date,
                "integer" => NpgsqlDbType.Integer,
                "integer-list" => NpgsqlDbType.Array | NpgsqlDbType.Integer,
                _ => parameter.Value is int ? NpgsqlDbType.Integer : NpgsqlDbType.Text
            };
            command.Parameters.Add(parameter.Name, type).Value = parameter.Value;
        }
        // SequentialAccess means each row's columns must be read in increasing index order, which
        // the inner loop follows.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellation);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(index => new QueryResultColumn(reader.GetName(index), reader.GetDataTypeName(index))).ToArray();
        // Requires 1–100 columns with non-blank names that are unique ignoring case, so "Id" and
        // "id" together are rejected.
        if (columns.Length is < 1 or > 100 || columns.Any(column => string.IsNullOrWhiteSpace(column.Name)) ||
            columns.Select(column => column.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Length)
            throw new QueryDesignException("Sorgu 1–100 benzersiz ve adlandırılmış sonuç kolonu döndürmeli.");
        // Image extraction applies only to report runs and is validated against bytea columns.
        var images = forReport ? prepared.Images : null;
        images?.Validate(columns, "bytea");
        var cells = images == null ? null : new Dictionary<(int Row, int Column), string>();
        var selected = columns.Select(column => images?.Includes(column) == true).ToArray();
        var rows = new List<string[]>();
        while (await reader.ReadAsync(cancellation))
        {
            if (rows.Count == limit) return new(columns, rows, true);
            var row = new string[columns.Length];
            for (var index = 0; index < columns.Length; index++)
            {
                if (selected[index])
                {
                    // An image value is stored under its (row, column) key, using the row's index
                    // before it is added. The grid shows a placeholder instead, and a null result
                    // leaves the cell empty.
                    if (await images!.ReadAsync(reader, index, cancellation) is { } value)
                    {
                        cells!.Add((rows.Count, index), value);
                        row[index] = "[İkili veri]";
                    }
                    continue;
                }
                // SQL NULL stays a null cell.
                if (await reader.IsDBNullAsync(index, cancellation)) continue;
                if (columns[index].Type == "bytea") row[index] = "[İkili veri]";
                else
                {
                    // Dates are read as DateOnly and written as yyyy-MM-dd. Byte arrays and other
                    // arrays become placeholders, and everything else is serialized, then
                    // shortened by LimitText.
                    var value = columns[index].Type == "date" ? reader.GetFieldValue<DateOnly>(index) : reader.GetValue(index);
                    row[index] = value switch { DateOnly date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), byte[] => "[İkili veri]", Array => "[Dizi]", _ => SqlQueryPreview.SerializeValue(value) };
                    if (row[index] is { } text) row[index] = SourceProvider.LimitText(text, forReport);
                }
            }
            rows.Add(row);
        }
        return new(columns, rows, false) { ImageCells = cells };
    }
    /// <summary>
    /// Standard SQLSTATEs: 28P01 and 28000 are authentication failures, 42501 is insufficient
    /// privilege and 57014 is a cancelled statement such as a statement_timeout hit. The last named
    /// group covers an undefined table, column or function and a syntax error. The inner-timeout
    /// guard is tried only after 28P01, 28000, 42501 and 57014.
    /// </summary>
    public static QueryDesignException Error(NpgsqlException failure)
    {
        if (failure is PostgresException postgres)
            return (string?)postgres.SqlState switch {
                "28P01" or "28000" => new QueryDesignException("PostgreSQL kimlik bilgilerini reddetti."),
                "42501" => new QueryDesignException("PostgreSQL hesabının okuma yetkisi yetersiz."),
                "57014" => new PostgreSqlQueryTimeoutException(),
                _ when failure.InnerException is TimeoutException => new PostgreSqlQueryTimeoutException(),
                "42P01" or "42703" or "42883" or "42601" => new QueryDesignException("PostgreSQL tablosunu, kolonlarını ve filtre türlerini kontrol edin."),
                _ => new QueryDesignException("PostgreSQL isteği tamamlanamadı. Adresi, veritabanını ve sunucu sertifikasını kontrol edin.")
            };
        return failure?.InnerException is TimeoutException ? new PostgreSqlQueryTimeoutException() : new QueryDesignException("PostgreSQL isteği tamamlanamadı. Adresi, veritabanını ve sunucu sertifikasını kontrol edin.");
    }
}
