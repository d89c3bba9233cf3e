/*
 * Builds a separate worksheet that lists a report's rich-text objects paragraph by paragraph as
 * inline-string cells, and holds small helpers for the package's XML parts. Each linked run is
 * also written to its own cell to the right of its paragraph and added to the sheet's hyperlink
 * list. Link targets travel with the sheet as a RichSheetLinks annotation; the hyperlink ids are
 * each target's 1-based position in that array. The other helpers build content-type overrides,
 * relationships, sheet paths, defined names and column letters, plus data-bar conditional
 * formatting over contiguous row runs.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>Native SpreadsheetML exporter; no Excel automation or third-party spreadsheet package is used.</summary>
public static partial class ReportExcel
{
    /// <summary>
    /// Returns null when no object qualifies. The shared names set keeps sheet titles unique across
    /// the workbook, and this method adds its own title to it.
    /// </summary>
    private static (XElement Sheet, ReportExcelSheet Detail)? MakeRichSheet(
        ReportDefinition report, ReportDataContext data, ReportOutputProfile profile,
        IReadOnlyDictionary<string, bool[]>? visibility, HashSet<string> names,
        CancellationToken cancellation)
    {
        // Keeps text objects that have rich text or paragraphs, have no PrintOn filter, sit in a
        // visible band and are not excluded. DistinctBy keeps only the first band/object pair for
        // an Id that is reached through several pages.
        var objects = ReportSections.PrintOrder(report, data, profile, true)
            .SelectMany(page => page.Bands).SelectMany(band => band.Objects.OfType<ReportTextObject>()
                .Where(item => (item.RichText || item.Paragraphs is not null) && item.PrintOn is not { Length: > 0 } &&
                    data.BandVisible(band) && !Excluded(item, data, band, null))
                .Select(item => (band, item)))
            .DistinctBy(entry => entry.item.Id).ToArray();
        if (objects.Length == 0) return null;
        const string title = "Teklif Koşulları";
        var name = title;
        // names.Add fails on a taken title, so the title gains a suffix: a taken base title
        // becomes "title 2", then "title 3", until one is free.
        for (var suffix = 2; !names.Add(name); suffix++) name = title + ' ' + suffix;
        // Row 1 carries the sheet title in style 1, so paragraphs start at row 2.
        XElement data1 = new(Sheet + "sheetData", new XElement(Sheet + "row", new XAttribute("r", 1),
            TextCell("A1", name, 1)));
        XElement hyperlinks = new(Sheet + "hyperlinks");
        var targets = new List<string>();
        int row = 1, maximumColumns = 1;
        foreach (var (band, item) in objects)
        {
            var paragraphs = ReportRichText.Resolve(ReportHtmlText.Rich(item), text => data.ResolveText(
                text, band.DataSourceId, null, null, visibility, 1, 1, band, 1));
            // Reset for each object and passed by ref, so Marker can carry its counter across the
            // paragraphs of one object.
            var marker = 0;
            foreach (var paragraph in paragraphs)
            {
                cancellation.ThrowIfCancellationRequested();
                var mark = ReportRichText.Marker(paragraph.Kind, ref marker);
                var cell = Address(1, ++row); var plain = paragraph.Runs.Sum(run => run.Text.Length);
                // 32767 characters is Excel's per-cell text limit, and the check counts all runs
                // together.
                if (plain > 32767) throw new InvalidDataException("Zengin metin paragrafı Excel hücre sınırını aşıyor.");
                var breaks = paragraph.Runs.Sum(run => run.Text.Count(character => character == '\n')) + 1;
                // The row needs enough lines for its line breaks or for the text wrapped at about
                // 83 characters, at 16 points a line, clamped to 22–409. Example: 200 characters
                // with no break gives (200+82)/83 = 3 lines, so 48 points; an empty paragraph
                // gives 16, raised to 22.
                var height = Math.Clamp(Math.Max(breaks, (plain + 82) / 83) * 16, 22, 409);
                var runs = new XElement(Sheet + "is");
                // The list marker uses the object's base style, not a run's style.
                if (mark != null) runs.Add(InlineText(mark + ' ', item.Style));
                var rowElement = new XElement(Sheet + "row", new XAttribute("r", row),
                    new XAttribute("ht", height), new XAttribute("customHeight", 1),
                    new XElement(Sheet + "c", new XAttribute("r", cell), new XAttribute("t", "inlineStr"), runs));
                // Counts cells in this row: column A holds the paragraph, and each link moves one
                // column right.
                var column = 1;
                foreach (var run in paragraph.Runs)
                {
                    // Each run's own settings are layered over the object's style, and the font
                    // set checks the result against the run's text.
                    var style = run.Definition.Apply(item.Style);
                    data.Fonts.Validate(style, run.Text);
                    // Linked runs are underlined even without an explicit underline.
                    runs.Add(InlineText(run.Text, style, run.Definition.Underline || run.Definition.Link != null,
                        run.Definition.Strike));
                    var link = run.Definition.Link;
                    if (link == null) continue;
                    targets.Add(link);
                    var reference = Address(++column, row);
                    // A blank link text falls back to showing the target itself, in style 0.
                    rowElement.Add(TextCell(reference, string.IsNullOrWhiteSpace(run.Text) ? link : run.Text, 0));
                    // "rId" + targets.Count matches the target's 1-based index in the annotation
                    // array built below.
                    hyperlinks.Add(new XElement(Sheet + "hyperlink", new XAttribute("ref", reference), new XAttribute(Office + "id", "rId" + targets.Count)));
                }
                // The widest row decides how many link columns get a width.
                maximumColumns = Math.Max(maximumColumns, column);
                data1.Add(rowElement);
            }
        }
        // Column A is 100 wide; columns B to the widest row get 35 only when some link cell
        // exists. Null children and an empty hyperlinks element are left out.
        var sheet = new XElement(Sheet + "worksheet", new XElement(Sheet + "cols",
            new XElement(Sheet + "col", new XAttribute("min", 1), new XAttribute("max", 1),
                new XAttribute("width", 100), new XAttribute("customWidth", 1)),
            maximumColumns == 1 ? null : new XElement(Sheet + "col", new XAttribute("min", 2),
                new XAttribute("max", maximumColumns), new XAttribute("width", 35),
                new XAttribute("customWidth", 1))), data1, hyperlinks.HasElements ? hyperlinks : null);
        if (targets.Count > 0) sheet.AddAnnotation(new RichSheetLinks(targets.ToArray()));
        // The sheet has no totals, so an empty dictionary is passed.
        return (sheet, new(name, data1, new Dictionary<string, ReportExcelTotal>()));
    }

    /// <summary>
    /// One rich-text run of an inline string; the font keeps the text style's size, colour, bold
    /// and italic, in the order the schema asks for.
    /// </summary>
    private static XElement InlineText(string text, ReportTextStyle style, bool underline = false, bool strike = false) =>
        new(Sheet + "r", new XElement(Sheet + "rPr", style.Bold ? new XElement(Sheet + "b") : null,
                style.Italic ? new XElement(Sheet + "i") : null, strike ? new XElement(Sheet + "strike") : null,
                new XElement(Sheet + "color", new XAttribute("rgb", "FF" + style.Color.TrimStart('#').ToUpperInvariant())),
                new XElement(Sheet + "sz", new XAttribute("val", style.FontSizePt)), underline ? new XElement(Sheet + "u") : null),
            new XElement(Sheet + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));

    internal static XElement Override(string path, string type) => new(Types + "Override",
        new XAttribute("PartName", path), new XAttribute("ContentType", type));

    /// <summary>
    /// Same as the string-id overload below, but the id is built from a number.
    /// </summary>
    internal static XElement Relationship(int index, string type, string target) =>
        new(Relationships + "Relationship", new XAttribute("Id", Id(index)),
            new XAttribute("Type", Office.NamespaceName + '/' + type), new XAttribute("Target", target));

    /// <summary>
    /// Formats with the invariant culture, so ids stay ASCII digits on any system locale.
    /// </summary>
    internal static string Id(int index) => "rId" + index.ToString(Invariant);

    internal static string Part(int index) => "worksheets/sheet" + index.ToString(Invariant) + ".xml";

    /// <summary>
    /// Cuts to max characters, or max - 1 when the last kept character is a high surrogate, so a
    /// surrogate pair is never split. Example: max 31 with a high surrogate at index 30 keeps 30
    /// characters.
    /// </summary>
    internal static string Valid(string value, int max) =>
        value.Length > max ? value[..(char.IsHighSurrogate(value[max - 1]) ? max - 1 : max)] : value;

    private static XElement DefinedName(string name, string formula, int localIndex) =>
        new(Sheet + "definedName", new XAttribute("name", name),
            new XAttribute("localSheetId", localIndex), formula);

    /// <summary>
    /// Takes the row-1 address of the column and drops its last character, the "1", leaving only
    /// the letters.
    /// </summary>
    internal static string ColumnName(int columns)
    {
        var address = Address(columns, 1);
        return address[..^1];
    }

    internal static XElement Relationship(string id, string type, string target) =>
        new(Relationships + "Relationship", new XAttribute("Id", id), new XAttribute("Type", Office.NamespaceName + '/' + type),
            new XAttribute("Target", target));

    /// <summary>
    /// Gathers the rows of one column that get a data bar, kept as merged runs of consecutive rows.
    /// </summary>
    private sealed class DataBarRange(ReportExcelDataBar style)
    {
        private readonly List<(int First, int Last)> _ranges = [];

        public void Add(int row)
        {
            // A row extends the last run only when it comes right after it. Rows 3, 4, 5, 8 give
            // (3,5) and (8,8); a repeated or earlier row starts a new run.
            if (_ranges.Count > 0 && _ranges[^1].Last + 1 == row) _ranges[^1] = (_ranges[^1].First, row);
            else _ranges.Add((row, row));
        }

        public XElement? Write(int column, int priority)
        {
            if (_ranges.Count == 0) return null;
            // Runs are joined with spaces, for example "C3:C5 C8".
            var reference = string.Join(' ', _ranges.Select(run => run.First == run.Last ?
                Address(column, run.First) : Address(column, run.First) + ':' + Address(column, run.Last)));
            // A missing threshold falls back to the automatic min or max type; its val of "0" is
            // only a placeholder.
            XElement Threshold(decimal? value, string type) => new(Sheet + "cfvo",
                new XAttribute("type", value == null ? type : "num"), new XAttribute("val", value?.ToString(Invariant) ?? "0"));
            return new XElement(Sheet + "conditionalFormatting", new XAttribute("sqref", reference),
                new XElement(Sheet + "cfRule", new XAttribute("type", "dataBar"), new XAttribute("priority", priority),
                    new XElement(Sheet + "dataBar", new XAttribute("minLength", 0), new XAttribute("maxLength", 100),
                        new XAttribute("showValue", style.ShowValue), Threshold(style.Minimum, "min"), Threshold(style.Maximum, "max"),
                        new XElement(Sheet + "color", new XAttribute("rgb", "FF" + style.Color[1..].ToUpperInvariant())))));
        }
    }

    private sealed record SheetPrintRanges(int Columns, int HeaderStart, int HeaderEnd, int AreaColumns, int AreaRows);

    private sealed record SheetShapes(XElement Drawing);

    /// <summary>
    /// Sum holds one flag per column saying whether that column gets a total.
    /// </summary>
    private sealed record TableTotals(int LabelColumn, bool[] Sum);

    private sealed partial record StructuredSheet(ReportExcelTableOptions Options, int Header, int LastDetail,
        ReportExcelColumn[] Columns, TableTotals Totals, bool GroupSheet);
}
