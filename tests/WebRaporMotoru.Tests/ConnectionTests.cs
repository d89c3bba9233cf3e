using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace WebRaporMotoru.Tests;

/// <summary>
/// The sources the connection and query tests read, holding the same customers and orders: a
/// schema of their own on the test PostgreSQL (tests/start-postgres.sh, CA in RAPOR_PG_CA), a
/// second readable schema outside any policy, and the SQL Server stand-in (RAPOR_TDS) over a
/// SQLite file.
/// </summary>
public sealed class TestSources : IAsyncDisposable
{
    public const string SqlPassword = "Gizli.123";
    /// <summary>
    /// Killed in DisposeAsync, which waits for it to exit before it deletes the folder that holds
    /// its SQLite file.
    /// </summary>
    private readonly Process _tds;
    private readonly string _directory;
    public string Schema { get; }
    /// <summary>
    /// The second schema created by StartAsync. The seed lets both roles use it, but grants SELECT
    /// on its table to rapor_okur only.
    /// </summary>
    public string OtherSchema => Schema + "_dis";
    public int SqlServerPort { get; }

    private TestSources(string schema, Process tds, int port, string directory)
    {
        Schema = schema;
        _tds = tds;
        SqlServerPort = port;
        _directory = directory;
    }

    public static async Task<TestSources> StartAsync()
    {
        // "t" plus the first 12 of the 32 lower-case hex digits of a new GUID, for example
        // t3f9a0c1b2d4e. This keeps runs apart on the shared database. The name goes straight into
        // the SQL below, which is possible only because it holds nothing but letters and digits.
        var schema = "t" + Guid.NewGuid().ToString("N")[..12];
        await using (var db = new NpgsqlConnection(ServiceHost.PostgreSqlAdmin))
        {
            await db.OpenAsync();
            await using var seed = db.CreateCommand();
            // One batch creates both schemas and tables, seeds three customers and three orders,
            // and grants rights. Both roles may read the main schema, only rapor_okur may read the
            // second, and only rapor_yazar may create objects in the main one. GRANT ON ALL TABLES
            // covers only tables that exist at that moment, so it has to follow the CREATE TABLE
            // lines.
            seed.CommandText = $"""
                CREATE SCHEMA {schema};
                CREATE TABLE {schema}.musteri (id int PRIMARY KEY, ad text NOT NULL, sehir text);
                CREATE TABLE {schema}.siparis (id int PRIMARY KEY, musteri_id int NOT NULL REFERENCES {schema}.musteri, tutar numeric(12,2), tarih date);
                INSERT INTO {schema}.musteri VALUES (1, 'Ayşe', 'İzmir'), (2, 'Mehmet', 'Ankara'), (3, 'Zeynep', NULL);
                INSERT INTO {schema}.siparis VALUES (1042, 1, 150.50, '2024-03-01'), (1043, 2, 99.90, '2024-03-02'), (1044, 1, 12.00, '2024-03-05');
                CREATE SCHEMA {schema}_dis;
                CREATE TABLE {schema}_dis.gizli (id int, deger text);
                GRANT USAGE ON SCHEMA {schema}, {schema}_dis TO rapor_okur, rapor_yazar;
                GRANT SELECT ON ALL TABLES IN SCHEMA {schema} TO rapor_okur, rapor_yazar;
                GRANT SELECT ON ALL TABLES IN SCHEMA {schema}_dis TO rapor_okur;
                GRANT CREATE ON SCHEMA {schema} TO rapor_yazar;
                """;
            await seed.ExecuteNonQueryAsync();
        }
        // DisposeAsync deletes this folder recursively along with the SQLite file inside it.
        var directory = ServiceHost.NewDirectory();
        var file = Path.Combine(directory, "rapor.sqlite");
        await using (var sqlite = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            await sqlite.OpenAsync();
            await using var seed = sqlite.CreateCommand();
            // The same rows as the PostgreSQL schema, with SQL Server type names and an extra
            // odendi bit column. The SQL Server test expects the siparis types back as int, int,
            // decimal, date, bit.
            seed.CommandText = """
                CREATE TABLE musteri (id int NOT NULL PRIMARY KEY, ad nvarchar(40) NOT NULL, sehir nvarchar(40));
                CREATE TABLE siparis (id int NOT NULL PRIMARY KEY, musteri_id int NOT NULL, tutar decimal(12,2), tarih date, odendi bit);
                INSERT INTO musteri VALUES (1, 'Ayşe', 'İzmir'), (2, 'Mehmet', 'Ankara'), (3, 'Zeynep', NULL);
                INSERT INTO siparis VALUES (1042, 1, 150.50, '2024-03-01', 1), (1043, 2, 99.90, '2024-03-02', 0), (1044, 1, 12.00, '2024-03-05', 1);
                """;
            await seed.ExecuteNonQueryAsync();
        }
        // The user "rapor" matches the username that SqlServer puts in its connection body.
        var (tds, port) = await StartTdsAsync(file, "rapor");
        return new TestSources(schema, tds, port, directory);
    }

