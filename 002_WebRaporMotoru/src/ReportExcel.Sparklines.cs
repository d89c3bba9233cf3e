/*
 * Builds the Excel-side parts of a report workbook: a separate worksheet of sparklines, Excel
 * table definitions with their totals rows, and drawing parts that anchor pictures to grid cells.
 * MakeSparklineSheet walks bands in print order and expands each band into its row or group
 * contexts through DrawingContexts and GroupScopes. It skips hidden objects via Excluded and
 * writes one sheet row per drawn sparkline. Sparklines sharing a definition are collected
 * together, and SparklineStyle wraps each collection in one styled group. WriteGridPictures writes
 * image entries straight into the archive, then hands the relationship and drawing XML to the
 * caller's write callback.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    /// <summary>
    /// Returns null when no printed band holds a sparkline object or when every candidate is hidden
    /// or excluded. The returned ReportExcelSheet has an empty totals dictionary.
    /// </summary>
    private static (XElement Worksheet, ReportExcelSheet Sheet)? MakeSparklineSheet(
        ReportDefinition report, ReportDataContext data, ReportOutputProfile output, IEnumerable<string> sheetNames, CancellationToken cancellation)
    {
        // Pairs each printed band with its sparkline objects and keeps only bands that have at
        // least one, so bands without sparklines are never expanded into row contexts.
        var bands = ReportSections.PrintOrder(report, data, output, true)
            .SelectMany(page => page.Bands.Select(band => (Page: page, Band: band,
                Objects: band.Objects.OfType<ReportSparklineObject>().ToArray())))
            .Where(candidate => candidate.Objects.Length > 0)
            .ToArray();
        if (bands.Length == 0) return null;
        // Sheet names are compared case-insensitively. If "Mini grafikler" and "Mini grafikler 2"
        // are already taken, the loop settles on "Mini grafikler 3". The name must be final here
        // because every sparkline formula below quotes it.
        var names = sheetNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = "Mini grafikler";
        for (var suffix = 2; names.Contains(name); suffix++) name = $"Mini grafikler {suffix}";
        XElement rows = new(Sheet + "sheetData");
        // Row 1 holds the headers, so data rows start at Excel row 2.
        rows.Add(new XElement(Sheet + "row", new XAttribute("r", 1), TextCell("A1", "Rapor nesnesi", 2), TextCell("B1", "Mini grafik", 2)));
        // Sparklines whose objects share the same ReportSparkline key go into one collection,
        // which becomes a single sparklineGroup carrying that key's style.
        var groups = new Dictionary<ReportSparkline, XElement>();
        int excelRow = 2, longestSeries = 0;
        foreach (var (page, band, objects) in bands)
        {
            // ToDictionary throws on duplicate container ids. The lookup below throws if an object
            // names a container that is not in this band.
            var containers = band.Objects.OfType<ReportContainerObject>().ToDictionary(container => container.Id);
            foreach (var (row, group) in DrawingContexts(report, data, band))
            {
                cancellation.ThrowIfCancellationRequested();
                if (!data.BandVisible(band, row, group)) continue;
                foreach (var item in objects)
                {
                    if (Excluded(item, data, band, row)) continue;
                    // An object whose container is hidden in this context is skipped too, judged
                    // with the same row.
                    if (item.ContainerId is { } containerId && Excluded(containers[containerId], data, band, row)) continue;
                    // Excel's row limit is 1,048,576. The check runs before the row is written, so
                    // the sheet never goes past that limit.
                    if (excelRow > 1_048_576)
                        throw new InvalidDataException("Mini grafik sayfası Excel satır sınırını aşıyor.");
                    var series = data.SparklineSeries(item.Sparkline, band.DataSourceId, row, group);
                    // The label joins only the non-empty ids. Page "P1", an empty band id and item
                    // "S3" give "P1 / S3". Row index 4 then appends " · 5", shown one-based; group
                    // contexts use the group's start row instead.
                    var context = string.Join(" / ", new[] { page.Id, band.Id, item.Id }.Where(segment => !string.IsNullOrEmpty(segment)));
                    if ((row ?? group?.Start) is { } displayedRow) context += " · " + (displayedRow + 1).ToString(Invariant);
                    var address = Address(2, excelRow);
                    // Object height in millimetres becomes row height in points. For example, 20
                    // mm × 72 / 25.4 = 56.69, which rounds to 57. The result is clamped to Excel's
                    // 15–409 point range.
                    var row2 = new XElement(Sheet + "row", new XAttribute("r", excelRow), new XAttribute("customHeight", 1),
                        new XAttribute("ht", Math.Clamp(Math.Round(item.Height * 72m / 25.4m), 15m, 409m)),
                        TextCell(Address(1, excelRow), context), TextCell(address, series.Length == 0 ? "Veri yok" : ""));
                    if (series.Length > 0)
                    {
                        // Series values fill column C onward, so point 0 lands in C and the last
                        // point lands in column series.Length + 2.
                        for (var point = 0; point < series.Length; point++)
                            row2.Add(new XElement(Sheet + "c", new XAttribute("r", Address(point + 3, excelRow)),
                                new XElement(Sheet + "v", series[point])));
                        longestSeries = Math.Max(longestSeries, series.Length);
                        if (!groups.TryGetValue(item.Sparkline, out var collection))
                            groups.Add(item.Sparkline, collection = new XElement(Excel2010 + "sparklines"));
                        // A four-point series on row 5 gives the data range 'Mini grafikler'!C5:F5
                        // and draws in B5.
                        collection.Add(new XElement(Excel2010 + "sparkline",
                            new XElement(ExcelFormula + "f", $"'{name}'!{Address(3, excelRow)}:{Address(series.Length + 2, excelRow)}"),
                            new XElement(ExcelFormula + "sqref", address)));
                    }
                    rows.Add(row2);
                    excelRow++;
                }
            }
        }
        // A counter still at 2 means nothing was written, so no sheet is produced.
        if (excelRow == 2) return null;
        // Columns C through longestSeries + 2 are hidden. The sparklines still plot them because
        // SparklineStyle sets displayHidden.
        XElement worksheet = new(Sheet + "worksheet",
            new XElement(Sheet + "cols", SparklineColumn(1, 1, 45), SparklineColumn(2, 2, 24),
                longestSeries == 0 ? null : SparklineColumn(3, longestSeries + 2, 13, true)),
            rows,
            groups.Count == 0 ? null : new XElement(Sheet + "extLst",
                new XElement(Sheet + "ext", new XAttribute("uri", "{05C60535-1F16-4fd2-B633-F4F36F0B64E0}"),
                    new XElement(Excel2010 + "sparklineGroups",
                        new XAttribute(XNamespace.Xmlns + "x14", Excel2010),
                        new XAttribute(XNamespace.Xmlns + "xm", ExcelFormula),
                        groups.Select(pair => SparklineStyle(pair.Key, pair.Value))))));
        // The same sheetData element is handed on in the ReportExcelSheet.
        return (worksheet, new ReportExcelSheet(name, rows, new Dictionary<string, ReportExcelTotal>()));
    }

    /// <summary>
    /// As in the layout, an object is left out where its row rule or a visual event hides it in
    /// this band instance.
    /// </summary>
    private static bool Excluded(ReportObject item, ReportDataContext data, ReportBand band, int? row, ReportGroupScope? group = null) =>
        row is { } index && band.DataSourceId is { } sourceId && data.MatchingRule(item, sourceId, index)?.Hide == true
        || data.VisualStyle(band, item.Id, row, group)?.Hide == true;

    /// <summary>
    /// Group header and footer bands are drawn once per matching group scope at any nesting depth.
    /// Data and child bands are drawn once per row of their source. Every other band is drawn once,
    /// with neither a row nor a group. Single throws unless exactly one group definition has the
    /// band's id.
    /// </summary>
    private static IEnumerable<(int? Row, ReportGroupScope? Group)> DrawingContexts(
        ReportDefinition report, ReportDataContext data, ReportBand band)
    {
        if (band.GroupId is { } groupId && band.Kind is ReportBandKind.GroupHeader or ReportBandKind.GroupFooter)
        {
            var sourceId = report.Groups.Single(group => group.Id == groupId).DataSourceId;
            return GroupScopes(data.Groups(sourceId), groupId).Select(group => (Row: (int?)null, Group: group));
        }
        if (band.DataSourceId is { } sourceId2 && band.Kind is ReportBandKind.Data or ReportBandKind.Child)
            return Enumerable.Range(0, data.Rows(sourceId2).Count).Select(row => ((int?)row, (ReportGroupScope?)null));
        return new[] { (Row: (int?)null, Group: (ReportGroupScope?)null) };
    }

    /// <summary>
    /// Searches depth-first in source order. Once a scope matches, its children are not searched,
    /// so a nested scope with the same id beneath it is not returned.
    /// </summary>
    private static IEnumerable<ReportGroupScope> GroupScopes(ReportGroupScope[] groups, string id)
    {
        foreach (var group in groups)
        {
            if (group.Definition.Id == id) yield return group;
            else foreach (var match in GroupScopes(group.Children, id)) yield return match;
        }
    }

    /// <summary>
    /// Column maps to "column" and WinLoss to Excel's "stacked" type; everything else becomes
    /// "line". Markers plus high and low highlighting apply only to line sparklines with Markers
    /// set. Negative highlighting applies to the other kinds. A line width of 0.5 mm gives a
    /// lineWeight of about 1.417 points.
    /// </summary>
    private static XElement SparklineStyle(ReportSparkline sparkline, XElement series)
    {
        var type = sparkline.Kind switch { ReportSparklineKind.Column => "column", ReportSparklineKind.WinLoss => "stacked", _ => "line" };
        var presentation = sparkline.Markers && sparkline.Kind == ReportSparklineKind.Line;
        return new XElement(Excel2010 + "sparklineGroup", new XAttribute("type", type), new XAttribute("displayHidden", 1),
            new XAttribute("lineWeight", sparkline.LineWidth * 72m / 25.4m), new XAttribute("markers", presentation),
            new XAttribute("high", presentation), new XAttribute("low", presentation),
            new XAttribute("negative", sparkline.Kind != ReportSparklineKind.Line),
            SparklineColor("colorSeries", sparkline.Color), SparklineColor("colorNegative", sparkline.NegativeColor),
            SparklineColor("colorMarkers", sparkline.Color), SparklineColor("colorHigh", "#1e8449"),
            SparklineColor("colorLow", sparkline.NegativeColor), series);
    }

    /// <summary>
    /// An alpha byte is prepended, so "#1e8449" is written as "FF1E8449".
    /// </summary>
    private static XElement SparklineColor(string name, string color) =>
        new(Excel2010 + name, new XAttribute("rgb", "FF" + color.TrimStart('#').ToUpperInvariant()));
    /// <summary>
    /// With hidden false the attribute is null, and XElement drops null content.
    /// </summary>
    private static XElement SparklineColumn(int first, int last, int width, bool hidden = false) =>
        new(Sheet + "col", new XAttribute("min", first), new XAttribute("max", last), new XAttribute("width", width),
            new XAttribute("customWidth", 1), hidden ? new XAttribute("hidden", 1) : null);
    /// <summary>
    /// Accepts 1–100 characters that start with a letter or underscore and contain only letters,
    /// digits, dots and underscores. Names matched by TableCellAddress are rejected as well.
    /// </summary>
    internal static bool ValidTableName(string name) =>
        name is { Length: > 0 and <= 100 } && (char.IsLetter(name[0]) || name[0] == '_') &&
        name.All(character => char.IsLetterOrDigit(character) || character is '.' or '_') && !TableCellAddress.IsMatch(name);
    /// <summary>
    /// Only group-sheet tables get suffixed names. The suffix starts at index and climbs until
    /// names.Add succeeds, so "Satis" at index 3 with "Satis_3" taken becomes "Satis_4". Other
    /// tables keep the configured name and are not recorded in names.
    /// </summary>
    private static XElement WriteStructuredTable(StructuredSheet table, int index, HashSet<string> names)
    {
        var workbookName = table.Options.Name;
        if (table.GroupSheet)
        {
            var suffix = index;
            do workbookName = table.Options.Name + "_" + (suffix++).ToString(Invariant); while (!names.Add(workbookName));
        }
        var first = Address(1, table.Header);
        var lastRow = Address(table.Columns.Length, table.LastDetail);
        // With 4 columns, header row 2, last detail row 10 and totals, ref is A2:D11 while
        // autoFilter stays A2:D10.
        var lastTotal = table.Totals is null ? lastRow : Address(table.Columns.Length, table.LastDetail + 1);
        return new XElement(Sheet + "table", new XAttribute("id", index), new XAttribute("name", workbookName),
            new XAttribute("displayName", workbookName), new XAttribute("ref", first + ":" + lastTotal),
            new XAttribute("totalsRowCount", table.Totals is null ? 0 : 1), new XAttribute("totalsRowShown", table.Totals is not null),
            table.Options.AutoFilter ? new XElement(Sheet + "autoFilter", new XAttribute("ref", first + ":" + lastRow)) : null,
            new XElement(Sheet + "tableColumns", new XAttribute("count", table.Columns.Length), table.Columns.Select((column, position) =>
                new XElement(Sheet + "tableColumn", new XAttribute("id", position + 1), new XAttribute("name", column.Heading),
                    table.Totals?.LabelColumn == position ? new XAttribute("totalsRowLabel", "Görünür toplam") : null,
                    (table.Totals?.Sum[position] ?? false) ? new XAttribute("totalsRowFunction", "sum") : null))),
            new XElement(Sheet + "tableStyleInfo", new XAttribute("name", table.Options.Theme switch
            {
                ReportExcelTableTheme.Green => "TableStyleMedium7",
                ReportExcelTableTheme.Orange => "TableStyleMedium3",
                ReportExcelTableTheme.Gray => "TableStyleMedium1",
                _ => "TableStyleMedium2"
            }), new XAttribute("showFirstColumn", false), new XAttribute("showLastColumn", false),
                new XAttribute("showRowStripes", table.Options.BandedRows), new XAttribute("showColumnStripes", table.Options.BandedColumns)));
    }
    /// <summary>
    /// Row elements are taken by position, so element n stands for sheet row n, and cells are
    /// matched to columns by position as well. The sums are cached beside each SUBTOTAL(109,…)
    /// formula, which ignores hidden rows. The file therefore shows visible totals before Excel
    /// recalculates.
    /// </summary>
    private static TableTotals AddTableTotals(XElement total, XElement sheetData, ReportExcelColumn[] columns, bool[] numeric, int first, int last)
    {
        var sums = new double[columns.Length];
        foreach (var row in sheetData.Elements(Sheet + "row").Skip(first - 1).Take(last - first + 1))
            foreach (var (cell, index) in row.Elements(Sheet + "c").Select((cell, index) => (cell, index)))
                if (numeric[index] && double.TryParse((string?)cell.Element(Sheet + "v"), NumberStyles.Float,
                        Invariant, out var value))
                    sums[index] += value;
        // The label goes in the first non-numeric column. When every column is numeric, FindIndex
        // returns -1 and no label cell is written.
        var label = Array.FindIndex(numeric, value => !value);
        for (var index = 0; index < columns.Length; index++)
        {
            var reference = Address(index + 1, last + 1);
            if (index == label) total.Add(TextCell(reference, "Görünür toplam", 5));
            else if (numeric[index])
            {
                var column = index + 1;
                // The style index is format × 6 + 5, with Number2 used when the column has no
                // format.
                total.Add(new XElement(Sheet + "c", new XAttribute("r", reference),
                    new XAttribute("s", (int)(columns[index].Format == 0 ? ReportTextFormat.Number2 :
                        columns[index].Format) * 6 + 5),
                    new XElement(Sheet + "f", $"SUBTOTAL(109,{Address(column, first)}:{Address(column, last)})"),
                    new XElement(Sheet + "v", sums[index].ToString("G15", Invariant))));
            }
            else total.Add(new XElement(Sheet + "c", new XAttribute("r", reference)));
        }
        return new TableTotals(label, numeric);
    }
    /// <summary>
    /// Each distinct image id is written once, and rId numbers are assigned in first-seen order.
    /// Pictures reuse an entry through the image's relationship id. Single throws if a picture's
    /// resource is absent or duplicated.
    /// </summary>
    private static void WriteGridPictures(ZipArchive archive, int sheet, GridPictures pictures, ReportResource[] resources, Action<string, XElement> write)
    {
        const long EmuPerMillimetre = 36_000;
        XNamespace anchor = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        XNamespace draw = "http://schemas.openxmlformats.org/drawingml/2006/main";
        // ToArray runs the media writes right away, before the relationship part is produced.
        var images = pictures.Items.Select(item => item.Image).Distinct(StringComparer.Ordinal).Select((id, index) =>
        {
            var resource = resources.Single(candidate => candidate.Id == id);
            var extension = resource.MediaType == "image/png" ? "png" : "jpeg";
            var name = $"grid{sheet}-{index + 1}.{extension}";
            // The entry stream is disposed before the next CreateEntry, because a ZipArchive being
            // created allows only one open entry stream at a time.
            using var stream = archive.CreateEntry("xl/media/" + name).Open();
            stream.Write(resource.Data);
            return (Image: id, Name: name, Id: "rId" + (index + 1));
        }).ToArray();
        write($"xl/drawings/_rels/grid{sheet}.xml.rels", new XElement(Relationships + "Relationships",
            images.Select(image => Relationship(image.Id, "image", "../media/" + image.Name))));
        write($"xl/drawings/grid{sheet}.xml", new XElement(anchor + "wsDr", pictures.Items.Select((item, index) =>
        {
            // Millimetres become EMUs at 36,000 per millimetre, so 25 mm gives 900,000.
            var width = (long)(item.Width * EmuPerMillimetre);
            var height = (long)(item.Height * EmuPerMillimetre);
            return new XElement(anchor + "oneCellAnchor", new XElement(anchor + "from", new XElement(anchor + "col", item.Column),
                new XElement(anchor + "colOff", 0), new XElement(anchor + "row", item.Row), new XElement(anchor + "rowOff", 0)),
                new XElement(anchor + "ext", new XAttribute("cx", width), new XAttribute("cy", height)),
                new XElement(anchor + "pic", new XElement(anchor + "nvPicPr", new XElement(anchor + "cNvPr", new XAttribute("id", index + 1),
                    new XAttribute("name", "Resim " + (index + 1))), new XElement(anchor + "cNvPicPr")),
                    new XElement(anchor + "blipFill", new XElement(draw + "blip", new XAttribute(Office + "embed",
                        images.Single(image => image.Image == item.Image).Id)), new XElement(draw + "stretch", new XElement(draw + "fillRect"))),
                    new XElement(anchor + "spPr", new XElement(draw + "xfrm", new XElement(draw + "off", new XAttribute("x", 0),
                        new XAttribute("y", 0)), new XElement(draw + "ext", new XAttribute("cx", width), new XAttribute("cy", height))),
                        new XElement(draw + "prstGeom", new XAttribute("prst", "rect"), new XElement(draw + "avLst")))),
                new XElement(anchor + "clientData"));
        })));
    }
}
