/*
 * Builds the workbook's stylesheet, print settings and some extra sheets. Styles makes six role
 * xfs per number format and appends one xf per requested variant after them. Equal variants share
 * new fonts and fills. MakeTabularSheets passes visibility masks to MakeSheet; with a split,
 * SplitGroups and GroupSheetName give one uniquely named sheet per group. AddPrintSetup and
 * MakeShapeSheet leave print ranges and drawings on the worksheet as annotations.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    /// <summary>
    /// Returns a styleSheet whose cellXfs hold six role entries per entry of Formats, so format
    /// position f and role r sit at f * 6 + r. Each variant then gets one extra xf, appended in
    /// ascending order of its value. An empty dictionary returns the base sheet unchanged.
    /// </summary>
    internal static XElement Styles(Dictionary<ReportExcelCellStyle, int> variants)
    {
        // Custom number format ids start at 164, after the built-in ones. Fonts: 0 regular 11 pt,
        // 1 bold 18 pt, 2 bold white 11 pt, 3 bold 11 pt. Fills 0 and 1 are the required none and
        // gray125 entries, then four solid colours at ids 2 to 5. Role r takes font 0 for r = 0,
        // font r for r = 1 or 2, font 3 otherwise, and fill r from r = 2 up, so role 2 is white
        // bold on the darkest fill.
        var styles = new XElement(Sheet + "styleSheet",
            new XElement(Sheet + "numFmts", new XAttribute("count", 3 + ChartCurrencies.Length),
                new XElement(Sheet + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "#,##0.0000")),
                new XElement(Sheet + "numFmt", new XAttribute("numFmtId", 165), new XAttribute("formatCode", ReportCulture.Current.ExcelDatePattern)),
                new XElement(Sheet + "numFmt", new XAttribute("numFmtId", 166), new XAttribute("formatCode", ReportCulture.Current.ExcelDateTimePattern)),
                ChartCurrencies.Select((format, index) => new XElement(Sheet + "numFmt",
                    new XAttribute("numFmtId", FirstCurrencyFormatId + index), new XAttribute("formatCode", ReportChartAppearance.FormatCode(format))))),
            new XElement(Sheet + "fonts", new XAttribute("count", 4),
                Enumerable.Range(0, 4).Select(index => new XElement(Sheet + "font",
                    index > 0 ? new XElement(Sheet + "b") : null, new XElement(Sheet + "sz", new XAttribute("val", index == 1 ? 18 : 11)),
                    new XElement(Sheet + "color", new XAttribute("rgb", index == 2 ? "FFFFFFFF" : "FF182639")), new XElement(Sheet + "name", new XAttribute("val", "Aptos"))))),
            new XElement(Sheet + "fills", new XAttribute("count", 6), new XElement(Sheet + "fill", new XElement(Sheet + "patternFill", new XAttribute("patternType", "none"))),
                new XElement(Sheet + "fill", new XElement(Sheet + "patternFill", new XAttribute("patternType", "gray125"))),
                new[] { "FF233C5A", "FFDCE8F3", "FFF0F5FA", "FFD2E1EF" }.Select(color => new XElement(Sheet + "fill",
                    new XElement(Sheet + "patternFill", new XAttribute("patternType", "solid"), new XElement(Sheet + "fgColor", new XAttribute("rgb", color)))))),
            new XElement(Sheet + "borders", new XAttribute("count", 1), new XElement(Sheet + "border", new XElement(Sheet + "left"), new XElement(Sheet + "right"),
                new XElement(Sheet + "top"), new XElement(Sheet + "bottom"), new XElement(Sheet + "diagonal"))),
            new XElement(Sheet + "cellStyleXfs", new XAttribute("count", 1),
                new XElement(Sheet + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
            new XElement(Sheet + "cellXfs", new XAttribute("count", Formats.Length * 6), Formats.SelectMany(format => Enumerable.Range(0, 6)
                .Select(role => new XElement(Sheet + "xf",
                    new XAttribute("numFmtId", format), new XAttribute("fontId", role == 0 ? 0 : role is 1 or 2 ? role : 3), new XAttribute("fillId", role < 2 ? 0 : role), new XAttribute("borderId", 0),
                    new XAttribute("xfId", 0), new XAttribute("applyFont", 1), new XAttribute("applyFill", 1), new XAttribute("applyNumberFormat", 1), new XAttribute("applyAlignment", 1),
                    new XElement(Sheet + "alignment", new XAttribute("vertical", "center"), new XAttribute("wrapText", 1)))))),
            new XElement(Sheet + "cellStyles", new XAttribute("count", 1), new XElement(Sheet + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
        if (variants.Count == 0) return styles;

        // Returns the new item's zero-based index, read from count before the add, and bumps count
        // so it keeps matching the children as long as it matched on entry.
        int Append(XElement collection, XElement item)
        {
            var index = (int)collection.Attribute("count")!;
            collection.Add(item);
            collection.SetAttributeValue("count", index + 1);
            return index;
        }

        var fonts = styles.Element(Sheet + "fonts")!;
        var fills = styles.Element(Sheet + "fills")!;
        var cells = styles.Element(Sheet + "cellXfs")!;
        // Taken before any variant is appended, so BaseStyle can only pick one of the role
        // entries.
        var bases = cells.Elements().ToArray();
        var fontIds = new Dictionary<(int Base, string Color, bool? Bold, bool? Italic), int>();
        var fillIds = new Dictionary<string, int>();
        // Ordering by the assigned value appends the xfs in that order, so a lower value gets an
        // earlier cellXfs position.
        foreach (var (style, index) in variants.OrderBy(pair => pair.Value))
        {
            // A copy, so changes leave the base xf untouched for later variants.
            var cell = new XElement(bases[style.BaseStyle]);
            if (style.TextColor is not null || style.Bold.HasValue || style.Italic.HasValue)
            {
                // Every change starts from the base role's font, so a colour-only change keeps its
                // weight and size. Equal combinations share one font through the key.
                var baseFontId = (int)cell.Attribute("fontId")!;
                var key = (baseFontId, style.TextColor, style.Bold, style.Italic);
                if (!fontIds.TryGetValue(key, out var fontId))
                {
                    var font = new XElement(fonts.Elements().ElementAt(key.baseFontId));
                    // The colour's first character is dropped and an opaque alpha added: "#1a2b3c"
                    // becomes "FF1A2B3C".
                    if (style.TextColor is {} color)
                        font.Element(Sheet + "color")!.SetAttributeValue("rgb", "FF" + color[1..].ToUpperInvariant());
                    // False removes an inherited b and true leaves exactly one; null keeps the
                    // base weight. Italic below follows the same rule.
                    if (style.Bold is { } bold)
                    {
                        font.Element(Sheet + "b")?.Remove(); if (bold) font.AddFirst(new XElement(Sheet + "b"));
                    }
                    if (style.Italic is { } italic)
                    {
                        font.Element(Sheet + "i")?.Remove(); if (italic) font.AddFirst(new XElement(Sheet + "i"));
                    }
                    // Recorded under its key so later variants with the same base font and changes
                    // reuse this id.
                    fontId = Append(fonts, font); fontIds.Add(key, fontId);
                }
                cell.SetAttributeValue("fontId", fontId);
            }
            if (style.FillColor is { } explicitFill)
            {
                // Fills are keyed by the colour string as given, so "#aabbcc" and "#AABBCC"
                // produce two fill entries.
                if (!fillIds.TryGetValue(explicitFill, out var fillId))
                {
                    var fill = new XElement(Sheet + "fill",
                        new XElement(Sheet + "patternFill", new XAttribute("patternType", "solid"),
                            new XElement(Sheet + "fgColor", new XAttribute("rgb", "FF" + explicitFill[1..].ToUpperInvariant()))));
                    fillId = Append(fills, fill); fillIds.Add(explicitFill, fillId);
                }
                cell.SetAttributeValue("fillId", fillId);
            }
            Append(cells, cell);
        }
        return styles;
    }

    /// <summary>
    /// Yields one rule per column that has a bar, passing its 1-based column number as both ends;
    /// null entries and a null Write result add nothing.
    /// </summary>
    static IEnumerable<XElement> DataBarRules(DataBarRange[] bars)
    {
        for (var column = 0; column < bars.Length; column++)
            if (bars[column]?.Write(column + 1, column + 1) is { } rule) yield return rule;
    }

    static IEnumerable<(ReportGroupScope Group, string Label)> SplitGroups(ReportDataContext data, ReportExcelProfile profile, bool[] visible, ReportGroupDefinition split)
    {
        IEnumerable<(ReportGroupScope Group, string Label)> Labelled(IEnumerable<ReportGroupScope> groups, string label)
        {
            foreach (var group in groups) yield return (group, label);
        }

        var source = profile.DataSourceId; var rows = data.Rows(source);
        var columns = data.Columns(source).Select((column, index) => (column.Name, index)).ToDictionary(item => item.Name, item => item.index, StringComparer.Ordinal);
        var related = data.RelatedSlices(source);
        // Without related slices, each data group gets an empty label, and MakeTabularSheets names
        // its sheet after the group value.
        if (related is null) return Labelled(data.Groups(source), "");
        // Each related slice (name, start, count) gives one scope per index from start to start +
        // count - 1, all labelled with the slice's name: ("Ankara", 10, 3) yields indexes 10, 11
        // and 12.
        return related.SelectMany(slice =>
        {
            var (valueName, start, count) = slice;
            return Enumerable.Range(start, count)
                .Select(index => (new ReportGroupScope(split, index, 1, []), valueName));
        });
    }

    /// <summary>
    /// Builds a sheet name from prefix and label that is not yet in names, and adds it there.
    /// </summary>
    static string GroupSheetName(string prefix, string label, HashSet<string> names)
    {
        // Control characters and the characters Excel rejects in sheet names become spaces.
        string clean = new(label.Select(character => char.IsControl(character) || "[]:*?/\\".Contains(character) ? ' ' : character).ToArray());
        // A sheet name may not start or end with an apostrophe, so those are trimmed; a label left
        // empty becomes "Boş".
        clean = clean.Trim().Trim('\'').Trim(); if (clean.Length == 0) clean = "Boş";
        string baseName = Valid(prefix, 11) + " · " + clean;
        // 31 characters is Excel's sheet name limit; trailing spaces or apostrophes left after
        // Valid are removed.
        var name = Valid(baseName, 31).TrimEnd(' ', '\'');
        int suffix = 2;
        // On a taken name the base is shortened to leave room for the marker, e.g. " (2)" takes
        // four characters so the base gets 27, and the number grows until a free name is found.
        while (!names.Add(name))
        {
            var marker = " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            name = Valid(baseName, 31 - marker.Length).TrimEnd(' ', '\'') + marker; suffix++;
        }
        return name;
    }

    /// <summary>
    /// A profile gets sheets only while its data source keeps a detail band in the output
    /// profile's pages. Position is the profile's 1-based place among the workbook's profiles.
    /// </summary>
    private static bool ShouldGenerateProfileSheet(ReportDefinition report, ReportDataContext data, ReportOutputProfile? output,
        ReportExcelProfile profile, int position) => !SkippedSources(report, data, output).Contains(profile.DataSourceId);

    /// <summary>
    /// The combined sheet (left out with OmitCombinedSheet), then with SplitByGroup one sheet per
    /// group at that level. Visible-details-only limits the rows, and visible-totals-only the rows
    /// summaries and expressions count.
    /// </summary>
    private static IEnumerable<(XElement, ReportExcelSheet sheet)> MakeTabularSheets(ReportDefinition report, ReportDataContext data,
        ReportOutputProfile? output, ReportExcelProfile profile, Dictionary<ReportExcelCellStyle, int> variants,
        IReadOnlyDictionary<string, bool[]>? visibility, bool visibleDetails, bool visibleTotals, CancellationToken cancellation)
    {
        // Every later step uses the profile with its linked columns applied.
        profile = UseLinkedColumns(report, profile);
        var shown = visibility?.GetValueOrDefault(profile.DataSourceId);
        // A gridded table prints only its visible rows, so its sheet holds only those too.
        var details = visibleDetails || LinkedTable(report, profile)?.Grid is not null ? shown : null;
        // Summaries and expressions count only visible rows when visibleTotals is set; expressions
        // get the masks of every source.
        var summaries = visibleTotals ? shown : null;
        var expressions = visibleTotals ? visibility : null;
        var sheets = new List<(XElement, ReportExcelSheet sheet)>();
        // Without a split this is the only sheet; with one it is kept unless OmitCombinedSheet
        // drops it.
        if (profile.SplitByGroup is null || !profile.OmitCombinedSheet)
            sheets.Add(MakeSheet(report, data, output, profile, variants, new(), details, summaries, expressions, cancellation));
        if (profile.SplitByGroup is not { } splitId) return sheets;
        var split = report.Groups.Single(group => group.Id == splitId);
        var rows = data.Rows(profile.DataSourceId);
        var column = Array.FindIndex(data.Columns(profile.DataSourceId), item => item.Name == split.Column);
        // Seeded with every Excel profile's sheet name, "Rapor" when unset, compared
        // case-insensitively, so no group sheet can reuse one.
        var names = report.AdditionalExcel.Prepend(report.Excel).OfType<ReportExcelProfile>()
            .Select(item => item.SheetName ?? "Rapor").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each listed group goes through GroupScopes with the split id, and every resulting scope
        // can become a sheet.
        foreach (var (group, label) in SplitGroups(data, profile, details, split))
            foreach (var scope in GroupScopes([group], splitId))
            {
                // Groups without a visible row get no sheet; an empty mask shows no row.
                if (details is { } mask && (mask.Length == 0 || !mask.AsSpan(scope.Start, scope.Count).Contains(true))) continue;
                // Without a label the title is the split column's value in the scope's first row,
                // or "(boş)" when that value is null.
                var title = label.Length > 0 ? label : rows[scope.Start][column] ?? "(boş)";
                // The scope and title go to MakeSheet so the sheet covers only this group, under
                // the derived sheet name.
                sheets.Add(MakeSheet(report, data, output, profile with { SheetName = GroupSheetName(profile.SheetName ?? "Rapor", title, names) },
                    variants, new(), details, summaries, expressions, cancellation, scope, title));
            }
        return sheets;
    }

    /// <summary>
    /// A structured table sheet holds the rows the document shows, so its filter and totals row
    /// work on those.
    /// </summary>
    private static (XElement, ReportExcelSheet sheet) MakeNativeTableSheet(ReportDefinition report, ReportDataContext data,
        ReportOutputProfile? output, ReportExcelProfile profile, Dictionary<ReportExcelCellStyle, int> variants,
        IReadOnlyDictionary<string, bool[]>? visibility, CancellationToken cancellation)
    {
        var shown = visibility?.GetValueOrDefault(profile.DataSourceId);
        // The same mask limits both rows and summaries, and expressions get the whole visibility
        // map; no flag turns this off here.
        return MakeSheet(report, data, output, UseLinkedColumns(report, profile), variants, new(), shown, shown, visibility, cancellation);
    }

    /// <summary>
    /// Yields print title names for one sheet, one per page panel: the number of column breaks plus
    /// one, each tied to the sheet through localSheetId.
    /// </summary>
    static IEnumerable<XElement> PrintNames((XElement Worksheet, ReportExcelSheet Sheet) sheet, int localIndex)
    {
        var local = Valid(sheet.Sheet.Name, 31);
        // Names with a space or apostrophe are quoted with apostrophes doubled: Ali'nin becomes
        // 'Ali''nin'.
        var quoted = local.Contains(' ') || local.Contains('\'') ? "'" + local.Replace("'", "''") + "'" : local;
        for (var panel = 0; panel < (sheet.Worksheet.Element(Sheet + "colBreaks")?.Elements().Count() ?? 0) + 1; panel++)
        {
            // Every row from 1 to 1,048,576, Excel's last row.
            var range = $"{quoted}!$1:$1048576";
            // The first panel uses the built-in Print_Titles name; later ones add .Panel2, .Panel3
            // and so on.
            var name = panel == 0 ? "_xlnm.Print_Titles" : $"_xlnm.Print_Titles.Panel{panel + 1}";
            yield return new XElement(Sheet + "definedName", new XAttribute("name", name),
                new XAttribute("localSheetId", localIndex), range.Normalize());
        }
    }

    /// <summary>
    /// Appends page setup elements from the configured options, or defaults built from page, and
    /// attaches the print ranges as an annotation.
    /// </summary>
    static void AddPrintSetup(XElement worksheet, ReportExcelPrintOptions? configured, ReportPage? page,
        int fixedColumns, int headerStart, int headerEnd, int columns, int rows, bool dynamic)
    {
        // An ampersand starts a header or footer code, so a literal one must be doubled.
        string Escape(string value) => value.Replace("&", "&&", StringComparison.Ordinal);
        // Excel stores margins in inches: 12 mm becomes about 0.472.
        decimal Inches(decimal millimeters) => millimeters / 25.4m;
        // Defaults go landscape only when the page is wider than tall; with no page both sides are
        // null, the comparison is false and the sheet stays portrait.
        var options = configured ?? new ReportExcelPrintOptions(ReportExcelPaper.A4, page?.Width > page?.Height, page?.Margins,
            false, true, null, false, false, false, false, null, null, false);
        // Falls back to the page's margins, then to 12 mm on every side.
        var margins = options.Margins ?? page?.Margins ?? new(12, 12, 12, 12);
        // sheetPr has to be the worksheet's first child, hence AddFirst.
        if (options.FitWidth) worksheet.AddFirst(new XElement(Sheet + "sheetPr", new XElement(Sheet + "pageSetUpPr", new XAttribute("fitToPage", 1))));
        if (options.CenterHorizontally || options.Gridlines)
            worksheet.Add(new XElement(Sheet + "printOptions",
                new XAttribute("horizontalCentered", options.CenterHorizontally), new XAttribute("gridLines", options.Gridlines)));
        bool hasHeader = options.Header is { Length: > 0 };
        bool hasFooter = options.Footer is { Length: > 0 } || options.PageNumbers;
        // Header and footer sit at half the matching margin, capped at 5 mm: a 12 mm top gives 5
        // mm, an 8 mm top 4 mm; zero when that part is absent.
        worksheet.Add(new XElement(Sheet + "pageMargins",
            new XAttribute("left", Inches(margins.Left)), new XAttribute("right", Inches(margins.Right)),
            new XAttribute("top", Inches(margins.Top)), new XAttribute("bottom", Inches(margins.Bottom)),
            new XAttribute("header", hasHeader ? Inches(Math.Min(5m, margins.Top / 2)) : 0m),
            new XAttribute("footer", hasFooter ? Inches(Math.Min(5m, margins.Bottom / 2)) : 0m)));
        // fitToWidth 1 with fitToHeight 0 fits one page wide and any number of pages tall; dynamic
        // sheets print across before down.
        worksheet.Add(new XElement(Sheet + "pageSetup", new XAttribute("paperSize", PaperCode(options.Paper)),
            new XAttribute("orientation", options.Landscape ? "landscape" : "portrait"),
            dynamic ? new XAttribute("pageOrder", "overThenDown") : null,
            options.BlackAndWhite ? new XAttribute("blackAndWhite", 1) : null,
            options.FitWidth ? new XAttribute("fitToWidth", 1) : null,
            options.FitWidth ? new XAttribute("fitToHeight", 0) : null));
        // &L and &R choose the left and right sections, &P / &N print page number and count:
        // footer "A & B" with numbers becomes "&LA && B&R&P / &N".
        if (hasHeader || hasFooter)
            worksheet.Add(new XElement(Sheet + "headerFooter",
                hasHeader ? new XElement(Sheet + "oddHeader", "&L" + Escape(options.Header!)) : null,
                hasFooter ? new XElement(Sheet + "oddFooter", (options.Footer is { Length: > 0 }
                        ? "&L" + Escape(options.Footer) : "")
                    + (options.PageNumbers ? "&R&P / &N" : "")) : null));
        // Repeated columns never exceed the sheet's column count; zero is passed for the header
        // end and print area when those options are off.
        worksheet.AddAnnotation(new SheetPrintRanges(Math.Min(columns, options.RepeatColumns ?? fixedColumns),
            headerStart, options.RepeatHeader ? headerEnd : 0, options.PrintArea ? columns : 0, options.PrintArea ? rows : 0));
    }
    /// <summary>
    /// SpreadsheetML paper size codes; any other value gets 9, A4.
    /// </summary>
    static int PaperCode(ReportExcelPaper paper) => paper switch
    {
        ReportExcelPaper.A3 => 8,
        ReportExcelPaper.A5 => 11,
        ReportExcelPaper.Letter => 1,
        ReportExcelPaper.Legal => 5,
        _ => 9
    };

    /// <summary>
    /// Lays out each shape from the print order beside its name, one block of rows per shape and
    /// context; returns null when nothing is placed.
    /// </summary>
    private static (XElement Worksheet, ReportExcelSheet Sheet)? MakeShapeSheet(
        ReportDefinition report, ReportDataContext data, ReportOutputProfile output,
        IEnumerable<string> sheetNames, CancellationToken cancellation)
    {
        // Only bands holding at least one shape object are kept, paired with their page.
        var instances = ReportSections.PrintOrder(report, data, output, true).SelectMany(page =>
            page.Bands.Select(band => (Page: page, Band: band, Shapes: band.Objects.OfType<ReportShapeObject>().ToArray())))
            .Where(candidate => candidate.Shapes.Length != 0).ToArray();
        if (instances.Length == 0) return null;
        var names = sheetNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first name not taken among "Şekiller", "Şekiller 2", "Şekiller 3", ignoring case.
        string name = "Şekiller"; for (int suffix = 2; names.Contains(name); suffix++) name = "Şekiller " + suffix;
        var rows = new XElement(Sheet + "sheetData", new XElement(Sheet + "row", new XAttribute("r", 1),
            TextCell("A1", "Rapor nesnesi", 2), TextCell("B1", "Şekil", 2)));
        var drawing = new XElement(SpreadsheetDrawing + "wsDr"); int rowIndex = 2, nextId = 1;
        foreach (var instance in instances)
        {
            // Looked up by id so a shape inside an excluded container is skipped too.
            var containers = instance.Band.Objects.OfType<ReportContainerObject>()
                .ToDictionary(container => container.Id);
            // The band's visibility and each shape's exclusion are checked for every drawing
            // context, with its row and group.
            foreach (var context in DrawingContexts(report, data, instance.Band))
            {
                cancellation.ThrowIfCancellationRequested();
                if (!data.BandVisible(instance.Band, context.Row, context.Group)) continue;
                foreach (var shape in instance.Shapes)
                {
                    if (Excluded(shape, data, instance.Band, context.Row, context.Group)) continue;
                    if (shape.ContainerId is { } parentId
                        && Excluded(containers[parentId], data, instance.Band, context.Row, context.Group)) continue;
                    // Millimetres to points, rounded up, plus 5, at least 15: 50 mm gives 141.73,
                    // then 142, then 147 points.
                    decimal height = Math.Max(15, Math.Ceiling(shape.Height * 72m / 25.4m) + 5);
                    // 409 points is Excel's tallest row, so 1,000 points spans 3 rows of 409, 409
                    // and 182.
                    int rowSpan = (int)Math.Ceiling(height / 409m);
                    // Refuses to go past row 1,048,576, Excel's last row.
                    if (rowIndex + rowSpan - 1 > 1_048_576) throw new InvalidDataException("Şekil sayfası Excel satır sınırını aşıyor.");
                    string shapeName = $"{instance.Page.Id} / {instance.Band.Id} / {shape.Id}";
                    // A context with a row or group appends its 1-based position to the name.
                    if ((context.Row ?? context.Group?.Start) is { } index) shapeName += " · " + (index + 1).ToString(Invariant);
                    drawing.Add(ShapeAnchor(shape, nextId++, rowIndex, shapeName));
                    for (int row = 0; row < rowSpan; row++)
                    {
                        decimal residual = Math.Min(409m, height - row * 409);
                        // Every row is at least 15 points, and only a shape's first row holds its
                        // name in column A.
                        rows.Add(new XElement(Sheet + "row", new XAttribute("r", rowIndex),
                            new XAttribute("ht", Math.Max(15m, residual)), new XAttribute("customHeight", 1),
                            row == 0 ? TextCell(Address(1, rowIndex), shapeName, 0) : null));
                        rowIndex++;
                    }
                }
            }
        }
        // Bands with shapes can still place nothing when every context is hidden or every shape
        // excluded.
        if (!drawing.HasElements) return null;
        // Column A is widened to 45 for the names; the sheet reaches its drawing through
        // relationship id rId1.
        var worksheet = new XElement(Sheet + "worksheet", new XElement(Sheet + "cols", new XElement(Sheet + "col",
            new XAttribute("min", 1), new XAttribute("max", 1), new XAttribute("width", 45), new XAttribute("customWidth", 1))),
            rows, new XElement(Sheet + "drawing", new XAttribute(Office + "id", "rId1")));
        // The drawing travels with the worksheet as an annotation.
        worksheet.AddAnnotation(new SheetShapes(drawing));
        return (worksheet, new ReportExcelSheet(name, rows, new Dictionary<string, ReportExcelTotal>()));
    }
    /// <summary>
    /// A one-cell anchor: the shape starts at column B in the given 1-based row, turned zero-based,
    /// and keeps its own size in EMU.
    /// </summary>
    static XElement ShapeAnchor(ReportShapeObject shape, int id, int row, string name)
    {
        XNamespace d = SpreadsheetDrawing;
        return new XElement(d + "oneCellAnchor", new XElement(d + "from", new XElement(d + "col", 1),
            new XElement(d + "colOff", 0), new XElement(d + "row", row - 1), new XElement(d + "rowOff", 0)),
            new XElement(d + "ext", new XAttribute("cx", ReportOfficeShape.Emu(shape.Width)),
                new XAttribute("cy", ReportOfficeShape.Emu(shape.Height))),
            new XElement(d + "sp", new XElement(d + "nvSpPr", new XElement(d + "cNvPr",
                new XAttribute("id", id), new XAttribute("name", name)), new XElement(d + "cNvSpPr")),
                ReportOfficeShape.Properties(d + "spPr", shape)),
            new XElement(d + "clientData"));
    }
}
