/*
 * Converts a report definition into a Word (.docx) byte array. RenderAsync validates and resolves
 * the template, then checks the result with Supports, which walks every printed page and band.
 * Only then does it hand page creation to the shared measurement pipeline. The private helpers
 * build the Open XML pieces that page creation uses: embedded font parts, paragraphs, formatted
 * runs, hyperlinks, field codes and a matrix table.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportWord
{
    public const string ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    public const string Unsupported = "Veri tablosu kendi bandında olmalı, grafik sayfa başlığında veya altlığında bulunmamalı.";

    /// <summary>Обхожданият документ отхвърля обекти без запазваема визуализация и нееднозначни колонтитули.</summary>
    public static bool Supports(ReportDefinition report, string profileId)
    {
        var resolved = ReportTemplateInheritance.Resolve(report);
        var profile = ReportOutputProfiles.Resolve(report, profileId);
        // Every band on every page must pass three checks. Each object must have a Word form. Page
        // header and footer bands may not hold charts. A band with a table must have exactly one
        // content object among table, text, image, chart, matrix and code, so that one is the
        // table. Lines and rectangles may still sit beside it.
        return ReportSections.PrintOrder(resolved, null, profile, false).All(page => page.Bands.All(band =>
            band.Objects.All(WordObject)
            && ((band.Kind is not (ReportBandKind.PageHeader or ReportBandKind.PageFooter))
                || band.Objects.All(item => item is not ReportChartObject))
            && ((band.Objects.All(item => item is not ReportTableObject))
                || band.Objects.Count(item => item is ReportTableObject or ReportTextObject or
                    ReportImageObject or ReportChartObject or ReportMatrixObject or
                    ReportCodeObject) == 1)));
    }

    private static bool WordObject(ReportObject item) => item is ReportTextObject or ReportTableObject
        or ReportImageObject or ReportLineObject or ReportRectangleObject or ReportSubreportObject
        or ReportChartObject or ReportMatrixObject or ReportCodeObject or ReportContainerObject
        || ReportObjectDrawing.IsDrawn(item);

    /// <summary>Кои профили на бланка могат да бъдат извадени без да се загуби смисълът на отчета.</summary>
    public static string[] Profiles(ReportDefinition report) => report.OutputProfiles
        .Select(profile => profile.Id).Prepend("").Where(id => Supports(report, id)).ToArray();

    /// <summary>Изважда буквален OOXML документ; остава независим от външни редакторски услуги.</summary>
    public static Task<byte[]> RenderAsync(ReportDefinition report, ReportDataContext data,
        CancellationToken cancellation = default, string? profileId = null)
    {
        // Validation runs on the definition as given, before inheritance is resolved. Supports
        // then works on the resolved report.
        ReportXml.Validate(report);
        report = ReportTemplateInheritance.Resolve(report);
        if (!Supports(report, profileId!)) throw new InvalidDataException(Unsupported);

        return ReportPdfRenderer.WithMeasurementAsync(report, cancellation,
            page => CreateAsync(page, report, data, profileId, cancellation));
    }

    /// <summary>
    /// There are 1440 twips per inch and 25.4 mm per inch. For example, 10 mm gives 566.93, which
    /// rounds to 567.
    /// </summary>
    private static int Twips(decimal millimeters) => (int)Math.Round(millimeters * 1440m / 25.4m);

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Вгражда файловете като шрифтове, за да не зависи от платформата в Word.</summary>
    private static void EmbedFonts(MainDocumentPart main, ReportFontFace[] faces, ReportFontSet fonts)
    {
        // With no faces, no font table part is added at all.
        if (faces.Length == 0) return;
        FontTablePart table = main.AddNewPart<FontTablePart>();
        table.Fonts = new Fonts();
        // Faces are grouped by their Office font name, ignoring case, so each family yields one
        // Font entry.
        foreach (var family in faces.GroupBy(face => fonts.OfficeName(face.Family, "Arial"),
            StringComparer.OrdinalIgnoreCase))
        {
            var font = new Font { Name = family.Key };
            // If a family has several faces with the same bold and italic flags, only the first is
            // kept. The sort puts them in the order regular, bold, italic, bold italic, which
            // matches the order the embed elements take inside a font entry.
            foreach (var face in family.DistinctBy(face => (face.Bold, face.Italic))
                .OrderBy(face => face.Italic).ThenBy(face => face.Bold))
            {
                // Each face gets its own random key. The same key is written to FontKey in
                // uppercase braced form.
                var key = Guid.NewGuid();
                byte[] keyBytes = Convert.FromHexString(key.ToString("N"));
                byte[] data = face.Data.ToArray();
                // The first 32 bytes are XORed with the key bytes in reverse order. Byte 0 and
                // byte 16 both use keyBytes[15], and byte 31 uses keyBytes[0]. A face shorter than
                // 32 bytes throws IndexOutOfRangeException.
                for (var index = 0; index < 32; index++) data[index] ^= keyBytes[15 - index % 16];
                var part = table.AddFontPart(FontPartType.FontOdttf);
                using var stream = new MemoryStream(data, writable: false);
                part.FeedData(stream);
                DocumentFormat.OpenXml.Wordprocessing.FontRelationshipType relation = face.Bold
                    ? face.Italic ? new EmbedBoldItalicFont() : new EmbedBoldFont()
                    : face.Italic ? new EmbedItalicFont() : new EmbedRegularFont();
                relation.Id = table.GetIdOfPart(part);
                relation.FontKey = key.ToString("B").ToUpperInvariant();
                font.Append(relation);
            }
            table.Fonts.Append(font);
        }
    }

    private static Paragraph Text(PreparedObject item, OpenXmlPart part, ReportFontSet fonts)
    {
        var text = (ReportTextObject)item.Definition;
        var paragraph = Paragraph("", text.Style);
        if (text.Value.Kind == ReportValueKind.System &&
            text.Value.SystemValue is ReportSystemValue.PageNumber or ReportSystemValue.PageCount
            or ReportSystemValue.SectionPageCount)
        {
            // Page number and page count values become Word field codes, so Word computes them for
            // each page.
            string field = text.Value.SystemValue is ReportSystemValue.PageNumber ? " PAGE " :
                text.Value.SystemValue is ReportSystemValue.SectionPageCount ? " SECTIONPAGES " : " NUMPAGES ";
            // The "1" is only placeholder text. Dirty asks Word to recalculate the field when the
            // document opens.
            paragraph.Append(new SimpleField(new Run(new Text("1"))) { Instruction = field, Dirty = true });
            return paragraph;
        }
        var parts = item.TextParts;
        foreach (var (content, index) in parts.Select((content, index) => (content, index)))
        {
            // Run formats are matched to text parts by position. Parts beyond the last run use the
            // base style, and each property a run leaves null falls back to the base style.
            var alternate = text.Runs.ElementAtOrDefault(index);
            var style = alternate is null ? text.Style
                : (text.Style with { Bold = alternate.Bold ?? text.Style.Bold,
                    Italic = alternate.Italic ?? text.Style.Italic,
                    FontSizePt = alternate.FontSizePt ?? text.Style.FontSizePt,
                    Color = alternate.Color ?? text.Style.Color });
            AppendRun(paragraph, part, content, style,
                fonts.OfficeName(style.FontFamily, "Arial"), alternate);
        }
        ReportWordText.Apply(paragraph, text);
        return paragraph;
    }

    private static Paragraph Paragraph(string content, ReportTextStyle style, string font = "Arial")
    {
        // Each paragraph gets 80 twips of space after it. Any alignment other than center or right
        // maps to left.
        var paragraph = new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "80" },
                new Justification { Val = new EnumValue<JustificationValues>(style.Alignment switch
                    { ReportHorizontalAlignment.Center => JustificationValues.Center,
                      ReportHorizontalAlignment.Right => JustificationValues.Right,
                      _ => JustificationValues.Left }) }));
        // Empty content gives a paragraph with properties only, so callers can append their own
        // runs.
        if (content.Length > 0) paragraph.Append(TextRun(content, style, font, false));
        return paragraph;
    }

    private static void AppendRun(Paragraph paragraph, OpenXmlPart part, string content, ReportTextStyle style,
        string font, ReportTextRun? definition)
    {
        // Linked runs are always underlined, even when the run's Underline flag is not set.
        var run = TextRun(content, style, font,
            definition?.Underline == true || definition?.Link is not null,
            definition?.Strike == true);
        if (definition?.Link is { } link)
        {
            // The hyperlink target is stored as an external relationship on the part that owns the
            // paragraph, and the Hyperlink element refers to it by id.
            paragraph.Append(new Hyperlink(run) { Id = part.AddHyperlinkRelationship(new Uri(link), true).Id });
            return;
        }
        paragraph.Append(run);
    }

    private static Run TextRun(string content, ReportTextStyle style, string font, bool underline, bool strike = false)
    {
        // Bold and italic are written explicitly, even when false, so the run does not take them
        // from a paragraph style. FontSize is in half-points, so 10.5 pt becomes 21.
        var properties = new RunProperties(new RunFonts { Ascii = font, HighAnsi = font },
            style.Bold ? new Bold() : new Bold { Val = false },
            style.Italic ? new Italic() : new Italic { Val = false },
            new Color { Val = style.Color.TrimStart('#') },
            new FontSize { Val = Number((int)Math.Round(style.FontSizePt * 2)) });
        // Strike is placed right after Italic and Underline is appended last. This keeps the child
        // order that run properties expect: italic before strike, and size before underline.
        if (strike) properties.InsertAfter(new Strike(), properties.Italic!);
        if (underline)
            properties.Append(new Underline { Val = new EnumValue<UnderlineValues>(UnderlineValues.Single) });
        var run = new Run(properties);
        // All line endings are normalised to "\n" first. "a\r\nb" then becomes two Text elements
        // with a Break between them, and Preserve keeps leading and trailing spaces.
        foreach (var (part, index) in content.ReplaceLineEndings("\n").Split('\n').Select((part, index) => (part, index)))
        {
            if (index > 0) run.Append(new Break());
            run.Append(new Text(part) { Space = SpaceProcessingModeValues.Preserve });
        }
        return run;
    }

    internal static void WritePart(OpenXmlPart part, XElement xml)
    {
        using var stream = new MemoryStream();
        xml.Save(stream);
        // The stream has to be rewound before FeedData reads it. Otherwise the read starts at the
        // end and the part stays empty.
        stream.Position = 0;
        part.FeedData(stream);
    }

    private static Table SimpleMatrixTable(ReportMatrixObject matrix, ReportDataContext data, bool[] visibility)
    {
        var cells = ReportMatrixData.Create(matrix, data, visibility);
        // Every column gets an equal share of the matrix width, and the first row's cell count
        // sets the column count.
        var width = matrix.Width / cells[0].Length;
        var grid = MatrixTable(Enumerable.Repeat(width, cells[0].Length).ToArray());
        for (var row = 0; row < cells.Length; row++)
            grid.Append(MatrixRow(row == 0,
                cells[row].Select(cell => MatrixCell(ReportMatrixData.Display(matrix, cell), width,
                    cell.Heading, 1, cell.Label is null, matrix.ResolvedStyle, null))));
        return grid;
    }
}
