/*
 * Keeps a library of named chart color palettes in SQLite, where each theme has a numbered,
 * append-only version history and one active version. Creating, publishing and activating a theme
 * each open their own connection and run in one transaction, and use expected version numbers to
 * refuse stale writes. Export turns the whole library into a package, and import checks that
 * package, merges in only the versions the target lacks and rejects any history that disagrees
 * with what is stored. Palettes are lowercased and stored as JSON arrays of strings, and times as
 * round-trip text.
 */
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal sealed class ChartThemeLibraryStore(string path)
{
    /// <summary>
    /// Foreign keys are switched on so the composite reference from a theme to its active version
    /// is enforced. With pooling off, each method's connection is really closed when it is
    /// disposed.
    /// </summary>
    private readonly string _storage = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = false,
        }.ConnectionString;

    /// <summary>
    /// The two tables reference each other. Deferring the theme-to-active-version key until commit
    /// lets a theme row be inserted before its first version row in the same transaction.
    /// </summary>
    public void Initialize()
    {
        using var connection = new SqliteConnection(_storage);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        CREATE TABLE IF NOT EXISTS chart_theme_library (
            id TEXT PRIMARY KEY NOT NULL,
            name TEXT NOT NULL,
            normalized_name TEXT NOT NULL UNIQUE,
            active_version INTEGER NOT NULL,
            FOREIGN KEY(id, active_version) REFERENCES chart_theme_versions(theme_id, number)
                DEFERRABLE INITIALLY DEFERRED
        );
        CREATE TABLE IF NOT EXISTS chart_theme_versions (
            theme_id TEXT NOT NULL REFERENCES chart_theme_library(id),
            number INTEGER NOT NULL CHECK(number > 0),
            colors TEXT NOT NULL,
            published_at TEXT NOT NULL,
            PRIMARY KEY(theme_id, number)
        );
        """;
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Returns themes sorted by their uppercased names. Ids are stored as 32-digit "N" strings,
    /// which Guid.Parse reads back.
    /// </summary>
    public async Task<ChartThemeSummary[]> ListAsync(CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, name, active_version FROM chart_theme_library ORDER BY normalized_name";
        var themes = new List<ChartThemeSummary>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
            themes.Add(new ChartThemeSummary(Guid.Parse(reader.GetString(0)), reader.GetString(1),
                reader.GetInt32(2)));
        return themes.ToArray();
    }

    /// <summary>
    /// Returns null when the id matches no rows. Versions come newest first, in the order
    /// ReadHistoriesAsync gives them.
    /// </summary>
    public async Task<ChartThemeHistory?> ReadAsync(Guid id, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        var themes = await ReadHistoriesAsync(connection, null, id, cancellation);
        return themes.SingleOrDefault();
    }

    /// <summary>
    /// The palette is checked and serialized before the database is opened, so a rejected palette
    /// never touches storage. A name clash, ignoring case, makes InsertThemeAsync return false, and
    /// the method returns null; the transaction is then disposed uncommitted and nothing is
    /// written.
    /// </summary>
    public async Task<Guid?> CreateAsync(string name, string[] colors,
        CancellationToken cancellation)
    {
        var palette = SerializePalette(name, colors);
        var id = Guid.NewGuid();
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var transaction = connection.BeginTransaction();
        if (!await InsertThemeAsync(connection, transaction, id, name, 1, cancellation))
            return null;
        await InsertVersionAsync(connection, transaction, id, 1, palette,
            DateTimeOffset.UtcNow, cancellation);
        await transaction.CommitAsync(cancellation);
        return id;
    }

    /// <summary>
    /// This is optimistic concurrency: the caller passes the active and highest version numbers it
    /// last saw. Example: active 2 and latest 3 are still current, so the new palette becomes
    /// version 4 and is made active. If another writer added version 4 first, the caller's latest
    /// of 3 no longer matches and the result is Conflict.
    /// </summary>
    public async Task<ChartThemeWriteResult> PublishAsync(Guid id, string[] colors,
        int expectedActive, int expectedLatest, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var transaction = connection.BeginTransaction();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
            SELECT t.name, t.active_version, v.colors, (SELECT MAX(number) FROM chart_theme_versions WHERE theme_id = t.id)
            FROM chart_theme_library t JOIN chart_theme_versions v ON v.theme_id = t.id AND v.number = t.active_version
            WHERE t.id = $id
            """;
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            int version;
            string palette;
            await using (var reader = await command.ExecuteReaderAsync(cancellation))
            {
                if (!await reader.ReadAsync(cancellation)) return ChartThemeWriteResult.Missing;
                if (reader.GetInt32(1) != expectedActive || reader.GetInt32(3) != expectedLatest)
                    return ChartThemeWriteResult.Conflict;
                // The stored name is used for checking the palette. Because both sides are
                // lowercased JSON, a palette that differs from the active one only in letter case
                // counts as unchanged and returns Saved without a new version.
                palette = SerializePalette(reader.GetString(0), colors);
                if (reader.GetString(2) == palette) return ChartThemeWriteResult.Saved;
                version = expectedLatest + 1;
            }
            await InsertVersionAsync(connection, transaction, id, version, palette,
                DateTimeOffset.UtcNow, cancellation);
            await SetActiveAsync(connection, transaction, id, version, cancellation);
        }
        await transaction.CommitAsync(cancellation);
        return ChartThemeWriteResult.Saved;
    }

    /// <summary>
    /// Any existing version may become active, including an older one, which rolls the theme back.
    /// An unknown theme and an unknown version for a known theme both produce no row and so give
    /// Missing.
    /// </summary>
    public async Task<ChartThemeWriteResult> ActivateAsync(Guid id, int version,
        int expectedActive, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var transaction = connection.BeginTransaction();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
            SELECT active_version FROM chart_theme_library
            WHERE id = $id AND EXISTS(SELECT 1 FROM chart_theme_versions WHERE theme_id = $id AND number = $version)
            """;
            command.Parameters.AddWithValue("$id", id.ToString("N"));
            command.Parameters.AddWithValue("$version", version);
            // SQLite returns INTEGER columns as long, and a missing row gives null, which fails
            // the pattern.
            if (await command.ExecuteScalarAsync(cancellation) is not long active)
                return ChartThemeWriteResult.Missing;
            if (active != expectedActive) return ChartThemeWriteResult.Conflict;
            await SetActiveAsync(connection, transaction, id, version, cancellation);
        }
        await transaction.CommitAsync(cancellation);
        return ChartThemeWriteResult.Saved;
    }

    /// <summary>
    /// The result is the exact text stored in the colors column and compared in PublishAsync.
    /// </summary>
    private static string SerializePalette(string name, string[] colors)
    {
        return JsonSerializer.Serialize(NormalizePalette(name, colors));
    }

    /// <summary>
    /// The ReportXml result is discarded; the call is made only so that any exception it throws for
    /// this name and palette stops the write. Colors are then lowercased with invariant culture.
    /// </summary>
    private static string[] NormalizePalette(string name, string[] colors)
    {
        ReportXml.WriteChartTheme(new ReportChartThemeDefinition("palette", name, colors));
        return colors.Select(color => color.ToLowerInvariant()).ToArray();
    }

    /// <summary>
    /// The (theme_id, number) primary key makes a repeated version number throw instead of
    /// overwriting a version.
    /// </summary>
    private static async Task InsertVersionAsync(SqliteConnection connection,
        SqliteTransaction transaction, Guid id, int version, string palette,
        DateTimeOffset publishedAt, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO chart_theme_versions(theme_id, number, colors, published_at) VALUES ($id, $version, $colors, $at)";
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$colors", palette);
        // The "O" format keeps the offset and full precision, so DateTimeOffset.Parse in
        // ReadHistoriesAsync gives back an equal value that PlanAsync can compare exactly.
        command.Parameters.AddWithValue("$at",
            publishedAt.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellation);
    }

    /// <summary>
    /// Whether the target version exists is checked only at commit, because the foreign key is
    /// deferred.
    /// </summary>
    private static async Task SetActiveAsync(SqliteConnection connection,
        SqliteTransaction transaction, Guid id, int version, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "UPDATE chart_theme_library SET active_version = $version WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        command.Parameters.AddWithValue("$version", version);
        await command.ExecuteNonQueryAsync(cancellation);
    }

    /// <summary>
    /// Export writes this schema number, and ValidatePackage accepts only packages carrying it.
    /// </summary>
    private const int PackageVersion = 1;

    public async Task<ChartThemeLibraryPackage> ExportAsync(CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        var themes = await ReadHistoriesAsync(connection, null, null, cancellation);
        return new ChartThemeLibraryPackage(PackageVersion, themes);
    }

    /// <summary>
    /// Adding is allowed here, and the whole merge shares one transaction. If any conflict is
    /// thrown before commit, the transaction is disposed uncommitted and nothing is written.
    /// </summary>
    public async Task<ChartThemeLibraryImport> ImportAsync(ChartThemeLibraryPackage package,
        CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        using var transaction = connection.BeginTransaction();
        var result = await ImportAsync(connection, transaction, package, true, cancellation);
        await transaction.CommitAsync(cancellation);
        return result;
    }

    /// <summary>
    /// The planning runs without a transaction and writes nothing. It reports the same counts and
    /// raises the same conflict and permission exceptions as a real import would.
    /// </summary>
    internal async Task<ChartThemeLibraryImport> PreviewImportAsync(
        ChartThemeLibraryPackage package, bool canAdd, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(_storage);
        await connection.OpenAsync(cancellation);
        var (_, result) = await PlanAsync(connection, null, package, canAdd, cancellation);
        return result;
    }
    /// <summary>
    /// Takes the caller's connection and transaction, so the caller decides whether to commit.
    /// Existing themes only gain versions; their active_version is left unchanged. Colors here have
    /// already been normalized by ValidatePackage.
    /// </summary>
    internal static async Task<ChartThemeLibraryImport> ImportAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        ChartThemeLibraryPackage package, bool canAdd, CancellationToken cancellation)
    {
        var (additions, result) = await PlanAsync(connection, transaction, package, canAdd, cancellation);
        foreach (var (theme, newTheme) in additions)
        {
            // The name was checked during planning, but InsertThemeAsync reports its own
            // case-insensitive name clash, and that is turned into the same conflict.
            if (newTheme
                && !await InsertThemeAsync(connection, transaction, theme.Id, theme.Name,
                    theme.ActiveVersion, cancellation))
                throw new ChartThemePackageConflictException(
                    $"'{theme.Name}' adı başka bir ortak temaya ait.");
            foreach (var version in theme.Versions)
                await InsertVersionAsync(connection, transaction, theme.Id, version.Number,
                    JsonSerializer.Serialize(version.Colors), version.PublishedAt, cancellation);
        }
        return result;
    }

    /// <summary>
    /// Compares each checked incoming theme with stored themes by id and by uppercased name.
    /// Example: the target holds v1 and v2 of a theme, and the package holds identical v1 and v2
    /// plus v3 and v4. The plan then holds one non-new addition carrying v3 and v4, and the result
    /// counts 0 new themes and 2 versions.
    /// </summary>
    private static async Task<(Addition[] Additions, ChartThemeLibraryImport Result)> PlanAsync(
        SqliteConnection connection, SqliteTransaction? transaction,
        ChartThemeLibraryPackage package, bool canAdd, CancellationToken cancellation)
    {
        var incoming = ValidatePackage(package);
        var existing = await ReadHistoriesAsync(connection, transaction, null, cancellation);
        var byId = existing.ToDictionary(theme => theme.Id);
        var byName = existing.ToDictionary(theme => NormalizeName(theme.Name));
        var additions = new List<Addition>();
        foreach (var theme in incoming)
        {
            // A name is owned by one id, so the same name, ignoring case, under another id is
            // rejected.
            if (byName.TryGetValue(NormalizeName(theme.Name), out var sameName) &&
                sameName.Id != theme.Id)
                throw new ChartThemePackageConflictException(
                    $"'{theme.Name}' adı başka bir ortak temaya ait.");
            var current = byId.GetValueOrDefault(theme.Id);
            // The name must match exactly, case included. A renamed or recased theme under the
            // same id is a conflict and is not updated.
            if (current is not null && !string.Equals(current.Name, theme.Name, StringComparison.Ordinal))
                throw new ChartThemePackageConflictException(
                    $"'{theme.Name}' tema kimliği hedefte '{current.Name}' adıyla kayıtlı.");
            var versions = current?.Versions.ToDictionary(version => version.Number);
            var missing = new List<ChartThemeVersion>();
            foreach (var version in theme.Versions)
            {
                if (versions is null || !versions.TryGetValue(version.Number, out var existingVersion))
                {
                    missing.Add(version);
                    continue;
                }
                // A version that exists on both sides must be identical. DateTimeOffset equality
                // compares instants, so the same moment written with a different offset still
                // matches.
                if (existingVersion.PublishedAt != version.PublishedAt
                    || !existingVersion.Colors.SequenceEqual(version.Colors, StringComparer.Ordinal))
                    throw new ChartThemePackageConflictException(
                        $"'{theme.Name}' temasının v{version.Number} geçmişi hedefte farklı.");
            }
            if (missing.Count > 0)
                additions.Add(new Addition(theme with { Versions = missing.ToArray() },
                    current is null));
        }
        // Permission is checked only after every theme has passed the conflict checks, so a
        // conflict is reported before a permission error.
        if (!canAdd && additions.Count > 0)
            throw new ChartThemePackagePermissionException();
        return (additions.ToArray(), new ChartThemeLibraryImport(
            additions.Count(item => item.NewTheme),
            additions.Sum(item => item.Theme.Versions.Length)));
    }

    /// <summary>
    /// Each theme must be non-null, have a non-empty, unique id and a trimmed name of 1 to 80
    /// characters that is unique ignoring case, and have a non-empty version list with no nulls.
    /// Its active version must lie between 1 and the number of versions.
    /// </summary>
    internal static ChartThemeHistory[] ValidatePackage(ChartThemeLibraryPackage package)
    {
        if (package.SchemaVersion != PackageVersion || package.Themes is null)
            throw new InvalidDataException("Tema kitaplığı paket biçimi desteklenmiyor.");
        var ids = new HashSet<Guid>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var themes = new List<ChartThemeHistory>();
        foreach (var theme in package.Themes)
        {
            var name = theme?.Name?.Trim();
            if (theme is null || theme.Id == Guid.Empty || !ids.Add(theme.Id)
                || name is not { Length: > 0 and <= 80 } || !names.Add(NormalizeName(name))
                || theme.Versions is not { Length: > 0 } versions
                || versions.Any(version => version is null)
                || theme.ActiveVersion < 1 || theme.ActiveVersion > versions.Length)
                throw new InvalidDataException("Tema paketinde geçersiz veya yinelenen kimlik, ad ya da etkin sürüm var.");
            // After sorting, the numbers must be exactly 1 to n. For example, {3,1,2} passes,
            // while {1,3} fails at index 1, where 2 is expected. Together with the range check
            // above, this makes sure the active version exists.
            var ordered = versions.OrderBy(version => version.Number).ToArray();
            for (var index = 0; index < ordered.Length; index++)
            {
                var version = ordered[index];
                if (version.Number != index + 1 || version.PublishedAt == default)
                    throw new InvalidDataException(
                        $"'{name}' temasının sürüm geçmişi eksik veya geçersiz.");
                // A version with null colors is checked as an empty palette.
                ordered[index] = version with
                {
                    Colors = NormalizePalette(name, version.Colors ?? [])
                };
            }
            // The returned themes carry the trimmed name and versions in ascending order, while
            // ReadHistoriesAsync lists versions newest first.
            themes.Add(theme with { Name = name, Versions = ordered });
        }
        return [.. themes];
    }

    /// <summary>
    /// This uppercased form fills the unique normalized_name column and keys the name lookups, so
    /// names that differ only in case collide.
    /// </summary>
    private static string NormalizeName(string name) => name.ToUpperInvariant();

    /// <summary>
    /// NewTheme tells ImportAsync whether to insert the theme row, or only versions for a theme
    /// that already exists.
    /// </summary>
    private sealed record Addition(ChartThemeHistory Theme, bool NewTheme);

    /// <summary>
    /// Only a normalized_name clash is ignored, and it makes the method return false. A clash on
    /// the id primary key is not covered by the ON CONFLICT clause.
    /// </summary>
    private static async Task<bool> InsertThemeAsync(SqliteConnection connection,
        SqliteTransaction transaction, Guid id, string name, int active,
        CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO chart_theme_library(id, name, normalized_name, active_version) VALUES ($id, $name, $normalized, $active)
        ON CONFLICT(normalized_name) DO NOTHING
        """;
        command.Parameters.AddWithValue("$id", id.ToString("N"));
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$normalized", NormalizeName(name));
        command.Parameters.AddWithValue("$active", active);
        var inserted = await command.ExecuteNonQueryAsync(cancellation);
        return inserted == 1;
    }

    /// <summary>
    /// Reads one row per version, joined with its theme, then groups the rows into histories.
    /// Themes are ordered by uppercased name and versions newest first. A theme with no version
    /// rows does not appear.
    /// </summary>
    private static async Task<ChartThemeHistory[]> ReadHistoriesAsync(SqliteConnection connection,
        SqliteTransaction? transaction, Guid? id, CancellationToken cancellation)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        SELECT t.id, t.name, t.active_version, v.number, v.published_at, v.colors
        FROM chart_theme_library t JOIN chart_theme_versions v ON v.theme_id = t.id
        WHERE $id IS NULL OR t.id = $id
        ORDER BY t.normalized_name, v.number DESC
        """;
        // Binding DBNull when no id is given makes "$id IS NULL" true, so every theme is returned.
        command.Parameters.AddWithValue("$id", id?.ToString("N") ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var rows = new List<(ChartThemeSummary Summary, ChartThemeVersion Version)>();
        while (await reader.ReadAsync(cancellation))
        {
            rows.Add((new ChartThemeSummary(Guid.Parse(reader.GetString(0)), reader.GetString(1),
                reader.GetInt32(2)), new ChartThemeVersion(reader.GetInt32(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                JsonSerializer.Deserialize<string[]>(reader.GetString(5))!)));
        }
        return [.. rows.GroupBy(row => row.Summary).Select(group => new ChartThemeHistory(
            group.Key.Id, group.Key.Name, group.Key.ActiveVersion,
            [.. group.Select(row => row.Version)]))];
    }
}
