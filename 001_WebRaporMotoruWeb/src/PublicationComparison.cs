/*
 * Compares two rendered versions of a report, the active one and a draft, across their PDF, Excel
 * and Word outputs. RenderAsync produces all outputs from one data context. Compare then diffs
 * them: SVG pages are compared after unstable attributes are removed, Excel cells and totals are
 * compared sheet by sheet, chart parts are read from the workbook archive, and Word parts have
 * their relationship IDs replaced by stable signatures before a block-by-block diff. Changes are
 * always counted in full, but the detail lists stop at DifferenceLimit entries.
 */
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace WebRaporMotoru.Web;

internal static class PublicationComparison
{
    /// <summary>
    /// Caps each detail list (rows, totals, Word blocks) at 100 entries, while the matching
    /// counters keep counting past it.
    /// </summary>
    private const int DifferenceLimit = 100;
    /// <summary>
    /// Limits how many changed cells are listed per row. ExcelRowChange still gets the full count
    /// of changed columns.
    /// </summary>
    private const int CellsPerRow = 12;
    private static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Relationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static async Task<(ReportPdfResult Pdf, ReportExcelSnapshot? Excel, byte[]? Word, int RowCount)> RenderAsync(
        ReportDefinition report, ReportDataContext data, CancellationToken cancellation, string? profileId = null)
    {
        // Outputs are rendered in this order, all from the same data context: the Excel snapshot
        // (only when the report defines Excel), then Word (only when ReportWord supports this
        // profile), then the PDF. The row count comes from that context.
        var excel = report.Excel is null ? null : ReportExcel.RenderSnapshot(report, data, profileId, cancellation);
        var word = ReportWord.Supports(report, profileId)
            ? await ReportWord.RenderAsync(report, data, cancellation, profileId)
            : null;
        var pdf = await ReportPdfRenderer.RenderAsync(report, cancellation, data, profileId);
        return (pdf, excel, word, data.RowCount);
    }

