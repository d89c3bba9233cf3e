/*
 * Maps the HTTP endpoints under /api/connections that list, test, save and read the schema of data
 * source connections, and that set the PostgreSQL manual-SQL schema policy. Request data goes
 * through Build, which dispatches by provider to TryBuild for SQL Server or to
 * PostgreSqlSource.Build, and SourceRuntime tests the result before ConnectionStore keeps it.
 * Failures become problem responses through Error and SqlError. QueryInputException gives 400
 * where it is told apart, other QueryDesignException gives 422, and SqlException is mapped by its
 * error number.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using Npgsql;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record ConnectionRequest(
    string Name,
    string Server,
    string Database,
    string Authentication,
    string Username,
    string Password,
    bool TrustServerCertificate,
    string Provider = "sqlserver",
    int? Port = null);

internal sealed record PostgreSqlPolicyRequest(string[] Schemas);

internal static class ConnectionEndpoints
{
    public static void Map(WebApplication app)
    {
        // Every route in the group needs View permission, and the write and test routes add an
        // Admin requirement on top of it.
        var group = app.MapGroup("/api/connections").Office(OfficePermission.View);
        group.MapGet("", async (ConnectionStore store, CancellationToken cancellation) =>
        {
            var items = await store.ListAsync(cancellation);
            return new
            {
                items,
                sqlServerAvailable = OperatingSystem.IsWindows()
            };
        });
        group.MapPost("/test", TestAsync).Office(OfficePermission.Admin);
        group.MapPost("", SaveAsync).Office(OfficePermission.Admin);
        group.MapGet("/{id:guid}/schema", ReadSchemaAsync);
        group.MapPut("/{id:guid}/postgresql-sql", SavePostgreSqlPolicyAsync)
            .Office(OfficePermission.Admin);
        // Registers further routes on the same group, so they inherit the View requirement.
        SourceFiles.Map(group);
    }

    /// <summary>
    /// Builds and tests a connection without storing it. QueryInputException derives from
    /// QueryDesignException, so it is checked inside that catch and answered with 400 instead of
    /// 422.
    /// </summary>
    private static async Task<IResult> TestAsync(
        ConnectionRequest request,
        SourceRuntime sources,
        IConfiguration configuration,
        CancellationToken cancellation)
    {
        try
        {
            await sources.TestAsync(Build(request, configuration), cancellation);
            return Results.Ok(new { message = "Bağlantı başarılı." });
        }
        catch (SqlException failure)
        {
            return SqlError(failure);
        }
        catch (QueryDesignException failure)
        {
            return Error(failure.Message, failure is QueryInputException ? 400 : 422);
        }
    }

    private static async Task<IResult> SaveAsync(
        ConnectionRequest request,
        SourceRuntime sources,
        ConnectionStore store,
        IConfiguration configuration,
        CancellationToken cancellation)
    {
        // The name is checked after trimming, so "  a  " is kept as "a", and a name of only spaces
        // is rejected.
        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80)
            return Error("Bağlantı adı 1 ile 80 karakter arasında olmalı.", 400);
        SourceConnection source;
        try
        {
            source = Build(request, configuration);
            // The connection is tested before it is persisted, so an unreachable source is never
            // stored.
            await sources.TestAsync(source, cancellation);
        }
        catch (SqlException failure)
        {
            return SqlError(failure);
        }
        catch (QueryDesignException failure)
        {
            return Error(failure.Message, failure is QueryInputException ? 400 : 422);
        }
        // PostgreSQL connections always record "password" authentication whatever the request
        // sent. Each save gets a fresh Guid, so a repeated save is caught only by the store's
        // duplicate-name check.
        var summary = new ConnectionSummary(Guid.NewGuid(), name, request.Server.Trim(),
            request.Database.Trim(), source.Provider == "postgresql" ? "password" : request.Authentication,
            source.Provider, null);
        // The connection string is passed apart from the summary. A false result means the name is
        // already taken and gives 409.
        if (!await store.SaveAsync(summary, source.ConnectionString, cancellation))
            return Error("Bu adla bir bağlantı zaten kayıtlı.", 409);
        return Results.Json(summary, statusCode: StatusCodes.Status201Created);
    }

    private static async Task<IResult> ReadSchemaAsync(
        Guid id, ConnectionStore store, SourceRuntime sources, CancellationToken cancellation)
    {
        try
        {
            var source = await store.ReadSourceAsync(id, cancellation);
            if (source is null) return Error("Bağlantı bulunamadı.", 404);
            return Results.Ok(await sources.SchemaAsync(source, cancellation));
        }
        catch (SqlException failure)
        {
            return SqlError(failure);
        }
        catch (QueryDesignException failure)
        {
            // Unlike the test and save routes, every design error here gives 422, input errors
            // included.
            return Error(failure.Message, 422);
        }
    }

    private static SourceConnection Build(ConnectionRequest request, IConfiguration configuration)
    {
        // The provider match is exact and case-sensitive, so "SqlServer" falls through to the
        // invalid-type error and gives 400.
        if (request.Provider == "sqlserver")
        {
            if (!TryBuild(request, out var connectionString, out var error))
                throw new QueryInputException(error);
            return new(request.Provider, connectionString);
        }
        return request.Provider == "postgresql"
            ? PostgreSqlSource.Build(request, configuration)
            : throw new QueryInputException("Geçerli bir bağlantı türü seçin.");
    }

    private static async Task<IResult> SavePostgreSqlPolicyAsync(
        Guid id,
        PostgreSqlPolicyRequest request,
        ConnectionStore store,
        SourceRuntime sources,
        CancellationToken cancellation)
    {
        var source = await store.ReadSourceAsync(id, cancellation);
        // A missing connection has a null provider, so it and any non-PostgreSQL connection both
        // give 404.
        if (source?.Provider != "postgresql")
            return Error("PostgreSQL bağlantısı bulunamadı.", 404);
        var schemas = request.Schemas;
        // Allows at most 24 distinct, non-blank schema names without control characters, each at
        // most 63 UTF-8 bytes. For example, 32 copies of "ş" are 32 characters but 64 bytes, so
        // they are rejected.
        if (schemas is null || schemas.Length > 24
            || schemas.Any(schema => string.IsNullOrWhiteSpace(schema)
                || Encoding.UTF8.GetByteCount(schema) > 63
                || schema.Any(char.IsControl))
            || schemas.Distinct(StringComparer.Ordinal).Count() != schemas.Length)
            return Error("Elle SQL için en fazla 24 geçerli ve benzersiz şema seçin.", 400);
        try
        {
            // An empty list skips the catalog and role checks and is saved as is.
            if (schemas.Length > 0)
            {
                var catalog = await sources.SchemaAsync(source, cancellation);
                // Each name must match a schema in the catalog exactly, with ordinal equality.
                if (schemas.Any(schema => !catalog.Any(item => item.Schema == schema)))
                    return Error("Bağlantının okuyabildiği şemaları seçin.", 400);
                await sources.TestPostgreSqlRoleAsync(source, schemas, cancellation);
            }
            // A false result means the connection vanished after it was read, and that is reported
            // as 404.
            return await store.SavePostgreSqlSchemasAsync(id, schemas, cancellation)
                ? Results.Ok(new { schemas })
                : Error("PostgreSQL bağlantısı bulunamadı.", 404);
        }
        catch (QueryDesignException failure)
        {
            return Error(failure.Message, 422);
        }
    }

    private static bool TryBuild(
        ConnectionRequest request, out string connectionString, out string error)
    {
        // The out parameter must be assigned on every path, including the early false returns.
        connectionString = "";
        var server = request.Server?.Trim();
        var database = request.Database?.Trim();
        if (string.IsNullOrWhiteSpace(server) || server.Length > 256
            || server.Any(char.IsControl) || string.IsNullOrWhiteSpace(database)
            || database.Length > 128 || database.Any(char.IsControl))
        {
            error = "Geçerli bir SQL Server adresi ve veritabanı adı girin.";
            return false;
        }
        var integrated = request.Authentication == "windows";
        if (request.Authentication is not ("sql" or "windows")
            || (integrated && !OperatingSystem.IsWindows()))
        {
            error = "Bu sunucuda desteklenen bir kimlik doğrulama yöntemi seçin.";
            return false;
        }
        var username = request.Username?.Trim();
        // Only SQL authentication needs credentials. The username is trimmed, but the password is
        // kept as given and only checked for length and for NUL characters.
        if (!integrated && (string.IsNullOrWhiteSpace(username) || username.Length > 128
            || username.Any(char.IsControl) || string.IsNullOrEmpty(request.Password)
            || request.Password.Length > 128 || request.Password.Contains('\0')))
        {
            error = "SQL Server kullanıcı adını ve parolasını girin.";
            return false;
        }
        // A five-second timeout, no retries and no pooling make a failed test fail fast and leave
        // no pooled connection behind. Encryption is always required, and only certificate trust
        // is left to the caller.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = request.TrustServerCertificate,
            IntegratedSecurity = integrated,
            ConnectTimeout = 5,
            ConnectRetryCount = 0,
            Pooling = false,
            ApplicationName = "WebRaporMotoru"
        };
        // Integrated security uses the process identity, so no user or password goes into the
        // string.
        if (!integrated)
        {
            builder.UserID = username;
            builder.Password = request.Password;
        }
        connectionString = builder.ConnectionString;
        error = "";
        return true;
    }

    internal static IResult SqlError(SqlException failure, string prefix = "")
    {
        // Numbers without a mapping get the generic connection message.
        string message = failure.Number switch
        {
            -2 => "SQL Server yanıt süresini aştı. Sunucu adresini ve ağ bağlantısını kontrol edin.",
            18452 or 18456 => "SQL Server oturum açmayı reddetti. Kimlik bilgilerini ve sunucu ayarlarını kontrol edin.",
            916 or 4060 => "Veritabanı açılamadı. Adını ve hesabın erişim yetkisini kontrol edin.",
            229 => "Bu hesabın veritabanındaki bilgilere erişim yetkisi yetersiz.",
            -2146893019 or -2146893022 => "SQL Server sertifikası doğrulanamadı. Sunucu sertifikasını kontrol edin.",
            _ => "SQL Server'a bağlanılamadı veya istek reddedildi. Adresi, ağı ve sunucu sertifikasını kontrol edin."
        };
        // The prefix lets a caller put context before the mapped message. Only the timeout case
        // gives 504, and every other SQL failure gives 422.
        return Error(prefix + message, failure.Number == -2 ? 504 : 422);
    }

    /// <summary>
    /// Sends the message as the problem-details title with the given status code.
    /// </summary>
    private static IResult Error(string message, int status) =>
        Results.Problem(title: message, statusCode: status);
}