    /// <summary>Starts the SQL Server stand-in (RAPOR_TDS) over the SQLite file; returns it and the port it listens on.</summary>
    public static async Task<(Process Tds, int Port)> StartTdsAsync(string database, string user)
    {
        var tds = Process.Start(new ProcessStartInfo("dotnet", [Environment.GetEnvironmentVariable("RAPOR_TDS")
            ?? throw new InvalidOperationException("RAPOR_TDS must name the built stubs/TdsServer dll."),
            "--db", database, "--port", "0", "--user", user, "--password", SqlPassword])
            { RedirectStandardOutput = true })!;
        var started = await tds.StandardOutput.ReadLineAsync() ?? "";
        return (tds, int.Parse(Regex.Match(started, @"127\.0\.0\.1:(\d+)").Groups[1].Value));
    }

    /// <summary>
    /// Starts a separate service with the PostgreSQL setting on each call. The file-upload tests
    /// use only this and create no TestSources.
    /// </summary>
    public static Task<ServiceHost> StartServiceAsync() =>
        ServiceHost.StartAsync(ReportSetup.PostgreSqlSetting);

    /// <summary>
    /// The JSON body for a PostgreSQL connection to localhost:5432. The role name also serves as
    /// its password, so rapor_okur logs in with rapor_okur.
    /// </summary>
    public object PostgreSql(string name, string role) => new
    {
        name, provider = "postgresql", server = "localhost", port = 5432, database = "rapor",
        authentication = "password", username = role, password = role, trustServerCertificate = false
    };

    public object SqlServer(string name, string password = SqlPassword) => new
    {
        name, provider = "sqlserver", server = $"127.0.0.1,{SqlServerPort}", database = "rapor",
        authentication = "sql", username = "rapor", password, trustServerCertificate = true
    };

    /// <summary>
    /// Returns the id of the created connection. If the reply has no id, GetProperty throws a
    /// KeyNotFoundException.
    /// </summary>
    public static async Task<string> SaveAsync(ServiceHost service, object request) =>
        (await service.PostJsonAsync("/api/connections", request)).GetProperty("id").GetString()!;

    /// <summary>
    /// The response is returned without a status check, so callers can assert error codes such as
    /// 409 or 404 as well as read JSON.
    /// </summary>
    public static Task<HttpResponseMessage> UploadAsync(ServiceHost service, string path, string provider, byte[] file,
        params (string Name, string Value)[] fields)
    {
        // The file goes under the field name "file" with the name siparis.<provider>, for example
        // siparis.csv. The extra pairs, such as pointer, name or types, are added after it as
        // plain text fields.
        var form = new MultipartFormDataContent { { new StringContent(provider), "provider" }, { new ByteArrayContent(file), "file", "siparis." + provider } };
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return service.Http.PostAsync(path, form);
    }

    public async ValueTask DisposeAsync()
    {
        _tds.Kill();
        await _tds.WaitForExitAsync();
        await using var db = new NpgsqlConnection(ServiceHost.PostgreSqlAdmin);
        await db.OpenAsync();
        await using var drop = db.CreateCommand();
        // CASCADE also drops the seeded tables in each schema.
        drop.CommandText = $"DROP SCHEMA {Schema} CASCADE; DROP SCHEMA {OtherSchema} CASCADE;";
        await drop.ExecuteNonQueryAsync();
        Directory.Delete(_directory, true);
    }
}

