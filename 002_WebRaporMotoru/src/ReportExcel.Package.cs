/*
 * Builds an Excel workbook for a report as an in-memory OOXML zip package and returns its bytes
 * together with the sheet metadata and style table. Write resolves the report, the output profile
 * and the visibility data, turns the Excel profiles (plus generated ones for dynamic-column
 * tables) into worksheets, then appends matrix, rich, sparkline, shape and chart sheets in that
 * order. Each worksheet XElement carries annotations (pictures, structured table, shapes,
 * hyperlinks, print ranges), and the packaging step reads them to emit the matching drawing, table
 * and relationship parts. The sheet builders share one style-variant dictionary, which becomes
 * styles.xml and the snapshot's index-to-style map.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    /// <summary>
    /// Cancellation is checked here and again before every zip entry is written, so a cancelled
    /// request can stop partway through packaging.
    /// </summary>
    private static ReportExcelSnapshot Write(ReportDefinition report, ReportDataContext data, bool retainLayout, string? outputProfileId, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        ReportXml.Validate(report);
        // The culture scope is disposed only when the method returns, so every sheet builder and
        // the XML writing run under the data's culture.
        using var cultureScope = ReportCulture.Use(data.Culture);
        report = ReportTemplateInheritance.Resolve(report);
        var main = report.Excel;
        var output = ReportOutputProfiles.Resolve(report, outputProfileId);
        var skippedSources = SkippedSources(report, data, output);
        // Shared style table: each sheet builder registers the cell styles it uses and gets back
        // an index, and Styles(variants) later turns the same dictionary into styles.xml.
        var variants = new Dictionary<ReportExcelCellStyle, int>();
        // Efektif değer özelliklerle tamamlanır.
        var visibleDetails = output?.ExcelVisibleDetailsOnly ?? report.ExcelVisibleDetailsOnly;
        // Because || binds tighter than ??, an output profile's setting is used on its own; only
        // without a profile does the report flag, or details-only mode, switch totals-only on.
        var visibleTotals = output?.ExcelVisibleTotalsOnly ?? report.VisibleTotalsOnly || visibleDetails;
        var hasNativeTables = (report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).SelectMany(page => page.Bands).SelectMany(band => band.Objects)).OfType<ReportTableObject>().Any(table => table.Grid != null);
        // Visibility is computed only when a details-only or totals-only mode applies or a table
        // object with a grid exists anywhere in the report; otherwise it stays null.
        var visibility = visibleDetails || visibleTotals || report.VisibleTotalsOnly || hasNativeTables ? data.DetailVisibility(report, ReportSections.PrintOrder(report, data, output, true)) : null;
        // The main profile, when present, stays first so that it becomes sheet 1.
        var profiles = (main == null ? report.AdditionalExcel.AsEnumerable() : report.AdditionalExcel.Prepend(main)).ToList();
        var sheetNames = profiles.Select(profile => profile.SheetName ?? "Rapor").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dynamicIndex = 0;
        // Each dynamic-column table in print order that no profile targets by Id gets its own
        // generated profile, one per distinct table Id.
        foreach (var table in (ReportSections.PrintOrder(report, data, output, true).SelectMany(page => page.Bands).SelectMany(band => band.Objects)).OfType<ReportTableObject>().Where(item => item.DynamicColumns != null).DistinctBy(item => item.Id))
            if (!profiles.Any(profile => profile.TableObjectId == table.Id))
            {
                string name;
                // The number keeps rising until the name is new, ignoring case; if "Dinamik 1" is
                // already a profile sheet name, the first generated sheet becomes "Dinamik 2".
                do
                    name = "Dinamik " + (++dynamicIndex).ToString(Invariant);
                while (!sheetNames.Add(name));
                profiles.Add(new ReportExcelProfile(table.DataSourceId, [], [], [], name, table.Id));
            }
        var profileSheetCount = 0;
        // The counter is increased inside the predicate, so ShouldGenerateProfileSheet receives
        // each profile's 1-based position, rejected profiles included. A profile with a structured
        // table yields exactly one native table sheet, while a tabular profile may yield several
        // sheets.
        var sheets = profiles.Where(profile => ShouldGenerateProfileSheet(report, data, output, profile, ++profileSheetCount)).SelectMany(profile => profile.StructuredTable != null
            ? [MakeNativeTableSheet(report, data, output, profile, variants, visibility, cancellation)]
            : MakeTabularSheets(report, data, output, profile, variants, visibility, visibleDetails, visibleTotals, cancellation)).ToArray();
        // The names taken so far are passed on to the matrix and rich sheet builders.
        var matrixNames = sheets.Select(item => item.sheet.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, bool[]>? matrixVisibility = null;
        var matrixNumber = 0;
        var matrixSheets = ReportSections.PrintOrder(report, data, output, true).SelectMany(page => page.Bands).SelectMany(band => band.Objects).OfType<ReportMatrixObject>().Where(matrix => matrix.IncludeInExcel).DistinctBy(matrix => matrix.Id)
            .Select(matrix => MakeMatrixSheet(report, data, output, matrix, variants, ref matrixVisibility, ref matrixNumber, matrixNames, cancellation)).ToArray();
        sheets = sheets.Concat(matrixSheets).ToArray();
        if (MakeRichSheet(report, data, output, visibility, matrixNames, cancellation) is { } richSheet)
            sheets = sheets.Append(richSheet).ToArray();
        if (MakeSparklineSheet(report, data, output, sheets.Select(item => item.sheet.Name), cancellation) is { } sparklineSheet)
            sheets = sheets.Append(sparklineSheet).ToArray();
        if (MakeShapeSheet(report, data, output, sheets.Select(item => item.sheet.Name), cancellation) is { } shapeSheet)
            sheets = sheets.Append(shapeSheet).ToArray();
        // The empty check comes before charts are added, so a workbook that would hold only a
        // chart sheet is rejected too.
        if (sheets.Length == 0)
            throw new InvalidDataException(main == null ? "Excel çıktısı için veri sütunlarını veya çapraz tabloyu seçin." : "Seçilen çıktı profilinde Excel sayfası yok.");
        var workbookCharts = ReportExcelCharts.Create(report, data, output, sheets.Select(item => item.sheet.Name), cancellation);
        if (workbookCharts is not null)
            sheets = sheets.Append((workbookCharts.Worksheet, new ReportExcelSheet(workbookCharts.Name, workbookCharts.Rows, new Dictionary<string, ReportExcelTotal>()))).ToArray();
        using var stream = new MemoryStream();
        // leaveOpen is true and the archive is disposed at the end of this block, which writes the
        // zip directory before stream.ToArray reads the bytes.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Sheet numbers are 1-based and name every per-sheet part (sheetN.xml, tableN.xml,
            // gridN.xml, shapesN.xml), so sheets[index - 1] is the matching sheet.
            var sheetNumbers = Enumerable.Range(1, sheets.Length).ToArray();
            // Matrix chart sheets are left out even when they carry grid pictures, so they get no
            // grid drawing part.
            var pictureSheets = sheetNumbers.Where(index => sheets[index - 1].sheet.SheetKind != ReportExcelSheetKind.MatrixChart && sheets[index - 1].Item1.Annotation<GridPictures>() != null).ToArray();
            var tables = sheetNumbers.Where(index => sheets[index - 1].Item1.Annotation<StructuredSheet>() != null).ToArray();
            var structuredNames = profiles.Select(profile => profile.StructuredTable?.Name).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shapeSheets = sheetNumbers.Where(index => sheets[index - 1].Item1.Annotation<SheetShapes>() != null).ToArray();
            Entry("[Content_Types].xml", new XElement(Types + "Types",
                new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                pictureSheets.Length > 0 ? new[] { ("png", "image/png"), ("jpeg", "image/jpeg") }.Select(image => new XElement(Types + "Default", new XAttribute("Extension", image.Item1), new XAttribute("ContentType", image.Item2))) : null,
                Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                Override("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"),
                sheetNumbers.Select(index => Override("/xl/" + Part(index), "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")),
                tables.Select(index => Override($"/xl/tables/table{index}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.table+xml")),
                pictureSheets.Select(index => Override($"/xl/drawings/grid{index}.xml", "application/vnd.openxmlformats-officedocument.drawing+xml")),
                shapeSheets.Select(index => Override($"/xl/drawings/shapes{index}.xml", "application/vnd.openxmlformats-officedocument.drawing+xml")),
                workbookCharts is null ? null : workbookCharts.Parts.Select(part => Override("/xl/" + part.Path, part.MediaType))));
            Entry("_rels/.rels", new XElement(Relationships + "Relationships", Relationship(1, "officeDocument", "xl/workbook.xml")));
            // Defined names come only from sheets that carry print ranges, and the definedNames
            // element is left out when none exist.
            var definedNames = sheetNumbers.SelectMany(DefinedNames).ToArray();
            Entry("xl/workbook.xml", new XElement(Sheet + "workbook",
                new XAttribute(XNamespace.Xmlns + "r", Office.NamespaceName),
                new XElement(Sheet + "bookViews", new XElement(Sheet + "workbookView")),
                new XElement(Sheet + "sheets", sheetNumbers.Select(Sheet_)),
                definedNames.Length == 0 ? null : new XElement(Sheet + "definedNames", definedNames)));
            Entry("xl/_rels/workbook.xml.rels", new XElement(Relationships + "Relationships",
                sheetNumbers.Select(index => Relationship(index, "worksheet", Part(index))),
                Relationship(sheets.Length + 1, "styles", "styles.xml")));
            Entry("xl/styles.xml", Styles(variants));
            foreach (var index in sheetNumbers)
                Entry("xl/" + Part(index), sheets[index - 1].Item1);
            foreach (var index in sheetNumbers)
            {
                var sheet = sheets[index - 1].Item1;
                var relations = new List<XElement>();
                var gridPictures = sheet.Annotation<GridPictures>();
                // Within a sheet's rels file the grid drawing always uses relationship 1 and the
                // structured table relationship 2.
                if (gridPictures != null)
                {
                    relations.Add(Relationship(1, "drawing", $"../drawings/grid{index}.xml"));
                    // Entry is handed over as a callback so the picture parts go into the same
                    // archive with the same cancellation check and encoding.
                    WriteGridPictures(archive, index, gridPictures, data.Resources(report), Entry);
                }
                if (sheet.Annotation<StructuredSheet>() is { } structured)
                {
                    relations.Add(Relationship(2, "table", $"../tables/table{index}.xml"));
                    // The set of structured table names from all profiles is passed in along with
                    // the sheet number.
                    Entry($"xl/tables/table{index}.xml", WriteStructuredTable(structured, index, structuredNames));
                }
                if (relations.Count > 0)
                    Entry($"xl/worksheets/_rels/sheet{index}.xml.rels", new XElement(Relationships + "Relationships", relations));
            }
            // Her şekil çiziminin kendi ilişki defteri.
            foreach (var index in shapeSheets)
            {
                Entry($"xl/worksheets/_rels/sheet{index}.xml.rels", new XElement(Relationships + "Relationships", Relationship(1, "drawing", $"../drawings/shapes{index}.xml")));
                Entry($"xl/drawings/shapes{index}.xml", sheets[index - 1].Item1.Annotation<SheetShapes>()!.Drawing);
            }
            foreach (var index in sheetNumbers)
                if (sheets[index - 1].Item1.Annotation<RichSheetLinks>() is { } richLinks)
                    Entry($"xl/worksheets/_rels/sheet{index}.xml.rels", new XElement(Relationships + "Relationships", richLinks.Targets.Select((target, position) => new XElement(Relationships + "Relationship", new XAttribute("Id", Id(position + 1)), new XAttribute("Type", Office.NamespaceName + "/hyperlink"), new XAttribute("Target", target), new XAttribute("TargetMode", "External")))));
            if (workbookCharts?.Parts is { Length: > 0 } workbookChartParts)
            {
                Entry($"xl/worksheets/_rels/sheet{sheets.Length}.xml.rels", new XElement(Relationships + "Relationships",
                    Relationship(1, "drawing", "../drawings/drawing1.xml")));
                Entry("xl/drawings/_rels/drawing1.xml.rels", new XElement(Relationships + "Relationships",
                    Enumerable.Range(1, workbookCharts.Parts.Length - 1).Select(index => Relationship(index, "chart", $"../charts/chart{index}.xml"))));
                foreach (var part in workbookChartParts)
                    Entry("xl/" + part.Path, part.Document);
            }

            // The sheet's r:id is built from the same index as its worksheet relationship in
            // workbook.xml.rels.
            XElement Sheet_(int index) => new(Sheet + "sheet", new XAttribute("name", sheets[index - 1].sheet.Name),
                new XAttribute("sheetId", index), new XAttribute(Office + "id", Id(index)));

            // Print titles and the print area come from the ranges AddPrintSetup left on the sheet;
            // a sheet without print setup gets no names.
            IEnumerable<XElement> DefinedNames(int index)
            {
                if (sheets[index - 1].Item1.Annotation<SheetPrintRanges>() is not { } ranges) yield break;
                // Apostrophes in the sheet name are doubled inside the quotes, so a sheet named
                // O'Neil is referenced as 'O''Neil'.
                var quoted = "'" + sheets[index - 1].sheet.Name.Replace("'", "''") + "'";
                var titles = new List<string>();
                if (ranges.Columns > 0) titles.Add($"{quoted}!$A:${ColumnName(ranges.Columns)}");
                // The header rows form a whole-row range; HeaderStart 1 and HeaderEnd 3 on sheet
                // "Rapor" give 'Rapor'!$1:$3, and a column title range is joined to it with a
                // comma.
                if (ranges.HeaderEnd > 0) titles.Add($"{quoted}!${ranges.HeaderStart}:${ranges.HeaderEnd}");
                // index - 1 is passed as the zero-based position of the sheet the name belongs to.
                if (titles.Count > 0) yield return DefinedName("_xlnm.Print_Titles", string.Join(',', titles), index - 1);
                // A print area is written only when both its column count and its row count are
                // positive, and it always starts at $A$1.
                if (ranges.AreaColumns > 0 && ranges.AreaRows > 0)
                    yield return DefinedName("_xlnm.Print_Area", $"{quoted}!$A$1:${ColumnName(ranges.AreaColumns)}${ranges.AreaRows}", index - 1);
            }

            void Entry(string name, XElement document)
            {
                cancellation.ThrowIfCancellationRequested();
                var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                // Output is UTF-8 without a byte order mark, and CloseOutput closes the entry
                // stream after saving; a zip archive in create mode allows only one open entry
                // stream at a time.
                using var writer = XmlWriter.Create(entry.Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true });
                document.Save(writer);
            }
        }
        // The style dictionary is inverted for the snapshot, so callers look up a style by the
        // index that the sheet XML uses.
        return new ReportExcelSnapshot(stream.ToArray(), sheets.Select(item => item.sheet).ToArray(), variants.ToDictionary(pair => pair.Value, pair => pair.Key));
    }
}
