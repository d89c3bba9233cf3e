/*
 * Turns report pages into a PowerPoint package in which each page becomes one slide carrying the
 * page's PNG picture. When the chosen output profile has PptxEditable on, unrotated text objects
 * with laid-out lines are left out of the picture and laid over it as text boxes; the same
 * Editable test both removes them from the render and selects them for the slide, so nothing is
 * drawn twice. RenderAsync renders the pictures itself and Build takes PNGs already rendered. Both
 * pair images with prepared pages in Slides and hand the result to Write, which builds the
 * presentation, master, layout, theme and slide parts as hand-made XML. Slide places the picture
 * and the text boxes through one scale and offset, so they stay in register.
 */
using System.Globalization;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace WebRaporMotoru;

/// <summary>
/// PowerPoint çıktısı: her rapor sayfası bir slayttır ve sayfanın resmini taşır. Çıktı profilinde
/// PptxEditable açıksa düz metin nesneleri resimden çıkarılır ve üstüne düzenlenebilir metin kutusu
/// olarak yerleştirilir.
/// </summary>
public static class ReportPptx
{
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    /// <summary>
    /// Shares ReportOfficeShape's DrawingML namespace, so the transforms, presets and fills it
    /// builds match the a: elements made here.
    /// </summary>
    private static readonly XNamespace A = ReportOfficeShape.Drawing;
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>Slide sides must lie between 1 and 56 inches (ECMA-376 ST_SlideSizeCoordinate).</summary>
    private const long MinSide = 914400, MaxSide = 51206400;

    public static async Task<byte[]> RenderAsync(ReportDefinition report, ReportDataContext data,
        CancellationToken cancellation = default, string? outputProfileId = null)
    {
        // Resolve may give null and the flag may be unset; comparing with true makes either case
        // yield picture-only slides.
        bool editable = ReportOutputProfiles.Resolve(report, outputProfileId)?.PptxEditable == true;
        // The picture is drawn without the objects that become text boxes; the set keeps them.
        ReportPageImageSet set = await ReportPageImages.RenderPngAsync(report, data, outputProfileId, ReportPageImages.DefaultDotsPerInch,
            editable ? page => page with { Objects = page.Objects.Where(item => !Editable(item)).ToArray() } : null, cancellation);
        // The set's pages were rendered without the editable objects, while Slides reads those
        // objects back from set.Prepared, which still holds them.
        return Write(set.Prepared.Title, Slides(set, editable));
    }

    /// <summary>Slides of pictures only, from PNG page images already rendered.</summary>
    public static byte[] Build(ReportPageImageSet set)
    {
        // Write adds every image part as PNG, so any other page image format is refused here
        // rather than written under a wrong content type.
        if (set.Extension != ".png")
            throw new InvalidDataException("PowerPoint çıktısı için PNG sayfa görüntüleri gerekir.");
        return Write(set.Prepared.Title, Slides(set, false));
    }

    /// <summary>
    /// Images and prepared pages are paired by index, so set.Prepared.Pages must have an entry for
    /// every image, in the same order.
    /// </summary>
    private static ReportPptxSlide[] Slides(ReportPageImageSet set, bool editable) =>
        set.Pages.Select((png, index) =>
        {
            PreparedPage page = set.Prepared.Pages[index];
            // The description becomes the picture's alt text (descr). With a null title and the
            // third image it reads "Rapor – sayfa 3", with 1-based page numbers.
            return new ReportPptxSlide(png, page.Width, page.Height, $"{set.Prepared.Title ?? "Rapor"} – sayfa {index + 1}")
            {
                Editable = editable ? page.Objects.Where(Editable).ToArray() : []
            };
        }).ToArray();

    /// <summary>Unrotated text with laid-out lines becomes a text box; everything else stays in the picture.</summary>
    private static bool Editable(PreparedObject item) =>
        !item.BandBackground && item.Definition is ReportTextObject text && (text.LayoutOptions?.Rotation ?? 0) == 0
        && item.Text is { Lines.Length: > 0 };