/// <summary>The same three orders as the databases hold, in each uploaded file format.</summary>
public static class SampleFiles
{
    /// <summary>
    /// The types every format must preview and save as, in file column order: SiparisId, Musteri,
    /// Tutar, Tarih, Odendi.
    /// </summary>
    public static readonly string[] Types = ["integer", "text", "decimal", "date", "bit"];
    /// <summary>
    /// The first order as preview cells. The amount 150.50 shows as 150.5 and the flag as
    /// lower-case true.
    /// </summary>
    public static readonly string[] FirstRow = ["1042", "Ayşe", "150.5", "2024-03-01", "true"];
    /// <summary>
    /// Amounts stay strings so that each writer formats them its own way. They are 150.5, 99.9 and
    /// 12, so the set of three reads as decimal.
    /// </summary>
    private static readonly (int Id, string Customer, string Amount, string Date, bool Paid)[] Orders =
        [(1042, "Ayşe", "150.5", "2024-03-01", true), (1043, "Mehmet", "99.9", "2024-03-02", false), (1044, "Ayşe", "12", "2024-03-05", true)];

    /// <summary>
    /// Semicolon-separated, with a decimal comma and day.month.year dates. The first order becomes
    /// 1042;Ayşe;150,5;01.03.2024;true, and lines end in a bare LF.
    /// </summary>
    public static byte[] Csv() => Encoding.UTF8.GetBytes("SiparisId;Musteri;Tutar;Tarih;Odendi\n" + string.Concat(Orders.Select(order =>
        $"{order.Id};{order.Customer};{order.Amount.Replace('.', ',')};{DateOnly.Parse(order.Date):dd.MM.yyyy};{order.Paid.ToString().ToLowerInvariant()}\n")));

    /// <summary>
    /// Tells the service how to read the Csv bytes: it finds the delimiter itself, reads a comma as
    /// the decimal mark and reads dates as dd.MM.yyyy.
    /// </summary>
    public static readonly (string, string)[] CsvFields = [("delimiter", "auto"), ("csvDecimal", ","), ("csvDateFormat", "dd.MM.yyyy")];

    /// <summary>
    /// Produces {"kayitlar":[...]} with Tutar as a JSON number and Tarih as a string. Default
    /// serializer options keep the property names exactly as written, and the pointer /kayitlar
    /// selects the array.
    /// </summary>
    public static byte[] Json() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        kayitlar = Orders.Select(order => new { SiparisId = order.Id, Musteri = order.Customer, Tutar = decimal.Parse(order.Amount), Tarih = order.Date, Odendi = order.Paid })
    });

    /// <summary>
    /// SiparisId is an attribute while the other values are child elements, yet the preview must
    /// still give five columns. xmlPath /Siparisler/Siparis picks the three records.
    /// </summary>
    public static byte[] Xml() => Encoding.UTF8.GetBytes("<Siparisler>" + string.Concat(Orders.Select(order =>
        $"<Siparis SiparisId=\"{order.Id}\"><Musteri>{order.Customer}</Musteri><Tutar>{order.Amount}</Tutar><Tarih>{order.Date}</Tarih><Odendi>{order.Paid.ToString().ToLowerInvariant()}</Odendi></Siparis>")) + "</Siparisler>");

    /// <summary>
    /// A small workbook of three parts: the workbook, its relationships and one sheet. Text uses
    /// inline-string cells, the date a t="d" cell with an ISO value, and the flag a t="b" cell
    /// holding 0 or 1.
    /// </summary>
    public static byte[] Xlsx()
    {
        static string Text(string value) => $"<c t=\"inlineStr\"><is><t>{value}</t></is></c>";
        // Row 1 is the header and orders start at r=2, because index counts from 0. Cells carry no
        // reference, so their column follows from their order in the row.
        var rows = "<row r=\"1\">" + string.Concat(new[] { "SiparisId", "Musteri", "Tutar", "Tarih", "Odendi" }.Select(Text)) + "</row>" +
            string.Concat(Orders.Select((order, index) => $"<row r=\"{index + 2}\"><c><v>{order.Id}</v></c>{Text(order.Customer)}<c><v>{order.Amount}</v></c>" +
                $"<c t=\"d\"><v>{order.Date}T00:00:00</v></c><c t=\"b\"><v>{(order.Paid ? 1 : 0)}</v></c></row>"));
        return Zip(("xl/workbook.xml", """<workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Siparisler" sheetId="1" r:id="rId1"/></sheets></workbook>"""),
            ("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/></Relationships>"""),
            ("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>{rows}</sheetData></worksheet>"""));
    }

    /// <summary>
    /// Numbers, the date and the flag are typed with office:value-type, and their values sit in
    /// attributes rather than in text. Rows carry no index.
    /// </summary>
    public static byte[] Ods()
    {
        static string Text(string value) => $"<table:table-cell office:value-type=\"string\"><text:p>{value}</text:p></table:table-cell>";
        var rows = "<table:table-row>" + string.Concat(new[] { "SiparisId", "Musteri", "Tutar", "Tarih", "Odendi" }.Select(Text)) + "</table:table-row>" +
            string.Concat(Orders.Select(order => $"<table:table-row><table:table-cell office:value-type=\"float\" office:value=\"{order.Id}\"/>{Text(order.Customer)}" +
                $"<table:table-cell office:value-type=\"float\" office:value=\"{order.Amount}\"/><table:table-cell office:value-type=\"date\" office:date-value=\"{order.Date}\"/>" +
                $"<table:table-cell office:value-type=\"boolean\" office:boolean-value=\"{order.Paid.ToString().ToLowerInvariant()}\"/></table:table-row>"));
        // mimetype is the first entry, which is where OpenDocument packages keep it.
        return Zip(("mimetype", "application/vnd.oasis.opendocument.spreadsheet"),
            ("content.xml", $"""<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" office:version="1.2"><office:body><office:spreadsheet><table:table table:name="Siparisler">{rows}</table:table></office:spreadsheet></office:body></office:document-content>"""));
    }

    /// <summary>
    /// Each StreamWriter writes UTF-8 without a byte order mark, and disposing it flushes its
    /// entry.
    /// </summary>
    private static byte[] Zip(params (string Path, string Text)[] parts)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (path, text) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(path).Open()))
                    writer.Write(text);
        // The archive is disposed before ToArray, which writes its central directory into the
        // buffer. Reading the buffer earlier would give an incomplete zip.
        return buffer.ToArray();
    }
}

