/*
 * Checks, and maps onto a target catalog, the shared datasets and field dictionaries that a report
 * package carries. PinnedQueries picks out library queries reached only through shared datasets.
 * Validate rejects a library that is malformed or that disagrees with the package's reports and
 * query dependencies. Plan then matches each package dictionary and dataset version to an equal
 * catalog version or a fresh one. Together these produce version moves, new definitions and
 * per-source field snapshots. MapColumn and FieldError are shared between the checking and
 * planning passes.
 */
using System.IO;

namespace WebRaporMotoru.Web;

internal static class ReportPackageDatasets
{
    /// <summary>
    /// Upper bound on both the dictionary count and the dataset count that Validate accepts in one
    /// library.
    /// </summary>
    internal const int MaxVersions = 512;

    /// <summary>
    /// Starts from every query behind a library dataset and removes those that a report also uses
    /// directly, so the result holds only queries reached through shared datasets; a package
    /// without a library yields an empty set.
    /// </summary>
    internal static HashSet<Guid> PinnedQueries(ReportPackage package)
    {
        var queries = package.Library?.Datasets.Select(dataset => dataset.QueryId).ToHashSet()
            ?? [];
        foreach (var report in package.Reports)
        {
            // Sources bound to a shared dataset are skipped here, because their query is exactly
            // the one being kept.
            queries.ExceptWith(report.DataSources
                .Where(source => source.SharedDataset == null)
                .Select(source => source.SavedQueryId));
            // Parameter lookups without a saved query give null, which OfType drops before the set
            // difference.
            queries.ExceptWith(report.Parameters
                .Select(parameter => parameter.Lookup?.SavedQueryId)
                .OfType<Guid>());
        }
        return queries;
    }

    /// <summary>
    /// Returns the same library when every check passes; any failure throws InvalidDataException
    /// with a user-facing message.
    /// </summary>
    internal static PackageDatasetLibrary Validate(
        PackageDatasetLibrary library,
        ReportDefinition[] reports,
        PackageQuery[] dependencies)
    {
        // The || chain short-circuits, so null or out-of-range entries are rejected before the
        // Distinct checks below read Version or Id from them.
        if (library.Dictionaries is not { Length: >= 1 and var dictionaryCount }
            || dictionaryCount > MaxVersions
            || library.Datasets is not { Length: >= 1 and var datasetCount }
            || datasetCount > MaxVersions
            || library.Dictionaries.Any(item => item is null || item.Version < 1
                || !SharedDatasetEndpoints.ValidFields(item.Fields))
            || library.Datasets.Any(item => item is null || item.Id == Guid.Empty
                || item.Version < 1 || item.DictionaryVersion < 1
                || !SharedDatasetEndpoints.ValidLabel(item.Name)
                || item.Columns is not { Count: >= 1 and <= 100 }
                || item.Columns.Any(mapping => !SharedDatasetEndpoints.ValidKey(mapping.Key)
                    || !SharedDatasetEndpoints.ValidLabel(mapping.Value)))
            || library.Dictionaries.Select(item => item.Version).Distinct().Count()
                != library.Dictionaries.Length
            || library.Datasets.Select(item => (item.Id, item.Version)).Distinct().Count()
                != library.Datasets.Length)
        {
            throw new InvalidDataException("Pakette geçersiz veya yinelenen veri seti ya da sözlük sürümü var.");
        }

        // Only sources bound to a shared dataset take part in the binding checks further down.
        var sources = reports.SelectMany(report => report.DataSources)
            .Where(source => source.SharedDataset is not null).ToArray();
        // Set equality makes the check two-way: a library dataset that no report uses fails, and
        // so does a referenced dataset missing from the library.
        if (!sources.Select(source => source.SharedDataset!.Id).ToHashSet()
            .SetEquals(library.Datasets.Select(item => item.Id)))
        {
            throw new InvalidDataException("Paketteki veri setleri rapor bağımlılıklarıyla eşleşmiyor.");
        }

        var dictionaries = library.Dictionaries.ToDictionary(item => item.Version);
        var queries = dependencies.ToDictionary(query => query.Id);
        var datasets = library.Datasets.ToDictionary(item => (item.Id, item.Version));
        foreach (var dataset in library.Datasets)
        {
            // Each dataset version needs its dictionary version in the library and its query among
            // the dependencies with a positive revision.
            if (!dictionaries.TryGetValue(dataset.DictionaryVersion, out var dictionary)
                || !queries.TryGetValue(dataset.QueryId, out var query)
                || query.Revision is not > 0)
            {
                throw new InvalidDataException($"'{dataset.Name}' v{dataset.Version} için sözlük veya sorgu sürümü eksik.");
            }
            foreach (var (key, columnName) in dataset.Columns)
            {
                // A key that is absent from the dictionary, or a column absent from the query,
                // yields null and throws FieldError; types are compared after
                // DesignerDataLoader.ColumnType converts the query column type.
                var field = dictionary.Fields.SingleOrDefault(item => item.Key == key);
                var column = query.Columns.SingleOrDefault(item => item.Name == columnName);
                if (field is null || column is null
                    || DesignerDataLoader.ColumnType(column.Type) != field.Type)
                {
                    throw FieldError(dataset, key, columnName);
                }
            }
        }
        // A source must point at an exact (Id, Version) present in the library, and at the same
        // saved query as that dataset version.
        foreach (var source in sources)
        {
            var binding = source.SharedDataset!;
            if (!datasets.TryGetValue((binding.Id, binding.Version), out var dataset)
                || dataset.QueryId != source.SavedQueryId)
            {
                throw new InvalidDataException($"'{source.Id}' rapor kaynağının veri seti veya sorgu sürümü bulunamadı.");
            }
            foreach (var (column, field) in binding.Fields)
            {
                // The bound field must be mapped by the dataset, and its dictionary type must
                // equal the type of the report column it feeds.
                if (!dataset.Columns.ContainsKey(field)
                    || dictionaries[dataset.DictionaryVersion].Fields
                        .Single(entry => entry.Key == field).Type
                        != source.Columns.Single(entry => entry.Name == column).Type)
                {
                    throw FieldError(dataset, field, column);
                }
            }
        }
        return library;
    }

