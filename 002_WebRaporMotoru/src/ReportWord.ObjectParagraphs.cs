/*
 * Turns prepared report objects into Word body content. AddObjectsAsync lays the objects out row
 * by row and sends each object kind to a builder. A builder gives inline content, a paragraph of
 * its own or a table. Every paragraph goes through a local function that adds the page-break,
 * keep-with-next and shading flags. Rich turns resolved rich text into paragraphs and creates
 * numbering instances for lists. WordBarcodes rasterizes shapes and barcodes from SVG at a fixed
 * DPI and caches the bytes by their drawing parameters, so equal objects are rendered once per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Playwright;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace WebRaporMotoru
{
    public static partial class ReportWord
    {
        private sealed partial class WordWriter
        {
            /// <summary>
            /// Objects are grouped into rows by exact Y and written left to right by X. Containers
            /// and objects with a PrintOn value are skipped. The flags and target are passed on
            /// to AppendParagraph on each write, and written records whether anything reached it.
            /// </summary>
            public async Task AddObjectsAsync(OpenXmlCompositeElement target, PreparedObject[] objects, bool pageBreakBefore, bool keepWithNext, string? fill, OpenXmlPart part)
            {
                // AppendParagraph sets this flag, and the check after the loop reads it.
                bool written = false;

                // Rows use exact Y equality, so objects at Y 10.0 and 10.1 become two rows and two
                // paragraphs. Rows are written top to bottom by ascending Y.
                foreach (var lane in from item in objects
                                     where item.Definition is not ReportContainerObject
                                         && item.Definition.PrintOn is not { Length: > 0 }
                                     group item by item.Y into @group
                                     orderby @group.Key
                                     select @group)
                {
                    var row = lane.OrderBy(item => item.X).ToArray();
                    // One paragraph per row collects the inline pieces. Block-level objects write
                    // it out first, so the output keeps the left-to-right order.
                    var paragraph = new Paragraph();
                    foreach (var item in row)
                    {
                        // An image always gets a paragraph of its own, and inline content gathered
                        // before it is written first so it stays ahead of the image.
                        if (item.Definition is ReportImageObject image)
                        {
                            if (paragraph.HasChildren)
                            {
                                AppendParagraph(paragraph);
                                paragraph = new Paragraph();
                            }

                            AppendParagraph(new Paragraph(Image(part, image)));
                        }
                        else if (item.Definition is ReportRectangleObject rectangle && rectangle.Shape != ReportShape.Rectangle)
                            paragraph.Append(await ShapeAsync(part, rectangle));
                        else if (item.Definition is ReportShapeObject nativeShape)
                            paragraph.Append(NativeShape(nativeShape));
                        else if (item.Definition is ReportCheckBoxObject checkBox)
                            paragraph.Append(CheckBox(checkBox, item.Checked == true));
                        else if (item.Definition is ReportSparklineObject or ReportProgressObject)
                            paragraph.Append(NativeGraphic(item));
                        else if (item.Definition is ReportChartObject chart)
                        {
                            // Charts and barcodes stay inline. Two spaces with Preserve set
                            // separate them from earlier content, and Preserve keeps Word from
                            // collapsing the spaces.
                            if (paragraph.HasChildren)
                            {
                                paragraph.Append(new Run(new Text("  ") { Space = SpaceProcessingModeValues.Preserve }));
                            }

                            // The cast needs part to be a MainDocumentPart; any other part type
                            // raises InvalidCastException here.
                            paragraph.Append(Chart((MainDocumentPart)part, chart, item.Chart));
                        }
                        else if (item.Definition is ReportMatrixObject matrixObject)
                        {
                            // Pending inline content is written before the table, so it comes
                            // before the table in target.
                            if (paragraph.HasChildren)
                            {
                                AppendParagraph(paragraph);
                                paragraph = new Paragraph();
                            }

                            // The table goes straight into target rather than through AppendParagraph. It
                            // therefore leaves written, pageBreakBefore, keepWithNext and fill as
                            // they are.
                            target.Append(SimpleMatrixTable(matrixObject, data, visibility?.GetValueOrDefault(matrixObject.DataSourceId)));
                        }
                        else if (item.Definition is ReportCodeObject barcode && item.Code is { } symbol)
                        {
                            if (paragraph.HasChildren)
                            {
                                paragraph.Append(new Run(new Text("  ") { Space = SpaceProcessingModeValues.Preserve }));
                            }

                            // This is reached only when the prepared item carries a non-null Code.
                            paragraph.Append(await BarcodeAsync(part, barcode, symbol));
                        }
                        else if (item.Definition is ReportTextObject textObject)
                        {
                            // Rotation is checked first, so a rotated text object stays inline
                            // even when it also has TextParagraphs.
                            if (textObject.LayoutOptions is { Rotation: not 0 })
                            {
                                paragraph.Append(RotatedText(item, textObject, part));
                            }
                            else if (item.TextParagraphs is { } richParagraphs)
                            {
                                // Rich text always fills whole paragraphs, so the current row
                                // paragraph is written out first.
                                if (paragraph.HasChildren)
                                {
                                    AppendParagraph(paragraph);
                                    paragraph = new Paragraph();
                                }

                                // Rich yields lazily. Each paragraph is built, adjusted by
                                // ReportWordText.Apply and appended before the next one is made,
                                // so numbering instances are created in document order.
                                foreach (var richParagraph in Rich(richParagraphs, textObject.Style, part))
                                {
                                    ReportWordText.Apply(richParagraph, textObject);
                                    AppendParagraph(richParagraph);
                                }
                                continue;
                            }
                            else
                            {
                                // Text gives a complete paragraph. OwnsParagraph decides whether
                                // that paragraph is written as it is or only its runs are merged
                                // into the row.
                                var generated = Text(item, part, fonts);
                                if (ReportWordText.OwnsParagraph(textObject))
                                {
                                    if (paragraph.HasChildren)
                                    {
                                        AppendParagraph(paragraph);
                                        paragraph = new Paragraph();
                                    }

                                    AppendParagraph(generated);
                                }
                                else
                                {
                                    // Only the first text object merged into an empty row
                                    // paragraph gives its ParagraphProperties to that paragraph.
                                    // The properties of later objects are not copied.
                                    if (!paragraph.HasChildren && generated.ParagraphProperties is { } lineProperties)
                                    {
                                        paragraph.Append(lineProperties.CloneNode(true));
                                    }

                                    // The separator is added only after text-bearing children
                                    // already exist. A paragraph holding only copied properties
                                    // gets no leading spaces.
                                    if (paragraph.ChildElements.Any(child => child is Run or SimpleField or Hyperlink))
                                    {
                                        paragraph.Append(new Run(new Text("  ") { Space = SpaceProcessingModeValues.Preserve }));
                                    }

                                    // Only Run, SimpleField and Hyperlink children are
                                    // deep-cloned. The generated paragraph's own properties and
                                    // other children are left behind, and the originals are not
                                    // reparented.
                                    paragraph.Append(generated.ChildElements
                                        .Where(child => child is Run or SimpleField or Hyperlink)
                                        .Select(child => child.CloneNode(true)));
                                }
                            }
                        }
                    }

                    // A row paragraph with no Run, SimpleField or Hyperlink child, for example one
                    // holding only copied properties, is dropped.
                    if (paragraph.ChildElements.Any(child => child is Run or SimpleField or Hyperlink))
                    {
                        AppendParagraph(paragraph);
                    }
                }

                // If a fill is pending but nothing was written, an empty paragraph is emitted.
                // This way AppendParagraph still receives the fill and the pending flags.
                if (fill is not null && !written)
                {
                    AppendParagraph(new Paragraph());
                }

                // This local function captures pageBreakBefore, keepWithNext, fill, target and
                // written from the enclosing method, so what it changes is seen by later calls and
                // by the check after the loop.
                void AppendParagraph(W.Paragraph paragraph)
                {
                    // ParagraphProperties are created only when a flag or a fill is set. Other
                    // paragraphs keep their properties as they are.
                    if (pageBreakBefore || keepWithNext || fill != null)
                    {
                        W.ParagraphProperties properties = paragraph.ParagraphProperties ??= new W.ParagraphProperties();
                        if (pageBreakBefore)
                        {
                            // AddChild places the element in schema order. With throwOnError, an
                            // element the properties cannot accept raises an exception instead of
                            // being skipped.
                            properties.AddChild(new W.PageBreakBefore(), throwOnError: true);
                        }
                        if (keepWithNext)
                        {
                            properties.AddChild(new W.KeepNext(), throwOnError: true);
                        }
                        // A Shading already on the paragraph takes precedence over the fill. A
                        // fill of "#FFEE00" is stored as "FFEE00", the hex form Open XML uses.
                        if (fill != null && properties.Shading == null)
                        {
                            properties.AddChild(new W.Shading { Val = W.ShadingPatternValues.Clear, Fill = fill.TrimStart('#') }, throwOnError: true);
                        }
                    }
                    // Only the first written paragraph gets the page break. keepWithNext and fill
                    // keep applying to each later paragraph.
                    pageBreakBefore = false;
                    target.Append(paragraph);
                    written = true;
                }
            }

            /// <summary>
            /// Builds one Word paragraph for each resolved paragraph, sharing a single list state
            /// across the sequence. Because the method is an iterator, nothing runs until the
            /// caller enumerates it.
            /// </summary>
            private IEnumerable<Paragraph> Rich(ResolvedParagraph[] paragraphs, ReportTextStyle style, OpenXmlPart part)
            {
                // listKind holds the previous paragraph's kind. A list paragraph whose kind
                // differs from it starts a new numbering instance. For kinds A, A, Paragraph, A,
                // NewList is called for the first and fourth items, so the two lists are numbered
                // separately.
                var listKind = ReportParagraphKind.Paragraph;
                int listInstance = 0;
                // The Office font name is resolved once, with "Arial" as the fallback, and passed
                // to every run.
                string? office = fonts.OfficeName(style.FontFamily, "Arial");

                for (int parIndex = 0; parIndex < paragraphs.Length; parIndex++)
                {
                    var item = paragraphs[parIndex];
                    // Each paragraph starts from the object's style with only Alignment replaced
                    // by the paragraph's own.
                    var paragraph = ReportWord.Paragraph("", style with { Alignment = item.Alignment }, "Arial");
                    if (item.Kind is not ReportParagraphKind.Paragraph)
                    {
                        if (item.Kind != listKind)
                        {
                            listInstance = NewList(item.Kind);
                        }

                        // The null-forgiving operator relies on ReportWord.Paragraph creating
                        // ParagraphProperties. Every list item uses level 0 of its instance.
                        paragraph.ParagraphProperties!.AddChild(new NumberingProperties(
                            new NumberingLevelReference { Val = 0 },
                            new NumberingId { Val = listInstance }), true);
                    }

                    foreach (var run in item.Runs)
                    {
                        // The run's definition is applied over the base style to give that run's
                        // formatting.
                        ReportWord.AppendRun(paragraph, part, run.Text, run.Definition.Apply(style), office, run.Definition);
                    }

                    // Plain paragraphs also update listKind. A list of the same kind that follows
                    // one therefore starts a fresh instance.
                    listKind = item.Kind;

                    yield return paragraph;
                }
            }
        }

        private sealed partial class WordBarcodes(IPage page, CancellationToken cancellation)
        {
            /// <summary>
            /// This cache holds barcode images keyed by code type, size, text flag and caption. A
            /// key built from equal values returns the stored bytes.
            /// </summary>
            private readonly Dictionary<(ReportCodeType Type, decimal Width, decimal Height, bool Text, string Caption), byte[]> _images = [];
            /// <summary>
            /// This cache holds shape images keyed by shape kind, size, fill and stroke.
            /// </summary>
            private readonly Dictionary<(ReportShape Shape, decimal Width, decimal Height, string? Fill, ReportStroke? Stroke), byte[]> _shapes = [];
            private IPage page = page;
            private CancellationToken cancellation = cancellation;

            /// <summary>
            /// Gives raster bytes for a non-rectangle shape. It reuses the cached bytes when the
            /// same drawing parameters were rendered before.
            /// </summary>
            internal async Task<byte[]> RenderShapeAsync(ReportRectangleObject shape)
            {
                var key = (shape.Shape, shape.Width, shape.Height, shape.Fill, shape.Stroke);
                if (_shapes.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                const decimal targetDpi = 200;
                // Sizes are treated as millimetres at 200 DPI. A 50 × 20 shape gives ceil(393.7) =
                // 394 by ceil(157.48) = 158 pixels.
                var widthPixels = (int)Math.Ceiling(shape.Width / 25.4m * targetDpi);
                var heightPixels = (int)Math.Ceiling(shape.Height / 25.4m * targetDpi);
                // The long cast keeps the product from overflowing int. Anything above 16,000,000
                // pixels is rejected with InvalidDataException naming the shape Id.
                if ((long)widthPixels * heightPixels > 16_000_000)
                {
                    throw new InvalidDataException($"'{shape.Id}' şekli Word için fazla büyük.");
                }

                // The viewBox uses object units while width and height are in pixels, so the
                // renderer scales the drawing up. Invariant formatting keeps "." as the decimal
                // separator in any culture.
                var svg = new XElement(ReportWord.SvgNs + "svg", new XAttribute("width", widthPixels), new XAttribute("height", heightPixels), new XAttribute("viewBox", FormattableString.Invariant($"0 0 {shape.Width} {shape.Height}")), ReportSvgRenderer.Rectangle(shape));
                cached = await RasterizeAsync(svg, widthPixels, heightPixels, true);
                // Bytes are cached only after rasterizing succeeds, so a failure leaves nothing in
                // the cache.
                _shapes.Add(key, cached);
                return cached;
            }

            /// <summary>
            /// Works like RenderShapeAsync, but for a barcode drawn by ReportCodeEncoding and at a
            /// higher density.
            /// </summary>
            internal async Task<byte[]> RenderAsync(ReportCodeObject code, PreparedCode symbol)
            {
                var key = (code.CodeType, code.Width, code.Height, code.ShowText, symbol.Caption);
                if (_images.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                const decimal targetDpi = 600;
                // At 600 DPI, a 40 × 15 code gives ceil(944.88) = 945 by ceil(354.33) = 355
                // pixels.
                var widthPixels = (int)Math.Ceiling(code.Width / 25.4m * targetDpi);
                var heightPixels = (int)Math.Ceiling(code.Height / 25.4m * targetDpi);
                // The same 16,000,000-pixel cap applies. At 600 DPI it is reached by a smaller
                // object than at 200 DPI.
                if ((long)widthPixels * heightPixels > 16_000_000)
                {
                    throw new InvalidDataException($"'{code.Id}' barkodu Word için fazla büyük. Nesnenin boyutunu küçültün.");
                }

                var svg = ReportCodeEncoding.Draw(code, symbol, "_", null, 0m, 0m);
                // Draw's result is expected to carry a clip-path attribute, which is removed
                // before nesting. If it were missing, this line would throw
                // NullReferenceException.
                svg.Attribute("clip-path")!.Remove();
                // font-family set on the root svg is inherited by the drawn element's text, so the
                // caption renders in Arial.
                var baseSvg = new XElement(ReportWord.SvgNs + "svg", new XAttribute("width", widthPixels), new XAttribute("height", heightPixels), new XAttribute("viewBox", FormattableString.Invariant($"0 0 {code.Width} {code.Height}")), new XAttribute("font-family", "Arial"), svg);
                cached = await RasterizeAsync(baseSvg, widthPixels, heightPixels, false);
                // Add is reached only after a cache miss and a successful render.
                _images.Add(key, cached);
                return cached;
            }
        }
    }
}
