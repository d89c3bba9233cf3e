/*
 * Holds the fixed catalogue of report export formats and looks them up by code or by HTTP Accept
 * value. Each entry pairs a code, a display label, a MIME content type and a file suffix with at
 * most one way of producing output: a table renderer delegate, an archive PDF policy, or a
 * page-image flag. Entries with none of these are matched only by code or content type here.
 * Lookups scan one shared array in declaration order, so that order decides which entry wins.
 */
using System.Text.Json;
using System.Xml;
using System.Linq;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace WebRaporMotoru.Web;

/// <summary>
/// Table, when set, takes the report, its data context, a profile string and a cancellation token,
/// and returns the finished file bytes.
/// </summary>
internal sealed record ReportExportFormat(string Code, string Label, string ContentType, string Extension, ReportArchivePdfPolicy? Archive = null, Func<ReportDefinition, ReportDataContext, string, CancellationToken, byte[]>? Table = null, bool PageImages = false)
{
    internal static readonly ReportExportFormat Pdf = new("pdf", "PDF", "application/pdf", ".pdf");
    internal static readonly ReportExportFormat Excel = new("excel", "Excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx");
    internal static readonly ReportExportFormat Csv = new("csv", "CSV", "text/csv; charset=utf-8", ".csv", Table: ReportCsv.Render);
    internal static readonly ReportExportFormat Json = new("json", "JSON", "application/json; charset=utf-8", ".json", Table: ReportJson.Render);
    internal static readonly ReportExportFormat Xml = new("xml", "XML", "application/xml; charset=utf-8", ".xml", Table: ReportDataXml.Render);
    internal static readonly ReportExportFormat Text = new("txt", "Metin", "text/plain; charset=utf-8", ".txt", Table: ReportPlainText.Render);
    internal static readonly ReportExportFormat Markdown = new("md", "Markdown", "text/markdown; charset=utf-8", ".md", Table: ReportMarkdown.Render);
    internal static readonly ReportExportFormat Rtf = new("rtf", "RTF", "application/rtf", ".rtf", Table: ReportRtf.Render);
    internal static readonly ReportExportFormat Ods = new("ods", "ODS", "application/vnd.oasis.opendocument.spreadsheet", ".ods", Table: ReportOds.Render);
    internal static readonly ReportExportFormat Odt = new("odt", "ODT", "application/vnd.oasis.opendocument.text", ".odt", Table: ReportOdt.Render);
    internal static readonly ReportExportFormat Dbf = new("dbf", "DBF", "application/x-dbf", ".dbf", Table: ReportDbf.Render);
    internal static readonly ReportExportFormat Yaml = new("yaml", "YAML", "application/yaml; charset=utf-8", ".yaml", Table: ReportYaml.Render);
    internal static readonly ReportExportFormat Sql = new("sql", "SQL (PostgreSQL)", "application/sql; charset=utf-8", ".sql", Table: ReportSql.Render);
    /// <summary>
    /// SQL Server and MySQL reuse the same SQL renderer through lambdas that pass an explicit
    /// dialect. Their double suffixes keep the file names distinct from the plain ".sql" export.
    /// </summary>
    internal static readonly ReportExportFormat SqlServer = new("sqlserver", "SQL (SQL Server)", "application/vnd.web-rapor-motoru.sqlserver; charset=utf-8", ".sqlserver.sql", Table: (report, data, profile, cancellation) => ReportSql.Render(report, data, ReportSqlDialect.SqlServer, profile, cancellation));
    internal static readonly ReportExportFormat MySql = new("mysql", "SQL (MySQL)", "application/vnd.web-rapor-motoru.mysql; charset=utf-8", ".mysql.sql", Table: (report, data, profile, cancellation) => ReportSql.Render(report, data, ReportSqlDialect.MySql, profile, cancellation));
    internal static readonly ReportExportFormat Html = new("html", "HTML", "text/html; charset=utf-8", ".html");
    internal static readonly ReportExportFormat Mht = new("mht", "MHT", "message/rfc822", ".mht");
    internal static readonly ReportExportFormat Pptx = new("pptx", "PowerPoint", "application/vnd.openxmlformats-officedocument.presentationml.presentation", ".pptx");
    internal static readonly ReportExportFormat Word = new("docx", "Word", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".docx");
    internal static readonly ReportExportFormat Zpl = new("zpl", "ZPL", "application/octet-stream", ".zpl");
    /// <summary>
    /// For the archive variants the Extension field holds a hyphenated suffix rather than a bare
    /// extension. All five share "application/pdf", so they are told apart only by code and policy.
    /// </summary>
    internal static readonly ReportExportFormat PdfA = new("pdfa", "PDF/A", "application/pdf", "-arsiv.pdf", ReportArchivePdfPolicy.PdfA2b);
    internal static readonly ReportExportFormat SignedPdfA = new("signed-pdfa", "İmzalı PDF/A", "application/pdf", "-imzali-arsiv.pdf", ReportArchivePdfPolicy.SignedPdfA2b);
    internal static readonly ReportExportFormat TimestampedPdfA = new("timestamped-pdfa", "Zaman damgalı PDF/A", "application/pdf", "-zaman-damgali.pdf", ReportArchivePdfPolicy.TimestampedPdfA2b);
    internal static readonly ReportExportFormat LongTermPdfA = new("long-term-pdfa", "Uzun dönem doğrulanabilir PDF/A", "application/pdf", "-uzun-donem.pdf", ReportArchivePdfPolicy.LongTermPdfA2b);
    internal static readonly ReportExportFormat ArchivalPdfA = new("archival-pdfa", "Yenilenebilir arşiv PDF/A", "application/pdf", "-arsiv-damgali.pdf", ReportArchivePdfPolicy.ArchivalPdfA2b);
    /// <summary>
    /// Svg and Png both report "application/zip", because the page images are packaged in a zip.
    /// </summary>
    internal static readonly ReportExportFormat Svg = new("svg", "SVG sayfaları", "application/zip", "-svg.zip", PageImages: true);
    internal static readonly ReportExportFormat Png = new("png", "PNG sayfaları", "application/zip", "-png.zip", PageImages: true);
    /// <summary>
    /// Every lookup below reads only this array, so a format declared above but left out of it
    /// cannot be found. Pdf must stay ahead of the other "application/pdf" entries, because each
    /// lookup returns the first match.
    /// </summary>
    private static readonly ReportExportFormat[] Formats =
    [
        Pdf, Excel, Csv, Json, Xml, Text, Markdown, Rtf, Ods, Odt, Dbf, Yaml, Sql, SqlServer, MySql, Html, Mht, Pptx, Word, Zpl,
        PdfA, SignedPdfA, TimestampedPdfA, LongTermPdfA, ArchivalPdfA, Svg, Png
    ];
    internal bool IsArchive => Archive is not null;
    /// <summary>
    /// Picks the thirteen entries from Csv through MySql, the ones that carry a renderer delegate.
    /// </summary>
    internal static IEnumerable<ReportExportFormat> Tables => Formats.Where(static format => format.Table is not null);
    internal static IEnumerable<ReportExportFormat> Images => Formats.Where(static format => format.PageImages);

    /// <summary>
    /// The comparison is exact and case-sensitive, so "PDF" or a null code returns null.
    /// </summary>
    internal static ReportExportFormat? Find(string? code)
        => Formats.FirstOrDefault(format => format.Code == code);

    /// <summary>
    /// Only the text before the first semicolon is compared on both sides, ignoring case. For
    /// example, "Text/CSV; q=0.9" reduces to "Text/CSV" and matches Csv. Zpl, Json, the archive
    /// entries and the image entries are skipped, so "application/json" falls back to Pdf. A
    /// comma-separated list such as "text/csv, text/html" matches no single type and also falls
    /// back to Pdf.
    /// </summary>
    internal static ReportExportFormat FromAccept(string accept)
        => Formats.FirstOrDefault(format => format != Zpl && format != Json && !format.IsArchive && !format.PageImages && string.Equals(format.ContentType.Split(';')[0], accept.Split(';')[0].Trim(), StringComparison.OrdinalIgnoreCase)) ?? Pdf;
}
