/*
 * Builds Word runs and paragraphs for check boxes, drawings, barcode pictures and page watermarks.
 * Check boxes are plain symbol-font text runs, while inline shapes and text watermarks become
 * DrawingML that DrawGraphic wraps in a Drawing run, numbered from the shared _imageId counter.
 * Watermarks are positioned by scaling an anchor by the page size and centring either a picture
 * (via Picture into the header part) or a rotated text box on that point.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using Word2010 = DocumentFormat.OpenXml.Office2010.Word;

namespace WebRaporMotoru;

public static partial class ReportWord
{
    private sealed partial class WordWriter
    {
        private static Run CheckBox(ReportCheckBoxObject box, bool marked)
        {
            // Unmarked boxes always show the empty box; a marked box picks its symbol by Mark, and
            // any mark other than Cross or Filled falls back to the tick.
            string symbol = marked ? box.Mark switch { ReportCheckMark.Cross => "☒", ReportCheckMark.Filled => "▣", _ => "☑" } : "☐";
            // Unmarked boxes take the stroke colour, or MarkColor if there is no stroke; the
            // leading '#' is removed because Word expects bare hex.
            var runProperties = new RunProperties(
                new RunFonts { Ascii = "Segoe UI Symbol", HighAnsi = "Segoe UI Symbol" },
                new Color { Val = (marked ? box.MarkColor : box.Stroke?.Color ?? box.MarkColor).TrimStart('#') },
                new FontSize { Val = Number(Math.Clamp((int)Math.Round(box.Side * 144M / 25.4M), 2, 1638)) });
            string? fill = box.Fill;
            // Background shading is added only when a Fill colour is set.
            if (fill is not null) runProperties.AddChild(new Shading { Val = ShadingPatternValues.Clear, Fill = fill.TrimStart('#') }, throwOnError: true);
            return new Run(runProperties, new Text(symbol));
        }

        private Run InlineShape(ReportObject item, XElement element) => DrawGraphic(item.Id, item.Width, item.Height, element);

        private Run DrawGraphic(string name, decimal width, decimal height, XElement element, (decimal X, decimal Y, bool Behind)? position = null)
        {
            // The counter gives each drawing a distinct docPr id and doubles as relativeHeight, so
            // later anchored drawings stack above earlier ones.
            uint id = ++_imageId;
            // Without a position the drawing flows inline with the text; with one it is anchored
            // at page-relative offsets.
            var inline = new XElement(WordDrawingNs + (position is null ? "inline" : "anchor"));
            if (position is var (x, y, behind))
                inline.Add(
                    new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
                    new XAttribute("simplePos", 0), new XAttribute("relativeHeight", id), new XAttribute("behindDoc", behind),
                    new XAttribute("locked", 0), new XAttribute("layoutInCell", 0), new XAttribute("allowOverlap", 1),
                    new XElement(WordDrawingNs + "simplePos", new XAttribute("x", 0), new XAttribute("y", 0)),
                    new XElement(WordDrawingNs + "positionH", new XAttribute("relativeFrom", "page"), new XElement(WordDrawingNs + "posOffset", ReportOfficeShape.Emu(x))),
                    new XElement(WordDrawingNs + "positionV", new XAttribute("relativeFrom", "page"), new XElement(WordDrawingNs + "posOffset", ReportOfficeShape.Emu(y))));
            // wrapNone is only for anchors; the null passed for inline drawings is ignored by Add.
            // The graphicData uri is taken from the namespace of the supplied element.
            inline.Add(
                new XElement(WordDrawingNs + "extent", new XAttribute("cx", ReportOfficeShape.Emu(width)), new XAttribute("cy", ReportOfficeShape.Emu(height))),
                position is null ? null : new XElement(WordDrawingNs + "wrapNone"), new XElement(WordDrawingNs + "docPr", new XAttribute("id", id), new XAttribute("name", name)),
                new XElement(DrawingNs + "graphic", new XElement(DrawingNs + "graphicData", new XAttribute("uri", element.Name.NamespaceName), element)));
            var drawing = new XElement(XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main") + "drawing", inline);
            // The XML is written without indentation and handed to Drawing as its outer XML.
            return new Run(new Drawing(drawing.ToString(SaveOptions.DisableFormatting)));
        }

        private async Task<Run> BarcodeAsync(OpenXmlPart parent, ReportCodeObject code, PreparedCode? symbol)
        {
            // When there is no prepared symbol, an empty run is returned and nothing is rendered.
            if (symbol is null) return new Run();
            byte[] bytes = await barcodes.RenderAsync(code, symbol);
            return Picture(parent, bytes, ImagePartType.Png, code.Width, code.Height, $"Barkod {code.CodeType}");
        }

        internal Paragraph Watermark(ReportPage page, HeaderPart header)
        {
            ReportWatermark watermark = page.Watermark!;
            var (centerX, centerY) = ReportWatermarkDrawing.Anchor(watermark.Position);
            // The anchor is scaled into page units; for example, 0.5 on a page 210 wide gives 105.
            centerX *= page.Width;
            centerY *= page.Height;
            if (watermark.Text is null)
            {
                // Single throws unless exactly one resource has the watermark's id.
                ReportResource source = resources.Single(item => item.Id == watermark.ResourceId);
                var (sourceWidth, sourceHeight) = ReportDefinitionValidation.ValidateImage(source);
                // Keeps the source aspect ratio: a 400×200 source at ImageWidth 100 gives a height
                // of 50.
                decimal imageHeight = watermark.ImageWidth * sourceHeight / sourceWidth;
                return new Paragraph(Picture(
                    header, source.Data, source.MediaType == "image/png" ? ImagePartType.Png : ImagePartType.Jpeg,
                    watermark.ImageWidth, imageHeight, "Resim filigranı", position: (centerX - watermark.ImageWidth / 2, centerY - imageHeight / 2), resourceKey: source.Id, watermark: watermark));
            }

            var style = new ReportTextStyle { FontSizePt = watermark.FontSizePt, Bold = watermark.Bold, Color = watermark.Color, Alignment = ReportHorizontalAlignment.Center };
            Paragraph paragraph = Paragraph(watermark.Text, style, fonts.OfficeName(watermark.FontFamily, "Arial"));
            // Spacing after is removed so the text box height holds only the text.
            paragraph.ParagraphProperties!.SpacingBetweenLines!.After = "0";
            // Single throws if the paragraph does not hold exactly one run.
            RunProperties runProperties = paragraph.Elements<Run>().Single().RunProperties!;
            // The alpha value is in thousandths of a percent, so an opacity of 0.3 becomes 30000.
            runProperties.AddChild(new Word2010.FillTextEffect(new Word2010.SolidColorFillProperties(new Word2010.RgbColorModelHex(new Word2010.Alpha { Val = (int)Math.Round(watermark.Opacity * 100000M) }) { Val = watermark.Color.TrimStart('#').ToUpperInvariant() })), throwOnError: true);
            decimal fontPoints = ReportUnits.FromPoints(watermark.FontSizePt);
            // Width is estimated as one font size per Unicode scalar plus one spare, capped at
            // twice the page width; for example, 10 characters at 10 give 110.
            decimal width = Math.Min(page.Width * 2, fontPoints * (watermark.Text.EnumerateRunes().Count() + 1));
            // Allows 1.4 times the font size for the line height.
            decimal height = fontPoints * 1.4M;
            var shape = ReportOfficeShape.Transform(0, 0, ReportOfficeShape.Emu(width), ReportOfficeShape.Emu(height));
            shape.Add(new XAttribute("rot", ReportOfficeShape.Angle(watermark.Angle)));
            // The text box has zero insets, centred vertically and with no wrapping, so the
            // rotated text stays on one line inside the estimated box.
            var textBox = new XElement(WordShapeNs + "wsp",
                new XElement(WordShapeNs + "cNvSpPr", new XAttribute("txBox", 1)),
                new XElement(WordShapeNs + "spPr", shape, ReportOfficeShape.Preset("rect"), ReportOfficeShape.Solid(), ReportOfficeShape.Outline()),
                new XElement(WordShapeNs + "txbx", XElement.Parse(new TextBoxContent(paragraph).OuterXml)),
                new XElement(WordShapeNs + "bodyPr", new XAttribute("lIns", 0), new XAttribute("rIns", 0), new XAttribute("tIns", 0),
                    new XAttribute("bIns", 0), new XAttribute("anchor", "ctr"), new XAttribute("wrap", "none")));
            // The box is centred on the anchor point, and the Behind layer sets behindDoc so the
            // text sits under the page content.
            return new Paragraph(DrawGraphic("Metin filigranı", width, height, textBox,
                (centerX - width / 2, centerY - height / 2, watermark.Layer == ReportWatermarkLayer.Behind)));
        }
    }
}
