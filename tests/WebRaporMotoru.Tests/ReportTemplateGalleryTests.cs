/*
 * These tests check every template in the report gallery in two ways: it must survive an XML write
 * and read and still pass validation, and it must render to PDF with its own sample data. Each
 * loop collects failures per template instead of stopping at the first, so one run names every
 * broken template.
 */
using Xunit;

namespace WebRaporMotoru.Tests;

public class ReportTemplateGalleryTests
{
    [Fact]
    public void EveryTemplatePassesValidationAfterXmlRoundTrip()
    {
        var failures = new List<string>();
        // A throw from any step lands in the catch, so one bad template does not hide the ones
        // after it.
        foreach (var info in ReportTemplateGallery.List())
        {
            try
            {
                var template = ReportTemplateGallery.Get(info.Name);
                // Writing and reading back means validation runs on what the XML reader rebuilds,
                // not on the in-memory definition.
                var read = ReportXml.Read(ReportXml.Write(template.Definition));
                ReportXml.Validate(read);
                // Only the title and the band count are compared; deeper differences would pass
                // unless Validate rejects them.
                Assert.Equal(template.Definition.Title, read.Title);
                Assert.Equal(template.Definition.Page.Bands.Length, read.Page.Bands.Length);
            }
            catch (Exception error)
            {
                failures.Add($"{info.Name}: {error.Message}");
            }
        }
        // The assert message lists one line per failing template, as "name: message".
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }

    [Fact]
    public async Task ListsEveryTemplateAndRendersEachToPdfWithItsSampleData()
    {
        var list = ReportTemplateGallery.List();
        // The gallery must hold exactly 35 templates, so adding or removing one means updating
        // this count.
        Assert.Equal(35, list.Count);
        // Names must stay unique even when case is ignored.
        Assert.Equal(list.Count, list.Select(info => info.Name.ToLowerInvariant()).Distinct().Count());
        Assert.Throws<InvalidDataException>(() => ReportTemplateGallery.Get("yok-boyle-sablon"));

        var failures = new List<string>();
        foreach (var info in list)
        {
            try
            {
                // The upper-cased name must still resolve to the same Info, so lookup has to
                // ignore case.
                var template = ReportTemplateGallery.Get(info.Name.ToUpperInvariant());
                Assert.Equal(info, template.Info);
                var result = await ReportPdfRenderer.RenderAsync(template.Definition, default, template.CreateContext());
                Assert.NotEmpty(result.SvgPages);
                // A PDF starts with the five bytes "%PDF-", so this checks the output is a PDF and
                // not just non-empty.
                Assert.Equal("%PDF-"u8.ToArray(), result.Pdf[..5]);
            }
            catch (Exception error)
            {
                failures.Add($"{info.Name}: {error.GetType().Name}: {error.Message}");
            }
        }
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }
}
