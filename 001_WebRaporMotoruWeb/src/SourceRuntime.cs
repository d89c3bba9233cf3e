/*
 * Sends source operations to the right backend. File sources are answered from their loaded file,
 * the postgresql key goes through PostgreSqlSource, and other keys go to the injected SQL Server
 * catalog and preview reader. SourceProvider holds the provider keys and the shared cell-length
 * rule. NpgsqlException is converted by PostgreSqlSource.Error only when the caller's token is not
 * cancelled.
 */
using Npgsql;

namespace WebRaporMotoru.Web;

internal static class SourceProvider
{
    public const string SqlServer = "sqlserver";
    public const string PostgreSql = "postgresql";
    public const string Json = "json";
    public const string Csv = "csv";
    public const string Xml = "xml";
    public const string Xlsx = "xlsx";
    public const string Ods = "ods";
    /// <summary>
    /// The sqlserver and postgresql keys are the only non-file providers.
    /// </summary>
    public static bool IsFile(string provider) => provider is Json or Csv or Xml or Xlsx or Ods;

    /// <summary>
    /// Report mode rejects text over 1024 characters. Preview mode cuts it to 240 and appends "…",
    /// so a 300-character value becomes 241 characters. These are the same limits SqlQueryPreview
    /// applies.
    /// </summary>
    public static string LimitText(string value, bool forReport)
    {
        if (forReport && value.Length > 1024)
            throw new QueryDesignException("Rapor için bir sorgu hücresi en fazla 1024 karakter içerebilir.");
        if (!forReport && value.Length > 240)
            return value[..240] + "…";
        return value;
    }
}

internal sealed class SourceRuntime
{
    private readonly ISqlServerCatalog _sqlCatalog;
    private readonly ISqlQueryPreview _sqlReader;

    public SourceRuntime(ISqlServerCatalog sqlCatalog, ISqlQueryPreview sqlReader)
    {
        _sqlCatalog = sqlCatalog;
        _sqlReader = sqlReader;
    }

    public async Task TestPostgreSqlRoleAsync(SourceConnection source, string[] schemas, CancellationToken cancellation)
    {
        try { await PostgreSqlSource.TestRoleAsync(source.ConnectionString, schemas, cancellation); }
        catch (NpgsqlException error) when (!cancellation.IsCancellationRequested) { throw PostgreSqlSource.Error(error); }
    }

    public async Task TestAsync(SourceConnection source, CancellationToken cancellation)
    {
        // Only the sqlserver key uses the injected catalog; every other provider value is tested
        // through PostgreSqlSource.
        if (source.Provider == SourceProvider.SqlServer) await _sqlCatalog.TestAsync(source.ConnectionString, cancellation);
        else try { await PostgreSqlSource.TestAsync(source.ConnectionString, cancellation); }
            catch (NpgsqlException error) when (!cancellation.IsCancellationRequested) { throw PostgreSqlSource.Error(error); }
    }

    public async Task<IReadOnlyList<CatalogObject>> SchemaAsync(SourceConnection source, CancellationToken cancellation)
    {
        // A file source is described by a single catalog object built from the file.
        if (source.File is { } file) return new[] { file.Catalog() };
        try
        {
            // Any provider other than postgresql reads the SQL Server catalog.
            return source.Provider == SourceProvider.PostgreSql
                ? await PostgreSqlSource.CatalogAsync(source.ConnectionString, cancellation)
                : await _sqlCatalog.ReadAsync(source.ConnectionString, cancellation);
        }
        catch (NpgsqlException error) when (!cancellation.IsCancellationRequested) { throw PostgreSqlSource.Error(error); }
    }

    public async Task<QueryResult> ReadAsync(SourceConnection source, PreparedQuery query, CancellationToken cancellation, bool forReport = false)
    {
        if (source.File is { } file) return await FileQuery.ReadAsync(file, query, forReport, cancellation);
        try
        {
            return source.Provider == SourceProvider.PostgreSql
                ? await PostgreSqlSource.ReadAsync(source.ConnectionString, query, forReport, source.PostgreSqlSchemas, cancellation)
                : await _sqlReader.ReadAsync(source.ConnectionString, query, cancellation, forReport);
        }
        catch (NpgsqlException) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
        catch (NpgsqlException error) when (!cancellation.IsCancellationRequested) { throw PostgreSqlSource.Error(error); }
        // PostgreSQL NUMERIC is unbounded while the report output intentionally has a finite decimal range.
        catch (OverflowException) when (source.Provider == SourceProvider.PostgreSql)
        { throw new QueryDesignException("PostgreSQL sayısal değeri raporun desteklediği aralığı aştı."); }
    }
}
