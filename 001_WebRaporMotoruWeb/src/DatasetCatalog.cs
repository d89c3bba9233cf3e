/*
 * Package records for versioned field dictionaries and datasets, plus a catalog whose stamp is
 * derived from its serialized contents.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru.Web;
internal sealed record PackageDictionaryVersion(int Version, SharedField[] Fields);
internal sealed record PackageDatasetVersion(Guid Id, int Version, string Name, Guid QueryId, int DictionaryVersion, Dictionary<string, string> Columns);
internal sealed record PackageDatasetLibrary(PackageDictionaryVersion[] Dictionaries, PackageDatasetVersion[] Datasets);
internal sealed record DatasetCatalog(SharedRevision<SharedField[]>[] Dictionaries, SharedRevision<SharedDatasetDefinition>[] Datasets)
{
    /// <summary>
    /// Reordering or editing either array changes the JSON passed to Revision, so the stamp can
    /// move without any semantic change.
    /// </summary>
    internal string Stamp => ReportTemplateStore.Revision(JsonSerializer.Serialize(new { Dictionaries, Datasets }, JsonSerializerOptions.Web));
}
