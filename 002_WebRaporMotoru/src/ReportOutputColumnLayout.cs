using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

/// <summary>
/// Çıktı şeması: hangi başlık ve DetailBand çıkacak ve hangi sütunlar yazılacak.
/// </summary>
public sealed record ReportOutputColumnLayout(string HeaderBandId, string DetailBandId, ReportOutputColumn[] Columns);
