// Stand-in for Microsoft SQL Server used by tests: one client connection. PRELOGIN (TLS carried in
// PRELOGIN packets, then the whole connection encrypted), LOGIN7, SQL batches, sp_executesql RPCs,
// transaction requests and attention, answered by running the statements on the SQLite file.
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TdsServer;

internal sealed class TdsError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

internal sealed class TdsSession(TcpClient client, X509Certificate2 certificate, ServerOptions options)
{
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private Stream _stream = client.GetStream();
    private int _packetSize = 4096;
    private string _database = "master";
    private int _rowCount;
    private SqliteConnection? _db;
    private readonly Dictionary<string, string?> _declared = new(StringComparer.OrdinalIgnoreCase);

    public void Run()
    {
        using var _ = client;
        try
        {
            var (type, prelogin) = Read();
            if (type != 0x12) return;
            // ENCRYPTION: the client's NOT_SUP is kept, anything else gets the whole connection encrypted.
            var wanted = Option(prelogin, 1) is [var value] ? value : (byte)2;
            var encryption = wanted switch { 2 => (byte)2, 0 => (byte)3, _ => (byte)1 };
            Write(0x04, Prelogin(encryption));
            if (encryption != 2)
            {
                var wrapper = new PreloginStream(_stream);
                var tls = new SslStream(wrapper);
                tls.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 });
                wrapper.Wrapping = false;
                _stream = tls;
            }
            (type, var login) = Read();
            if (type != 0x10 || !Login(login)) return;
            while (true)
            {
                (type, var data) = Read();
                var response = new MemoryStream();
                var w = new BinaryWriter(response);
                switch (type)
                {
                    case 0x01: Execute(w, Text(data, Headers(data)), new(StringComparer.OrdinalIgnoreCase), false); break;
                    case 0x03: Rpc(w, data); break;
                    // Each request is answered in full before the next packet is read, so an
                    // attention only gets its acknowledgement and there is nothing running to
                    // cancel, unlike SQL Server.
                    case 0x06: WriteDone(w, Done, 0x20, 0, 0); break;
                    case 0x0E: Transaction(w, data); break;
                    // Any other packet type, such as bulk load, ends the connection without a
                    // reply, whereas SQL Server accepts bulk load.
                    default: return;
                }
                Write(0x04, response.ToArray());
            }
        }
        catch (Exception failure) when (failure is IOException or EndOfStreamException or AuthenticationException or ObjectDisposedException) { }
        catch (Exception failure) { Console.Error.WriteLine(failure); }
        finally { _db?.Dispose(); }
    }

    private (byte Type, byte[] Data) Read()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            _stream.ReadExactly(header);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            _stream.ReadExactly(body);
            data.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    private void Write(byte type, byte[] payload)
    {
        byte id = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(_packetSize - 8, payload.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + length == payload.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            // Every packet carries the same session id, 51, where SQL Server gives each connection
            // its own.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
            packet[6] = id++;
            payload.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            _stream.Write(packet);
            offset += length;
        } while (offset < payload.Length);
        _stream.Flush();
    }

    private static byte[]? Option(byte[] prelogin, byte token)
    {
        for (var i = 0; i + 4 < prelogin.Length && prelogin[i] != 0xFF; i += 5)
            if (prelogin[i] == token)
                return prelogin.AsSpan(BinaryPrimitives.ReadUInt16BigEndian(prelogin.AsSpan(i + 1)), BinaryPrimitives.ReadUInt16BigEndian(prelogin.AsSpan(i + 3))).ToArray();
        return null;
    }

    private static byte[] Prelogin(byte encryption)
    {
        // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
        byte[][] values = [[16, 0, 0x0F, 0xA0, 0, 0], [encryption], [0], [], [0]];
        var result = new List<byte>();
        var offset = values.Length * 5 + 1;
        for (var i = 0; i < values.Length; i++)
        {
            result.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length]);
            offset += values[i].Length;
        }
        result.Add(0xFF);
        foreach (var value in values) result.AddRange(value);
        return [.. result];
    }

    private bool Login(byte[] data)
    {
        string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
        _packetSize = Math.Clamp(BitConverter.ToInt32(data, 8), 512, 32767);
        var user = Field(40);
        // The password is sent with its nibbles swapped and each byte XORed with 0xA5.
        var secret = data.AsSpan(BitConverter.ToUInt16(data, 44), BitConverter.ToUInt16(data, 46) * 2).ToArray();
        for (var i = 0; i < secret.Length; i++)
        {
            var b = secret[i] ^ 0xA5;
            secret[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        var response = new MemoryStream();
        var w = new BinaryWriter(response);
        // With no --user given, every login is accepted whatever its name and password, unlike SQL
        // Server, which checks each login.
        if (options.User is not null && (user != options.User || Encoding.Unicode.GetString(secret) != options.Password))
        {
            WriteError(w, 18456, 14, $"Login failed for user '{user}'.");
            WriteDone(w, Done, 0x02, 0, 0);
            Write(0x04, response.ToArray());
            return false;
        }
        // Any database name sent in LOGIN7 is accepted and only labels the one SQLite file, where
        // SQL Server refuses a database that does not exist.
        if (Field(68) is { Length: > 0 } database) _database = database;
        Open();
        EnvChange(w, 1, Name(_database), Name("master"));
        EnvChange(w, 7, [(byte)ColumnType.Collation.Length, .. ColumnType.Collation], [0]);
        EnvChange(w, 2, Name("us_english"), Name(""));
        const string program = "Microsoft SQL Server";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + program.Length * 2));
        w.Write((byte)1);
        w.Write([0x74, 0x00, 0x00, 0x04]);
        w.Write(Name(program));
        w.Write([16, 0, 0x0F, 0xA0]);
        EnvChange(w, 4, Name(_packetSize.ToString(Invariant)), Name("4096"));
        WriteDone(w, Done, 0, 0, 0);
        Write(0x04, response.ToArray());
        return true;
    }

    /// <summary>
    /// Opens the SQLite file and lays INFORMATION_SCHEMA.TABLES and .COLUMNS over its tables and
    /// views (schema dbo), with the SQL Server types mapped from the declared SQLite types.
    /// </summary>
    private void Open()
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = options.Database, Pooling = false }.ConnectionString);
        _db.Open();
        _db.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant));
        _db.CreateFunction("YEAR", (string? date) => date is null ? (int?)null : DateTime.Parse(date, Invariant).Year);
        _db.CreateFunction("MONTH", (string? date) => date is null ? (int?)null : DateTime.Parse(date, Invariant).Month);
        _db.CreateFunction("DAY", (string? date) => date is null ? (int?)null : DateTime.Parse(date, Invariant).Day);
        _db.CreateFunction("DB_NAME", () => _database);
        using var command = _db.CreateCommand();
        // INFORMATION_SCHEMA is filled once, when the session opens, so tables and columns created
        // later in the session do not appear in it, unlike SQL Server's views, which stay current;
        // every table is put in schema dbo.
        command.CommandText = """
            ATTACH ':memory:' AS INFORMATION_SCHEMA;
            CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128),
                TABLE_NAME NVARCHAR(128), TABLE_TYPE VARCHAR(10));
            CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128),
                TABLE_NAME NVARCHAR(128), COLUMN_NAME NVARCHAR(128), ORDINAL_POSITION INT, COLUMN_DEFAULT NVARCHAR(4000),
                IS_NULLABLE VARCHAR(3), DATA_TYPE NVARCHAR(128), CHARACTER_MAXIMUM_LENGTH INT, NUMERIC_PRECISION TINYINT,
                NUMERIC_SCALE INT, DATETIME_PRECISION SMALLINT);
            INSERT INTO INFORMATION_SCHEMA.TABLES
            SELECT $catalog, 'dbo', name, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END
            FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!';
            """;
        command.Parameters.AddWithValue("$catalog", _database);
        command.ExecuteNonQuery();
        command.CommandText = """
            SELECT t.TABLE_NAME, c.name, c.cid + 1, c.dflt_value, c."notnull", c.type
            FROM INFORMATION_SCHEMA.TABLES t, pragma_table_info(t.TABLE_NAME, 'main') c
            """;
        var rows = new List<object[]>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var row = new object[6];
                reader.GetValues(row);
                rows.Add(row);
            }
        command.CommandText = "INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES ($catalog, 'dbo', $0, $1, $2, $3, $n, $type, $length, $precision, $scale, $datetime)";
        foreach (var row in rows)
        {
            var type = ColumnType.Parse(row[5] as string) ?? new(0xE7, "nvarchar", -1);
            for (var i = 0; i < 4; i++) command.Parameters.AddWithValue("$" + i, row[i]);
            command.Parameters.AddWithValue("$n", (long)row[4] == 0 ? "YES" : "NO");
            command.Parameters.AddWithValue("$type", type.Name);
            command.Parameters.AddWithValue("$length", type.Tds is 0xE7 or 0xA7 or 0xA5 ? type.Size : DBNull.Value);
            command.Parameters.AddWithValue("$precision", type.Tds switch { 0x26 => type.Size switch { 1 => 3, 2 => 5, 4 => 10, _ => 19 }, 0x6A => type.Precision, 0x6D => 53, _ => (object)DBNull.Value });
            command.Parameters.AddWithValue("$scale", type.Tds is 0x26 or 0x6A ? type.Scale : DBNull.Value);
            command.Parameters.AddWithValue("$datetime", type.Tds switch { 0x28 => 0, 0x2A => 7, 0x6F => 3, _ => (object)DBNull.Value });
            command.ExecuteNonQuery();
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$catalog", _database);
        }
    }

    private void Rpc(BinaryWriter w, byte[] data)
    {
        var p = Headers(data);
        var nameLength = BitConverter.ToUInt16(data, p);
        p += 2;
        string procedure;
        if (nameLength == 0xFFFF)
        {
            procedure = BitConverter.ToUInt16(data, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(data, p);
            p += 2;
        }
        else
        {
            procedure = Encoding.Unicode.GetString(data, p, nameLength * 2);
            p += nameLength * 2;
        }
        p += 2; // option flags
        var values = new List<(string Name, object? Value)>();
        try
        {
            while (p < data.Length && data[p] is not (0x80 or 0xFE or 0xFF))
            {
                var name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
                // The status flags are skipped, so output parameters never get a RETURNVALUE token
                // back, unlike SQL Server.
                p += 1 + data[p] * 2 + 1; // name, status flags
                values.Add((name, Parameter(data, ref p)));
            }
            // Only sp_executesql is run; every other procedure, including sp_prepare and
            // sp_execute, fails with 2812, though SQL Server provides them.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values is not [{ Value: string sql }, ..])
                throw new TdsError(2812, $"Could not find stored procedure '{procedure}'.");
            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
            Execute(w, sql, parameters, true);
        }
        catch (TdsError failure)
        {
            WriteError(w, failure.Number, 16, failure.Message);
            WriteDone(w, DoneProc, 0x02, 0, 0);
        }
    }

    /// <summary>
    /// Reads one RPC parameter value (TYPE_INFO then the value) as the value SQLite binds: integers
    /// and bits as long, decimals and floats as double, dates as ISO text.
    /// </summary>
    private static object? Parameter(byte[] d, ref int p)
    {
        var type = d[p++];
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x24:
            {
                var n = d[p + 1];
                var s = d.AsSpan(p + 2, n);
                p += 2 + n;
                if (n == 0) return null;
                return type switch
                {
                    0x68 => s[0] != 0 ? 1L : 0L,
                    0x6D => n == 4 ? BitConverter.ToSingle(s) : BitConverter.ToDouble(s),
                    0x24 => new Guid(s).ToString().ToUpperInvariant(),
                    0x6F when n == 4 => Iso(new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(s)).AddMinutes(BitConverter.ToUInt16(s[2..]))),
                    0x6F => Iso(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(s)).AddTicks((long)Math.Round(BitConverter.ToUInt32(s[4..]) * 100_000.0 / 3))),
                    _ => n switch { 1 => s[0], 2 => BitConverter.ToInt16(s), 4 => BitConverter.ToInt32(s), _ => BitConverter.ToInt64(s) }
                };
            }
            case 0x6A or 0x6C:
            {
                var scale = d[p + 2];
                var n = d[p + 3];
                p += 4 + n;
                if (n == 0) return null;
                // Decimal and numeric values arrive as double, so digits beyond double precision
                // are lost, where SQL Server keeps them exact.
                var magnitude = (double)new BigInteger(d.AsSpan(p - n + 1, n - 1), isUnsigned: true) / Math.Pow(10, scale);
                return d[p - n] == 1 ? magnitude : -magnitude;
            }
            case 0x28 or 0x2A:
            {
                var scale = type == 0x2A ? d[p++] : 7;
                var n = d[p++];
                p += n;
                if (n == 0) return null;
                var day = d[p - 3] | d[p - 2] << 8 | d[p - 1] << 16;
                long time = 0;
                for (var i = p - 4; i >= p - n; i--) time = time << 8 | d[i];
                var date = DateOnly.FromDayNumber(day);
                return type == 0x28 ? date.ToString("yyyy-MM-dd", Invariant)
                    : Iso(date.ToDateTime(TimeOnly.MinValue).AddTicks(time * (long)Math.Pow(10, 7 - scale)));
            }
            case 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD:
            {
                var max = BitConverter.ToUInt16(d, p);
                p += type is 0xA5 or 0xAD ? 2 : 7;
                byte[]? bytes;
                if (max == 0xFFFF)
                {
                    var total = BitConverter.ToUInt64(d, p);
                    p += 8;
                    var chunks = new MemoryStream();
                    for (var n = BitConverter.ToInt32(d, p); total != ulong.MaxValue && n != 0; n = BitConverter.ToInt32(d, p))
                    {
                        chunks.Write(d, p + 4, n);
                        p += 4 + n;
                    }
                    p += total == ulong.MaxValue ? 0 : 4;
                    bytes = total == ulong.MaxValue ? null : chunks.ToArray();
                }
                else
                {
                    var n = BitConverter.ToUInt16(d, p);
                    bytes = n == 0xFFFF ? null : d[(p + 2)..(p + 2 + n)];
                    p += 2 + (n == 0xFFFF ? 0 : n);
                }
                return bytes is null || type is 0xA5 or 0xAD ? bytes : (type is 0xE7 or 0xEF ? Encoding.Unicode : ColumnType.Legacy).GetString(bytes);
            }
            case 0x63 or 0x23 or 0x22:
            {
                p += type == 0x22 ? 4 : 9;
                var n = BitConverter.ToInt32(d, p);
                p += 4 + Math.Max(n, 0);
                if (n < 0) return null;
                var bytes = d[(p - n)..p];
                return type == 0x22 ? bytes : (type == 0x63 ? Encoding.Unicode : ColumnType.Legacy).GetString(bytes);
            }
            // Types not listed, such as time, datetimeoffset and table-valued parameters, are
            // rejected here, though SQL Server accepts them.
            default: throw new TdsError(8016, $"The parameter type 0x{type:X2} is not supported by this server.");
        }
    }

    private static string Iso(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Invariant);

    /// <summary>
    /// Runs each statement of a batch or of sp_executesql. A failing statement ends the batch
    /// with an ERROR token, as SQL Server does for the errors SQLite raises.
    /// </summary>
    private void Execute(BinaryWriter w, string sql, Dictionary<string, object?> parameters, bool inProc)
    {
        var statements = TSql.Split(sql);
        var done = inProc ? DoneInProc : Done;
        var failed = false;
        // Any failure ends the batch here, while SQL Server carries on after statement-level
        // errors such as a constraint violation unless XACT_ABORT is on.
        for (var i = 0; i < statements.Count && !failed; i++)
        {
            var more = inProc || i < statements.Count - 1 ? 0x01 : 0;
            var mark = w.BaseStream.Position;
            try
            {
                if (statements[i] is { RowCount: { } count }) _rowCount = count;
                if (statements[i].RowCount is not null || statements[i].Skip) WriteDone(w, done, more, 0, 0);
                else Statement(w, statements[i], parameters, done, more);
            }
            catch (Exception failure) when (failure is not IOException)
            {
                w.Flush();
                w.BaseStream.SetLength(mark);
                w.BaseStream.Position = mark;
                var (number, message) = Describe(failure);
                WriteError(w, number, 16, message);
                WriteDone(w, done, 0x02 | (inProc ? 0x01 : 0), 0, 0);
                failed = true;
            }
        }
        if (inProc)
        {
            w.Write((byte)0x79);
            w.Write(failed ? 1 : 0);
            WriteDone(w, DoneProc, failed ? 0x02 : 0, 0xE0, 0);
        }
        else if (statements.Count == 0) WriteDone(w, Done, 0, 0, 0);
    }

    private void Statement(BinaryWriter w, Statement statement, Dictionary<string, object?> parameters, byte done, int more)
    {
        using var command = _db!.CreateCommand();
        command.CommandText = statement.Sql;
        foreach (var name in statement.Variables)
            command.Parameters.AddWithValue(name, (parameters.TryGetValue(name, out var value)
                ? value : throw new TdsError(137, $"Must declare the scalar variable \"{name}\".")) ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        // SET ROWCOUNT limits only the rows that queries send back here; SQL Server also limits
        // the rows changed by UPDATE and DELETE.
        if (reader.FieldCount == 0)
        {
            WriteDone(w, done, more | 0x10, 0xC3, Math.Max(0, reader.RecordsAffected));
            return;
        }
        var schema = reader.GetSchemaTable();
        var rows = new List<object[]>();
        // SET ROWCOUNT n limits the rows of every later result; 0 lifts the limit.
        while ((_rowCount == 0 || rows.Count < _rowCount) && reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var columns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => ColumnType.For(Declared(schema.Rows[i]), rows.Select(row => row[i]))).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        for (var i = 0; i < columns.Length; i++)
        {
            // Each column is flagged nullable even when it is declared NOT NULL, where SQL Server
            // reports the real nullability.
            w.Write(0u);
            w.Write((ushort)0x0001); // nullable
            columns[i].WriteInfo(w);
            w.Write(Name(reader.GetName(i)));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < columns.Length; i++) columns[i].WriteValue(w, row[i]);
        }
        WriteDone(w, done, more | 0x10, 0xC1, rows.Count);
    }

    /// <summary>The full declared type (with length, precision and scale) of a column taken straight from a table.</summary>
    private ColumnType? Declared(DataRow column)
    {
        if (column["BaseTableName"] is not string table || column["BaseColumnName"] is not string name) return null;
        var schema = column["BaseCatalogName"] as string ?? "main";
        var key = schema + "." + table + "." + name;
        if (!_declared.TryGetValue(key, out var declared))
        {
            using var command = _db!.CreateCommand();
            command.CommandText = "SELECT type FROM pragma_table_info($table, $schema) WHERE name = $name";
            command.Parameters.AddWithValue("$table", table);
            command.Parameters.AddWithValue("$schema", schema);
            command.Parameters.AddWithValue("$name", name);
            _declared[key] = declared = command.ExecuteScalar() as string;
        }
        return ColumnType.Parse(declared);
    }

    private void Transaction(BinaryWriter w, byte[] data)
    {
        var request = BitConverter.ToUInt16(data, Headers(data));
        byte[] descriptor = [8, 1, 0, 0, 0, 0, 0, 0, 0];
        try
        {
            using var command = _db!.CreateCommand();
            // Only begin, commit and rollback act: the isolation level and name in a begin request
            // are ignored, other requests such as save points run as no-ops, and every transaction
            // gets the same descriptor, unlike SQL Server.
            command.CommandText = request switch { 5 => "BEGIN", 7 => "COMMIT", 8 => "ROLLBACK", _ => "SELECT 1" };
            command.ExecuteNonQuery();
            if (request == 5) EnvChange(w, 8, descriptor, [0]);
            else if (request is 7 or 8) EnvChange(w, (byte)(request == 7 ? 9 : 10), [0], descriptor);
            WriteDone(w, Done, 0, 0, 0);
        }
        catch (SqliteException failure)
        {
            var (number, message) = Describe(failure);
            WriteError(w, number, 16, message);
            WriteDone(w, Done, 0x02, 0, 0);
        }
    }

    /// <summary>SQL Server's number and wording for the SQLite errors that have a SQL Server twin.</summary>
    private static (int Number, string Message) Describe(Exception failure)
    {
        if (failure is TdsError own) return (own.Number, own.Message);
        if (failure is FormatException or InvalidCastException or OverflowException) return (245, "Conversion failed: " + failure.Message);
        if (failure is not SqliteException sqlite) return (50000, failure.Message);
        var text = Regex.Match(sqlite.Message, @"^SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline) is { Success: true } inner
            ? inner.Groups[1].Value : sqlite.Message;
        var missing = Regex.Match(text, "^no such (table|column|function): (.+)$");
        if (missing.Success)
            return missing.Groups[1].Value switch
            {
                "table" => (208, $"Invalid object name '{missing.Groups[2].Value}'."),
                "column" => (207, $"Invalid column name '{missing.Groups[2].Value}'."),
                _ => (195, $"'{missing.Groups[2].Value}' is not a recognized built-in function name.")
            };
        var syntax = Regex.Match(text, "^near \"(.*)\": syntax error$");
        return syntax.Success ? (102, $"Incorrect syntax near '{syntax.Groups[1].Value}'.") : (50000, text);
    }

    private static int Headers(byte[] data) => BitConverter.ToInt32(data, 0);

    private static string Text(byte[] data, int offset) => Encoding.Unicode.GetString(data, offset, data.Length - offset);

    private static byte[] Name(string value) => [(byte)value.Length, .. Encoding.Unicode.GetBytes(value)];

    private static void EnvChange(BinaryWriter w, byte type, byte[] now, byte[] before)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + now.Length + before.Length));
        w.Write(type);
        w.Write(now);
        w.Write(before);
    }

    private static void WriteError(BinaryWriter w, int number, byte severity, string message)
    {
        const string server = "TdsServer";
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(Name(server));
        w.Write((byte)0);
        w.Write(1);
    }

    private static void WriteDone(BinaryWriter w, byte token, int status, int command, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }
}

/// <summary>
/// Carries the TLS handshake inside TDS PRELOGIN packets; once Wrapping is off, bytes pass through.
/// </summary>
internal sealed class PreloginStream(Stream inner) : Stream
{
    private int _left;
    public bool Wrapping { get; set; } = true;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!Wrapping) return inner.Read(buffer, offset, count);
        if (_left == 0)
        {
            var header = new byte[8];
            inner.ReadExactly(header);
            _left = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        var read = inner.Read(buffer, offset, Math.Min(count, _left));
        _left -= read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!Wrapping) { inner.Write(buffer, offset, count); return; }
        for (var sent = 0; sent < count;)
        {
            var length = Math.Min(4088, count - sent);
            var header = new byte[] { 0x12, 1, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 0, 0 };
            inner.Write(header);
            inner.Write(buffer, offset + sent, length);
            sent += length;
        }
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
