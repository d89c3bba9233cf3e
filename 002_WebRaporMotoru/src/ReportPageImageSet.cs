/*
 * Holds the rendered page images of one report and names each page file; Archive packs all pages
 * into one in-memory ZIP in page order.
 */
using System.Globalization;
using System.IO.Compression;

namespace WebRaporMotoru;

// Sayfa görüntülerinin PNG mi SVG mi olacağını ve tek bir ZIP arşivinde toplanıp toplanmayacağını belirtir.
public sealed record ReportPageImageTarget(bool Png, bool Archive);

public sealed record ReportPageImageSet(PreparedReport Prepared, byte[][] Pages, string Extension)
{
    public const string ArchiveContentType = "application/zip";

    public string ContentType => Extension == ".svg" ? "image/svg+xml" : "image/png";

    /// <summary>
    /// Page numbers are one-based and padded to three digits, so index 0 with .png gives
    /// sayfa-001.png.
    /// </summary>
    public string PageName(int index) => string.Create(CultureInfo.InvariantCulture, $"sayfa-{index + 1:000}{Extension}");

    public byte[] Archive()
    {
        using var stream = new MemoryStream();
        // The stream is left open and the archive is disposed before ToArray, so the finished ZIP
        // is in the returned bytes.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            for (var index = 0; index < Pages.Length; index++)
            {
                using var entry = archive.CreateEntry(PageName(index), CompressionLevel.Optimal).Open();
                entry.Write(Pages[index]);
            }
        }
        return stream.ToArray();
    }
}
