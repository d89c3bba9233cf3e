/*
 * Loads uploaded file data into a fresh in-memory SQLite table named "Veri" and runs a prepared
 * query over it, returning string rows up to a preview or report limit. A hosted background
 * service seeds demo content once, after the application has started, by calling the application's
 * own HTTP API. It uploads an embedded JSON file as a connection, creates a visual query over the
 * "Veri" table, then imports an embedded report whose "orders" source is mapped to that query. A
 * marker file in the data directory records completion; if it is missing, seeding is tried again
 * on the next start.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace WebRaporMotoru.Web;

internal static class FileQuery
{
    /// <summary>
    /// Throws QueryDesignException when the query has no output columns. Each call builds and
    /// discards its own database, so nothing is shared between calls.
    /// </summary>
    public static async Task<QueryResult> ReadAsync(FileData data, PreparedQuery query, bool forReport, CancellationToken cancellation)
    {
        if (query.OutputColumns is not { } output) throw new QueryDesignException("Dosya sorgusu için görsel kolon seçin.");
        await using var db = new SqliteConnection("Data Source=:memory:;Pooling=False");
        await db.OpenAsync(cancellation);
        // Decimal columns are stored as TEXT under this collation, so "10.5" sorts after "9"
        // instead of before it as plain text would.
        db.CreateCollation("report_decimal", CompareDecimal);
        // Replaces SQLite's built-in lower with Turkish casing, so "I" becomes "ı" and "İ" becomes
        // "i"; null stays null.
        db.CreateFunction<string?, string?>("lower", (value) => value?.ToLower(CultureInfo.GetCultureInfo("tr-TR")), isDeterministic: true);
        using var command = db.CreateCommand();
        using (var transaction = db.BeginTransaction())
        {
            command.Transaction = transaction;
            // "integer" maps to INTEGER, "decimal" to collated TEXT, and every other type to plain
            // TEXT.
            IEnumerable<string> columns = data.Columns.Select(column => QueryCompiler.Quote(column.Name, "json") + column.Type switch
            {
                "integer" => " INTEGER",
                "decimal" => " TEXT COLLATE report_decimal",
                _ => " TEXT",
            });
            command.CommandText = $"CREATE TABLE \"Veri\" ({string.Join(", ", columns)})";
            await command.ExecuteNonQueryAsync(cancellation);

            // Parameters are positional (@c0, @c1, …), created once and refilled for each row, so
            // row values must follow the column order.
            string[] parameters = data.Columns.Select((_, index) => "@c" + index.ToString(CultureInfo.InvariantCulture)).ToArray();
            command.CommandText = $"INSERT INTO \"Veri\" VALUES ({string.Join(", ", parameters)})";
            foreach (string parameter in parameters) command.Parameters.AddWithValue(parameter, DBNull.Value);
            foreach (string?[] row in data.Rows)
            {
                cancellation.ThrowIfCancellationRequested();
                // A null cell is sent as DBNull so SQLite stores NULL.
                for (int index = 0; index < row.Length; index++) command.Parameters[index].Value = (object?)row[index] ?? DBNull.Value;
                await command.ExecuteNonQueryAsync(cancellation);
            }
            transaction.Commit();
        }
        // The transaction has been committed and disposed by now, so the command is detached and
        // emptied before it is reused for the user query.
        command.Transaction = null;
        command.Parameters.Clear();
        command.CommandText = query.Sql;
        // DateOnly values are sent as ISO "yyyy-MM-dd" text so they compare with dates stored as
        // text; other values pass through unchanged.
        foreach (QueryParameter parameter in query.Parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value is DateOnly date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : parameter.Value);

        // Reports read up to 5000 rows; previews read up to 50.
        int previewLimit = forReport ? 5000 : 50;
        List<string[]> rows = [];
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            // The check runs only after another row has been read, so exactly 50 rows gives
            // Truncated false, while a 51st row gives Truncated true.
            if (rows.Count == previewLimit) return new QueryResult(output, rows, Truncated: true);
            // Only the first output.Length result columns are read, each as a string shortened by
            // LimitText; NULL stays null.
            rows.Add(Enumerable.Range(0, output.Length).Select(index => reader.IsDBNull(index) ? null : SourceProvider.LimitText(reader.GetString(index), forReport)).ToArray());
        }
        return new QueryResult(output, rows, Truncated: false);
    }

    /// <summary>
    /// Compares numerically only when both sides parse as invariant-culture decimals; otherwise
    /// falls back to an ordinal comparison of the raw strings.
    /// </summary>
    private static int CompareDecimal(string? left, string? right) => decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal l) && decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal r) ? l.CompareTo(r) : StringComparer.Ordinal.Compare(left, right);
}

internal sealed record FirstRunDemoOptions(string DataDirectory);

internal sealed class FirstRunDemo : Microsoft.Extensions.Hosting.BackgroundService
{
    public FirstRunDemo(FirstRunDemoOptions options, Microsoft.AspNetCore.Hosting.Server.IServer server, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, Microsoft.Extensions.Logging.ILogger<FirstRunDemo> log)
    {
        this.options = options; this.server = server; this.lifetime = lifetime; this.log = log;
    }
    private FirstRunDemoOptions options;
    private Microsoft.AspNetCore.Hosting.Server.IServer server;
    private Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime;
    private Microsoft.Extensions.Logging.ILogger<FirstRunDemo> log;
    /// <summary>
    /// If this file exists in the data directory, ExecuteAsync returns at once.
    /// </summary>
    internal const string Marker = "demo-seed.done";
    internal const string ConnectionName = "Örnek siparişler";
    internal const string ReportTitle = "Sipariş Formu";
    /// <summary>
    /// These are the columns of the seeded visual query, all from slot 0, in this order.
    /// </summary>
    private static readonly string[] Columns = ["SiparisId", "Sipariş Tarihi", "Müşteri", "Kalem Kodu", "Ürün Adı", "Adet", "Birim Fiyat", "Tutar"];

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        string marker = Path.Combine(options.DataDirectory, Marker);
        if (File.Exists(marker)) return;
        // Seeding waits for ApplicationStarted because the server addresses and the API are only
        // usable once the server is listening.
        var started = new TaskCompletionSource();
        using (lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
            await started.Task.WaitAsync(stop);
        try
        {
            var addresses = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses;
            // A plain HTTP address is preferred; otherwise the first address is used with its own scheme.
            var address = new Uri(addresses.FirstOrDefault(item => item.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ?? addresses.First());
            // HTTPS is reached by the name localhost and plain HTTP by 127.0.0.1. Only the port
            // comes from the bound address, so wildcard hosts are never dialled.
            string host = address.Scheme == Uri.UriSchemeHttps ? "localhost" : "127.0.0.1";
            using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri($"{address.Scheme}://{host}:{address.Port}") };
            bool created = await SeedAsync(http, stop);
            if (created) log.LogInformation("Örnek bağlantı, sorgu ve '{Title}' raporu oluşturuldu.", ReportTitle);
            else log.LogInformation("Örnek bağlantı zaten kayıtlı; örnek veri yeniden oluşturulmadı.");
            // The marker is written both after creating the data and after a conflict; its content
            // is the UTC time in round-trip format.
            await File.WriteAllTextAsync(marker, DateTimeOffset.UtcNow.ToString("O"), stop);
        }
        catch (Exception problem) when (problem is System.Net.Http.HttpRequestException or InvalidOperationException or IOException or JsonException)
        {
            // Only these exception types are caught. The marker stays absent, so the next start
            // retries.
            log.LogError(problem, "Örnek veri oluşturulamadı; sonraki açılışta yeniden denenecek.");
        }
    }

    /// <summary>
    /// Returns false on 409 Conflict, meaning a connection with the demo name already exists, and
    /// creates neither the query nor the report.
    /// </summary>
    private static async Task<bool> SeedAsync(System.Net.Http.HttpClient http, CancellationToken stop)
    {
        using var upload = new System.Net.Http.MultipartFormDataContent
        {
            { new System.Net.Http.StringContent("json"), "provider" },
            { new System.Net.Http.StringContent(ConnectionName), "name" },
            { new System.Net.Http.ByteArrayContent(Resource("demo/siparisler.json")), "file", "siparisler.json" },
        };
        using var created = await http.PostAsync("/api/connections/files", upload, stop);
        if (created.StatusCode == System.Net.HttpStatusCode.Conflict) return false;
        // ReadAsync throws InvalidOperationException on any non-success status, which ExecuteAsync
        // catches.
        Guid connectionId = (await ReadAsync(created, stop)).GetProperty("id").GetGuid();
        var designer = new
        {
            name = "Tüm siparişler",
            design = new
            {
                mode = "visual",
                visual = new
                {
                    source = new { schema = "main", name = "Veri" },
                    joins = Array.Empty<object>(),
                    columns = Columns.Select(name => new { column = new { slot = 0, name }, alias = (string?)null }),
                    filters = Array.Empty<object>(),
                },
            },
        };
        using var query = await http.PostAsJsonAsync($"/api/connections/{connectionId}/queries", designer, stop);
        Guid queryId = (await ReadAsync(query, stop)).GetProperty("id").GetGuid();
        string report = WithDefaultOrder(Encoding.UTF8.GetString(Resource("demo/siparis-formu.rapor.xml")));
        using var import = await http.PostAsJsonAsync($"/api/connections/{connectionId}/reports/import",
            new { xml = report, title = ReportTitle, queryMappings = new Dictionary<string, Guid> { ["orders"] = queryId } },
            stop);
        await ReadAsync(import, stop);
        return true;
    }

    /// <summary>
    /// Requires exactly one non-namespaced Parameter element named SiparisId; otherwise Single
    /// throws InvalidOperationException. Its defaultValue becomes "1042".
    /// </summary>
    internal static string WithDefaultOrder(string xml)
    {
        var document = System.Xml.Linq.XDocument.Parse(xml);
        var parameter = document.Descendants("Parameter").Single(element => (string?)element.Attribute("name") == "SiparisId");
        parameter.SetAttributeValue("defaultValue", "1042");
        // XDocument.ToString leaves out the XML declaration, so it is prepended by hand;
        // DisableFormatting keeps whitespace as parsed.
        return document.Declaration is not null ? document.Declaration + "\n" + document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting) : document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    private static async Task<JsonElement> ReadAsync(System.Net.Http.HttpResponseMessage response, CancellationToken stop)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{(int)response.StatusCode} {response.RequestMessage?.RequestUri?.AbsolutePath}: {await response.Content.ReadAsStringAsync(stop)}");
        return await response.Content.ReadFromJsonAsync<JsonElement>(stop);
    }

    private static byte[] Resource(string name)
    {
        // A missing embedded resource raises InvalidOperationException, which ExecuteAsync catches
        // like an API failure.
        using var stream = typeof(FirstRunDemo).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Gömülü örnek kaynak bulunamadı: " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
