/*
 * Turns report objects into Word drawing runs: bitmap pictures (resource images, rasterised labels
 * and shapes), native DrawingML shape groups, rotated text boxes and editable charts. Picture
 * caches image parts in _pictures by parent part and resource key, so repeated content is stored
 * once per part. Picture, GraphicPart and Chart all take drawing ids from the shared _imageId
 * counter. Sizes and positions in millimetres become EMU at 36,000 per millimetre.
 */
namespace WebRaporMotoru;

using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using Sheets = DocumentFormat.OpenXml.Spreadsheet.Sheets;
using Workbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;

public static partial class ReportWord
{
    private sealed partial class WordWriter
    {
        /// <summary>
        /// Single throws unless exactly one resource has the id. Any media type other than
        /// "image/png" is embedded as JPEG. Passing the resource id as key lets repeated uses in
        /// the same part share one image part.
        /// </summary>
        private Run Image(OpenXmlPart parent, ReportImageObject image)
        {
            var resource = resources.Single(resource => resource.Id == image.ResourceId);
            return Picture(parent, resource.Data, resource.MediaType == "image/png" ? ImagePartType.Png : ImagePartType.Jpeg, image.Width, image.Height, "Resim", resourceKey: resource.Id);
        }

        /// <summary>
        /// Emits an inline picture when position is null; otherwise the picture is anchored to the
        /// page at position with no text wrapping. A watermark adds rotation, opacity and, for
        /// anchors only, the behind-text layer.
        /// </summary>
        private Run Picture(OpenXmlPart parent, byte[] bytes, PartTypeInfo type, decimal widthMm, decimal heightMm, string title, (decimal X, decimal Y)? position = null, string? resourceKey = null, ReportWatermark? watermark = null)
        {
            // The key includes the parent because relationship ids belong to one part, so a header
            // cannot reuse a body image part. Without a resourceKey every call adds a new image
            // part.
            if (resourceKey is null || !_pictures.TryGetValue((parent, resourceKey), out var imagePart))
            {
                // Only the body, header and footer parts can own images here; any other parent
                // throws.
                imagePart = parent switch
                {
                    MainDocumentPart part => part.AddImagePart(type),
                    HeaderPart part => part.AddImagePart(type),
                    FooterPart part => part.AddImagePart(type),
                    _ => throw new InvalidOperationException()
                };
                using var stream = new MemoryStream(bytes, false);
                imagePart.FeedData(stream);
                // The part is cached only after its data has been written.
                if (resourceKey is not null) _pictures.Add((parent, resourceKey), imagePart);
            }

            // For example, 50 mm becomes 1,800,000 EMU; decimal.Round rounds midpoints to even.
            var cx = (long)decimal.Round(widthMm * 36_000m);
            var cy = (long)decimal.Round(heightMm * 36_000m);
            // The id fills docPr, cNvPr and relativeHeight, so later anchored pictures stack above
            // earlier ones.
            var id = ++_imageId;
            var imageRelationshipId = parent.GetIdOfPart(imagePart);
            var elementName = position is null ? "inline" : "anchor";
            // behindDoc appears only in the anchor attributes, so an inline watermark cannot go
            // behind text, though its rotation and opacity still apply.
            var behind = watermark?.Layer == ReportWatermarkLayer.Behind ? 1 : 0;
            var rotation = watermark is null ? "" : $" rot=\"{ReportOfficeShape.Angle(watermark.Angle)}\"";
            // amt is in thousandths of a percent: an opacity of 0.3 gives 30000.
            var opacity = watermark is null ? "" : $"<a:alphaModFix amt=\"{(int)decimal.Round(watermark.Opacity * 100_000m)}\"/>";
            var anchor = position is null ? "" : $"distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"{id}\" behindDoc=\"{behind}\" locked=\"0\" layoutInCell=\"0\" allowOverlap=\"1\"";
            // simplePos="0" makes Word use these offsets, measured in EMU from the page's top-left
            // corner.
            var placement = position is { } offset
                ? $"<wp:simplePos x=\"0\" y=\"0\"/>\n<wp:positionH relativeFrom=\"page\"><wp:posOffset>{(long)decimal.Round(offset.X * 36_000m)}</wp:posOffset></wp:positionH>\n<wp:positionV relativeFrom=\"page\"><wp:posOffset>{(long)decimal.Round(offset.Y * 36_000m)}</wp:posOffset></wp:positionV>"
                : "";
            // The name joins the title and id, e.g. "Resim 7".
            var drawing = new Drawing(
                $"<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">\n  <wp:{elementName} xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" {anchor}>\n    {placement}\n    <wp:extent cx=\"{cx}\" cy=\"{cy}\"/>{(position is null ? "" : "<wp:wrapNone/>")}<wp:docPr id=\"{id}\" name=\"{title} {id}\"/>\n    <a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">\n      <a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">\n        <pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">\n          <pic:nvPicPr><pic:cNvPr id=\"{id}\" name=\"{title} {id}\"/><pic:cNvPicPr/></pic:nvPicPr>\n          <pic:blipFill><a:blip xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:embed=\"{imageRelationshipId}\">{opacity}</a:blip><a:stretch><a:fillRect/></a:stretch></pic:blipFill>\n          <pic:spPr><a:xfrm{rotation}><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>\n        </pic:pic>\n      </a:graphicData>\n    </a:graphic>\n  </wp:{elementName}>\n</w:drawing>");
            return new(drawing);
        }


