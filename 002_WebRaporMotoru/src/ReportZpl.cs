/*
 * Produces raw ZPL for thermal roll printers by rasterising each label to a one-bit image inside a
 * graphic-field command. Profiles lists the profiles that carry a thermal resolution.
 * ValidateProfile checks a profile without data, and RenderAsync resolves the profile and
 * template, lays out bands for the single label page and writes one ^XA…^XZ format per prepared
 * label. Both use Dots and ReportLabelRaster.Pixels, so validation applies the same size formula
 * as rendering.
 */
using System.Text;

namespace WebRaporMotoru;

/// <summary>Termal rulo etiketleri için ham Code39/Code128 ZPL çıktısı.</summary>
public static class ReportZpl
{
    public const string ContentType = "application/octet-stream";
    public const string Unsupported = "ZPL için tek etiketli bir rulo sayfasını "
        + "seçen 203 veya 300 dpi termal çıktı profili gerekir.";

    public static string[] Profiles(ReportDefinition report) => report.OutputProfiles
        .Where(profile => profile.ZplDpi is not null).Select(profile => profile.Id).ToArray();

    internal static void ValidateProfile(ReportDefinition report, ReportOutputProfile profile)
    {
        if (profile.ZplDpi is not (203 or 300))
            throw new InvalidDataException($"'{profile.Name}' için termal çözünürlük 203 veya 300 dpi olmalı.");
        // Print order is computed without data here, so only the page layout is checked. It must
        // be exactly one page whose label grid is one column by one row starting at slot 1.
        ReportPage[] physical = ReportSections.PrintOrder(report, null, profile, false).ToArray();
        if (physical is not [{ Labels: { Columns: 1, Rows: 1, FirstSlot: 1 } } layout])
            throw new InvalidDataException(
                $"'{profile.Name}' · {Unsupported}");
        int dots = Dots(profile.ZplDpi!.Value);
        int width = ReportLabelRaster.Pixels(layout.Width, dots);
        int height = ReportLabelRaster.Pixels(layout.Height, dots);
        // Each raster row takes whole bytes (stride = ceil(width/8)), and the total is capped at
        // 99,999 bytes. For example, 800 × 1200 dots gives 100 × 1200 = 120,000, which is
        // rejected. The long cast keeps the product from overflowing.
        if (width < 1 || height < 1 || ((width + 7) / 8) * (long)height > 99_999)
            throw new InvalidDataException($"'{profile.Name}' termal etiket ölçüleri ZPL grafik alanına sığmıyor.");
    }

    public static async Task<byte[]> RenderAsync(ReportDefinition report, ReportDataContext data,
        CancellationToken cancellation = default, string? profileId = null)
    {
        ReportXml.Validate(report);
        ReportOutputProfile? profile = ReportOutputProfiles.Resolve(report, profileId);
        // A missing profile and a profile without a thermal resolution are both rejected with the
        // same message.
        int dpi = profile?.ZplDpi ?? throw new InvalidDataException(Unsupported);
        report = ReportTemplateInheritance.Resolve(report);

        return await ReportPdfRenderer.WithMeasurementAsync(report, cancellation, async measurement =>
        {
            ReportPage[] pages = ReportSections.PrintOrder(report, data, profile, true).ToArray();
            // ZPL ham yazıcı komutudur; sayfa başlık, bant ve çok etiket
            // dönüşümü uygulanmaz. Bu nedenle tam olarak tek tam genişlikte
            // etiketi olan .lbl yerleşimleri kabul edilir.
            ReportPage layout = pages.SingleOrDefault()
                ?? throw new InvalidDataException("Rulo etiketi üretilecek kayıt bulunamadı.");
            // Detail visibility is computed only when the report shows totals alone; otherwise the
            // measurer gets null.
            IReadOnlyDictionary<string, bool[]>? visibility = report.VisibleTotalsOnly
                ? data.DetailVisibility(report, pages) : null;
            var measurer = new ReportBandMeasurer(measurement, data, cancellation, visibility);
            List<BandOccurrence> flow = await ReportBandFlow.CreateAsync(report, layout, data, measurer);
            var raster = new ReportLabelRaster(measurement, report, data.Resources(report), cancellation);
            int dots = Dots(dpi);
            int width = ReportLabelRaster.Pixels(layout.Width, dots);
            int height = ReportLabelRaster.Pixels(layout.Height, dots);
            // The header declares stride × height bytes, with rows padded to whole bytes as in
            // ValidateProfile.
            int stride = (width + 7) / 8;
            int length = stride * height;
            using var bytes = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the writer is disposed. Disposing the
            // writer at the end of this block flushes its buffer, so the length check below sees
            // every written byte.
            using (var output = new StreamWriter(bytes, Encoding.ASCII, leaveOpen: true))
                foreach (PreparedLabel label in ReportLabelLayout.Sheets(layout, layout.Labels, flow, 0, cancellation).SelectMany(sheet => sheet))
                {
                    byte[] graphic = await raster.MonochromeAsync(label, layout, dots);
                    // Each label is a separate format: print width and label length in dots, home
                    // and field origin at 0,0, then an ASCII-hex graphic field whose byte counts
                    // match the hex data that follows.
                    output.Write(FormattableString.Invariant($"^XA^PW{width}^LL{height}^LH0,0^FO0,0^GFA,{length},{length},{stride},"));
                    output.Write(Convert.ToHexString(graphic));
                    output.Write("^FS^XZ\n");
                }
            // Empty output means no label was prepared, which is reported like a missing record.
            return bytes.Length == 0 ? throw new InvalidDataException("Rulo etiketi üretilecek kayıt bulunamadı.")
                : bytes.ToArray();
        });
    }

    /// <summary>
    /// Converts the resolution to dots per millimetre: 203 dpi maps to 8, and any other value maps
    /// to 12, which fits 300 dpi.
    /// </summary>
    private static int Dots(int dpi) => dpi == 203 ? 8 : 12;
}