    public static PublicationComparisonResult Compare(
        int version,
        (ReportPdfResult Pdf, ReportExcelSnapshot? Excel, byte[]? Word, int RowCount) active,
        (ReportPdfResult Pdf, ReportExcelSnapshot? Excel, byte[]? Word, int RowCount) draft)
    {
        // A page is changed if it exists in only one version, or if its raw SVG differs and still
        // differs after VisualPage normalisation. Identical strings skip parsing entirely. Page
        // numbers are 1-based.
        var before = active.Pdf.SvgPages;
        var after = draft.Pdf.SvgPages;
        var pageCount = Math.Max(before.Length, after.Length);
        var changedPages = Enumerable.Range(0, pageCount)
            .Where(index => index >= before.Length || index >= after.Length ||
                (before[index] != after[index] && !XNode.DeepEquals(VisualPage(before[index]), VisualPage(after[index]))))
            .Select(index => index + 1).ToArray();

        // Sheets are matched by exact name. A missing snapshot acts as having no sheets, so every
        // row of the other side counts as changed.
        var oldSheets = (active.Excel?.Sheets ?? []).ToDictionary(sheet => sheet.Name, StringComparer.Ordinal);
        var newSheets = (draft.Excel?.Sheets ?? []).ToDictionary(sheet => sheet.Name, StringComparer.Ordinal);
        var sheetNames = oldSheets.Keys.Union(newSheets.Keys).ToArray();
        var rows = new List<ExcelRowChange>();
        var totals = new List<ExcelTotalChange>();
        var changedRows = 0;
        var changedTotals = 0;
        var oldRowCount = 0;
        var newRowCount = 0;
        foreach (var sheetName in sheetNames)
        {
            var oldSheet = oldSheets.GetValueOrDefault(sheetName);
            var newSheet = newSheets.GetValueOrDefault(sheetName);
            // The sheet name is attached to changes only when more than one sheet name exists
            // across both versions. Otherwise it stays null.
            var sheet = sheetNames.Length > 1 ? sheetName : null;
            var oldRows = oldSheet?.Rows.Elements().ToArray() ?? [];
            var newRows = newSheet?.Rows.Elements().ToArray() ?? [];
            oldRowCount += oldRows.Length;
            newRowCount += newRows.Length;
            // Rows and cells are paired by their position in the Rows element, not by their r
            // reference. The reported row number is that position plus one.
            for (var index = 0; index < Math.Max(oldRows.Length, newRows.Length); index++)
            {
                var oldCells = oldRows.ElementAtOrDefault(index)?.Elements().ToArray() ?? [];
                var newCells = newRows.ElementAtOrDefault(index)?.Elements().ToArray() ?? [];
                int[] columns = [.. Enumerable.Range(0, Math.Max(oldCells.Length, newCells.Length))
                    .Where(column => CellChanged(
                        oldCells.ElementAtOrDefault(column),
                        newCells.ElementAtOrDefault(column)))];
                if (columns.Length == 0)
                    continue;
                changedRows++;
                if (rows.Count < DifferenceLimit)
                    rows.Add(new ExcelRowChange(index + 1, columns.Length,
                        [.. columns.Take(CellsPerRow).Select(column => Cell(
                            oldCells.ElementAtOrDefault(column),
                            newCells.ElementAtOrDefault(column)))], sheet));
            }

            // Totals are matched by key across both sheets. Because record equality is used, a
            // total present on only one side, or with any differing field, is counted.
            foreach (var name in (oldSheet?.Totals.Keys ?? []).Union(newSheet?.Totals.Keys ?? []))
            {
                var oldTotal = oldSheet?.Totals.GetValueOrDefault(name);
                var newTotal = newSheet?.Totals.GetValueOrDefault(name);
                if (oldTotal == newTotal)
                    continue;
                changedTotals++;
                if (totals.Count < DifferenceLimit)
                    totals.Add(new ExcelTotalChange(Excerpt((newTotal ?? oldTotal)!.Group),
                        Visible(oldTotal), Visible(newTotal), sheet));
            }
        }
        var words = CompareWord(active.Word, draft.Word);
        return new PublicationComparisonResult(
            version, active.Pdf.FontCss,
            new ComparisonOutput(before, active.Pdf.Pdf, active.Excel?.File, active.Word, active.RowCount, oldRowCount),
            new ComparisonOutput(after, draft.Pdf.Pdf, draft.Excel?.File, draft.Word, draft.RowCount, newRowCount),
            changedPages, changedRows, [.. rows], changedTotals, [.. totals], ChartChanges(active.Excel, draft.Excel),
            words.Changes, words.Blocks);

        // A cell present on only one side is a change. Otherwise a change is a different r
        // reference, a different value, a different t type, or a different effective style.
        bool CellChanged(XElement? before, XElement? after)
        {
            if (before is null || after is null)
                return before != after;
            return (string?)before.Attribute("r") != (string?)after.Attribute("r") ||
                Value(before) != Value(after) ||
                StyleChanged(before, after);
        }

        // Styles are resolved against each side's own workbook, because the same s index can map
        // to different formats in the two files.
        bool StyleChanged(XElement before, XElement after) =>
            (string?)before.Attribute("t") != (string?)after.Attribute("t") ||
            EffectiveStyle(before, active.Excel) != EffectiveStyle(after, draft.Excel);

        // The reference comes from the draft cell when it exists. StyleChanged is reported only
        // when both cells exist.
        ExcelCellChange Cell(XElement? before, XElement? after) => new(
            (string?)(after ?? before)?.Attribute("r"),
            Excerpt(Value(before)), Excerpt(Value(after)), before is not null && after is not null && StyleChanged(before, after));
    }

    /// <summary>
    /// Removes id and data-object-id attributes and sets every clip-path to "clip", so that
    /// generated identifiers alone do not mark a page as changed. Descendants() skips the root
    /// element, so its attributes are left untouched.
    /// </summary>
    internal static XElement VisualPage(string svg)
    {
        var page = XElement.Parse(svg, LoadOptions.PreserveWhitespace);
        foreach (var attribute in page.Descendants().Attributes().ToArray())
        {
            var name = attribute.Name.LocalName;
            if (name == "data-object-id" || name == "id")
                attribute.Remove();
            else if (attribute.Name.LocalName == "clip-path")
                attribute.Value = "clip";
        }
        return page;
    }

    private static ReportExcelCellStyle EffectiveStyle(XElement cell, ReportExcelSnapshot? workbook)
    {
        // A missing s attribute means style 0. An index absent from the snapshot becomes a style
        // with only the id set, so two unknown indexes compare equal only if the index is the
        // same.
        var id = (int?)cell.Attribute("s") ?? 0;
        return workbook is not null && workbook.CellStyles.TryGetValue(id, out var style)
            ? style
            : new ReportExcelCellStyle(id, null, null, null, null);
    }

    /// <summary>
    /// Takes the text of the v element, or, when there is none, the concatenated text of the
    /// inline-string is element.
    /// </summary>
    private static string? Value(XElement? cell) => (string?)cell?.Element(Sheet + "v") ?? (string?)cell?.Element(Sheet + "is");

    private static ReportExcelTotal? Visible(ReportExcelTotal? total) => total is null ? null :
        total with { Group = Excerpt(total.Group), Value = Excerpt(total.Value) };

    /// <summary>
    /// Strings longer than 200 characters are cut to 200 and get an ellipsis. If character 199 is a
    /// high surrogate, the cut is made at 199 so that a surrogate pair is not split.
    /// </summary>
    private static string? Excerpt(string? value) => value is { Length: > 200 }
        ? value[..(char.IsHighSurrogate(value[199]) ? 199 : 200)] + "…"
        : value;

