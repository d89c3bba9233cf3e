// Stand-in for Microsoft SQL Server used by tests: the SQL Server column types the stand-in reports,
// taken from SQLite declared types, and their TDS encoding in COLMETADATA and ROW tokens.
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace TdsServer;

/// <summary>
/// Tds is the TDS type byte; Size is the byte size of fixed types and the declared length (in
/// characters or bytes) of var types, -1 for (max).
/// </summary>
internal sealed record ColumnType(byte Tds, string Name, int Size, byte Precision = 0, byte Scale = 0)
{
    // Turkish_CI_AS on code page 1254: LCID 0x041F, IgnoreCase|IgnoreKana|IgnoreWidth, sort id 0.
    public static readonly byte[] Collation = [0x1F, 0x04, 0xD0, 0x00, 0x00];
    public static readonly Encoding Legacy = Encoding.GetEncoding(1254);
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private bool Var => Tds is 0xE7 or 0xA7 or 0xA5;
    private bool Max => Size < 0;

    /// <summary>Maps a SQLite declared type such as NVARCHAR(100) or DECIMAL(18,2); null when unknown.</summary>
    public static ColumnType? Parse(string? declared)
    {
        var match = Regex.Match(declared ?? "", @"^\s*([A-Za-z][A-Za-z0-9_ ]*?)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?\s*$");
        if (!match.Success) return null;
        var max = match.Groups[2].Value.Equals("max", StringComparison.OrdinalIgnoreCase);
        int? first = int.TryParse(match.Groups[2].Value, out var a) ? a : null;
        // A missing length gives (max) here, and lengths past 8000 bytes (4000 for nvarchar) widen
        // to (max) below; SQL Server instead takes a missing length in a column definition as 1
        // and rejects longer declared lengths.
        var length = max ? -1 : first ?? -1;
        byte scale = byte.TryParse(match.Groups[3].Value, out var s) ? s : (byte)0;
        // Fixed types are reported as var types (CHAR as varchar, NCHAR as nvarchar, BINARY as
        // varbinary). REAL and FLOAT(n) for any n become the 8-byte float, SMALLDATETIME the
        // 8-byte datetime, MONEY decimal(19,4) and TIMESTAMP datetime2. SQL Server keeps char,
        // nchar, binary, real, smalldatetime and money as types of their own, and its timestamp is
        // rowversion, not a date.
        return match.Groups[1].Value.ToUpperInvariant() switch
        {
            "INT" or "INTEGER" => new(0x26, "int", 4),
            "BIGINT" => new(0x26, "bigint", 8),
            "SMALLINT" => new(0x26, "smallint", 2),
            "TINYINT" => new(0x26, "tinyint", 1),
            "BIT" or "BOOL" or "BOOLEAN" => new(0x68, "bit", 1),
            "FLOAT" or "REAL" or "DOUBLE" or "DOUBLE PRECISION" => new(0x6D, "float", 8),
            "DECIMAL" or "NUMERIC" => new(0x6A, "decimal", 0, (byte)Math.Clamp(first ?? 18, 1, 38), scale),
            "MONEY" => new(0x6A, "decimal", 0, 19, 4),
            "DATE" => new(0x28, "date", 3),
            "DATETIME2" or "TIMESTAMP" => new(0x2A, "datetime2", 8, 0, 7),
            "DATETIME" or "SMALLDATETIME" => new(0x6F, "datetime", 8),
            "VARCHAR" or "CHAR" => new(0xA7, "varchar", length > 8000 ? -1 : length),
            "NVARCHAR" or "NCHAR" or "TEXT" or "NTEXT" or "CLOB" => new(0xE7, "nvarchar", length > 4000 ? -1 : length),
            "VARBINARY" or "BINARY" or "BLOB" or "IMAGE" => new(0xA5, "varbinary", length > 8000 ? -1 : length),
            _ => null
        };
    }

    /// <summary>
    /// The type for a result column: the declared one, or one inferred from the values SQLite
    /// returned (an expression has no declared type). A var column widens to (max) when a value
    /// is longer than its declared length.
    /// </summary>
    public static ColumnType For(ColumnType? declared, IEnumerable<object> values)
    {
        var present = values.Where(value => value is not DBNull).ToList();
        var type = declared ?? (present.Any(value => value is string) ? new(0xE7, "nvarchar", 4000)
            : present.Any(value => value is byte[]) ? new(0xA5, "varbinary", -1)
            : present.Any(value => value is double) ? new(0x6D, "float", 8)
            : present.Count > 0 && present.All(value => value is long number && number is >= int.MinValue and <= int.MaxValue) ? new(0x26, "int", 4)
            : present.Count > 0 ? new(0x26, "bigint", 8) : new(0xE7, "nvarchar", 4000));
        if (!type.Var || type.Max) return type;
        var unit = type.Tds == 0xE7 ? 2 : 1;
        return present.Any(value => type.Bytes(value).Length > type.Size * unit) ? type with { Size = -1 } : type;
    }

