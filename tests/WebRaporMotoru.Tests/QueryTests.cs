/*
 * Tests the query layer: previews of visual, T-SQL and PostgreSQL SQL queries against PostgreSQL,
 * SQL Server and uploaded files, refusal of writing statements, and the schema policy for raw
 * PostgreSQL SQL. It also covers saved query revisions and restores, shared datasets with the
 * field dictionary, and parameter lookups called directly on SourceRuntime. Most tests start the
 * test databases with TestSources.StartAsync and a service with StartServiceAsync, then save a
 * connection and post designs built by OrdersWithCustomers or Sql. Rows flattens a preview's cells
 * into strings for comparison. Every update quotes the revision or version returned by the
 * previous call, and a stale number gives 409.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using WebRaporMotoru.Web;

namespace WebRaporMotoru.Tests;

public class QueryTests
{
    /// <summary>Orders of at least EnAz with their customer's name, as a visual design.</summary>
    private static object OrdersWithCustomers(string schema, string name = "Müşteri siparişleri", int minimum = 50, bool withDate = true) => new
    {
        name,
        parameters = new { EnAz = minimum },
        design = new
        {
            mode = "visual",
            parameters = new[] { new { name = "EnAz", type = "integer", label = "En az tutar" } },
            visual = new
            {
                source = new { schema, name = "siparis" },
                joins = new[] { new { slot = 1, source = new { schema, name = "musteri" }, kind = "inner", left = new { slot = 0, name = "musteri_id" }, right = "id" } },
                columns = new[] { ("id", 0, "Siparis"), ("ad", 1, "Musteri"), ("tutar", 0, "Tutar"), ("tarih", 0, "Tarih") }.Take(withDate ? 4 : 3)
                    .Select(column => new { column = new { slot = column.Item2, name = column.Item1 }, alias = column.Item3 }),
                filters = new[] { new { column = new { slot = 0, name = "tutar" }, @operator = ">=", valueKind = "parameter", value = "EnAz" } }
            }
        }
    };

    /// <summary>
    /// Builds a hand-written query. mode is "sql" for T-SQL or "postgres-sql", the parameter
    /// definitions go into the design, and siparisId is sent at the top level beside the parameter
    /// values.
    /// </summary>
    private static object Sql(string mode, string sql, object? parameters = null, object? definitions = null, int? siparisId = null) => new
    {
        name = "Elle sorgu",
        siparisId,
        parameters,
        design = new { mode, sql, parameters = definitions }
    };

    /// <summary>
    /// Every cell is read with GetString, so the preview must return cells as JSON strings; an
    /// amount arrives as text such as "150.50".
    /// </summary>
    private static string[][] Rows(JsonElement preview) =>
        preview.GetProperty("rows").EnumerateArray().Select(row => row.EnumerateArray().Select(cell => cell.GetString()!).ToArray()).ToArray();

    [Fact]
    public async Task VisualQueriesWithAJoinAndAParameterPreviewTheRightRowsOnEverySource()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        // The PostgreSQL connection logs in as rapor_okur.
        var postgres = await TestSources.SaveAsync(service, sources.PostgreSql("pg", "rapor_okur"));
        var sqlServer = await TestSources.SaveAsync(service, sources.SqlServer("ms"));

        // With EnAz 50 on the test schema, two joined rows come back in order. The generated SQL
        // contains INNER JOIN because the join kind is inner.
        var preview = await service.PostJsonAsync($"/api/connections/{postgres}/queries/preview", OrdersWithCustomers(sources.Schema));
        Assert.Equal([["1042", "Ayşe", "150.50", "2024-03-01"], ["1043", "Mehmet", "99.90", "2024-03-02"]], Rows(preview));
        Assert.Contains("INNER JOIN", preview.GetProperty("sql").GetString());
        // On SQL Server with minimum 100 and withDate false, Take(3) drops the Tarih column,
        // leaving one row with three columns. The column types are reported in SQL Server terms.
        preview = await service.PostJsonAsync($"/api/connections/{sqlServer}/queries/preview", OrdersWithCustomers("dbo", minimum: 100, withDate: false));
        Assert.Equal([["1042", "Ayşe", "150.50"]], Rows(preview));
        Assert.Equal(["int", "nvarchar", "decimal"], preview.GetProperty("columns").EnumerateArray().Select(column => column.GetProperty("type").GetString()));

        // Uploads the sample CSV with its form fields plus a connection name, and keeps the new
        // connection's id.
        var file = (await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files", "csv", SampleFiles.Csv(),
            [.. SampleFiles.CsvFields, ("name", "Dosya")]))).GetProperty("id").GetString();
        // Filters the file by a text parameter and by siparisId >= 1043. The siparisId filter is
        // what makes the preview report usesSiparisId as true.
        var fileQuery = new
        {
            name = "Dosya siparişleri",
            siparisId = 1043,
            parameters = new { Musteri = "Ayşe" },
            design = new
            {
                mode = "visual",
                parameters = new[] { new { name = "Musteri", type = "text" } },
                visual = new
                {
                    source = new { schema = "main", name = "Veri" },
                    columns = new[] { "SiparisId", "Tutar", "Tarih" }.Select(name => new { column = new { slot = 0, name } }),
                    filters = new[]
                    {
                        new { column = new { slot = 0, name = "Musteri" }, @operator = "=", valueKind = "parameter", value = (string?)"Musteri" },
                        new { column = new { slot = 0, name = "SiparisId" }, @operator = ">=", valueKind = "siparisId", value = (string?)null }
                    }
                }
            }
        };
        preview = await service.PostJsonAsync($"/api/connections/{file}/queries/preview", fileQuery);
        Assert.Equal([["1044", "12", "2024-03-05"]], Rows(preview));
        Assert.True(preview.GetProperty("usesSiparisId").GetBoolean());
        // The joined design built for schema main is refused with 400 on the file connection.
        var joined = await service.Http.PostAsJsonAsync($"/api/connections/{file}/queries/preview", OrdersWithCustomers("main"));
        Assert.Equal(HttpStatusCode.BadRequest, joined.StatusCode);
    }

    [Fact]
    public async Task TSqlQueriesPreviewOnSqlServerAndQueriesThatWriteAreRefused()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        var sqlServer = await TestSources.SaveAsync(service, sources.SqlServer("ms"));
        // @SiparisId is bound from the request's siparisId 1043, giving the two rows from 1043 on.
        // The returned SQL shows the table written as [dbo].[siparis], though the statement used
        // plain names.
        var preview = await service.PostJsonAsync($"/api/connections/{sqlServer}/queries/preview", Sql("sql",
            "SELECT s.id AS Siparis, m.ad AS Musteri FROM siparis s JOIN musteri m ON m.id = s.musteri_id WHERE s.id >= @SiparisId ORDER BY s.id", siparisId: 1043));
        Assert.Equal([["1043", "Mehmet"], ["1044", "Ayşe"]], Rows(preview));
        Assert.Contains("[dbo].[siparis]", preview.GetProperty("sql").GetString());

        // Three ways of writing are tried: UPDATE, SELECT INTO, and a second statement after a
        // semicolon. Each one gets 400 with the read-only SELECT message.
        foreach (var write in new[] { "UPDATE siparis SET tutar = 0", "SELECT * INTO kopya FROM siparis", "SELECT id FROM siparis; DELETE FROM siparis" })
        {
            var refused = await service.Http.PostAsJsonAsync($"/api/connections/{sqlServer}/queries/preview", Sql("sql", write));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("salt okunur SELECT", await refused.Content.ReadAsStringAsync());
        }
        // An aggregate SELECT still passes and returns its count as the string "3".
        Assert.Equal([["3"]], Rows(await service.PostJsonAsync($"/api/connections/{sqlServer}/queries/preview", Sql("sql", "SELECT COUNT(*) AS Adet FROM siparis"))));
    }

    [Fact]
    public async Task PostgresSqlRunsWithBoundParametersOnlyInsideTheSchemaPolicy()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        var postgres = await TestSources.SaveAsync(service, sources.PostgreSql("pg", "rapor_okur"));
        var definitions = new[] { new { name = "EnAz", type = "integer" } };
        // Raw PostgreSQL SQL refers to EnAz positionally as $1, in the order of the definitions
        // array.
        var query = Sql("postgres-sql", $"SELECT s.id, m.ad FROM {sources.Schema}.siparis s JOIN {sources.Schema}.musteri m ON m.id = s.musteri_id WHERE s.tutar >= $1 ORDER BY s.id",
            new { EnAz = 90 }, definitions);
        // Before any schema is allowed for raw SQL on this connection, the query is refused with
        // 400.
        var off = await service.Http.PostAsJsonAsync($"/api/connections/{postgres}/queries/preview", query);
        Assert.Equal(HttpStatusCode.BadRequest, off.StatusCode);

        (await service.Http.PutAsJsonAsync($"/api/connections/{postgres}/postgresql-sql", new { schemas = new[] { sources.Schema } })).EnsureSuccessStatusCode();
        // Once the test schema is allowed, the same query runs, with EnAz 90 keeping two rows.
        Assert.Equal([["1042", "Ayşe"], ["1043", "Mehmet"]], Rows(await service.PostJsonAsync($"/api/connections/{postgres}/queries/preview", query)));

        // A table in a schema outside the policy is refused, and the message says it is not
        // allowed ("izinli değil").
        var outside = await service.Http.PostAsJsonAsync($"/api/connections/{postgres}/queries/preview",
            Sql("postgres-sql", $"SELECT g.id FROM {sources.OtherSchema}.gizli g WHERE g.id = $1", new { EnAz = 1 }, definitions));
        Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        Assert.Contains("izinli değil", await outside.Content.ReadAsStringAsync());
        // A DELETE inside the allowed schema is still refused with 400.
        var writes = await service.Http.PostAsJsonAsync($"/api/connections/{postgres}/queries/preview",
            Sql("postgres-sql", $"DELETE FROM {sources.Schema}.siparis WHERE id = $1", new { EnAz = 1 }, definitions));
        Assert.Equal(HttpStatusCode.BadRequest, writes.StatusCode);
    }

    [Fact]
    public async Task SavedQueriesSaveUpdateWithARevisionListVersionsAndRestore()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        var postgres = await TestSources.SaveAsync(service, sources.PostgreSql("pg", "rapor_okur"));
        var queries = $"/api/connections/{postgres}/queries";

        // The first save returns revision 1 and lists the design parameter EnAz among its inputs.
        var saved = await service.PostJsonAsync(queries, OrdersWithCustomers(sources.Schema));
        var id = saved.GetProperty("id").GetString();
        Assert.Equal(1, saved.GetProperty("revision").GetInt32());
        Assert.Equal("EnAz", saved.GetProperty("inputs")[0].GetProperty("name").GetString());
        // Saving the same design again under the same name gives 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync(queries, OrdersWithCustomers(sources.Schema))).StatusCode);

        // Serializing to a JsonNode with Web options lets the test add expectedRevision, which the
        // anonymous object lacks, and keeps property names camelCase.
        var update = JsonSerializer.SerializeToNode(OrdersWithCustomers(sources.Schema, withDate: false), JsonSerializerOptions.Web)!;
        update["expectedRevision"] = 1;
        var updated = await service.JsonAsync(await service.Http.PutAsJsonAsync($"{queries}/{id}", update));
        // The update gives revision 2 with three columns, because the date column is left out.
        Assert.Equal((2, 3), (updated.GetProperty("revision").GetInt32(), updated.GetProperty("columns").GetArrayLength()));
        // Repeating the update with expectedRevision 1 gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync($"{queries}/{id}", update)).StatusCode);

        var listed = Assert.Single((await service.GetJsonAsync(queries)).EnumerateArray());
        Assert.Equal(("Müşteri siparişleri", "visual", 2), (listed.GetProperty("name").GetString(), listed.GetProperty("mode").GetString(), listed.GetProperty("revision").GetInt32()));
        // Versions come back newest first: revision 2 with three columns, then revision 1 with
        // four. Each records the actor "yerel".
        var versions = (await service.GetJsonAsync($"{queries}/{id}/versions")).EnumerateArray().ToArray();
        Assert.Equal([(2, 3), (1, 4)], versions.Select(version => (version.GetProperty("query").GetProperty("revision").GetInt32(),
            version.GetProperty("query").GetProperty("columns").GetArrayLength())));
        Assert.All(versions, version => Assert.Equal("yerel", version.GetProperty("actor").GetString()));

        // A restore that quotes the stale revision 1 gives 409. Quoting 2 restores the four-column
        // design as a new revision 3, rather than rewinding to revision 1.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync($"{queries}/{id}/versions/1/restore", new { expectedRevision = 1 })).StatusCode);
        var restored = await service.PostJsonAsync($"{queries}/{id}/versions/1/restore", new { expectedRevision = 2 });
        Assert.Equal((3, 4), (restored.GetProperty("revision").GetInt32(), restored.GetProperty("columns").GetArrayLength()));
        Assert.Equal(4, (await service.GetJsonAsync($"{queries}/{id}")).GetProperty("design").GetProperty("visual").GetProperty("columns").GetArrayLength());

        // The run log holds at least three entries, each completed by "yerel". usage is empty
        // because no report uses the query.
        var runs = (await service.GetJsonAsync($"{queries}/runs")).EnumerateArray().ToArray();
        Assert.True(runs.Length >= 3);
        Assert.All(runs, run => Assert.Equal(("yerel", "completed"), (run.GetProperty("actor").GetString(), run.GetProperty("state").GetString())));
        Assert.Empty((await service.GetJsonAsync($"{queries}/{id}/usage")).EnumerateArray());
        // Previewing through the saved query's id with the original body returns two rows again.
        var again = await service.PostJsonAsync($"{queries}/{id}/preview", OrdersWithCustomers(sources.Schema));
        Assert.Equal(2, again.GetProperty("rows").GetArrayLength());
    }

    [Fact]
    public async Task SharedDatasetsAndTheDictionarySaveRefuseATypeMismatchAndList()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        var postgres = await TestSources.SaveAsync(service, sources.PostgreSql("pg", "rapor_okur"));
        var datasets = $"/api/connections/{postgres}/datasets";
        var query = (await service.PostJsonAsync($"/api/connections/{postgres}/queries", OrdersWithCustomers(sources.Schema))).GetProperty("id").GetString();

        var fields = new object[]
        {
            new { key = "SiparisNo", label = "Sipariş No", type = "Number", format = "Number0" },
            new { key = "Musteri", label = " Müşteri ", type = "Text" },
            new { key = "Tutar", label = "Tutar", type = "Number", format = "CurrencyTry" },
            new { key = "Tarih", label = "Tarih", type = "Date", format = "Date" }
        };
        // The first dictionary save quotes expectedVersion 0 and gets version 1. Repeating the
        // save with 0 gives 409.
        var dictionary = await service.JsonAsync(await service.Http.PutAsJsonAsync($"{datasets}/dictionary", new { expectedVersion = 0, fields }));
        Assert.Equal((1, "Müşteri"), (dictionary.GetProperty("version").GetInt32(), dictionary.GetProperty("definition")[1].GetProperty("label").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync($"{datasets}/dictionary", new { expectedVersion = 0, fields })).StatusCode);
        // A Text field with a Number2 format is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.PutAsJsonAsync($"{datasets}/dictionary",
            new { expectedVersion = 1, fields = new[] { new { key = "Ad", label = "Ad", type = "Text", format = "Number2" } } })).StatusCode);

        var columns = new Dictionary<string, string> { ["SiparisNo"] = "Siparis", ["Musteri"] = "Musteri", ["Tutar"] = "Tutar", ["Tarih"] = "Tarih" };
        // A dataset maps dictionary keys to query columns, and pins both the query version and the
        // dictionary version it was built against.
        var created = await service.Http.PostAsJsonAsync(datasets, new { expectedVersion = 0, name = "Siparişler", queryId = query, queryVersion = 1, dictionaryVersion = 1, columns });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var dataset = (await service.JsonAsync(created)).GetProperty("definition").GetProperty("id").GetString();
        // Mapping the Number field SiparisNo to the text column Musteri gives 422 with a
        // type-mismatch message ("türü farklı").
        var mismatch = await service.Http.PostAsJsonAsync(datasets, new { expectedVersion = 0, name = "Yanlış", queryId = query, queryVersion = 1, dictionaryVersion = 1,
            columns = new Dictionary<string, string> { ["SiparisNo"] = "Musteri" } });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, mismatch.StatusCode);
        Assert.Contains("türü farklı", await mismatch.Content.ReadAsStringAsync());

        var renamed = new { expectedVersion = 1, name = "Siparişler 2", queryId = query, queryVersion = 1, dictionaryVersion = 1, columns };
        // Renaming with expectedVersion 1 gives version 2, and repeating the same request gives
        // 409.
        Assert.Equal(2, (await service.JsonAsync(await service.Http.PutAsJsonAsync($"{datasets}/{dataset}", renamed))).GetProperty("version").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PutAsJsonAsync($"{datasets}/{dataset}", renamed)).StatusCode);

        var library = await service.GetJsonAsync(datasets);
        Assert.Equal(1, library.GetProperty("dictionary").GetArrayLength());
        // The listing returns the dataset names in this order, renamed name first. The dataset has
        // no usages.
        Assert.Equal(["Siparişler 2", "Siparişler"], library.GetProperty("datasets").EnumerateArray().Select(item => item.GetProperty("definition").GetProperty("name").GetString()));
        Assert.Empty((await service.GetJsonAsync($"{datasets}/{dataset}/usage")).EnumerateArray());
    }

    [Fact]
    public async Task ParameterLookupsPageSearchAndReadSelectedOptionsOnEverySource()
    {
        await using var sources = await TestSources.StartAsync();
        // Calls the lookup code directly, without HTTP. The configuration supplies only the
        // PostgreSQL root certificate that PostgreSqlSource.Build uses.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ReportSources:PostgreSqlRootCertificate"] = ServiceHost.PostgreSqlCa }).Build();
        // Three sources: PostgreSQL, SQL Server, and an in-memory JSON file whose four rows repeat
        // id 2.
        var connections = new (SourceConnection Connection, string Schema)[]
        {
            (PostgreSqlSource.Build(new ConnectionRequest("pg", "localhost", "rapor", "password", "rapor_okur", "rapor_okur", false, "postgresql"), configuration), sources.Schema),
            (new SourceConnection("sqlserver", new SqlConnectionStringBuilder { DataSource = $"127.0.0.1,{sources.SqlServerPort}", InitialCatalog = "rapor", UserID = "rapor",
                Password = TestSources.SqlPassword, Encrypt = SqlConnectionEncryptOption.Mandatory, TrustServerCertificate = true }.ConnectionString), "dbo"),
            (new SourceConnection("json", "", Guid.NewGuid(), new FileData([new("id", "integer"), new("ad", "text")], [["1", "Ayşe"], ["2", "Mehmet"], ["3", "Zeynep"], ["2", "Mehmet"]])), "main")
        };
        var runtime = new SourceRuntime(new SqlServerCatalog(), new SqlQueryPreview());
        // An integer-list parameter whose lookup takes values from column id and labels from
        // column ad.
        var parameter = new ReportParameterDefinition("Musteri", ReportValueType.Number, InputType: "integer-list",
            Lookup: new ReportParameterLookup(Guid.NewGuid(), "id", "ad"));
        foreach (var (connection, schema) in connections)
        {
            var catalog = await runtime.SchemaAsync(connection, CancellationToken.None);
            // The file source exposes its rows as table Veri, while the databases use musteri.
            var table = connection.File is null ? "musteri" : "Veri";
            var design = new QueryDesign("visual", new VisualQuery(new CatalogName(schema, table), [],
                [new VisualColumn(new QueryColumnRef(0, "id"), "id"), new VisualColumn(new QueryColumnRef(0, "ad"), "ad")], []), null!);
            // The binding carries its own published query over id and ad, with no parameter
            // bindings.
            var binding = new ReportLookupBinding(parameter, new PublishedQuery(design, [new("id", "integer"), new("ad", "text")]), []);
            var values = new Dictionary<string, JsonElement>();

            // A page of two options sets HasNext. The selected value 3, which lies outside the
            // page, comes back separately in SelectedOptions.
            var first = await ReportParameterLookups.ReadAsync(binding, values, new ReportOptionWindow(PageSize: 2, Selected: [3]), connection, catalog, runtime, CancellationToken.None);
            Assert.Equal([(1, "Ayşe"), (2, "Mehmet")], first.Options.Select(option => (option.Value, option.Label)));
            Assert.True(first.HasNext);
            Assert.Equal([(3, "Zeynep")], first.SelectedOptions!.Select(option => (option.Value, option.Label)));
            // The search matches regardless of case. It returns one option even on the file
            // source, whose two rows with id 2 collapse into one, and HasNext is false.
            var found = await ReportParameterLookups.ReadAsync(binding, values, new ReportOptionWindow(Search: "mEH"), connection, catalog, runtime, CancellationToken.None);
            Assert.Equal([(2, "Mehmet")], found.Options.Select(option => (option.Value, option.Label)));
            Assert.False(found.HasNext);
            // Reading the selected values 1, 3 and 9 returns options only for 1 and 3, since 9
            // matches no row.
            var selected = await ReportParameterLookups.ReadSelectedAsync(binding, values, [1, 3, 9], connection, catalog, runtime, CancellationToken.None);
            Assert.Equal([1, 3], selected.Select(option => option.Value));
        }
    }
}