    /// <summary>
    /// Relies on keys that Validate checks (dictionary versions, field keys) and on targetQueries
    /// and choices holding every dataset's QueryId; a missing entry throws KeyNotFoundException.
    /// </summary>
    internal static PackageDatasetPlan Plan(
        PackageDatasetLibrary library,
        DatasetCatalog catalog,
        Guid? fileRevision,
        IReadOnlyDictionary<Guid, PackageQuery> sourceQueries,
        IReadOnlyDictionary<Guid, SavedQuery> targetQueries,
        IReadOnlyDictionary<Guid, PackageQueryChoice> choices)
    {
        var dictionaries = catalog.Dictionaries.ToDictionary(item => item.Version, item => item.Definition);
        // New dictionary versions continue after the highest catalog version, or start at 1 when
        // the catalog has none.
        var current = dictionaries.Count == 0 ? 0 : dictionaries.Keys.Max();
        var addedDictionaries = new List<PackageDictionaryVersion>();
        var moves = new List<PackageDictionaryMove>();
        var used = new HashSet<int>();
        // Ascending order keeps the mapping deterministic: for example, with catalog versions 1
        // and 2, a package v1 equal to catalog v2 moves to 2, and an unmatched package v2 becomes
        // new version 3.
        foreach (var dictionary in library.Dictionaries.OrderBy(item => item.Version))
        {
            var fields = dictionary.Fields.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray();
            // Both sides are compared after an ordinal sort by key, so field order does not
            // matter, and the lowest unused matching version wins; 0 means no match.
            var matched = dictionaries.Where(item => !used.Contains(item.Key)
                && fields.SequenceEqual(item.Value.OrderBy(field => field.Key, StringComparer.Ordinal)))
                .Select(item => item.Key).DefaultIfEmpty(0).Min();
            if (matched > 0)
            {
                moves.Add(new(dictionary.Version, matched, false));
                // Each catalog version is claimed by at most one package dictionary.
                used.Add(matched);
                continue;
            }
            // Adding a version to dictionaries lets the dataset pass find its fields, and marking
            // it used keeps later package dictionaries from matching it.
            var version = checked(++current);
            dictionaries.Add(version, fields);
            used.Add(version);
            moves.Add(new(dictionary.Version, version, true));
            addedDictionaries.Add(new(version, fields));
        }

        var addedDatasets = new List<PackageResolvedDataset>();
        foreach (var group in library.Datasets.GroupBy(item => item.Id).OrderBy(item => item.Key))
        {
            // Reuse is tracked per dataset id, because dataset versions number separately for each
            // id.
            used.Clear();
            var existing = catalog.Datasets.Where(item => item.Definition.Id == group.Key)
                .ToDictionary(item => item.Version, item => item.Definition);
            var maximum = existing.Count == 0 ? 0 : existing.Keys.Max();
            foreach (var source in group.OrderBy(item => item.Version))
            {
                // targetQueries and choices are keyed by the package query id, which links each
                // package query to its chosen target query.
                var query = targetQueries[source.QueryId];
                var dictionaryVersion = moves.Single(item => item.SourceVersion == source.DictionaryVersion)
                    .TargetVersion;
                var fields = dictionaries[dictionaryVersion].ToDictionary(item => item.Key, StringComparer.Ordinal);
                var columns = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (key, generic) in source.Columns.OrderBy(item => item.Key, StringComparer.Ordinal))
                {
                    try
                    {
                        columns.Add(key, MapColumn(sourceQueries[source.QueryId], query, choices[source.QueryId], generic));
                    }
                    catch (InvalidDataException)
                    {
                        // The error reports the renamed target column when the choice supplies
                        // one, instead of the package column name.
                        throw FieldError(source, key, choices[source.QueryId].Columns?.GetValueOrDefault(generic) ?? generic);
                    }
                }
                var target = new SharedDatasetDefinition(
                    source.Id, source.Name, query.Id, query.Revision, dictionaryVersion, columns);
                // The lowest unused existing version with an equal definition is reused, and
                // otherwise the next version after the current maximum is allocated.
                var matched = existing.Where(item => !used.Contains(item.Key)
                    && SameDefinition(item.Value, target)).Select(item => item.Key).DefaultIfEmpty(0).Min();
                var reused = matched != 0;
                var version = reused ? matched : checked(++maximum);
                if (!reused)
                {
                    // A new definition joins existing so that later versions in the same group are
                    // numbered after it.
                    existing.Add(version, target);
                }
                used.Add(version);
                // The snapshot pairs each dictionary field with the target column it now reads
                // from.
                var snapshot = columns.Select(mapping => new SharedDatasetField(
                    fields[mapping.Key], mapping.Value)).ToArray();
                addedDatasets.Add(new(
                    new(source.Id, source.Name, source.Version, version,
                        dictionaryVersion, query.Id, query.Revision, !reused),
                    target,
                    new(source.Id, version, dictionaryVersion, snapshot)));
            }
        }
        // The catalog stamp and file revision travel with the plan along with the moves, new
        // dictionaries and resolved datasets.
        return new(catalog.Stamp, fileRevision, [.. moves], [.. addedDictionaries], [.. addedDatasets]);
    }

    /// <summary>
    /// Resolves a package column to a target query column, using the choice's rename if there is
    /// one; for example, "Tutar" renamed to "Amount" is looked up as "Amount" in the target query.
    /// Both columns must exist and convert to the same ColumnType, otherwise it throws.
    /// </summary>
    internal static string MapColumn(
        PackageQuery source,
        SavedQuery target,
        PackageQueryChoice choice,
        string column)
    {
        var name = choice.Columns?.GetValueOrDefault(column) ?? column;
        var sourceColumn = source.Columns.SingleOrDefault(item => item.Name == column);
        var targetColumn = target.Columns.SingleOrDefault(item => item.Name == name);
        if (sourceColumn is null || targetColumn is null
            || DesignerDataLoader.ColumnType(sourceColumn.Type)
                != DesignerDataLoader.ColumnType(targetColumn.Type))
        {
            throw new InvalidDataException($"'{source.Name}' için '{column}' alanının '{name}' hedef kolonu eksik veya türü farklı.");
        }
        return targetColumn.Name;
    }

    /// <summary>
    /// Compares everything but Id, since callers only compare within one dataset id; columns match
    /// when their counts are equal and each key maps to the same column name.
    /// </summary>
    private static bool SameDefinition(
        SharedDatasetDefinition left,
        SharedDatasetDefinition right)
        => left.Name == right.Name
            && left.QueryId == right.QueryId
            && left.QueryVersion == right.QueryVersion
            && left.DictionaryVersion == right.DictionaryVersion
            && left.Columns.Count == right.Columns.Count
            && left.Columns.All(column => right.Columns.GetValueOrDefault(column.Key) == column.Value);

    /// <summary>
    /// Builds the shared message naming the package dataset, its version, the field key and the
    /// column.
    /// </summary>
    private static InvalidDataException FieldError(
        PackageDatasetVersion dataset,
        string key,
        string column)
        => new($"'{dataset.Name}' v{dataset.Version} veri setindeki '{key}' alanı için '{column}' kolonu eksik veya türü farklı.");
}
