/*
 * Immutable records describe a package plan that moves dictionary and dataset versions from a
 * source version to a target version, and pair each dataset move with its resolved definition and
 * snapshot.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed record PackageDictionaryMove(int SourceVersion, int TargetVersion, bool Added);

internal sealed record PackageDatasetMove(
    Guid Id,
    string Name,
    int SourceVersion,
    int TargetVersion,
    int TargetDictionaryVersion,
    Guid TargetQueryId,
    int TargetQueryVersion,
    bool Added);

internal sealed record PackageResolvedDataset(
    PackageDatasetMove Move,
    SharedDatasetDefinition Definition,
    SharedDatasetSnapshot Snapshot);

internal sealed record PackageDatasetPlan(
    string CatalogStamp,
    Guid? FileRevision,
    PackageDictionaryMove[] DictionaryMoves,
    PackageDictionaryVersion[] NewDictionaries,
    PackageResolvedDataset[] Datasets)
{
    /// <summary>
    /// Each read builds a new anonymous object holding only the dictionary moves and the dataset
    /// moves, leaving out definitions, snapshots and new dictionaries.
    /// </summary>
    internal object Preview => new
    {
        dictionaryVersions = DictionaryMoves,
        datasetVersions = Datasets.Select(item => item.Move)
    };
}