    /// <summary>
    /// Parts are matched by label and blocks by their position within the part. Only unequal blocks
    /// are counted. A block whose extracted text is equal on both sides is flagged, meaning only
    /// its formatting or markup changed.
    /// </summary>
    private static (int Changes, WordBlockChange[] Blocks) CompareWord(byte[]? active, byte[]? draft)
    {
        var oldParts = WordParts(active);
        var newParts = WordParts(draft);
        var blocks = new List<WordBlockChange>();
        var changes = 0;
        foreach (var part in oldParts.Keys.Union(newParts.Keys))
        {
            var before = oldParts.GetValueOrDefault(part) ?? [];
            var after = newParts.GetValueOrDefault(part) ?? [];
            for (var index = 0; index < Math.Max(before.Length, after.Length); index++)
            {
                var oldBlock = before.ElementAtOrDefault(index);
                var newBlock = after.ElementAtOrDefault(index);
                if (XNode.DeepEquals(oldBlock, newBlock))
                    continue;
                changes++;
                // Once the list is full, later differences still raise the counter but are not
                // recorded.
                if (blocks.Count == DifferenceLimit)
                    continue;
                var oldText = WordText(oldBlock);
                var newText = WordText(newBlock);
                blocks.Add(new(part, index + 1, oldText, newText,
                    oldBlock is not null && newBlock is not null && oldText == newText));
            }
        }
        return (changes, [.. blocks]);
    }

    /// <summary>
    /// Joins every w:t text under the block with single spaces, then shortens the result with
    /// Excerpt.
    /// </summary>
    private static string? WordText(XElement? block) =>
        block is null ? null : Excerpt(string.Join(" ",
            block.DescendantsAndSelf(Word + "t").Select(text => text.Value)));

    /// <summary>
    /// Builds a label-to-elements map. The title is wrapped in a synthetic w:t element so the block
    /// diff and WordText handle it like body text. Headers and footers are sorted by URI and
    /// numbered from 1, giving both files matching labels. A null file yields an empty map, and the
    /// file must have a main document part.
    /// </summary>
    internal static Dictionary<string, XElement[]> WordParts(byte[]? file)
    {
        var parts = new Dictionary<string, XElement[]>(StringComparer.Ordinal);
        void AddParts(IEnumerable<OpenXmlPart> source, string label)
        {
            var index = 0;
            foreach (var part in source.OrderBy(part => part.Uri.ToString(), StringComparer.Ordinal))
                parts.Add(label + " " + (++index), ReadWordPart(part).Elements().ToArray());
        }

        if (file is null)
            return parts;
        using var document = WordprocessingDocument.Open(new MemoryStream(file, false), false);
        var mainDocumentPart = document.MainDocumentPart!;
        parts.Add("Belge başlığı",
            [new XElement(Word + "t", document.PackageProperties.Title)]);
        parts.Add("Belge", [.. ReadWordPart(mainDocumentPart).Element(Word + "body")!.Elements()]);
        AddParts(mainDocumentPart.HeaderParts, "Üst bilgi");
        AddParts(mainDocumentPart.FooterParts, "Alt bilgi");
        if (mainDocumentPart.FontTablePart is { } fontTable)
            parts.Add("Yazı tipleri", [.. ReadWordPart(fontTable).Elements()]);
        return parts;
    }

    private static XElement ReadWordPart(OpenXmlPart part)
    {
        // Loads the part XML and rewrites every attribute in the relationships namespace to a
        // value that stays stable between files. Headers and footers become their URI, because
        // their content is diffed as separate parts. Other targets become a content signature, and
        // hyperlinks become their target URI. IDs that match no relationship are left unchanged.
        using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
        var element = XElement.Load(stream, LoadOptions.PreserveWhitespace);
        var parts = part.Parts.ToDictionary(pair => pair.RelationshipId, pair => pair.OpenXmlPart);
        var links = part.HyperlinkRelationships.ToDictionary(link => link.Id, link => link.Uri);
        foreach (var attribute in element.Descendants().Attributes().Where(attribute => attribute.Name.Namespace == Relationship).ToArray())
        {
            if (parts.TryGetValue(attribute.Value, out var target))
                attribute.Value = target is HeaderPart or FooterPart
                    ? target.Uri.ToString()
                    : WordPartSignature(target, attribute.Parent!);
            else if (links.TryGetValue(attribute.Value, out var uri))
                attribute.Value = uri.ToString();
        }
        return element;
    }

