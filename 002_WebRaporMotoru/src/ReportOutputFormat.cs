/*
 * Maps output file extensions to format descriptors. Each descriptor pairs a name and a MIME
 * content type with a flag for whether rendering goes through the browser, plus a delegate that
 * takes the report, the data, an optional output profile id and a cancellation token. ForPath
 * picks the descriptor that matches a path, and RenderAsync calls its delegate. Table adapts
 * synchronous renderers to the same asynchronous delegate.
 */
using System.Runtime.CompilerServices;

namespace WebRaporMotoru;

// Desteklenen hedef biçimleri tek yerde tanımlanır. Bilinmeyen bir uzantıda açık hatayla durulur.
public sealed record ReportOutputFormat(
    string Extension,
    string Name,
    string ContentType,
    bool UsesBrowser,
    Func<ReportDefinition, ReportDataContext, string?, CancellationToken, Task<byte[]>> Render);

public static class ReportOutputFormats
{
    /// <summary>
    /// The lambdas reorder arguments because the renderers take cancellation and profile in
    /// different positions. The PDF entry keeps only the Pdf bytes of its result, and the HTML
    /// entry encodes the returned markup as UTF-8.
    /// </summary>
    private static readonly ReportOutputFormat[] Formats =
    [
        new(".pdf", "PDF", "application/pdf", true, async (report, data, profile, cancellation) => (await ReportPdfRenderer.RenderAsync(report, cancellation, data, profile)).Pdf),
        new(".xlsx", "Excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", false, (report, data, profile, cancellation) => Task.FromResult(ReportExcel.Render(report, data, profile, cancellation))),
        new(".docx", "Word", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", true, (report, data, profile, cancellation) => ReportWord.RenderAsync(report, data, cancellation, profile)),
        Table(".csv", "CSV", "text/csv; charset=utf-8", ReportCsv.Render),
        Table(".json", "JSON", "application/json; charset=utf-8", ReportJson.Render),
        Table(".xml", "XML", "application/xml; charset=utf-8", ReportDataXml.Render),
        Table(".txt", "Metin", "text/plain; charset=utf-8", ReportPlainText.Render),
        Table(".md", "Markdown", "text/markdown; charset=utf-8", ReportMarkdown.Render),
        Table(".rtf", "RTF", "application/rtf", ReportRtf.Render),
        Table(".ods", "ODS", "application/vnd.oasis.opendocument.spreadsheet", ReportOds.Render),
        Table(".odt", "ODT", "application/vnd.oasis.opendocument.text", ReportOdt.Render),
        Table(".dbf", "DBF", "application/x-dbf", ReportDbf.Render),
        Table(".yaml", "YAML", "application/yaml; charset=utf-8", ReportYaml.Render),
        Table(".sql", "SQL (PostgreSQL)", "application/sql; charset=utf-8", ReportSql.Render),
        Table(".sqlserver.sql", "SQL (SQL Server)", "application/vnd.web-rapor-motoru.sqlserver; charset=utf-8", (report, data, profile, cancellation) => ReportSql.Render(report, data, ReportSqlDialect.SqlServer, profile, cancellation)),
        Table(".mysql.sql", "SQL (MySQL)", "application/vnd.web-rapor-motoru.mysql; charset=utf-8", (report, data, profile, cancellation) => ReportSql.Render(report, data, ReportSqlDialect.MySql, profile, cancellation)),
        new(".html", "HTML", "text/html; charset=utf-8", true, async (report, data, profile, cancellation) => System.Text.Encoding.UTF8.GetBytes(await ReportPdfRenderer.RenderHtmlAsync(report, data, cancellation, profile))),
        new(".mht", "MHT", "message/rfc822", true, (report, data, profile, cancellation) => ReportMht.RenderAsync(report, data, cancellation, profile)),
        new(".pptx", "PowerPoint", "application/vnd.openxmlformats-officedocument.presentationml.presentation", true, (report, data, profile, cancellation) => ReportPptx.RenderAsync(report, data, cancellation, profile)),
        new(".zpl", "ZPL", "application/octet-stream", true, (report, data, profile, cancellation) => ReportZpl.RenderAsync(report, data, cancellation, profile))
    ];

    public static IReadOnlyList<ReportOutputFormat> All { get; } = Formats;
    /// <summary>
    /// The list also names the page-image extensions, which are not entries of Formats.
    /// </summary>
    public static string Supported => string.Join(", ", Formats.Select(format => format.Extension).Concat(ReportPageImages.Extensions));

    public static ReportOutputFormat ForPath(string path)
    {
        var extension = Path.GetExtension(path);
        // Compound extensions are tried before the plain last extension. For report.mysql.sql,
        // Path.GetExtension gives .sql, but .mysql.sql is longer and matches the end, so MySQL
        // wins over PostgreSQL. Matching ignores case.
        var format = Formats.FirstOrDefault(format => format.Extension.Length > extension.Length && path.EndsWith(format.Extension, StringComparison.OrdinalIgnoreCase))
                  ?? Formats.FirstOrDefault(format => string.Equals(format.Extension, extension, StringComparison.OrdinalIgnoreCase));
        // A path with no extension and a path with an unknown extension both throw
        // InvalidDataException, and both messages list the supported extensions.
        return format ?? throw new InvalidDataException(extension.Length == 0
            ? $"Çıktı dosyasının uzantısı yok. Desteklenen uzantılar: {Supported}."
            : $"'{extension}' çıktı uzantısı desteklenmiyor. Desteklenen uzantılar: {Supported}.");
    }

    // Biçim dosya uzantısından seçilir; çıktı profili isteğe bağlıdır.
    public static Task<byte[]> RenderAsync(ReportDefinition report, ReportDataContext data, string path, string? outputProfileId = null, CancellationToken cancellation = default)
        => ForPath(path).Render(report, data, outputProfileId, cancellation);

    // Eşzamanlı tablo biçimleri tarayıcı kullanmadan tamamlanmış bir görev olarak sarılır.
    private static ReportOutputFormat Table(string extension, string name, string contentType, Func<ReportDefinition, ReportDataContext, string?, CancellationToken, byte[]> render)
        => new(extension, name, contentType, false, (report, data, profile, cancellation) => Task.FromResult(render(report, data, profile, cancellation)));
}