public class ConnectionTests
{
    /// <summary>
    /// Takes one string property from each element of a JSON array, such as the type of every
    /// column. A non-string value makes GetString throw an InvalidOperationException.
    /// </summary>
    private static string[] Column(JsonElement columns, string property) =>
        columns.EnumerateArray().Select(column => column.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public async Task PostgreSqlConnectionTestsSavesListsShowsItsTablesAndGivesHandSqlOnlyToAReadOnlyRole()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        // The test call with the right role must return the success message.
        Assert.Equal("Bağlantı başarılı.", (await service.PostJsonAsync("/api/connections/test", sources.PostgreSql("pg", "rapor_okur"))).GetProperty("message").GetString());
        // This body leaves out port and trustServerCertificate and gives a wrong password, and it
        // must be refused with 422.
        var refused = await service.Http.PostAsJsonAsync("/api/connections/test", new { name = "pg", provider = "postgresql", server = "localhost", database = "rapor", authentication = "password", username = "rapor_okur", password = "yanlis" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);

        var reader = await TestSources.SaveAsync(service, sources.PostgreSql("Rapor okuru", "rapor_okur"));
        var writer = await TestSources.SaveAsync(service, sources.PostgreSql("Rapor yazarı", "rapor_yazar"));
        // Saving an identical body under a name already used gives 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync("/api/connections", sources.PostgreSql("Rapor okuru", "rapor_okur"))).StatusCode);
        // Exactly these two connections must be listed, in this order. The reader comes first, and
        // the indexes used further down rely on that.
        var items = (await service.GetJsonAsync("/api/connections")).GetProperty("items");
        Assert.Equal(["Rapor okuru", "Rapor yazarı"], Column(items, "name"));
        Assert.All(Column(items, "provider"), provider => Assert.Equal("postgresql", provider));

        // The schema list is filtered to this run's schema, which drops the second schema and any
        // other schema the role can see. siparis is expected second, so schema[1] holds its
        // columns.
        var schema = (await service.GetJsonAsync($"/api/connections/{reader}/schema")).EnumerateArray().Where(item => item.GetProperty("schema").GetString() == sources.Schema).ToArray();
        Assert.Equal(["musteri", "siparis"], schema.Select(item => item.GetProperty("name").GetString()));
        Assert.Equal(["id", "musteri_id", "tutar", "tarih"], Column(schema[1].GetProperty("columns"), "name"));
        // PostgreSQL types keep their precision, as in numeric(12,2), unlike the bare names the
        // SQL Server test expects.
        Assert.Equal(["integer", "integer", "numeric(12,2)", "date"], Column(schema[1].GetProperty("columns"), "type"));

        var policy = await service.Http.PutAsJsonAsync($"/api/connections/{reader}/postgresql-sql", new { schemas = new[] { sources.Schema } });
        Assert.Equal(HttpStatusCode.OK, policy.StatusCode);
        // rapor_yazar holds CREATE on the schema and is turned away with 422. The body has to
        // contain the quoted message.
        var denied = await service.Http.PutAsJsonAsync($"/api/connections/{writer}/postgresql-sql", new { schemas = new[] { sources.Schema } });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, denied.StatusCode);
        Assert.Contains("şema oluşturma yetkisi olmayan", await denied.Content.ReadAsStringAsync());
        items = (await service.GetJsonAsync("/api/connections")).GetProperty("items");
        Assert.Equal([sources.Schema], items[0].GetProperty("postgreSqlSchemas").EnumerateArray().Select(item => item.GetString()));
        // Only the reader gets the schema list; the writer's postgreSqlSchemas stays JSON null
        // rather than an empty array.
        Assert.Equal(JsonValueKind.Null, items[1].GetProperty("postgreSqlSchemas").ValueKind);
    }

