/*
 * Tests that ReportExcel turns a grouped sales report into an .xlsx file and a snapshot, by
 * unzipping the bytes and reading the worksheet, workbook and style XML with LINQ to XML. Report
 * builds a definition whose defaults can be changed per test: a condition on the data band,
 * visible totals only, or a different chart. Data pairs it with the fixed Sales rows. Cells,
 * Totals and Sum turn the written sheet and the source rows into numbers, so that each test can
 * compare the sheet's totals with sums taken directly from Sales.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace WebRaporMotoru.Tests;

public class ReportExcelTests
{
    /// <summary>
    /// SpreadsheetML namespace; every element lookup in these tests is qualified with it.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Amounts are written and parsed with a '.' decimal point, whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>24 sales rows, already in region and city order: Ege (İzmir, Manisa), Marmara (Bursa, İstanbul).</summary>
    private static readonly string[][] Sales = [.. Enumerable.Range(0, 24).Select(index => new[]
    {
        index < 12 ? "Ege" : "Marmara",
        index < 6 ? "İzmir" : index < 12 ? "Manisa" : index < 18 ? "Bursa" : "İstanbul",
        $"Müşteri {index + 1}",
        (100m + index * 37.25m).ToString(Invariant),
        (index % 5 + 1).ToString(Invariant),
    })];

    /// <summary>
    /// Region and city groups, a data band with customer and amount fields, and a summary band with
    /// a column chart over Bolge and Tutar; the Excel profile lists five columns, groups by region
    /// then city, and adds city, region and grand totals of Tutar.
    /// </summary>
    private static ReportDefinition Report(string? visibleWhen = null, bool visibleTotalsOnly = false,
        Func<ReportChartObject, ReportChartObject>? chart = null)
    {
        // With no chart callback the default column chart is used unchanged.
        chart ??= column => column;
        // A 30-wide text object bound to one column of the sales source, named "field" plus the
        // column.
        static ReportTextObject Field(string column, decimal x) => new()
        {
            Id = "field" + column, X = x, Width = 30, Height = 6,
            Value = new ReportValueBinding { Kind = ReportValueKind.Field, DataSourceId = "sales", Column = column },
        };
        // The city group names "region" as its parent, so city totals nest inside region totals;
        // the summary with no GroupId is the grand total.
        return new ReportDefinition
        {
            Title = "Bölge satışları",
            VisibleTotalsOnly = visibleTotalsOnly,
            DataSources =
            [
                new ReportDataSource("sales", Guid.Parse("6f1c1d2e-3a4b-4c5d-8e9f-0a1b2c3d4e5f"),
                [
                    new("Bolge", ReportValueType.Text, "Bolge", null), new("Sehir", ReportValueType.Text, "Sehir", null),
                    new("Musteri", ReportValueType.Text, "Musteri", null), new("Tutar", ReportValueType.Number, "Tutar", null),
                    new("Adet", ReportValueType.Number, "Adet", null),
                ]),
            ],
            Groups = [new ReportGroupDefinition("region", "sales", "Bolge"), new ReportGroupDefinition("city", "sales", "Sehir", "region")],
            Page = new ReportPage
            {
                Id = "main",
                Bands =
                [
                    new ReportBand { Id = "rows", Kind = ReportBandKind.Data, DataSourceId = "sales", VisibleWhen = visibleWhen,
                        Objects = [Field("Musteri", 0), Field("Tutar", 40)] },
                    new ReportBand { Id = "summary", Kind = ReportBandKind.ReportSummary, MinHeight = 80,
                        Objects = [chart(new ReportChartObject { Id = "chart", Width = 186, Height = 80, ChartType = ReportChartType.Column,
                            DataSourceId = "sales", CategoryColumn = "Bolge", ValueColumn = "Tutar", IncludeInExcel = true,
                            Title = "Bölgeye göre tutar" })] },
                ],
            },
            Excel = new ReportExcelProfile("sales",
                [
                    new ReportExcelColumn("Bolge", "Bölge"), new ReportExcelColumn("Sehir", "Şehir"), new ReportExcelColumn("Musteri", "Müşteri"),
                    new ReportExcelColumn("Tutar", "Tutar", ReportTextFormat.Number2, DataBar: new ReportExcelDataBar()),
                    new ReportExcelColumn("Adet", "Adet", ReportTextFormat.Number0),
                ],
                ["region", "city"],
                [
                    new ReportExcelSummary(Heading: "Şehir toplamı", Column: "Tutar", Function: ReportAggregateFunction.Sum, GroupId: "city"),
                    new ReportExcelSummary(Heading: "Bölge toplamı", Column: "Tutar", Function: ReportAggregateFunction.Sum, GroupId: "region"),
                    new ReportExcelSummary(Heading: "Genel toplam", Column: "Tutar", Function: ReportAggregateFunction.Sum),
                ],
                SheetName: "Satışlar", Print: new ReportExcelPrintOptions(Landscape: true, FitWidth: true)),
        };
    }

    /// <summary>
    /// The only data set, "sales", uses the definition's own column list over the 24 Sales rows.
    /// </summary>
    private static ReportDataContext Data(ReportDefinition report) => new(report, new Dictionary<string, ReportDataSet>
    {
        ["sales"] = new(report.DataSources[0].Columns, Sales),
    });

    /// <summary>Cells of one worksheet part by reference; inline strings read as their text.</summary>
    private static Dictionary<string, string> Cells(ZipArchive archive, string part) =>
        XDocument.Load(archive.GetEntry(part)!.Open()).Descendants(Main + "c").ToDictionary(
            cell => (string)cell.Attribute("r")!,
            cell => (string?)cell.Element(Main + "v") ?? string.Concat(cell.Descendants(Main + "t").Select(text => text.Value)));

    /// <summary>
    /// Sums column 3 (Tutar) over matching Sales rows; for example the İzmir rows, indexes 0 to 5,
    /// give 600 + 37.25 × 15 = 1158.75.
    /// </summary>
    private static decimal Sum(Func<string[], bool> rows) => Sales.Where(rows).Sum(row => decimal.Parse(row[3], Invariant));

    /// <summary>Value in column D of every row whose column A reads the heading, in sheet order.</summary>
    private static decimal[] Totals(Dictionary<string, string> cells, string heading) =>
        [.. cells.Where(cell => cell.Key.StartsWith('A') && cell.Value == heading)
            .Select(cell => int.Parse(cell.Key[1..], Invariant)).Order()
            .Select(row => decimal.Parse(cells[$"D{row}"], Invariant))];

    /// <summary>
    /// Every Tutar cell and every total on the first sheet is checked against sums taken from
    /// Sales, as are the chart sheet and the snapshot totals.
    /// </summary>
    [Fact]
    public void WorkbookHoldsRowsGroupTotalsDataBarAndChart()
    {
        var report = Report();
        var file = ReportExcel.Render(report, Data(report));
        using var archive = new ZipArchive(new MemoryStream(file));
        var workbook = XDocument.Load(archive.GetEntry("xl/workbook.xml")!.Open());
        // The data sheet takes the profile's SheetName; the chart's data is written to a second
        // sheet.
        Assert.Equal(["Satışlar", "Grafikler"], workbook.Descendants(Main + "sheet").Select(sheet => (string)sheet.Attribute("name")!));
        // A print-titles name is expected in the workbook.
        Assert.Contains(workbook.Descendants(Main + "definedName"), name => (string)name.Attribute("name")! == "_xlnm.Print_Titles");

        // Text cells read through Cells only if their text is in the cell itself; a cell with a v
        // element yields that value instead.
        var cells = Cells(archive, "xl/worksheets/sheet1.xml");
        // Every data row is written once, with its amount as a number in column D.
        var customers = cells.Where(cell => cell.Key.StartsWith('C') && cell.Value.StartsWith("Müşteri ")).ToArray();
        // Four cities of six rows give 24 customer cells, and none may be repeated or missing.
        Assert.Equal(24, customers.Length);
        foreach (var (reference, customer) in customers)
        {
            var source = Sales.Single(row => row[2] == customer);
            // reference[1..] drops the single column letter C and leaves the row number, which
            // then finds the amount in column D.
            Assert.Equal(decimal.Parse(source[3], Invariant), decimal.Parse(cells["D" + reference[1..]], Invariant));
        }
        // City totals in sheet order: 1158.75, 2499.75, 3840.75, 5181.75.
        Assert.Equal([Sum(row => row[1] == "İzmir"), Sum(row => row[1] == "Manisa"), Sum(row => row[1] == "Bursa"), Sum(row => row[1] == "İstanbul")],
            Totals(cells, "Şehir toplamı"));
        // Ege is 1158.75 + 2499.75 = 3658.5 and Marmara 9022.5; the grand total below is 12681.
        Assert.Equal([Sum(row => row[0] == "Ege"), Sum(row => row[0] == "Marmara")], Totals(cells, "Bölge toplamı"));
        Assert.Equal([Sum(_ => true)], Totals(cells, "Genel toplam"));

        var sheet = XDocument.Load(archive.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        // Exactly one conditional format, the data bar of the Tutar column.
        var bar = Assert.Single(sheet.Descendants(Main + "conditionalFormatting"));
        Assert.NotNull(bar.Descendants(Main + "dataBar").SingleOrDefault());
        // Counts the rows covered by sqref, e.g. "D3:D8 D11:D16" gives 6 + 6 = 12; the sum must be
        // 24, so the bar covers the data rows and skips the total rows.
        Assert.Equal(24, ((string)bar.Attribute("sqref")!).Split(' ').Sum(range => range.Split(':') is [var first, var last]
            ? int.Parse(last[1..], Invariant) - int.Parse(first[1..], Invariant) + 1 : 1));
        // Follows from Landscape: true in the profile's print options.
        Assert.Equal("landscape", (string)sheet.Descendants(Main + "pageSetup").Single().Attribute("orientation")!);

        // The chart sheet lists each region's amount and a chart part draws it.
        var chartCells = Cells(archive, "xl/worksheets/sheet2.xml");
        // Finds the cell reading "Ege" and reads the cell next to it by swapping column A for B,
        // so the category is expected in A and its amount in B.
        Assert.Equal(Sum(row => row[0] == "Ege"), decimal.Parse(chartCells[chartCells.Single(cell => cell.Value == "Ege").Key.Replace('A', 'B')], Invariant));
        Assert.NotNull(archive.GetEntry("xl/charts/chart1.xml"));

        // The snapshot that comparisons read lists the same totals.
        var snapshot = ReportExcel.RenderSnapshot(report, Data(report));
        // Totals of the first sheet only.
        var totals = snapshot.Sheets[0].Totals.Values;
        Assert.Equal(Totals(cells, "Şehir toplamı"), totals.Where(total => total.Heading == "Şehir toplamı").Select(total => decimal.Parse(total.Value, Invariant)));
        // The group label is built from source column names, not Excel headings, joined with " ·
        // ".
        Assert.Equal("Bolge: Ege · Sehir: İzmir", totals.First(total => total.Heading == "Şehir toplamı").Group);
        Assert.Equal(Sum(_ => true), decimal.Parse(totals.Single(total => total.Heading == "Genel toplam").Value, Invariant));
    }

    [Fact]
    public void ChartSheetHidesGridlinesAndBinsAHistogramWhateverTheCulture()
    {
        // The culture is changed on this thread and restored in finally, so a failed assertion
        // doesn't leave tr-TR for later tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        try
        {
            // A column chart may hide its gridlines.
            var plain = Report(chart: column => column with { HideGridlines = true });
            using (var archive = new ZipArchive(new MemoryStream(ReportExcel.Render(plain, Data(plain)))))
                Assert.DoesNotContain("majorGridlines", new StreamReader(archive.GetEntry("xl/charts/chart1.xml")!.Open()).ReadToEnd());
            // Adet runs 1 to 5 over 24 rows: six bins of 0.67 round up to a width of 1, also where
            // the culture writes decimals with a comma.
            var histogram = Report(chart: column => column with { ChartType = ReportChartType.Histogram, CategoryColumn = "Adet" });
            using var file = new ZipArchive(new MemoryStream(ReportExcel.Render(histogram, Data(histogram))));
            var bins = Cells(file, "xl/worksheets/sheet2.xml");
            Assert.Equal(["1 – 2", "2 – 3", "3 – 4", "4 – 5"], bins.Where(cell => cell.Value.Contains(" – ")).Select(cell => cell.Value));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>
    /// A matrix with Adet on rows and Bolge then Sehir on columns is added to the summary band, and
    /// the chart sheet is checked for its header rows.
    /// </summary>
    [Fact]
    public void MatrixSheetHeadsEachColumnOnceOnEveryLevel()
    {
        var report = Report();
        // Y 84 plus height 40 ends at 124, which is why the band's MinHeight is raised to 130
        // below.
        var matrix = new ReportMatrixObject { Id = "matrix", Y = 84, Width = 186, Height = 40, DataSourceId = "sales", RowColumn = "Adet", ColumnColumn = "Sehir",
            Layout = new ReportMatrixLayout([new("Adet")], [new("Bolge"), new("Sehir")], [new("Tutar", ReportChartAggregation.Sum, "Tutar")]) };
        var summary = report.Page.Bands[1];
        // Records are rebuilt with with-expressions: the data band is kept and the summary band
        // gets the matrix after the chart.
        report = report with { Page = report.Page with { Bands = [report.Page.Bands[0], summary with { MinHeight = 130, Objects = [.. summary.Objects, matrix] }] } };
        using var archive = new ZipArchive(new MemoryStream(ReportExcel.Render(report, Data(report))));
        var cells = Cells(archive, "xl/worksheets/sheet2.xml");
        // Matches the row part of each reference, which works here because all eight columns are
        // single letters.
        string[] Row(int number) => [.. cells.Where(cell => cell.Key[1..] == number.ToString(Invariant)).Select(cell => cell.Value)];
        // One heading per column key on each level, over the amounts below it.
        Assert.Equal(["", "Ege", "Ege", "Ege", "Marmara", "Marmara", "Marmara", "Genel toplam"], Row(1));
        Assert.Equal(["", "İzmir", "Manisa", "Ara toplam", "Bursa", "İstanbul", "Ara toplam", ""], Row(2));
        Assert.Equal(["Adet", "", "", "Toplam", "", "", "Toplam", "Toplam"], Row(3));
        // One row heading, four cities, two region subtotals and one grand total make eight cells
        // in the first body row.
        Assert.Equal(8, Row(4).Length);
    }

    [Fact]
    public void GridHeaderCellKeepsItsRoleFontUnderItsOwnStyle()
    {
        // A bold header cell with a style of its own (black text) stays bold on the sheet.
        var report = Report();
        // A one-column grid whose header row holds a bold literal "Müşteri" and whose body row
        // binds the Musteri field.
        var table = new ReportTableObject { Id = "grid", Width = 100, Height = 12, DataSourceId = "sales", Columns = [new("Musteri", "Müşteri")],
            Grid = new ReportCellGrid([100], [new ReportGridRow(6, [new(0, new ReportValueBinding { Kind = ReportValueKind.Literal, Text = "Müşteri" },
                Style: new ReportTextStyle { Bold = true })])], new ReportGridRow(6, [new(0, TemplateKit.Field("sales", "Musteri"))]), []) };
        // TableObjectId makes the Excel sheet follow this grid.
        report = report with { Page = report.Page with { Bands = [report.Page.Bands[0] with { Objects = [table] }, report.Page.Bands[1]] },
            Excel = report.Excel with { TableObjectId = "grid" } };
        using var archive = new ZipArchive(new MemoryStream(ReportExcel.Render(report, Data(report))));
        var sheet = XDocument.Load(archive.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        // An exact match on "Müşteri" picks the header, since body cells read "Müşteri 1" and so
        // on.
        var heading = sheet.Descendants(Main + "c").First(cell => cell.Descendants(Main + "t").Any(text => text.Value == "Müşteri"));
        var styles = XDocument.Load(archive.GetEntry("xl/styles.xml")!.Open());
        // The cell's s attribute indexes cellXfs, and that format's fontId indexes fonts, where a
        // b element means bold.
        var format = styles.Descendants(Main + "cellXfs").Single().Elements().ElementAt((int)heading.Attribute("s")!);
        var font = styles.Descendants(Main + "fonts").Single().Elements().ElementAt((int)format.Attribute("fontId")!);
        Assert.NotNull(font.Element(Main + "b"));
    }

    [Fact]
    public void VisibleTotalsOnlyCountsOnlyShownRowsInGroupTotals()
    {
        // The data band shows amounts of 300 and more. Every row stays on the sheet, but with
        // visible totals only each group total counts just the shown rows.
        var report = Report("[Tutar] >= 300", visibleTotalsOnly: true);
        // RenderSnapshot returns both the file bytes and the totals, so one render serves both
        // checks.
        var snapshot = ReportExcel.RenderSnapshot(report, Data(report));
        using var archive = new ZipArchive(new MemoryStream(snapshot.File));
        var cells = Cells(archive, "xl/worksheets/sheet1.xml");
        // The band condition hides no sheet rows: all 24 customers are still written.
        Assert.Equal(24, cells.Count(cell => cell.Key.StartsWith('C') && cell.Value.StartsWith("Müşteri ")));
        decimal Shown(Func<string[], bool> rows) => Sum(row => rows(row) && decimal.Parse(row[3], Invariant) >= 300);
        // Amounts reach 300 from index 6 on, so Ege counts only Manisa (2499.75) and Marmara all
        // of its 9022.5.
        Assert.Equal([Shown(row => row[0] == "Ege"), Shown(row => row[0] == "Marmara")], Totals(cells, "Bölge toplamı"));
        Assert.Equal([Shown(_ => true)], Totals(cells, "Genel toplam"));
        // Every İzmir amount is below 300 (the largest is 286.25), so its city total is 0.
        Assert.Equal(Shown(row => row[1] == "İzmir"), decimal.Parse(snapshot.Sheets[0].Totals.Values
            .First(total => total.Heading == "Şehir toplamı").Value, Invariant));
    }
}