    private static string WordPartSignature(OpenXmlPart part, XElement reference)
    {
        // XML parts are normalised recursively with ReadWordPart, and the compact text is passed
        // to ReportTemplateStore.Revision.
        if (part.ContentType.EndsWith("+xml", StringComparison.Ordinal))
            return ReportTemplateStore.Revision(ReadWordPart(part).ToString(SaveOptions.DisableFormatting));
        using var source = part.GetStream(FileMode.Open, FileAccess.Read);
        // An embedded package is opened as a spreadsheet, and its workbook part is signed the same
        // way as an XML part.
        if (part is EmbeddedPackagePart)
        {
            using var workbook = SpreadsheetDocument.Open(source, false);
            return ReportTemplateStore.Revision(ReadWordPart(workbook.WorkbookPart!).ToString(SaveOptions.DisableFormatting));
        }
        // When the referencing element carries a fontKey, the GUID is turned into 16 bytes. The
        // first 32 bytes of the data are XORed with those bytes in reverse order: for example,
        // byte 0 and byte 16 both use key[15]. The fontKey attribute is then removed from the
        // compared XML, so the result depends on the content and not on a per-file key.
        if (reference.Attribute(Word + "fontKey") is { } keyAttribute)
        {
            using var stream = new MemoryStream();
            source.CopyTo(stream);
            var data = stream.GetBuffer().AsSpan(0, (int)stream.Length);
            var key = Convert.FromHexString(Guid.Parse(keyAttribute.Value).ToString("N"));
            for (var index = 0; index < 32; index++)
                data[index] ^= key[15 - index % 16];
            keyAttribute.Remove();
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
        }
        // Any other binary part is signed by the SHA-256 of its raw stream.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source));
    }

    internal static Dictionary<string, XElement> ChartParts(ReportExcelSnapshot? excel)
    {
        if (excel == null)
            return new Dictionary<string, XElement>();
        // Collects workbook archive entries whose path starts with xl/charts/chart and ends with
        // .xml, keyed by full path so both versions can be paired by name.
        using var archive = new ZipArchive(new MemoryStream(excel.File, false));
        Dictionary<string, XElement> charts = new(StringComparer.Ordinal);
        foreach (ZipArchiveEntry item in archive.Entries.Where((ZipArchiveEntry entry) =>
            entry.FullName.StartsWith("xl/charts/chart", StringComparison.Ordinal) &&
            entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
        {
            using Stream stream = item.Open();
            charts.Add(item.FullName, XElement.Load(stream));
        }
        return charts;
    }

    internal static string[] ChartColors(XElement? chart)
    {
        XNamespace drawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
        // Lists each srgbClr value prefixed with #, case-insensitive distinct, in order of first
        // occurrence. A null chart gives an empty array.
        return chart?.Descendants(drawingNamespace + "srgbClr").Select((XElement
            element) => "#" + (string?)element.Attribute("val")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            ?? [];
    }

    internal static string? ChartTitle(XElement? chart)
    {
        if (chart == null)
            return null;
        XNamespace chartNamespace = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        XNamespace drawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
        string separator = " ";
        // Joins the a:t runs of the first c:title. When there is no title text, the fixed label
        // "Grafik" is used.
        var source = chart.Descendants(chartNamespace + "title").FirstOrDefault()?.Descendants(drawingNamespace + "t").Select((XElement item) => item.Value);
        string text = string.Join(separator, source ?? (IEnumerable<string>)Array.Empty<string>());
        if (text.Length > 0)
            return Excerpt(text);

        return "Grafik";
    }

    private static ExcelChartChange[] ChartChanges(ReportExcelSnapshot? active, ReportExcelSnapshot? draft)
    {
        var oldCharts = ChartParts(active);
        var newCharts = ChartParts(draft);
        var changes = new List<ExcelChartChange>();
        foreach (var stream in oldCharts.Keys.Union(newCharts.Keys))
        {
            var before = oldCharts.GetValueOrDefault(stream);
            var after = newCharts.GetValueOrDefault(stream);
            // Charts whose XML is deeply equal are skipped. A chart present on only one side is
            // compared against null and is always reported.
            if (XNode.DeepEquals(before, after))
            {
                continue;
            }
            string[] colors = ChartColors(before);
            string[] colors2 = ChartColors(after);
            var colorsChanged = !colors.SequenceEqual(colors2, StringComparer.OrdinalIgnoreCase);
            // The label is built from the file name, for example xl/charts/chart3.xml becomes
            // "Grafik 3". Both colour lists are included only when their ordered sequences differ,
            // and are empty otherwise.
            changes.Add(new ExcelChartChange(Path.GetFileNameWithoutExtension(stream).Replace("chart", "Grafik ", StringComparison.Ordinal), ChartTitle(before), ChartTitle(after), colorsChanged ? colors : [], colorsChanged ? colors2 : []));
        }

        return changes.ToArray();
    }
}
