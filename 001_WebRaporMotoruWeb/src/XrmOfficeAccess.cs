/*
 * Admits XRM portal users through short-lived tickets and reads their order data from a SQL Server
 * database. XrmOfficeAccess runs as middleware. When enabled, it issues tickets to callers that
 * present the shared key on the ticket route. For other requests it turns a valid X-Xrm-Ticket
 * header into an "xrm:<user>" actor stored in HttpContext.Items. XrmTicketStore keeps only ticket
 * hashes in SQLite, with expiry in unix seconds. XrmReportSource runs customer searches, access
 * checks and order-line reads, each limited to customers linked to an active portal user.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

/// <summary>
/// Thrown by XrmReportSource.ReadAsync when an explicitly requested customer is not readable by the
/// user.
/// </summary>
internal sealed class XrmReportDeniedException() : Exception("Bu rapora XRM erişimi yok.");

/// <summary>
/// The user argument is the positive id parsed from an "xrm:&lt;user&gt;" actor.
/// </summary>
internal interface IXrmReportSource
{
    Task<XrmCustomer[]> CustomersAsync(int user, string search, int page, CancellationToken cancellation);
    Task<bool> CanReadAsync(int user, XrmOrderAccess[] orders, int[] customers, CancellationToken cancellation);
    Task<XrmReportData> ReadAsync(int user, int? orderId, DateOnly? start, DateOnly? end, int[] customers,
        CancellationToken cancellation);
}

/// <summary>
/// XRM portal users reach the service with a ticket. The XRM server, holding the key in
/// XrmOffice:KeyPath (64 hex characters), asks POST /api/xrm/tickets with X-Xrm-Key and
/// X-Xrm-User; the portal page then sends the ticket as X-Xrm-Ticket on each /api/v1/reports call.
/// A valid ticket makes the request's actor "xrm:&lt;user&gt;", which OfficePilot keeps as the
/// session with Render rights only.
/// </summary>
internal sealed class XrmOfficeAccess
{
    /// <summary>
    /// Invoke adds this to the current UTC time and returns the result as expiresAt next to the
    /// ticket.
    /// </summary>
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromHours(1);
    /// <summary>
    /// A private object instance is the Items key, so the actor entry cannot collide with any
    /// string key and is read back only through Actor.
    /// </summary>
    private static readonly object ActorKey = new();
    private readonly XrmTicketStore _tickets;
    /// <summary>
    /// Stays empty when the feature is disabled, and Invoke returns before using it in that case.
    /// </summary>
    private readonly byte[] _key = [];

    public XrmOfficeAccess(IConfiguration configuration, XrmTicketStore tickets)
    {
        Enabled = configuration.GetValue("XrmOffice:Enabled", false);
        _tickets = tickets;
        // Returning here means XrmOffice:KeyPath is read and checked only when the feature is
        // enabled.
        if (!Enabled) return;
        var key = File.ReadAllText(configuration["XrmOffice:KeyPath"]
            ?? throw new InvalidOperationException("XRM anahtar dosyası eksik.")).Trim();
        if (key.Length != 64 || !key.All(char.IsAsciiHexDigit))
            throw new InvalidOperationException("XRM anahtarı geçersiz.");
        // The key is kept as the bytes of its ASCII text, not decoded from hex. The header must
        // therefore repeat the same 64 characters, and "AB…" and "ab…" count as different keys.
        _key = Encoding.ASCII.GetBytes(key);
    }

    public bool Enabled { get; }

    /// <summary>
    /// The match is exact and case-sensitive against these five codes.
    /// </summary>
    internal static bool Protected(string? code) =>
        code is "siparis-listesi" or "siparis-formu" or "fatura" or "satis-ozeti" or "cari-hareketleri";

    internal static int? UserId(HttpContext context) => UserId(OfficePilot.Session(context).User);

    /// <summary>
    /// "xrm:42" gives 42. NumberStyles.None rejects signs and spaces, so "xrm:-5" and "xrm: 5" give
    /// null. "xrm:0" fails the positive check, and an overflowing number fails TryParse.
    /// </summary>
    internal static int? UserId(string actor) =>
        actor.StartsWith("xrm:", StringComparison.Ordinal) && int.TryParse(actor.AsSpan(4), NumberStyles.None,
            CultureInfo.InvariantCulture, out var user) && user > 0 ? user : null;

    /// <summary>The "xrm:&lt;user&gt;" actor a valid ticket gave this request, for OfficePilot's session.</summary>
    internal static string? Actor(HttpContext context) =>
        context.Items.TryGetValue(ActorKey, out var actor) ? actor as string : null;

    /// <summary>
    /// Disabled means pass-through. The ticket route is answered here and never reaches next. A
    /// request with no ticket header passes through unchanged. Any ticketed request is validated,
    /// confined to report routes and tagged with its actor.
    /// </summary>
    public async Task Invoke(HttpContext context, RequestDelegate next)
    {
        if (!Enabled)
        {
            await next(context);
            return;
        }
        if (context.Request.Path.Equals("/api/xrm/tickets", StringComparison.Ordinal))
        {
            var key = context.Request.Headers["X-Xrm-Key"];
            var user = context.Request.Headers["X-Xrm-User"];
            // The checks run in order: method, then key, then user. A GET gets 405 before the key
            // is read, and a wrong key gets 401 even if the user is malformed. The length check
            // guarantees that FixedTimeEquals compares 64 bytes with 64 bytes. The user header
            // goes through UserId("xrm:" + value), so "42" is accepted while "abc" or "0" gives
            // 400.
            if (!HttpMethods.IsPost(context.Request.Method))
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            else if (key.Count != 1 || key[0] is not { Length: 64 } actualKey ||
                     !CryptographicOperations.FixedTimeEquals(_key, Encoding.ASCII.GetBytes(actualKey)))
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else if (user.Count != 1 || UserId("xrm:" + user[0]) is not { } userId)
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
            else
            {
                // The plain ticket appears only in this response; the store keeps just its hash.
                var expiresAt = DateTimeOffset.UtcNow.Add(TicketLifetime);
                await Results.Ok(new { ticket = _tickets.Issue(userId, expiresAt), expiresAt }).ExecuteAsync(context);
            }
            return;
        }
        var ticket = context.Request.Headers["X-Xrm-Ticket"];
        // No actor is recorded for these requests, so they are handled as if the XRM feature were
        // not involved.
        if (ticket.Count == 0)
        {
            await next(context);
            return;
        }
        // A ticket that is unknown or expired is refused rather than treated as a local caller, and
        // a portal user reaches only the report routes.
        if (ticket.Count != 1 || _tickets.Find(ticket[0]!) is not { } ticketUser)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        // StartsWithSegments matches "/api/v1/reports" and its sub-paths, but not
        // "/api/v1/reportsX".
        if (!context.Request.Path.StartsWithSegments("/api/v1/reports"))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        // Written with invariant culture so that UserId(string) parses the same number back.
        context.Items[ActorKey] = "xrm:" + ticketUser.ToString(CultureInfo.InvariantCulture);
        await next(context);
    }
}

/// <summary>
/// Lets handlers call context.UserId(). It reads the OfficePilot session user, not the Items entry
/// directly.
/// </summary>
internal static class XrmHttpContext
{
    internal static int? UserId(this HttpContext context) => XrmOfficeAccess.UserId(context);
}

/// <summary>
/// Tickets handed to XRM portal users: only the SHA-256 of each random ticket is kept, with its
/// user and expiry.
/// </summary>
internal sealed class XrmTicketStore(string path)
{
    /// <summary>
    /// With pooling off, each disposed connection actually closes the database file.
    /// </summary>
    private readonly string _storage = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ConnectionString;

    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        // expires_at holds unix seconds as an integer, so the $now comparisons are numeric.
        command.CommandText = "CREATE TABLE IF NOT EXISTS xrm_tickets(hash TEXT PRIMARY KEY, user_id INTEGER NOT NULL, expires_at INTEGER NOT NULL)";
        command.ExecuteNonQuery();
    }

    /// <summary>Expired tickets are dropped whenever a new one is issued.</summary>
    public string Issue(int user, DateTimeOffset expiresAt)
    {
        // 32 random bytes become 64 lowercase hex characters, which is exactly the shape Find
        // accepts.
        var ticket = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        // Purging in the same command keeps the table small. A row expiring exactly at $now is
        // removed, which agrees with the strict > in Find.
        command.CommandText = """
DELETE FROM xrm_tickets WHERE expires_at <= $now;
INSERT INTO xrm_tickets(hash, user_id, expires_at) VALUES ($hash, $user, $expires);
""";
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$hash", Hash(ticket));
        command.Parameters.AddWithValue("$user", user);
        command.Parameters.AddWithValue("$expires", expiresAt.ToUnixTimeSeconds());
        command.ExecuteNonQuery();
        return ticket;
    }

    public int? Find(string ticket)
    {
        // Anything other than 64 lowercase hex characters is refused without touching the
        // database, including an uppercased copy of a valid ticket.
        if (ticket.Length != 64 || !ticket.All(char.IsAsciiHexDigitLower)) return null;
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT user_id FROM xrm_tickets WHERE hash = $hash AND expires_at > $now";
        command.Parameters.AddWithValue("$hash", Hash(ticket));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // SQLite returns INTEGER as long. With no matching unexpired row, ExecuteScalar gives
        // null, and so does Find.
        return command.ExecuteScalar() is long user ? (int)user : null;
    }

    /// <summary>
    /// The hash covers the ASCII bytes of the hex text and is stored as lowercase hex, the same
    /// form used for both writing and lookup.
    /// </summary>
    private static string Hash(string ticket) => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(ticket)));
}

/// <summary>
/// Reads the XRM order database (XrmOffice:ConnectionString, SQL Server): cariler, siparisler,
/// siparis_kalemleri, and which customers each portal user may read (xrm_kullanicilar,
/// xrm_kullanici_carileri). Every value goes in as a parameter.
/// </summary>
internal sealed class XrmReportSource : IXrmReportSource
{
    /// <summary>
    /// Offset is (page - 1) × 25, so page 1 starts at row 0 and page 3 at row 50.
    /// </summary>
    private const int CustomerPage = 25;
    private readonly string? _connectionString;

    /// <summary>
    /// When enabled, a missing connection string fails at construction. When disabled, it may be
    /// null, and QueryAsync throws on first use.
    /// </summary>
    public XrmReportSource(IConfiguration configuration) =>
        _connectionString = configuration.GetValue("XrmOffice:Enabled", false)
            ? configuration["XrmOffice:ConnectionString"] ?? throw new InvalidOperationException("XRM veritabanı bağlantısı eksik.")
            : configuration["XrmOffice:ConnectionString"];

    public async Task<XrmCustomer[]> CustomersAsync(int user, string search, int page, CancellationToken cancellation)
    {
        // Backslash is escaped first so the escapes added afterwards are not doubled. For example,
        // "50%_a" becomes "%50\%\_a%". An empty search gives "%%", which matches every linked
        // customer.
        var pattern = "%" + search.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_").Replace("[", @"\[") + "%";
        // Ordering by title and then id keeps page boundaries stable when titles repeat.
        var rows = await QueryAsync("""
SELECT c.cari_id, c.cari_kodu, c.cari_unvani
FROM cariler c
JOIN xrm_kullanici_carileri y ON y.cari_id = c.cari_id
JOIN xrm_kullanicilar u ON u.kullanici_id = y.kullanici_id AND u.aktif = 1
WHERE y.kullanici_id = @user AND (c.cari_kodu LIKE @search ESCAPE '\' OR c.cari_unvani LIKE @search ESCAPE '\')
ORDER BY c.cari_unvani, c.cari_id
OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY
""", cancellation, ("@user", SqlDbType.Int, user), ("@search", SqlDbType.NVarChar, pattern),
            ("@offset", SqlDbType.Int, (page - 1) * CustomerPage), ("@size", SqlDbType.Int, CustomerPage));
        return [.. rows.Select(row => new XrmCustomer(Convert.ToInt32(row[0], CultureInfo.InvariantCulture), (string)row[1]!, (string)row[2]!))];
    }

    /// <summary>
    /// True while the user is an active portal user who may read every listed customer and the
    /// customer of every listed order; with both lists empty, only the user is checked.
    /// </summary>
    public async Task<bool> CanReadAsync(int user, XrmOrderAccess[] orders, int[] customers, CancellationToken cancellation)
    {
        // The LEFT JOIN returns one row with a null cari_id for an active user who has no
        // customers. A row count above zero therefore means the user is active.
        var rows = await QueryAsync("""
SELECT y.cari_id
FROM xrm_kullanicilar u
LEFT JOIN xrm_kullanici_carileri y ON y.kullanici_id = u.kullanici_id
WHERE u.kullanici_id = @user AND u.aktif = 1
""", cancellation, ("@user", SqlDbType.Int, user));
        var readable = rows.Where(row => row[0] is not null).Select(row => Convert.ToInt32(row[0], CultureInfo.InvariantCulture)).ToHashSet();
        // For a user linked to customers 3 and 7, an order for customer 3 plus customers [7] gives
        // true, and customers [8] gives false. An inactive or unknown user gives false even with
        // both lists empty.
        return rows.Count > 0 && orders.All(order => readable.Contains(order.CustomerId)) && customers.All(readable.Contains);
    }

    /// <summary>
    /// One row per order line, in XrmReportColumns.Projection order, of the orders the user may
    /// read: one order, or those dated from start to end, narrowed to the given customers.
    /// </summary>
    public async Task<XrmReportData> ReadAsync(int user, int? orderId, DateOnly? start, DateOnly? end, int[] customers,
        CancellationToken cancellation)
    {
        // The up-front check refuses the request, whereas the joins below would only drop rows for
        // unreadable customers.
        if (customers.Length > 0 && !await CanReadAsync(user, [], customers, cancellation)) throw new XrmReportDeniedException();
        // The joins keep only orders of customers mapped to this active user. "WHERE 1 = 1" lets
        // every optional filter be appended with " AND".
        var sql = new StringBuilder("""
SELECT s.siparis_id AS [SiparisId], s.siparis_no AS [Sipariş No], s.siparis_tarihi AS [Sipariş Tarihi],
  c.cari_id AS [Cari Id], c.cari_kodu AS [Cari], c.cari_unvani AS [Müşteri], k.kalem_kodu AS [Kalem Kodu],
  k.kalem_no AS [Kalem No], k.urun_adi AS [Ürün Adı], k.adet AS [Adet], k.birim_fiyat AS [Birim Fiyat],
  CAST(k.adet * k.birim_fiyat AS decimal(18, 2)) AS [Tutar]
FROM siparisler s
JOIN cariler c ON c.cari_id = s.cari_id
JOIN siparis_kalemleri k ON k.siparis_id = s.siparis_id
JOIN xrm_kullanici_carileri y ON y.cari_id = s.cari_id AND y.kullanici_id = @user
JOIN xrm_kullanicilar u ON u.kullanici_id = y.kullanici_id AND u.aktif = 1
WHERE 1 = 1
""");
        var parameters = new List<(string, SqlDbType, object)> { ("@user", SqlDbType.Int, user) };
        if (orderId is { } order) { sql.Append(" AND s.siparis_id = @siparis"); parameters.Add(("@siparis", SqlDbType.Int, order)); }
        // Both date bounds are inclusive and are sent as SQL Date values at midnight.
        if (start is { } from) { sql.Append(" AND s.siparis_tarihi >= @baslangic"); parameters.Add(("@baslangic", SqlDbType.Date, from.ToDateTime(TimeOnly.MinValue))); }
        if (end is { } to) { sql.Append(" AND s.siparis_tarihi <= @bitis"); parameters.Add(("@bitis", SqlDbType.Date, to.ToDateTime(TimeOnly.MinValue))); }
        if (customers.Length > 0)
        {
            // Only generated names go into the SQL text. Customers [5, 9] give "IN (@cari0,
            // @cari1)", bound to 5 and 9.
            sql.Append(" AND s.cari_id IN (").AppendJoin(", ", customers.Select((_, index) => "@cari" + index)).Append(')');
            parameters.AddRange(customers.Select((customer, index) => ("@cari" + index, SqlDbType.Int, (object)customer)));
        }
        // Ties are broken down to order id and line number, so repeated reads return rows in the
        // same sequence.
        sql.Append(" ORDER BY s.siparis_tarihi, s.siparis_no, s.siparis_id, k.kalem_no");
        var rows = await QueryAsync(sql.ToString(), cancellation, [.. parameters]);
        // The same row limit as report queries: no document is made from partial rows.
        if (rows.Count > SqlQueryPreview.ReportRowLimit)
            throw new InvalidDataException("Rapor sorgusu kayıt sınırını aştı. Filtreyi daraltın; eksik veriyle PDF üretilmedi.");
        // Columns 0 and 3 are SiparisId and Cari Id. The pairs are reduced with Distinct, since an
        // order has one row per line.
        var orders = rows.Select(row => new XrmOrderAccess(Convert.ToInt32(row[0], CultureInfo.InvariantCulture),
            Convert.ToInt32(row[3], CultureInfo.InvariantCulture))).Distinct().ToArray();
        // Database nulls stay null, and every other value goes through
        // SqlQueryPreview.SerializeValue.
        return new XrmReportData([.. XrmReportColumns.Projection],
            [.. rows.Select(row => row.Select(value => value is null ? null! : SqlQueryPreview.SerializeValue(value)).ToArray())],
            new XrmReportScope(orders, customers));
    }

    /// <summary>
    /// Every value is bound with its declared SqlDbType, and each command has a 15-second timeout.
    /// </summary>
    private async Task<List<object?[]>> QueryAsync(string sql, CancellationToken cancellation,
        params (string Name, SqlDbType Type, object Value)[] parameters)
    {
        await using var connection = new SqlConnection(_connectionString
            ?? throw new InvalidOperationException("XRM veritabanı bağlantısı eksik."));
        await connection.OpenAsync(cancellation);
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 15 };
        foreach (var (name, type, value) in parameters) command.Parameters.Add(name, type).Value = value;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var rows = new List<object?[]>();
        // One row past the report limit is enough to know it was exceeded.
        while (rows.Count <= SqlQueryPreview.ReportRowLimit && await reader.ReadAsync(cancellation))
        {
            var row = new object?[reader.FieldCount];
            reader.GetValues(row);
            // DBNull becomes null, so callers test for missing values with "is null".
            rows.Add([.. row.Select(value => value is DBNull ? null : value)]);
        }
        return rows;
    }
}
