using System.Text.Json;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Denetim akışında çalıştırmayı atanmış kimliğiyle taşıyan, çalıştırma zamanındaki kaydın okuma biçimi.</summary>
internal sealed record OfficeRunEntry(long Id, string Actor, string Operation, string Report, string Format, int? Version, string StartedAt, long DurationMs, int Status);
