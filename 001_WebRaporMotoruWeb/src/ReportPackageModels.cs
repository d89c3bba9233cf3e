using System.ComponentModel.DataAnnotations;

namespace WebRaporMotoru.Web;

/// <summary>Rapor planı, veri seti tanımı ve ilgili tema kataloğundan oluşan dışa aktarım paketi.</summary>
/// <param name="Queries">Rapor planın kullandığı veri kaynakları; son şema ile birlikte paketlenir.</param>
internal sealed record ReportPackage(
    ReportDefinition[] Reports, PackageQuery[] Queries,
    ChartThemeLibraryPackage? Themes = null, PackageReportAcceptance?[]? Acceptance = null,
    string? SignedBy = null, PackageDatasetLibrary? Library = null, string? ArchiveHash = null,
    PackageChainAcceptance? ChainAcceptance = null, PackageComponentLibrary? Components = null);

/// <summary>Pakete dahil edilen sorgu tasarımı ve sonuç kolonları.</summary>
internal sealed record PackageQuery(
    Guid Id, string Name, QueryDesign Design, QueryResultColumn[] Columns,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    int? Revision = null);

/// <summary>Paket sürümünü, rapor sayısını ve sorguları taşıyan manifest.</summary>
internal sealed record PackageManifest(int Version, int ReportCount, PackageQuery[] Queries);
