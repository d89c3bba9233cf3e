/*
 * Turns a report's extracted table into a SQL script for PostgreSQL, SQL Server or MySQL, returned
 * as UTF-8 bytes. Render hands the report to ReportTable.Extract and passes the result to Write.
 * Write names the columns through ColumnName and Identifier, infers each column's SQL type with
 * Column, then emits one CREATE TABLE followed by one INSERT per row. Value formats each cell by
 * the kind Column settled on, so a column that fell back to text has every cell written through
 * Text. The overload without a dialect targets PostgreSQL.
 */
using System.Globalization;
using System.Text;

namespace WebRaporMotoru;

/// <summary>Raporu SQL tablo veri tabanı olarak çıktı bağlamına göre üretir.</summary>
public static class ReportSql
{
    /// <summary>
    /// Media type strings, one per dialect; Render and Write return only bytes and do not read
    /// them.
    /// </summary>
    public const string ContentType = "application/sql; charset=utf-8";
    public const string SqlServerContentType = "application/vnd.web-rapor-motoru.sqlserver; charset=utf-8";
    public const string MySqlContentType = "application/vnd.web-rapor-motoru.mysql; charset=utf-8";

    /// <summary>Raporu PostgreSQL SQL dökümüne çevirir.</summary>
    public static byte[] Render(
        ReportDefinition report,
        ReportDataContext data,
        string? outputProfileId = null,
        CancellationToken cancellation = default)
        => Render(report, data, ReportSqlDialect.PostgreSql, outputProfileId, cancellation);

    /// <summary>Raporu aktif bağlamın veritabanı diline göre SQL dökümüne çevirir.</summary>
    public static byte[] Render(
        ReportDefinition report,
        ReportDataContext data,
        ReportSqlDialect dialect,
        string? outputProfileId = null,
        CancellationToken cancellation = default)
        => Write(ReportTable.Extract(report, data, outputProfileId, cancellation), dialect, cancellation);

    internal static byte[] Write(ReportTableData table, ReportSqlDialect dialect, CancellationToken cancellation)
    {
        // A cast integer outside the enum would otherwise reach the default switch arms and
        // quietly produce PostgreSQL syntax.
        if (!Enum.IsDefined(dialect))
            throw new ArgumentOutOfRangeException(nameof(dialect));
        if (table.Headings.Length == 0)
            throw new InvalidDataException("SQL tablosu için en az bir sütun gerekir.");
        // The table name is fixed, so every script creates the same table and cannot be run twice
        // into one schema without dropping it first.
        var tableName = Identifier("rapor_verisi", dialect);
        // Column numbers are 1-based and prefixed, so two identical headings still give distinct
        // names, such as c1_Tutar and c2_Tutar.
        var names = table.Headings.Select((heading, index) => Identifier(ColumnName(heading, index + 1), dialect)).ToArray();
        // Each column needs its own full pass over the rows, so type inference costs columns ×
        // rows, with cancellation checked per row.
        var columns = table.Headings.Select((_, index) => Column(table.Rows, index, dialect, cancellation)).ToArray();
        var sql = new StringBuilder().Append("CREATE TABLE ").Append(tableName).AppendLine(" (");
        sql.AppendLine(string.Join(",\n", names.Select((name, index) => "  " + name + " " + columns[index].Sql)));
        sql.Append(dialect == ReportSqlDialect.MySql ? ") DEFAULT CHARACTER SET utf8mb4;\n" : ");\n");
        // With no rows, only the CREATE TABLE is returned; Column has already chosen text for
        // every column because no non-null value was seen.
        if (table.Rows.Length == 0)
            return Encoding.UTF8.GetBytes(sql.ToString());
        var insert = $"INSERT INTO {tableName} ({string.Join(", ", names)}) VALUES (";
        foreach (var row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            // Cells are paired by position with columns, and each cell is formatted with the kind
            // its column settled on, not the cell's own type.
            sql.Append(insert).AppendJoin(", ", row.Select((cell, index) => Value(cell, columns[index].Kind, dialect))).AppendLine(");");
        }
        return Encoding.UTF8.GetBytes(sql.ToString());
    }

    // Benzersiz sütun adı için 63 bayt sınırını ASCII varsayımı olmadan uygular.
    private static string ColumnName(string heading, int index)
    {
        var output = new StringBuilder($"c{index}_");
        var bytes = output.Length;
        // Runes outside the Basic Multilingual Plane and control characters become '_'. The
        // 63-byte limit counts UTF-8 bytes: for index 3 the prefix c3_ uses 3 bytes, and each 'ü'
        // adds 2. The loop stops before a rune that would pass the limit, so no character is ever
        // cut in half.
        foreach (var item in heading.EnumerateRunes())
        {
            var rune = item.IsBmp && !Rune.IsControl(item) ? item : new Rune('_');
            if (bytes + rune.Utf8SequenceLength > 63)
                break;
            output.Append(rune.ToString());
            bytes += rune.Utf8SequenceLength;
        }

        return output.ToString();
    }

