namespace WebRaporMotoru;

/// <summary>
/// Rapora gömülü ikili kaynak (ör. resim): kimliği, medya tipi ve verisi.
/// </summary>
public sealed record ReportResource(string Id, string MediaType, byte[] Data);
