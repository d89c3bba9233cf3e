namespace WebRaporMotoru.Web;

/// <summary>Bir package öğesinin (rapor/servis/iş kuralı/şablon/View/procedure) rapor-hedef kimliği.</summary>
internal sealed record PackageReportTarget(
    Guid Id,
    string Title,
    string DraftRevision,
    int? ActiveVersion,
    Guid? AcceptanceRevision,
    string Code,
    Guid? ChainAcceptanceRevision = null);