    // Hedef lehçeye uygun tanımlayıcı kaçışı uygulanır.
    private static string Identifier(string value, ReportSqlDialect dialect)
        => dialect switch
        {
            ReportSqlDialect.SqlServer => "[" + value.Replace("]", "]]", StringComparison.Ordinal) + "]",
            ReportSqlDialect.MySql => "`" + value.Replace("`", "``", StringComparison.Ordinal) + "`",
            _ => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
        };

    /// <summary>
    /// Picks a column's SQL type by scanning its non-null cells. The column keeps a narrower type
    /// only if every such cell has the same ReportValueType and parses for that type. A mixed,
    /// unparsable or all-null column stays text.
    /// </summary>
    private static (ReportValueType Kind, string Sql) Column(
        ReportTableCell[][] rows,
        int index,
        ReportSqlDialect dialect,
        CancellationToken cancellation)
    {
        var text = dialect switch
        {
            ReportSqlDialect.SqlServer => "nvarchar(max)",
            ReportSqlDialect.MySql => "longtext",
            _ => "text"
        };
        var result = (ReportValueType.Text, text);
        ReportValueType? kind = null;
        // Digits starts at 1 so a column of values like 0.5 still gets at least one integer digit.
        var digits = 1;
        var decimals = 0;
        foreach (var row in rows)
        {
            cancellation.ThrowIfCancellationRequested();
            var cell = row[index];
            if (cell.Value is null)
                continue;
            kind ??= cell.Type;
            if (kind != cell.Type)
                return result;
            if (kind == ReportValueType.Number)
            {
                if (ReportNumber.Parse(cell.Value) is not { } number)
                    return result;
                // For invariant text -12.50 the parts are "12" and "50"; trailing zeros are
                // dropped, giving 2 digits and 1 decimal. Adding 3.125 raises decimals to 3, so
                // the column becomes decimal(5,3).
                var parts = number.ToString(CultureInfo.InvariantCulture).TrimStart('-').Split('.');
                digits = Math.Max(digits, parts[0].Length);
                if (parts.Length == 2)
                    decimals = Math.Max(decimals, parts[1].TrimEnd('0').Length);
                continue;
            }

            var valid = kind switch
            {
                ReportValueType.Boolean => bool.TryParse(cell.Value, out _),
                ReportValueType.Date => ReportDates.Date(cell.Value) is { Year: >= 1000 },
                _ => false
            };
            if (!valid)
                return result;
        }

        if (kind is { } known)
        {
            switch (known)
            {
                case ReportValueType.Number:
                    if (dialect == ReportSqlDialect.PostgreSql)
                        return (kind.Value, "numeric");
                    // If the precision exceeds 38 on SQL Server or 65 on MySQL, the break leads to
                    // the text fallback, and Value then writes those numbers as quoted strings.
                    var maximum = dialect == ReportSqlDialect.SqlServer ? 38 : 65;
                    if (digits + decimals <= maximum)
                        return (kind.Value, "decimal(" + (digits + decimals) + "," + decimals + ")");
                    break;
                case ReportValueType.Boolean:
                    return (kind.Value, dialect == ReportSqlDialect.SqlServer ? "bit" : "boolean");
                case ReportValueType.Date:
                    return (kind.Value, "date");
            }
        }

        return result;
    }

    private static string Value(ReportTableCell cell, ReportValueType kind, ReportSqlDialect dialect)
    {
        if (cell.Value is not { } text)
            return "NULL";
        return kind switch
        {
            ReportValueType.Number => ReportNumber.Parse(text)!.Value.ToString(CultureInfo.InvariantCulture),
            ReportValueType.Boolean => bool.Parse(text) ? dialect == ReportSqlDialect.PostgreSql ? "TRUE" : "1" : dialect == ReportSqlDialect.PostgreSql ? "FALSE" : "0",
            ReportValueType.Date => "'" + ReportDates.Date(text)!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'",
            _ => Text(text, dialect)
        };
    }

    // Tek tırnaklı SQL metnine çevirir; PostgreSQL'de NUL karakteri reddedilir.
    private static string Text(string value, ReportSqlDialect dialect)
    {
        var escaped = value.Replace("'", "''", StringComparison.Ordinal);
        return dialect switch
        {
            ReportSqlDialect.SqlServer when value.Contains(char.MinValue) => "CONVERT(nvarchar(max), 0x" + Convert.ToHexString(Encoding.Unicode.GetBytes(value)) + ")",
            ReportSqlDialect.SqlServer => "N'" + escaped + "'",
            ReportSqlDialect.MySql => "CONVERT(X'" + Convert.ToHexString(Encoding.UTF8.GetBytes(value)) + "' USING utf8mb4)",
            _ when value.Contains(char.MinValue) => throw new InvalidDataException("PostgreSQL metin değerinde NUL karakteri kullanılamaz."),
            _ => "E'" + escaped.Replace("\\", "\\\\", StringComparison.Ordinal) + "'"
        };
    }
}
