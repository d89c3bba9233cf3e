/*
 * Keeps a versioned library of shared report base templates in SQLite, storing each published
 * version as a JSON snapshot keyed by id and version. Publishing appends a new version only if the
 * caller's expected latest version still holds and no other template uses the name. Lookups list
 * either one template's history or the latest version of every template. Usage queries find drafts
 * and active publications that link to a template, and applying rewrites chosen drafts to a stored
 * version inside one transaction. Each public method opens and disposes its own connection, and
 * Initialize must create the table before any other call.
 */
using System.Data.Common;
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed class BaseTemplateLibrary
{
    /// <summary>
    /// Encode and Read share these options, so VerifyKnownAsync can compare a stored snapshot with
    /// a freshly encoded template as plain strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    private readonly string _storage;

    public BaseTemplateLibrary(string path)
    {
        // With pooling off, disposing a connection closes the database file instead of returning
        // it to a pool.
        _storage = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = false
        }.ConnectionString;
    }

    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var command = connection.CreateCommand();
        // NOCASE on name makes the name check in PublishAsync case-insensitive, so "Sales" and
        // "sales" count as the same name.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS base_template_versions (
                id TEXT NOT NULL, version INTEGER NOT NULL CHECK(version > 0),
                name TEXT NOT NULL COLLATE NOCASE, snapshot TEXT NOT NULL,
                PRIMARY KEY (id, version)
            )
            """;
        command.ExecuteNonQuery();
    }

    public async Task<ReportBaseTemplate[]> VersionsAsync(Guid? id, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var command = connection.CreateCommand();
        // Ids are stored in "N" form, 32 hex digits without hyphens. With an id, all its versions
        // come back newest first, and an unknown id yields an empty array. Without an id, only
        // each template's highest version is returned, sorted by name.
        command.CommandText = id.HasValue
            ? "SELECT snapshot FROM base_template_versions WHERE id = $id ORDER BY version DESC"
            : """
                SELECT t.snapshot FROM base_template_versions t
                WHERE t.version = (SELECT MAX(v.version) FROM base_template_versions v WHERE v.id = t.id)
                ORDER BY t.name, t.id
                """;
        if (id is { } key)
            command.Parameters.AddWithValue("$id", key.ToString("N"));
        var versions = new List<ReportBaseTemplate>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
            versions.Add(Read(reader.GetString(0)));
        return versions.ToArray();
    }

    public async Task VerifyKnownAsync(ReportBaseTemplate? template, CancellationToken cancellation)
    {
        if (template is null)
            return;
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await VerifyKnownAsync(connection, null, template, cancellation);
    }

    internal static async Task VerifyKnownAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        ReportBaseTemplate template,
        CancellationToken cancellation)
    {
        using var command = Command(connection, transaction, """
            SELECT snapshot FROM base_template_versions WHERE id = $id AND version = $version
            """, ("$id", template.Id.ToString("N")), ("$version", template.Version));
        // Stored snapshots are published with empty overrides, so overrides are cleared before
        // comparing. When no row matches, the scalar is null and the method returns without error.
        if (await command.ExecuteScalarAsync(cancellation) is string snapshot &&
            snapshot != Encode(template with { Overrides = [] }))
            throw new BaseTemplateConflict("Aynı kimlik ve sürüm farklı bir ortak şablona ait. Eşleşen şablon sürümünü seçin veya bağı kaldırın.");
    }

    public async Task<ReportBaseTemplate> PublishAsync(Guid? id, BaseTemplateEdit edit, CancellationToken cancellation)
    {
        // ExpectedVersion 0 means a new template and requires no id; a positive value requires an
        // id. Rejecting int.MaxValue keeps the +1 below from overflowing. For example, an id with
        // ExpectedVersion 3 publishes version 4.
        if (edit.ExpectedVersion < 0 || edit.ExpectedVersion == int.MaxValue ||
            id.HasValue != edit.ExpectedVersion > 0)
            throw new InvalidDataException("Ortak şablonun güncel sürümünü belirtin.");
        var template = new ReportBaseTemplate(id ?? Guid.NewGuid(), edit.ExpectedVersion + 1,
            edit.Name?.Trim() ?? "", edit.Bands, edit.Resources, edit.Slots, []);
        ReportTemplateInheritance.ValidateVersion(template);
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // Passing false starts a non-deferred (immediate) transaction, which takes the write lock
        // before the version check runs.
        using var transaction = connection.BeginTransaction(false);
        var key = template.Id.ToString("N");
        // Zero rows are inserted when the current maximum version differs from the expected one (0
        // when none exist) or when another id already has the name. For example, if two editors
        // both start from version 3, the first writes 4 and the second's check sees 4, not 3.
        using var command = Command(connection, transaction, """
            INSERT INTO base_template_versions (id, version, name, snapshot)
            SELECT $id, $version, $name, $snapshot
            WHERE coalesce((SELECT max(version) FROM base_template_versions WHERE id = $id), 0) = $expected
              AND NOT EXISTS (SELECT 1 FROM base_template_versions WHERE name = $name AND id <> $id)
            """, ("$id", key), ("$version", template.Version), ("$name", template.Name),
            ("$snapshot", Encode(template)), ("$expected", edit.ExpectedVersion));
        if (await command.ExecuteNonQueryAsync(cancellation) != 1)
            throw new BaseTemplateConflict("Ortak şablon sürümü değişti veya bu ad kullanılıyor.");
        await transaction.CommitAsync(cancellation);
        return template;
    }

    public async Task<BaseTemplateUse[]> UsageAsync(Guid id, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // The hyphenated id is searched as raw text in draft and active XML only as a pre-filter.
        // The LEFT JOINs keep drafts that have no publication, leaving v.xml null.
        using var command = Command(connection, null, """
            SELECT t.connection_id, t.id, t.title, t.xml, v.xml
            FROM report_templates t
            LEFT JOIN report_publications p ON p.report_id = t.id
            LEFT JOIN report_versions v ON v.report_id = p.report_id AND v.number = p.active_version
            WHERE instr(t.xml, $id) > 0 OR instr(v.xml, $id) > 0
            ORDER BY t.title, t.id
            """, ("$id", id.ToString("D")));
        var uses = new List<BaseTemplateUse>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            var xml = reader.GetString(3);
            var draft = ReportXml.Read(xml).BaseTemplate;
            var active = reader.IsDBNull(4) ? null : ReportXml.Read(reader.GetString(4)).BaseTemplate;
            // A text match elsewhere in the XML is dropped unless the parsed draft or active link
            // really carries this id.
            if (active?.Id != id && draft?.Id != id)
                continue;
            // The draft's revision is returned so it can be passed back to ApplyAsync as the
            // expected revision. A side that does not link to this id reports a null version.
            uses.Add(new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)),
                reader.GetString(2), ReportTemplateStore.Revision(xml), draft?.Id == id ? draft.Version : null,
                active?.Id == id ? active.Version : null));
        }
        return uses.ToArray();
    }

    public async Task ApplyAsync(Guid id, BaseTemplateUpdate update, CancellationToken cancellation)
    {
        // Requires a positive version and 1 to 100 reports, each with non-empty ids and a
        // revision, with no report listed twice.
        if (update.Version < 1 || update.Reports is null or [] || update.Reports.Length > 100 ||
            update.Reports.Any(item => item is null || item.ReportId == Guid.Empty || item.ConnectionId == Guid.Empty ||
                string.IsNullOrEmpty(item.Revision)) ||
            update.Reports.Select(item => item.ReportId).Distinct().Count() != update.Reports.Length)
            throw new InvalidDataException("Güncel taslak revizyonlarıyla bir veya daha fazla rapor seçin.");
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        // Every draft update joins this transaction. If any check in the loop throws, disposal
        // without commit rolls back the drafts already rewritten.
        using var transaction = connection.BeginTransaction(false);
        using var select = Command(connection, transaction, """
            SELECT snapshot FROM base_template_versions WHERE id = $id AND version = $version
            """, ("$id", id.ToString("N")), ("$version", update.Version));
        if (await select.ExecuteScalarAsync(cancellation) is not string snapshot)
            throw new BaseTemplateConflict("Ortak şablon sürümü bulunamadı.");
        var template = Read(snapshot);
        foreach (var item in update.Reports)
        {
            var key = item.ReportId.ToString("N");
            var owner = item.ConnectionId.ToString("N");
            using var load = Command(connection, transaction,
                "SELECT xml FROM report_templates WHERE id = $id AND connection_id = $owner",
                ("$id", key), ("$owner", owner));
            // A missing draft, a draft owned by another connection, or a revision that differs
            // from the caller's aborts the whole batch.
            if (await load.ExecuteScalarAsync(cancellation) is not string xml ||
                ReportTemplateStore.Revision(xml) != item.Revision)
                throw new BaseTemplateConflict("Bir taslak değişti. Toplu işlem uygulanmadı.");
            var report = ReportXml.Read(xml);
            if (report.BaseTemplate?.Id != id)
                throw new BaseTemplateConflict("Seçilen taslak bu ortak şablona bağlı değil.");
            // The link is replaced by the stored version, but the report's own overrides are kept.
            // BaseTemplate is non-null here because the id check above passed.
            var next = ReportXml.Write(report with
            {
                BaseTemplate = template with { Overrides = report.BaseTemplate.Overrides }
            });
            using var save = Command(connection, transaction, """
                UPDATE report_templates SET xml = $xml WHERE id = $id AND connection_id = $owner
                """, ("$id", key), ("$owner", owner), ("$xml", next));
            await save.ExecuteNonQueryAsync(cancellation);
        }
        await transaction.CommitAsync(cancellation);
    }

    private static string Encode(ReportBaseTemplate template) => JsonSerializer.Serialize(template, Json);
    private static ReportBaseTemplate Read(string value) => JsonSerializer.Deserialize<ReportBaseTemplate>(value, Json)!;

    /// <summary>
    /// Returns an undisposed command, which callers wrap in using. A null transaction runs the
    /// command outside any transaction.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string text,
        params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = text;
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        return command;
    }
}

/// <summary>
/// ExpectedVersion is the latest version the editor last saw, or 0 when creating a template.
/// </summary>
internal sealed record BaseTemplateEdit(int ExpectedVersion, string? Name, ReportBand[] Bands, ReportResource[] Resources, string[] Slots);
