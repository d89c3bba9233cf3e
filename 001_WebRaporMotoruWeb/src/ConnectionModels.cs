using WebRaporMotoru;

namespace WebRaporMotoru.Web;

/// <summary>Ayarlarda düzenlenen veritabanı bağlantı kaydı.</summary>
internal sealed record ConnectionSummary(Guid Id, string Name, string Server, string Database,
    string Authentication, string Provider = "sqlserver",
    string[]? PostgreSqlSchemas = null); // PG: çalışma anı varsayılan şeması

/// <summary>Rapor/diyagram çalıştırma kaynağı: sağlayıcı ve bağlantı dizesi.
/// Dosya tabanlı sağlayıcılar için dosya sürümü ve FileData taşınır.</summary>
internal sealed record SourceConnection(string Provider, string ConnectionString,
    Guid? FileRevision = null, FileData? File = null,
    string[]? PostgreSqlSchemas = null); // PG: çalışma anı varsayılan şeması