        /// <summary>
        /// Each sheet becomes one paragraph with zero spacing, and every sheet after the first
        /// starts on a new page. Labels are page-anchored at their own X and Y, so the paragraph
        /// only hosts them. Labels are rasterised one at a time and, with no key, each gets its own
        /// image part. An empty sequence appends nothing.
        /// </summary>
        internal async Task LabelSheetsAsync(Body body, MainDocumentPart part, ReportLabelSheet labels, IEnumerable<PreparedLabel[]> sheets, ReportLabelRaster raster)
        {
            var first = true;
            foreach (var sheet in sheets)
            {
                var properties = new ParagraphProperties();
                if (!first) properties.Append(new PageBreakBefore());
                properties.Append(new SpacingBetweenLines { Before = "0", After = "0" });
                var paragraph = new Paragraph(properties);
                foreach (var label in sheet) paragraph.Append(Picture(part, await raster.PngAsync(label, labels), ImagePartType.Png, labels.Width, labels.Height, "Etiket", (label.X, label.Y)));
                body.Append(paragraph);
                first = false;
            }
        }

        /// <summary>
        /// The group's child offset and extent equal its own size, so child shapes given in EMU map
        /// one to one onto the group.
        /// </summary>
        private Run NativeGraphic(PreparedObject item)
        {
            var width = ReportOfficeShape.Emu(item.Definition.Width);
            var height = ReportOfficeShape.Emu(item.Definition.Height);
            var offset = ReportOfficeShape.Transform(0, 0, width, height);
            offset.Add(new XElement(DrawingNs + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(DrawingNs + "chExt", new XAttribute("cx", width), new XAttribute("cy", height)));
            var drawing = ReportObjectDrawing.Standalone(item);
            // Only rect, circle, line and polyline elements become shapes; any other elements of
            // the drawing are dropped.
            var group = new XElement(WordGroupNs + "wgp",
                new XElement(WordGroupNs + "cNvGrpSpPr"), new XElement(WordGroupNs + "grpSpPr", offset),
                drawing.Descendants().Where(element => element.Name.LocalName is "rect" or "circle" or "line" or "polyline")
                    .Select((element, index) => GraphicPart(element, index, width, height, item.Definition is ReportProgressObject ? "İlerleme çubuğu" : "Mini grafik")));
            return InlineShape(item.Definition, group);
        }

        /// <summary>
        /// width and height arrive as the group size and are overwritten for circles and
        /// rectangles, which get their own box.
        /// </summary>
        private XElement GraphicPart(XElement element, int index, long width, long height, string name)
        {
            long left = 0, top = 0;
            XElement geometry;
            if (element.Name.LocalName is "line" or "polyline")
            {
                // A polyline's points text is split on spaces into "x,y" pairs parsed with the
                // invariant culture.
                var points = element.Name.LocalName == "line"
                    ? [(EmuAttribute("x1"), EmuAttribute("y1")), (EmuAttribute("x2"), EmuAttribute("y2"))]
                    : ((string)element.Attribute("points")!).Split(' ').Select(point => { var parts = point.Split(','); return (ReportOfficeShape.Emu(decimal.Parse(parts[0], CultureInfo.InvariantCulture)), ReportOfficeShape.Emu(decimal.Parse(parts[1], CultureInfo.InvariantCulture))); }).ToArray();
                // Lines and polylines keep left and top at 0 and draw over the whole group box.
                geometry = ReportOfficeShape.Path(width, height, false, points);
            }
            else if (element.Name.LocalName == "circle")
            {
                // A circle's box comes from centre and radius: cx 10, cy 10, r 4 mm gives a box at
                // 6,6 that is 8 mm square.
                var radius = EmuAttribute("r");
                left = EmuAttribute("cx") - radius;
                top = EmuAttribute("cy") - radius;
                width = height = radius * 2;
                geometry = ReportOfficeShape.Preset("ellipse");
            }
            else
            {
                left = EmuAttribute("x"); top = EmuAttribute("y"); width = EmuAttribute("width"); height = EmuAttribute("height");
                geometry = ReportOfficeShape.Preset("rect");
            }
            // A stroke exists only when the stroke attribute is present and not "none"; a missing
            // width reads as 0.
            var stroke = ColorAttribute("stroke") is string strokeColor ? new ReportStroke(strokeColor, DecimalAttribute("stroke-width")) : null;
            // Any stroke-dasharray value, whatever its pattern, gives a dashed outline; a missing
            // or "none" fill is passed to Solid as null.
            return new XElement(WordShapeNs + "wsp",
                new XElement(WordShapeNs + "cNvPr", new XAttribute("id", ++_imageId), new XAttribute("name", FormattableString.Invariant($"{name} öğesi {index + 1}"))),
                new XElement(WordShapeNs + "cNvSpPr"),
                new XElement(WordShapeNs + "spPr", ReportOfficeShape.Transform(left, top, width, height), geometry, ReportOfficeShape.Solid(ColorAttribute("fill")), ReportOfficeShape.Outline(stroke, element.Attribute("stroke-dasharray") is null ? ReportStrokeStyle.Solid : ReportStrokeStyle.Dashed)),
                new XElement(WordShapeNs + "bodyPr"));

            decimal DecimalAttribute(string key)
            {
                // A missing attribute reads as 0, while text that is not a number throws.
                return (decimal?)element.Attribute(key) ?? 0;
            }
            long EmuAttribute(string key)
            {
                return ReportOfficeShape.Emu(DecimalAttribute(key));
            }
            string? ColorAttribute(string key)
            {
                string? output = (string?)element.Attribute(key);
                return output is null or "none" ? null : output;
            }
        }



        /// <summary>
        /// Builds a text-box shape whose text is turned either by vertical text direction or, for
        /// 180 degrees, by rotating the shape.
        /// </summary>
        private Run RotatedText(PreparedObject item, ReportTextObject model, OpenXmlPart part)
        {
            // Plain text yields one paragraph; rich paragraphs are built separately and then get
            // the model's settings applied.
            var paragraphs = (item.TextParagraphs is null ? [ReportWord.Text(item, part, fonts)] : Rich(item.TextParagraphs, model.Style, part).ToArray());
            if (item.TextParagraphs is not null) foreach (var paragraph in paragraphs) ReportWordText.Apply(paragraph, model);
            var width = ReportOfficeShape.Emu(model.Width);
            var height = ReportOfficeShape.Emu(model.Height);
            var rotation = model.LayoutOptions.Rotation;
            var transform = ReportOfficeShape.Transform(0, 0, width, height);
            // Rotation is in 60,000ths of a degree, so 10,800,000 is 180 degrees.
            if (rotation == 180) transform.Add(new XAttribute("rot", 10_800_000));
            var padding = model.Style.Padding;
            // Top is the default for any alignment that is neither middle nor bottom.
            var anchor = model.Style.VerticalAlignment switch { ReportVerticalAlignment.Middle => "ctr", ReportVerticalAlignment.Bottom => "b", _ => "t" };
            var bodyProperties = new XElement(WordShapeNs + "bodyPr",
                new XAttribute("lIns", ReportOfficeShape.Emu(padding.Left)), new XAttribute("rIns", ReportOfficeShape.Emu(padding.Right)),
                new XAttribute("tIns", ReportOfficeShape.Emu(padding.Top)), new XAttribute("bIns", ReportOfficeShape.Emu(padding.Bottom)), new XAttribute("anchor", anchor));
            // 90 maps to "vert"; every other value except 180 maps to "vert270".
            if (rotation != 180) bodyProperties.Add(new XAttribute("vert", rotation == 90 ? "vert" : "vert270"));
            var textbox = new XElement(WordShapeNs + "wsp",
                new XElement(WordShapeNs + "cNvSpPr", new XAttribute("txBox", 1)),
                new XElement(WordShapeNs + "spPr", transform, ReportOfficeShape.Preset("rect"), ReportOfficeShape.Solid(model.Fill), ReportOfficeShape.Outline(model.Stroke, ReportStrokeStyle.Solid)),
                new XElement(WordShapeNs + "txbx", XElement.Parse(new TextBoxContent(paragraphs).OuterXml)),
                bodyProperties);
            return InlineShape(model, textbox);
        }

        private Run Chart(MainDocumentPart parent, ReportChartObject chart, ReportChartData data)
        {
            // Without data, a placeholder text run appears instead of a chart part.
            if (!ReportExcelCharts.HasData(chart, data)) return new(new Text("Grafik verisi yok"));
            data = ReportChartExport.Prepare(chart, data);
            var chartPart = parent.AddNewPart<ChartPart>();
            // The chart's data goes into an embedded workbook.
            var workbookPart = chartPart.AddEmbeddedPackagePart(EmbeddedPackagePartType.Xlsx);
            using (var stream = new MemoryStream())
            {
                // The spreadsheet must be disposed before the stream is rewound and fed, or the
                // package would be incomplete.
                using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                {
                    var workbook = document.AddWorkbookPart();
                    var worksheetPart = workbook.AddNewPart<WorksheetPart>();
                    workbook.Workbook = new Workbook(new Sheets(new Sheet { Name = "Grafik verisi", Id = workbook.GetIdOfPart(worksheetPart), SheetId = 1 }));
                    // The sheet name and the 2 passed here must match those given to ChartDocument
                    // so the chart's references point at these rows.
                    WritePart(worksheetPart, new XElement(SheetNs + "worksheet", new XElement(SheetNs + "sheetData", ReportExcelCharts.DataRows(chart, data, 2))));
                    WritePart(workbook.AddNewPart<WorkbookStylesPart>(), ReportExcel.Styles([]));
                }
                stream.Position = 0;
                workbookPart.FeedData(stream);
            }
            var xml = ReportExcelCharts.ChartDocument(chart, "Grafik verisi", 2, data);
            // sz is in hundredths of a point, so title runs are 11 pt; rPr is added first because
            // it must precede the run text.
            foreach (var title in xml.Element(ChartNs + "chart")?.Element(ChartNs + "title")?.Descendants(DrawingNs + "r") ?? [])
                title.AddFirst(new XElement(DrawingNs + "rPr", new XAttribute("sz", 1100)));
            // externalData links the chart to its embedded workbook, with automatic updating
            // turned off.
            xml.Add(new XElement(ChartNs + "externalData", new XAttribute(OfficeNs + "id", chartPart.GetIdOfPart(workbookPart)), new XElement(ChartNs + "autoUpdate", new XAttribute("val", 0))));
            WritePart(chartPart, xml);
            var id = ++_imageId;
            var cx = (long)decimal.Round(chart.Width * 36_000m);
            var cy = (long)decimal.Round(chart.Height * 36_000m);
            return new(new Drawing($"<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">\n  <wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">\n    <wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{id}\" name=\"Grafik {id}\"/>\n    <a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">\n      <a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\">\n        <c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"\n          xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"{parent.GetIdOfPart(chartPart)}\"/>\n      </a:graphicData>\n    </a:graphic>\n  </wp:inline>\n</w:drawing>"));
        }

        /// <summary>
        /// Rendering runs on every call, but the key of shape kind, size, fill and stroke lets
        /// identical shapes share one image part per parent; invariant formatting keeps the key
        /// independent of culture.
        /// </summary>
        private async Task<Run> ShapeAsync(OpenXmlPart parent, ReportRectangleObject shape) => Picture(parent, await barcodes.RenderShapeAsync(shape), ImagePartType.Png, shape.Width, shape.Height, shape.Shape.ToString(), resourceKey: FormattableString.Invariant($"shape:{shape.Shape}:{shape.Width}:{shape.Height}:{shape.Fill}:{shape.Stroke?.Color}:{shape.Stroke?.Width}"));

        /// <summary>
        /// The shape gets an empty bodyPr and no text.
        /// </summary>
        private Run NativeShape(ReportShapeObject shape) => InlineShape(shape, new XElement(WordShapeNs + "wsp", new XElement(WordShapeNs + "cNvSpPr"), ReportOfficeShape.Properties(WordShapeNs + "spPr", shape), new XElement(WordShapeNs + "bodyPr")));
    }
}
