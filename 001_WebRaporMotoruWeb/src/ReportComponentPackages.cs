/*
 * Moves report components and styles between a report package and the local component library.
 * CaptureAsync gathers the component histories and style versions that a set of reports depends on
 * and checks the result with Validate. Validate enforces size limits, content digests and that
 * every reference resolves inside the package. PlanAsync optionally forks chosen components and
 * styles onto new ids derived from a hash, then rewrites the catalog and the reports to those ids.
 * It compares each item with the database without writing and returns the planned moves.
 * ApplyAsync later writes that plan inside the caller's transaction, failing if stored data
 * changed since planning.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WebRaporMotoru.Web;

internal static class ReportComponentPackages
{
    /// <summary>
    /// Returns null when the reports reference no components and no styles; otherwise the captured
    /// library has already passed Validate against the same reports.
    /// </summary>
    public static async Task<PackageComponentLibrary?> CaptureAsync(ReportDefinition[] reports,
        ReportComponentLibrary library, ReportStyleLibrary styles, CancellationToken ct)
    {
        var components = new List<PackageComponentHistory>();
        // Grouping by ComponentId captures each component once, even when several reports or
        // several versions of it are referenced, and the full version history is copied rather
        // than only the referenced versions.
        var dependencyGroups = reports
            .SelectMany(report => report.Components)
            .GroupBy(item => item.ComponentId);
        foreach (var dependency in dependencyGroups)
        {
            var entry = await library.ReadAsync(dependency.Key, ct);
            // A null result from the library read stops the capture with an exception, so a
            // package never references a component whose history is absent.
            var active = entry?.Entry.ActiveVersion ?? throw new InvalidDataException("Bağlı bileşenin kitaplık geçmişi bulunamadı.");
            components.Add(new(dependency.Key, entry!.Entry.Name, entry.Entry.Category, entry.Entry.Description, active, entry.Versions));
        }
        // Styles come both from the reports and from every captured version of every component,
        // because component packets carry their own style dependencies.
        var dependentStyles = reports.SelectMany(report => report.Styles)
            .Concat(components.SelectMany(item => item.Versions).SelectMany(version => version.Packet.Dependencies.Styles))
            .GroupBy(style => style.Id);
        var history = new List<ReportStyleVersion>();
        foreach (var group in dependentStyles)
        {
            var existing = await styles.ListAsync(group.Key, ct);
            // Stored versions are merged with referenced ones per style id, so the package also
            // carries library versions that no report uses; both sources must agree on each
            // version number.
            var duplicate = existing.Concat(group).GroupBy(style => style.Version);
            foreach (var versions in duplicate)
            {
                // If the library and a report hold different definitions under the same style
                // version, Distinct yields two values and capture fails; identical copies collapse
                // to one.
                if (versions.Distinct().Count() != 1)
                    throw new InvalidDataException($"'{versions.First().Name}' stil sürümü çakışıyor.");
                history.Add(versions.First());
            }
        }
        return components.Count + history.Count == 0 ? null : Validate(new(components.ToArray(), history.ToArray()), reports);
    }

    public static PackageComponentLibrary Validate(PackageComponentLibrary? library, ReportDefinition[] reports)
    {
        // Upper bounds: at most 100 component histories and 500 style versions per package.
        if (library is null || library.Components is null || library.Components.Length > 100
            || library.Styles is null || library.Styles.Length > 500)
        {
            throw new InvalidDataException("Paket bileşen kitaplığı geçersiz.");
        }
        var versions = new Dictionary<(Guid ComponentId, int Version), ComponentVersion>();
        var ids = new HashSet<Guid>();
        foreach (var history in library.Components)
        {
            // Each history needs a non-empty id that is unique in the package, 1 to 100 versions
            // numbered 1 to 100, a note of at most 500 characters, an actor of 1 to 64 characters,
            // and an ActiveVersion that matches one of its version numbers.
            if (history is null || history.Id == Guid.Empty || !ids.Add(history.Id) || history.Versions is null
                || history.Versions.Length is < 1 or > 100 || history.Versions.Any(version => version is null
                || version.Number is < 1 or > 100 || version.Note is null || version.Note.Length > 500
                || version.Actor is null || version.Actor.Length is < 1 or > 64)
                || history.Versions.All(version => version.Number != history.ActiveVersion))
            {
                throw new InvalidDataException("Paket bileşen sürüm geçmişi geçersiz.");
            }
            foreach (var version in history.Versions)
            {
                ReportComponentLibrary.Validate(new(history.Name, history.Category, history.Description, version.Packet));
                // The digest is recomputed from the packet, so any edit to a packet without a new
                // digest is rejected, as is a repeated (id, number) pair.
                if (version.Digest != ReportComponentLibrary.Digest(version.Packet)
                    || !versions.TryAdd((history.Id, version.Number), version))
                {
                    throw new InvalidDataException("Paket bileşen sürümü tekrarlanıyor veya içerik özeti uyuşmuyor.");
                }
            }
        }
        var styles = new Dictionary<(Guid Id, int Version), ReportStyleVersion>();
        foreach (var style in library.Styles)
        {
            ReportStyles.Validate(style);
            if (!styles.TryAdd((style.Id, style.Version), style))
                throw new InvalidDataException("Pakette stil sürümü tekrarlanıyor.");
        }
        // Component versions contribute their style dependencies here too, so a style needed only
        // inside a component must also be packaged.
        var referencedComponents = reports.SelectMany(report => report.Components);
        var referencedStyles = reports.SelectMany(report => report.Styles)
            .Concat(versions.Values.SelectMany(item => item.Packet.Dependencies.Styles));
        // A missing component version yields a null digest and fails the comparison; styles must
        // match the packaged version by record equality, not just by id and number.
        if (referencedComponents.Any(item => versions.GetValueOrDefault((item.ComponentId, item.Version))?.Digest != item.Digest)
            || referencedStyles.Any(item => styles.GetValueOrDefault((item.Id, item.Version)) != item))
        {
            throw new InvalidDataException("Pakette rapora bağlı bileşen veya stil sürümü bulunamadı.");
        }
        return library;
    }

    /// <summary>
    /// With showConflicts false, the first conflicting component or style throws ComponentConflict;
    /// when it is true, conflicts are only flagged in the returned moves.
    /// </summary>
    public static async Task<(ComponentPackagePlan Plan, ReportDefinition[] Reports)> PlanAsync(
        PackageComponentLibrary catalog, ReportDefinition[] reports, ComponentPackageChoice? choices,
        string hash, ReportComponentLibrary library, CancellationToken ct, bool showConflicts = false)
    {
        // A null choice means nothing is forked and every item keeps its package id.
        var selectedComponents = (choices?.CopyComponents ?? []).ToHashSet();
        var selectedStyles = (choices?.CopyStyles ?? []).ToHashSet();
        if (selectedComponents.Except(catalog.Components.Select(item => item.Id)).Any()
            || selectedStyles.Except(catalog.Styles.Select(item => item.Id)).Any())
        {
            throw new InvalidDataException("Pakette bulunmayan bir kitaplık öğesi seçildi.");
        }
        // Forked ids depend only on hash, kind and original id, so planning the same package twice
        // yields the same target ids.
        var styleIds = selectedStyles.ToDictionary(id => id, id => Fork(hash, "style", id));
        var componentIds = selectedComponents.ToDictionary(id => id, id => Fork(hash, "component", id));
        // Every packet is rewritten even when nothing is forked; the digest is then recomputed
        // because changing style ids changes the packet content.
        var componentCatalog = catalog.Components.Select(item => item with
        {
            Id = componentIds.GetValueOrDefault(item.Id, item.Id),
            Versions = item.Versions.Select(version =>
            {
                var packet = version.Packet with { Objects = version.Packet.Objects.Select(obj => MapStyle(obj, styleIds)).ToArray(),
                    Dependencies = version.Packet.Dependencies with { Styles = version.Packet.Dependencies.Styles.Select(style => style with { Id = styleIds.GetValueOrDefault(style.Id, style.Id) }).ToArray(),
                    Pages = version.Packet.Dependencies.Pages.Select(page => MapPages(page, styleIds)).ToArray() }
                };
                return version with { Packet = packet, Digest = ReportComponentLibrary.Digest(packet) };
            }).ToArray()
        }).ToArray();
        var styleCatalog = catalog.Styles.Select(style => style with { Id = styleIds.GetValueOrDefault(style.Id, style.Id) }).ToArray();

        var moves = new List<ComponentPackageMove>();
        // All reads share one deferred transaction that is never committed, so planning leaves the
        // database unchanged.
        await using var db = await library.OpenAsync(ct);
        await using (var tx = db.BeginTransaction(deferred: true))
        {
            var existingPackages = catalog.Components.Zip(componentCatalog);
            foreach (var (imported, target) in existingPackages)
            {
                // Zip pairs each package component with its remapped copy by position, keeping the
                // original id for the move record.
                var existingComponent = await ReportComponentLibrary.ReadAsync(db, tx, target.Id, ct);
                var existing = existingComponent?.Versions.ToDictionary(item => item.Number) ?? [];
                // A version number already stored with a different digest is a conflict; stored
                // numbers that match are counted as unchanged, and absent ones as added.
                var conflicts = target.Versions.Any(version => existing.TryGetValue(version.Number, out var current) && current.Digest != version.Digest);
                var added = target.Versions.Count(version => !existing.ContainsKey(version.Number));
                if (conflicts && !showConflicts)
                    throw new ComponentConflict($"'{target.Name}' bileşeni çakışıyor. Ayrı kitaplık öğesi oluşturun.");
                moves.Add(new("component", imported.Id, target.Id, target.Name, added, target.Versions.Length - added, conflicts));
            }
            var importedStyles = catalog.Styles.GroupBy(style => style.Id);
            foreach (var group in importedStyles)
            {
                var target = styleIds.GetValueOrDefault(group.Key, group.Key);
                // The remapped catalog entries are looked up by target id, so a forked style is
                // compared with the database under its new id.
                var existing = styleCatalog.Where(style => style.Id == target);
                var conflictCount = 0;
                var conflicts = false;
                foreach (var style in existing)
                {
                    var current = await StyleAsync(db, tx, style, ct);
                    // conflictCount grows for each version not yet in the database; a stored
                    // version with a different definition sets conflicts instead.
                    if (current is null) conflictCount++;
                    else if (current != style) conflicts = true;
                }
                if (conflicts && !showConflicts)
                    throw new ComponentConflict($"'{group.First().Name}' stili çakışıyor. Ayrı kitaplık öğesi oluşturun.");
                moves.Add(new("style", group.Key, target, group.First().Name, conflictCount, group.Count() - conflictCount, conflicts));
            }
            // Keyed by the remapped component id, so a report reference to a forked component
            // finds the rewritten version and its new digest.
            var byVersion = componentCatalog.SelectMany(item => item.Versions.Select(version => (Component: item, Version: version)))
                .ToDictionary(item => (item.Component.Id, item.Version.Number), item => item.Version);
            var mappedReports = reports.Select(report => report with
            {
                Styles = report.Styles.Select(style => style with { Id = styleIds.GetValueOrDefault(style.Id, style.Id) }).ToArray(),
                Components = report.Components.Select(item =>
                {
                    var componentId = componentIds.GetValueOrDefault(item.ComponentId, item.ComponentId);
                    // The indexer throws when a report references a version missing from the
                    // catalog.
                    return item with { ComponentId = componentId, Digest = byVersion[(componentId, item.Version)].Digest };
                }).ToArray(),
                Page = MapPages(report.Page, styleIds),
                AdditionalPages = report.AdditionalPages.Select(page => MapPages(page, styleIds)).ToArray(),
                SubreportPages = report.SubreportPages.Select(page => MapPages(page, styleIds)).ToArray()
            }).ToArray();
            var planned = new PackageComponentLibrary(componentCatalog, styleCatalog);
            // The rewritten library is validated against the rewritten reports, so a missed id
            // mapping surfaces here rather than at apply time.
            Validate(planned, mappedReports);
            return (new ComponentPackagePlan(planned, moves.ToArray()), mappedReports);
        }
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and does not commit; a ComponentConflict
    /// leaves the rollback to the caller.
    /// </summary>
    internal static async Task ApplyAsync(SqliteConnection db, SqliteTransaction tx,
        ComponentPackagePlan plan, CancellationToken cancellation)
    {
        foreach (var imported in plan.Library.Components)
        {
            var existing = await ReportComponentLibrary.ReadAsync(db, tx, imported.Id, cancellation);
            // For an existing component row only latest_version changes, and it never decreases;
            // name, category, description and active version keep their stored values.
            using var header = ReportComponentLibrary.Command(db, tx,
                "INSERT INTO report_components(id,name,category,description,active_version,latest_version)\nVALUES($id,$name,$category,$description,$active,$latest)\nON CONFLICT(id) DO UPDATE SET latest_version=MAX(latest_version,excluded.latest_version)",
                ("$id", imported.Id.ToString("D")), ("$name", imported.Name), ("$category", imported.Category),
                ("$description", imported.Description), ("$active", imported.ActiveVersion),
                ("$latest", imported.Versions.Max(version => version.Number)));
            await header.ExecuteNonQueryAsync(cancellation);
            foreach (var version in imported.Versions)
            {
                // Versions already stored with the same digest are skipped, which makes applying
                // the same plan again a no-op for them.
                var current = existing?.Versions.SingleOrDefault(previous => previous.Number == version.Number);
                if (current is null)
                    await ReportComponentLibrary.InsertVersionAsync(db, tx, imported.Id, version, cancellation);
                else if (current.Digest != version.Digest)
                    throw new ComponentConflict("Bileşen kitaplığı önizlemeden sonra değişti.");
            }
        }
        // Styles follow the same rule as components: insert missing versions, accept identical
        // ones and throw on a differing definition.
        foreach (var style in plan.Library.Styles)
        {
            var current = await StyleAsync(db, tx, style, cancellation);
            if (current is null)
            {
                using var insert = ReportComponentLibrary.Command(db, tx,
                    "INSERT INTO report_style_versions(id,version,definition) VALUES($id,$version,$definition)",
                    ("$id", style.Id.ToString("D")), ("$version", style.Version), ("$definition", JsonSerializer.Serialize(style, ReportComponentLibrary.Json)));
                await insert.ExecuteNonQueryAsync(cancellation);
            }
            else if (current != style) throw new ComponentConflict("Stil kitaplığı önizlemeden sonra değişti.");
        }
    }

    private static async Task<ReportStyleVersion?> StyleAsync(SqliteConnection db, SqliteTransaction tx, ReportStyleVersion style, CancellationToken ct)
    {
        using var command = ReportComponentLibrary.Command(db, tx,
            "SELECT definition FROM report_style_versions WHERE id=$id AND version=$version",
            ("$id", style.Id.ToString("D")), ("$version", style.Version));
        // No matching row gives a null scalar, which returns null and means the style version is
        // not stored.
        var json = (await command.ExecuteScalarAsync(ct)) as string;
        return json is null ? null : JsonSerializer.Deserialize<ReportStyleVersion>(json, ReportComponentLibrary.Json);
    }

    /// <summary>
    /// MapPages and MapBands only walk the page structure down to objects; MapStyle does the id
    /// substitution.
    /// </summary>
    private static ReportPage MapPages(ReportPage page, Dictionary<Guid, Guid> ids) => page with { Bands = page.Bands.Select(band => MapBands(band, ids)).ToArray() };
    private static ReportBand MapBands(ReportBand band, Dictionary<Guid, Guid> ids) => band with { Objects = band.Objects.Select(obj => MapStyle(obj, ids)).ToArray() };
    private static ReportObject MapStyle(ReportObject item, Dictionary<Guid, Guid> ids)
    {
        // Ids absent from the map stay unchanged, and a null StyleId stays null.
        item = item with { StyleId = item.StyleId is { } value ? ids.GetValueOrDefault(value, value) : null };
        // Only table objects with a grid have nested cell styles; other objects need just the
        // top-level StyleId.
        if (item is not ReportTableObject { Grid: { } grid }) return item;
        return (ReportTableObject)item with { Grid = grid with
        {
            Header = grid.Header.Select(row => MapRow(row, ids)).ToArray(), Footer = grid.Footer.Select(row => MapRow(row, ids)).ToArray(), Detail = MapRow(grid.Detail, ids)
        } };
    }
    /// <summary>
    /// Remaps the cell style and each conditional rule style; a null Rules list stays null.
    /// </summary>
    private static ReportGridRow MapRow(ReportGridRow row, Dictionary<Guid, Guid> ids) => row with { Cells = row.Cells.Select(cell =>
         {
             var copy = cell with { StyleId = cell.StyleId is { } value ? ids.GetValueOrDefault(value, value) : null,
             Rules = cell.Rules?.Select(rule => rule with { StyleId = rule.StyleId is { } value ? ids.GetValueOrDefault(value, value) : null }).ToArray() };
             return copy;
         }).ToArray() };
    private static Guid Fork(string hash, string kind, Guid id)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{hash}:{kind}:{id:D}"));
        // The 32-byte SHA-256 value is truncated to its first 16 bytes to form the Guid; the kind
        // prefix keeps a style and a component with the same original id from forking to the same
        // new id.
        return new(bytes.AsSpan(0, 16));
    }
}