    [Fact]
    public async Task SqlServerConnectionTestsSavesListsAndShowsItsTablesWithBareTypeNames()
    {
        await using var sources = await TestSources.StartAsync();
        await using var service = await TestSources.StartServiceAsync();
        // A correct login returns the same success message as PostgreSQL. A wrong password must
        // give 422 with the login-refused text.
        Assert.Equal("Bağlantı başarılı.", (await service.PostJsonAsync("/api/connections/test", sources.SqlServer("ms"))).GetProperty("message").GetString());
        var refused = await service.Http.PostAsJsonAsync("/api/connections/test", sources.SqlServer("ms", "yanlis"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        Assert.Contains("oturum açmayı reddetti", await refused.Content.ReadAsStringAsync());

        var id = await TestSources.SaveAsync(service, sources.SqlServer("Merkez SQL"));
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync("/api/connections", sources.SqlServer("Merkez SQL"))).StatusCode);
        // Assert.Single fails if the duplicate save that was just refused had still been stored.
        var item = Assert.Single((await service.GetJsonAsync("/api/connections")).GetProperty("items").EnumerateArray());
        Assert.Equal(("Merkez SQL", "sqlserver", "sql"), (item.GetProperty("name").GetString(), item.GetProperty("provider").GetString(), item.GetProperty("authentication").GetString()));

        var schema = (await service.GetJsonAsync($"/api/connections/{id}/schema")).EnumerateArray().ToArray();
        Assert.Equal([("dbo", "musteri", "table"), ("dbo", "siparis", "table")], schema.Select(table =>
            (table.GetProperty("schema").GetString(), table.GetProperty("name").GetString(), table.GetProperty("kind").GetString())));
        // Types come back bare, so the seed's decimal(12,2) becomes decimal.
        Assert.Equal(["int", "int", "decimal", "date", "bit"], Column(schema[1].GetProperty("columns"), "type"));
    }

