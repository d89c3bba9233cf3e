namespace WebRaporMotoru;

/// <summary>
/// Rapordan çıkarılan grup definition'ı.
/// </summary>
public sealed record ReportGroupDefinition(
    string Id,
    string DataSourceId,
    string Column,
    string? ParentId = null);
