using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

// IN PROGRESS (lead): declarations so the service compiles; the XRM helper gives them their
// behaviour (issue "Drafts, import, publication, ... and XRM").

internal sealed class XrmReportDeniedException() : Exception("Bu rapora XRM erişimi yok.");

internal interface IXrmReportSource
{
    Task<XrmCustomer[]> CustomersAsync(int user, string search, int page, CancellationToken cancellation);
    Task<bool> CanReadAsync(int user, XrmOrderAccess[] orders, int[] customers, CancellationToken cancellation);
    Task<XrmReportData> ReadAsync(int user, int? orderId, DateOnly? start, DateOnly? end, int[] customers,
        CancellationToken cancellation);
}

internal sealed class XrmOfficeAccess(IConfiguration configuration, XrmTicketStore tickets)
{
    public bool Enabled { get; } = configuration.GetValue("XrmOffice:Enabled", false);

    internal static bool Protected(string? code) =>
        code is "siparis-listesi" or "siparis-formu" or "fatura" or "satis-ozeti" or "cari-hareketleri";

    internal static int? UserId(HttpContext context) => UserId(OfficePilot.Session(context).User);

    internal static int? UserId(string actor) =>
        actor.StartsWith("xrm:", StringComparison.Ordinal) && int.TryParse(actor.AsSpan(4), out var user) && user > 0
            ? user : null;

    public Task Invoke(HttpContext context, RequestDelegate next) => next(context);
}

internal static class XrmHttpContext
{
    internal static int? UserId(this HttpContext context) => XrmOfficeAccess.UserId(context);
}

internal sealed class XrmTicketStore(string path)
{
    private readonly string _storage = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ConnectionString;

    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
    }
}

internal sealed class XrmReportSource(IConfiguration configuration) : IXrmReportSource
{
    public Task<XrmCustomer[]> CustomersAsync(int user, string search, int page, CancellationToken cancellation) =>
        throw new NotImplementedException();
    public Task<bool> CanReadAsync(int user, XrmOrderAccess[] orders, int[] customers, CancellationToken cancellation) =>
        throw new NotImplementedException();
    public Task<XrmReportData> ReadAsync(int user, int? orderId, DateOnly? start, DateOnly? end, int[] customers,
        CancellationToken cancellation) => throw new NotImplementedException();
}
