using System.Text.Json;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Kesin Office çıktısının onay veya ikili denetimle sınanmış çalıştırmasını ortak kimlikle taşıyan denetim kaydı.</summary>
internal sealed record OfficeRun(string Actor, string Operation, string Report, string Format, int? Version, DateTimeOffset StartedAt, long DurationMs, int Status);
