using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace WebRaporMotoru.Tests;

public class ReportWordTests
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    [Fact]
    public async Task RenderAsync_WritesTitleRowsGroupTotalsImageAndBarcode()
    {
        // The gallery's expense summary has a title, a data header, category groups with a total
        // footer and a grand total; an image and a barcode are added to its title band.
        var template = ReportTemplateGallery.Get("gider-ozeti");
        var bands = template.Definition.Page.Bands;
        var title = bands[0];
        var report = template.Definition with
        {
            Resources = [new ReportResource("logo", "image/png", Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="))],
            Page = template.Definition.Page with
            {
                Bands = [title with
                {
                    MinHeight = 40,
                    Objects = [.. title.Objects,
                        new ReportImageObject { Id = "logoImage", X = 0, Y = 22, Width = 12, Height = 12, ResourceId = "logo" },
                        new ReportCodeObject { Id = "documentCode", X = 20, Y = 22, Width = 50, Height = 12, CodeType = ReportCodeType.Code128,
                            Value = new ReportValueBinding { Kind = ReportValueKind.Literal, Text = "GIDER-2026-11" } }]
                }, .. bands.Skip(1)]
            }
        };
        // 24 rows, 8 per category, amounts 100 × row number: the category totals are 3600, 10000
        // and 16400, the grand total 30000.
        string[] categories = ["Kira ve aidat", "Ofis giderleri", "Seyahat"];
        var rows = Enumerable.Range(1, 24).Select(i => new[]
        {
            categories[(i - 1) / 8], $"2026-11-{i:00}", $"Kalem {i:00}", "Tedarikçi", $"{i * 100}.00"
        }).ToArray();
        var data = new ReportDataContext(report,
            new Dictionary<string, ReportDataSet> { ["giderler"] = template.Data["giderler"] with { Rows = rows } },
            template.Parameters);

        var docx = await ReportWord.RenderAsync(report, data);

        using var archive = new ZipArchive(new MemoryStream(docx));
        XDocument document;
        using (var stream = archive.GetEntry("word/document.xml")!.Open()) document = XDocument.Load(stream);
        var paragraphs = document.Descendants(W + "p")
            .Select(paragraph => string.Concat(paragraph.Descendants(W + "t").Select(text => text.Value)))
            .Where(text => text.Length > 0).ToList();
        int Line(string text) => paragraphs.FindIndex(paragraph => paragraph.Contains(text));

        Assert.True(Line("Gider Özeti") >= 0);
        var order = Enumerable.Range(1, 24).Select(i => Line($"Kalem {i:00}")).ToArray();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.Order(), order);
        // Each category total stands after its last row and before the next category's first.
        Assert.InRange(Line("3.600,00"), order[7] + 1, order[8] - 1);
        Assert.InRange(Line("10.000,00"), order[15] + 1, order[16] - 1);
        Assert.True(Line("16.400,00") > order[23]);
        Assert.True(Line("30.000,00") > Line("16.400,00"));
        // The image and the barcode are pictures in the body with their own media parts.
        var pictures = document.Descendants().Where(element => element.Name.LocalName == "docPr")
            .Select(element => (string)element.Attribute("name")!).ToArray();
        Assert.Contains(pictures, name => name.StartsWith("Resim"));
        Assert.Contains(pictures, name => name.StartsWith("Barkod Code128"));
        Assert.True(archive.Entries.Count(entry => entry.FullName.Contains("media/")) >= 2);
    }
}