    public int DecimalLength => Precision switch { <= 9 => 5, <= 19 => 9, <= 28 => 13, _ => 17 };

    public void WriteInfo(BinaryWriter w)
    {
        w.Write(Tds);
        switch (Tds)
        {
            case 0x6A: w.Write((byte)DecimalLength); w.Write(Precision); w.Write(Scale); break;
            case 0x28: break;
            case 0x2A: w.Write(Scale); break;
            case 0xE7 or 0xA7 or 0xA5:
                w.Write((ushort)(Max ? 0xFFFF : Size * (Tds == 0xE7 ? 2 : 1)));
                // Every varchar and nvarchar column reports this one fixed collation, whereas SQL
                // Server reports each column's own collation.
                if (Tds != 0xA5) w.Write(Collation);
                break;
            default: w.Write((byte)Size); break;
        }
    }

    public void WriteValue(BinaryWriter w, object value)
    {
        if (value is DBNull)
        {
            if (!Var) w.Write((byte)0);
            else if (Max) w.Write(ulong.MaxValue);
            else w.Write(ushort.MaxValue);
            return;
        }
        switch (Tds)
        {
            case 0x26:
                var number = Convert.ToInt64(value, Invariant);
                w.Write((byte)Size);
                if (Size == 1) w.Write(checked((byte)number));
                else if (Size == 2) w.Write(checked((short)number));
                else if (Size == 4) w.Write(checked((int)number));
                else w.Write(number);
                break;
            case 0x68:
                w.Write((byte)1);
                var truth = value is string text ? text is "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(value, Invariant) != 0;
                w.Write((byte)(truth ? 1 : 0));
                break;
            case 0x6D: w.Write((byte)8); w.Write(Convert.ToDouble(value, Invariant)); break;
            case 0x6A: WriteDecimal(w, value); break;
            case 0x28: w.Write((byte)3); Write3(w, DateOnly.FromDateTime(Date(value)).DayNumber); break;
            case 0x2A:
                var moment = Date(value);
                w.Write((byte)8);
                var ticks = moment.TimeOfDay.Ticks;
                w.Write((uint)ticks); w.Write((byte)(ticks >> 32));
                Write3(w, DateOnly.FromDateTime(moment).DayNumber);
                break;
            case 0x6F:
                var time = Date(value);
                w.Write((byte)8);
                w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(time.TimeOfDay.Ticks * 3 / 100_000.0));
                break;
            default:
                var bytes = Bytes(value);
                if (!Max) { w.Write((ushort)bytes.Length); w.Write(bytes); break; }
                // PLP: total length, one chunk, then the zero-length terminator.
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                break;
        }
    }

    private byte[] Bytes(object value) => Tds switch
    {
        0xA5 => value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, Invariant)!),
        0xA7 => Legacy.GetBytes(Text(value)),
        _ => Encoding.Unicode.GetBytes(Text(value))
    };

    private static string Text(object value) => value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value, Invariant)!;

    private static DateTime Date(object value) => value is string text
        ? DateTime.Parse(text, Invariant, DateTimeStyles.RoundtripKind)
        : throw new FormatException($"'{value}' is not a date.");

    private void WriteDecimal(BinaryWriter w, object value)
    {
        var number = value switch
        {
            string text => decimal.Parse(text, NumberStyles.Float, Invariant),
            double real => (decimal)real,
            _ => Convert.ToDecimal(value, Invariant)
        };
        number = Math.Round(number, Scale, MidpointRounding.AwayFromZero);
        var bits = decimal.GetBits(number);
        var magnitude = ((BigInteger)(uint)bits[2] << 64 | (BigInteger)(uint)bits[1] << 32 | (uint)bits[0])
            * BigInteger.Pow(10, Scale - ((bits[3] >> 16) & 0xFF));
        var digits = magnitude.ToByteArray(isUnsigned: true);
        if (digits.Length > DecimalLength - 1 || magnitude >= BigInteger.Pow(10, Precision))
            throw new OverflowException($"Arithmetic overflow error converting {number} to data type decimal({Precision},{Scale}).");
        w.Write((byte)DecimalLength);
        w.Write((byte)(bits[3] < 0 ? 0 : 1));
        w.Write(digits);
        w.Write(new byte[DecimalLength - 1 - digits.Length]);
    }

    private static void Write3(BinaryWriter w, int value)
    {
        w.Write((ushort)value);
        w.Write((byte)(value >> 16));
    }
}