    [Fact]
    public async Task UploadedFilesPreviewWithTypedColumnsAndSaveAsOneTableConnections()
    {
        await using var service = await TestSources.StartServiceAsync();
        // Each format, with the fields that tell the service where its rows are. ODS is posted
        // without any.
        var files = new (string Provider, byte[] File, (string, string)[] Fields)[]
        {
            ("csv", SampleFiles.Csv(), SampleFiles.CsvFields),
            ("json", SampleFiles.Json(), [("pointer", "/kayitlar")]),
            ("xml", SampleFiles.Xml(), [("xmlPath", "/Siparisler/Siparis")]),
            ("xlsx", SampleFiles.Xlsx(), [("sheet", "Siparisler")]),
            ("ods", SampleFiles.Ods(), [])
        };
        foreach (var (provider, file, fields) in files)
        {
            // For every format the preview must give the same Types, 3 rows, and FirstRow as its
            // first row.
            var preview = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files/preview", provider, file, fields));
            Assert.Equal(SampleFiles.Types, Column(preview.GetProperty("columns"), "type"));
            Assert.Equal(3, preview.GetProperty("rowCount").GetInt32());
            Assert.Equal(SampleFiles.FirstRow, preview.GetProperty("rows")[0].EnumerateArray().Select(cell => cell.GetString()));

            // Saving adds a name field. Each file becomes a connection with one table, reported as
            // main.Veri, whose types match the preview.
            var saved = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files", provider, file, [.. fields, ("name", provider + " siparişleri")]));
            var table = Assert.Single((await service.GetJsonAsync($"/api/connections/{saved.GetProperty("id")}/schema")).EnumerateArray());
            Assert.Equal(("main", "Veri"), (table.GetProperty("schema").GetString(), table.GetProperty("name").GetString()));
            Assert.Equal(SampleFiles.Types, Column(table.GetProperty("columns"), "type"));
        }
        // A second upload under a name already used gives 409, as it does for database
        // connections.
        Assert.Equal(HttpStatusCode.Conflict, (await TestSources.UploadAsync(service, "/api/connections/files", "json", SampleFiles.Json(), ("pointer", "/kayitlar"), ("name", "json siparişleri"))).StatusCode);
        // Order() sorts the providers, so the check doesn't depend on list order. It proves
        // exactly one connection was kept per format.
        Assert.Equal(["csv", "json", "ods", "xlsx", "xml"], (await service.GetJsonAsync("/api/connections")).GetProperty("items").EnumerateArray()
            .Select(item => item.GetProperty("provider").GetString()).Order());

        // The workbook endpoint lists the sheet names of an XLSX or ODS file, and the xml-paths
        // endpoint reports candidate record paths with counts, here /Siparisler/Siparis with 3.
        var sheets = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files/workbook", "xlsx", SampleFiles.Xlsx()));
        Assert.Equal("Siparisler", sheets.GetProperty("sheets")[0].GetProperty("name").GetString());
        sheets = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files/workbook", "ods", SampleFiles.Ods()));
        Assert.Equal("Siparisler", sheets.GetProperty("sheets")[0].GetProperty("name").GetString());
        var paths = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files/xml-paths", "xml", SampleFiles.Xml()));
        Assert.Equal(("/Siparisler/Siparis", 3), (paths.GetProperty("paths")[0].GetProperty("path").GetString(), paths.GetProperty("paths")[0].GetProperty("records").GetInt32()));
    }

    [Fact]
    public async Task AReplacedFileKeepsTheEarlierColumnTypes()
    {
        await using var service = await TestSources.StartServiceAsync();
        // The types field forces SiparisId to text on the saved connection, overriding the integer
        // it would otherwise get.
        var saved = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files", "json", SampleFiles.Json(),
            ("pointer", "/kayitlar"), ("name", "Siparişler"), ("types", """{"SiparisId":"text"}""")));
        var id = saved.GetProperty("id").GetString();
        // The single replacement record has a whole Tutar of 10 and a new Adet column.
        var replacement = Encoding.UTF8.GetBytes("""{"kayitlar":[{"SiparisId":2001,"Musteri":"Ali","Tutar":10,"Tarih":"2024-04-01","Odendi":true,"Adet":3}]}""");

        // Without connectionId the types are inferred afresh: SiparisId and Tutar both come out as
        // integer.
        var fresh = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files/preview", "json", replacement, ("pointer", "/kayitlar")));
        Assert.Equal(["integer", "text", "integer", "date", "bit", "integer"], Column(fresh.GetProperty("columns"), "type"));
        // With connectionId the saved types win for known columns, giving SiparisId text and Tutar
        // decimal. The new Adet column keeps its inferred integer.
        var kept = await service.JsonAsync(await TestSources.UploadAsync(service, "/api/connections/files/preview", "json", replacement, ("pointer", "/kayitlar"), ("connectionId", id!)));
        Assert.Equal(["text", "text", "decimal", "date", "bit", "integer"], Column(kept.GetProperty("columns"), "type"));

        // Replacing the file keeps the connection's id and the earlier column types.
        var replaced = await service.JsonAsync(await TestSources.UploadAsync(service, $"/api/connections/{id}/files", "json", replacement, ("pointer", "/kayitlar")));
        Assert.Equal(id, replaced.GetProperty("id").GetString());
        var table = Assert.Single((await service.GetJsonAsync($"/api/connections/{id}/schema")).EnumerateArray());
        Assert.Equal(["text", "text", "decimal", "date", "bit", "integer"], Column(table.GetProperty("columns"), "type"));
        // A replacement in another format, CSV for this JSON connection, is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await TestSources.UploadAsync(service, $"/api/connections/{id}/files", "csv", SampleFiles.Csv(), SampleFiles.CsvFields)).StatusCode);
    }
}