    private static byte[] Write(string? title, ReportPptxSlide[] slides)
    {
        // A package with no slides has no first page to take the slide size from, so an empty
        // report is refused.
        if (slides.Length == 0)
            throw new InvalidDataException("PowerPoint çıktısı için raporda en az bir sayfa olmalı.");
        // The presentation has one slide size, taken from the first page; other pages are fitted
        // into it and centred.
        long slideWidth = Math.Clamp(ReportOfficeShape.Emu(slides[0].WidthMm), MinSide, MaxSide);
        // Millimetres become EMU at 36,000 per mm, so an A4 portrait page is 7,560,000 ×
        // 10,692,000 EMU, well inside the range. A 10 mm side would be raised to 914,400, and the
        // scale in Slide then enlarges the page to fit.
        long slideHeight = Math.Clamp(ReportOfficeShape.Emu(slides[0].HeightMm), MinSide, MaxSide);
        using var stream = new MemoryStream();
        // The package is written to the stream when this block disposes it; stream.ToArray is read
        // only after that point.
        using (var document = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
        {
            document.PackageProperties.Title = title;
            PresentationPart presentation = document.AddPresentationPart();
            // The master is the presentation's rId1 and the theme its rId2. The theme is also
            // linked from the master, and layout and master link each other as rId1. Slides
            // therefore start at rId3.
            SlideMasterPart master = presentation.AddNewPart<SlideMasterPart>("rId1");
            ThemePart theme = master.AddNewPart<ThemePart>("rId2");
            presentation.AddPart(theme, "rId2");
            SlideLayoutPart layout = master.AddNewPart<SlideLayoutPart>("rId1");
            layout.AddPart(master, "rId1");
            ReportWord.WritePart(theme, Theme());
            // The master uses the first id of the range the standard sets for master and layout
            // ids (from 2147483648). Its one layout takes the next value, so the two never
            // collide. The colour map sends background and text slots to the theme's light and
            // dark colours.
            ReportWord.WritePart(master, new XElement(P + "sldMaster", Namespaces(), Tree(),
                new XElement(P + "clrMap", new[] { ("bg1", "lt1"), ("tx1", "dk1"), ("bg2", "lt2"), ("tx2", "dk2"), ("accent1", "accent1"), ("accent2", "accent2"), ("accent3", "accent3"),
                    ("accent4", "accent4"), ("accent5", "accent5"), ("accent6", "accent6"), ("hlink", "hlink"), ("folHlink", "folHlink") }.Select(item => new XAttribute(item.Item1, item.Item2))),
                new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", 2147483649u), new XAttribute(R + "id", "rId1")))));
            // A blank layout with masterClrMapping adds no placeholders and keeps the master's
            // colours.
            ReportWord.WritePart(layout, new XElement(P + "sldLayout", Namespaces(), new XAttribute("type", "blank"), Tree(),
                new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
            var slideIds = new List<XElement>();
            for (int index = 0; index < slides.Length; index++)
            {
                ReportPptxSlide slide = slides[index];
                string id = "rId" + (index + 3);
                SlidePart part = presentation.AddNewPart<SlidePart>(id);
                // Every slide links the layout as rId1 and its picture as rId2. The blip in Slide
                // embeds "rId2", so these two ids must not change independently.
                part.AddPart(layout, "rId1");
                ImagePart image = part.AddImagePart(ImagePartType.Png, "rId2");
                using (var png = new MemoryStream(slide.Png))
                    image.FeedData(png);
                ReportWord.WritePart(part, Slide(slide, slideWidth, slideHeight));
                // Slide ids start at 256, the smallest value the standard allows for them, and
                // rise by one per slide.
                slideIds.Add(new XElement(P + "sldId", new XAttribute("id", 256 + index), new XAttribute(R + "id", id)));
            }
            // The notes size is fixed at 7.5 × 10 inches, whatever the slide size.
            ReportWord.WritePart(presentation, new XElement(P + "presentation", Namespaces(),
                new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", 2147483648u), new XAttribute(R + "id", "rId1"))),
                new XElement(P + "sldIdLst", slideIds),
                new XElement(P + "sldSz", new XAttribute("cx", slideWidth), new XAttribute("cy", slideHeight)),
                new XElement(P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000))));
        }
        // Runs after the using block above, so the bytes returned are the complete package.
        return stream.ToArray();
    }

    /// <summary>
    /// Fits one page into the shared slide size. With an A4 portrait first slide (7,560,000 ×
    /// 10,692,000 EMU) and an A4 landscape page (297 × 210 mm), the scale is
    /// min(7,560,000/10,692,000, 10,692,000/7,560,000) ≈ 0.7071. The page is then 210 × 148.5 mm,
    /// that is 7,560,000 × 5,346,000 EMU, placed at left 0 and top 2,673,000.
    /// </summary>
    private static XElement Slide(ReportPptxSlide slide, long slideWidth, long slideHeight)
    {
        // One scale for the picture and the text boxes keeps them in register.
        decimal scale = Math.Min(slideWidth / (slide.WidthMm * 36000m), slideHeight / (slide.HeightMm * 36000m));
        // Half of the spare width and height on each side centres the page; the slide whose size
        // set the presentation gets left and top of 0.
        long left = (slideWidth - ReportOfficeShape.Emu(slide.WidthMm * scale)) / 2, top = (slideHeight - ReportOfficeShape.Emu(slide.HeightMm * scale)) / 2;
        long X(decimal mm) => left + ReportOfficeShape.Emu(mm * scale);
        long Y(decimal mm) => top + ReportOfficeShape.Emu(mm * scale);
        // Sizes are scaled but not offset; X and Y add the centring offset, because they are
        // positions.
        long Size(decimal mm) => ReportOfficeShape.Emu(mm * scale);
        var tree = Tree();
        XElement shapes = tree.Element(P + "spTree")!;
        // The picture takes shape id 2, because id 1 is the group in Tree. It is stretched over
        // the whole scaled page, and its aspect ratio is locked.
        shapes.Add(new XElement(P + "pic",
            new XElement(P + "nvPicPr",
                new XElement(P + "cNvPr", new XAttribute("id", 2), new XAttribute("name", "Sayfa"), new XAttribute("descr", slide.Description)),
                new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", 1))),
                new XElement(P + "nvPr")),
            new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", "rId2")), new XElement(A + "stretch", new XElement(A + "fillRect"))),
            new XElement(P + "spPr", ReportOfficeShape.Transform(left, top, Size(slide.WidthMm), Size(slide.HeightMm)), ReportOfficeShape.Preset("rect"))));
        // Text boxes number on from 3, one id each, so ids within a slide stay unique.
        int shapeId = 3;
        foreach (PreparedObject item in slide.Editable)
        {
            // Editable lets only ReportTextObject items with at least one laid-out line through,
            // so this cast holds and Lines[0] below exists.
            var text = (ReportTextObject)item.Definition;
            PreparedTextLayout layout = item.Text!;
            // Lines with spans keep each span's own size, weight, slant, underline, strike and
            // colour. A plain line uses the style's size times layout.FontScale and the slide
            // scale, without underline or strike.
            ReportTextStyle style = text.Style;
            // Every alignment other than Center and Right is written as left.
            string align = style.Alignment switch { ReportHorizontalAlignment.Center => "ctr", ReportHorizontalAlignment.Right => "r", _ => "l" };
            // The laid-out lines stay as they are: no wrapping, one paragraph per line, each as
            // tall as its measured line, starting at the first line's top.
            shapes.Add(new XElement(P + "sp",
                new XElement(P + "nvSpPr",
                    new XElement(P + "cNvPr", new XAttribute("id", shapeId++), new XAttribute("name", text.Id)),
                    new XElement(P + "cNvSpPr", new XAttribute("txBox", 1)),
                    new XElement(P + "nvPr")),
                new XElement(P + "spPr", ReportOfficeShape.Transform(X(item.X), Y(item.Y), Size(text.Width), Size(text.Height)), ReportOfficeShape.Preset("rect"),
                    ReportOfficeShape.Solid(text.Fill),
                    text.Stroke is { } stroke ? new XElement(A + "ln", new XAttribute("w", Size(stroke.Width)), ReportOfficeShape.Solid(stroke.Color)) : null),
                new XElement(P + "txBody",
                    new XElement(A + "bodyPr", new XAttribute("wrap", "none"), new XAttribute("lIns", Size(style.Padding.Left)), new XAttribute("rIns", Size(style.Padding.Right)),
                        new XAttribute("tIns", Size(layout.Lines[0].Top)), new XAttribute("bIns", 0), new XAttribute("anchor", "t"), new XElement(A + "noAutofit")),
                    new XElement(A + "lstStyle"),
                    layout.Lines.Select(line => new XElement(A + "p",
                        new XElement(A + "pPr", new XAttribute("algn", align),
                            new XElement(A + "lnSpc", new XElement(A + "spcPts", new XAttribute("val", Points(line.Height * scale))))),
                        line.Spans is { } spans
                            ? spans.Select(span => Run(span.Text, span.FontSizePt * scale, span.Bold, span.Italic, span.Underline, span.Strike, span.Color))
                            : [Run(line.Text, style.FontSizePt * (decimal)layout.FontScale * scale, style.Bold, style.Italic, false, false, style.Color)])))));
        }
        // The slide also maps its colours straight through to the master.
        return new XElement(P + "sld", Namespaces(), tree, new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping")));
    }

    /// <summary>
    /// The sz attribute is in hundredths of a point, clamped to 100–400000 (1 to 4000 pt). For
    /// example, 10.5 pt at scale 0.7071 gives 7.42 pt, written as 742. Language and typeface are
    /// fixed, whatever the style's font.
    /// </summary>
    private static XElement Run(string text, decimal sizePt, bool bold, bool italic, bool underline, bool strike, string color) =>
        new(A + "r",
            new XElement(A + "rPr", new XAttribute("lang", "tr-TR"), new XAttribute("sz", Math.Clamp((int)Math.Round(sizePt * 100), 100, 400000)),
                new XAttribute("b", bold ? 1 : 0), new XAttribute("i", italic ? 1 : 0),
                underline ? new XAttribute("u", "sng") : null, strike ? new XAttribute("strike", "sngStrike") : null,
                ReportOfficeShape.Solid(color), new XElement(A + "latin", new XAttribute("typeface", "Arial"))),
            new XElement(A + "t", text));

    /// <summary>Millimetres to hundredths of a point, as a:spcPts takes them.</summary>
    private static int Points(decimal millimeters) => Math.Clamp((int)Math.Round(ReportUnits.ToPoints(millimeters) * 100), 0, 158400);

    /// <summary>
    /// Declaring the prefixes on every part's root makes LINQ to XML write a:, r: and p: rather
    /// than prefixes of its own.
    /// </summary>
    private static XAttribute[] Namespaces() =>
        [new(XNamespace.Xmlns + "a", A.NamespaceName), new(XNamespace.Xmlns + "r", R.NamespaceName), new(XNamespace.Xmlns + "p", P.NamespaceName)];

    /// <summary>An empty shape tree inside p:cSld, as masters, layouts and slides all start.</summary>
    private static XElement Tree() => new(P + "cSld", new XElement(P + "spTree",
        new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")), new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
        new XElement(P + "grpSpPr")));

    /// <summary>The smallest complete theme: plain colours, Arial, and three simple styles of each kind.</summary>
    private static XElement Theme()
    {
        // Each colour slot holds a fixed sRGB value, so slides do not depend on any system colour.
        XElement Color(string name, string value) => new(A + name, new XElement(A + "srgbClr", new XAttribute("val", value)));
        // The east-Asian and complex-script typefaces are left empty, so only the Latin face is
        // named.
        XElement Font(string name) => new(A + name, new XElement(A + "latin", new XAttribute("typeface", "Arial")),
            new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", "")));
        // phClr lets each style take the colour given where the style is used.
        XElement Placeholder() => new(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "phClr")));
        // The fill, line, effect and background style lists each hold three entries, the minimum
        // the theme schema requires.
        return new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName), new XAttribute("name", "Rapor"),
            new XElement(A + "themeElements",
                new XElement(A + "clrScheme", new XAttribute("name", "Rapor"),
                    Color("dk1", "000000"), Color("lt1", "FFFFFF"), Color("dk2", "1F2A37"), Color("lt2", "EAF0F7"),
                    Color("accent1", "226B70"), Color("accent2", "234357"), Color("accent3", "9B342D"), Color("accent4", "C28B2C"),
                    Color("accent5", "5F6C7B"), Color("accent6", "17665C"), Color("hlink", "0563C1"), Color("folHlink", "954F72")),
                new XElement(A + "fontScheme", new XAttribute("name", "Rapor"), Font("majorFont"), Font("minorFont")),
                new XElement(A + "fmtScheme", new XAttribute("name", "Rapor"),
                    new XElement(A + "fillStyleLst", Placeholder(), Placeholder(), Placeholder()),
                    new XElement(A + "lnStyleLst", Enumerable.Range(0, 3).Select(_ => new XElement(A + "ln", new XAttribute("w", 9525), Placeholder()))),
                    new XElement(A + "effectStyleLst", Enumerable.Range(0, 3).Select(_ => new XElement(A + "effectStyle", new XElement(A + "effectLst")))),
                    new XElement(A + "bgFillStyleLst", Placeholder(), Placeholder(), Placeholder()))));
    }
}
