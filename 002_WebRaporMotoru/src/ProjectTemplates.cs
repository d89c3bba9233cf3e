/*
 * Builds the project schedule report template together with its sample data. Schedule defines one
 * task source and fills it with six fixed rows. It lays out an overview page with count and hour
 * totals and a Gantt chart, and a detail page with a task list. That list shares its column set
 * with the Excel export. All parts are tied together by the task source Id, and the finished
 * definition is returned with its data and parameter values.
 */
namespace WebRaporMotoru;

/// <summary>
/// Project schedule package. It owns its deterministic fact table, Gantt visualization,
/// fixed fields, Excel contract and PDF detail pagination.
/// </summary>
internal static class ProjectTemplates
{
    /// <summary>
    /// Assembles the template in a fixed order: source, rows, chart, summary band, grid columns,
    /// pages, and then the returned body.
    /// </summary>
    internal static TemplateBody Schedule()
    {
        // The column names given here are the keys that the chart, totals, grid and Excel columns
        // refer to, so renaming one means updating every string that names it.
        ReportDataSource tasks = TemplateKit.Source("proje-zaman-plani", "gorevler", TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Gorev"), TemplateKit.TextCol("Sorumlu"), TemplateKit.DateCol("Baslangic"), TemplateKit.DateCol("Bitis"), TemplateKit.NumCol("Ilerleme"), TemplateKit.NumCol("Saat"), TemplateKit.TextCol("Onculler"));
        // Predecessor cells hold comma-separated Kod values, such as "P-20,P-30" for P-40; the
        // first task has no predecessor, so its cell is null.
        ReportDataSet data = TemplateKit.Rows(tasks, new[]
        {
            new[] { "P-10", "Gereksinimleri kesinleştir", "İş analizi", TemplateKit.D(2026, 11, 16), TemplateKit.D(2026, 11, 18), TemplateKit.I(100), TemplateKit.I(16), null },
            new[] { "P-20", "Veri aktarımı denemesi", "Veri ekibi", TemplateKit.D(2026, 11, 19), TemplateKit.D(2026, 11, 23), TemplateKit.I(100), TemplateKit.I(24), "P-10" },
            new[] { "P-30", "Saha ekipmanını kur", "Operasyon", TemplateKit.D(2026, 11, 19), TemplateKit.D(2026, 11, 24), TemplateKit.I(80), TemplateKit.I(32), "P-10" },
            new[] { "P-40", "Uçtan uca kabul testi", "Kalite", TemplateKit.D(2026, 11, 25), TemplateKit.D(2026, 11, 30), TemplateKit.I(35), TemplateKit.I(48), "P-20,P-30" },
            new[] { "P-50", "Kullanıcı eğitimi", "Eğitim", TemplateKit.D(2026, 12, 1), TemplateKit.D(2026, 12, 3), TemplateKit.I(0), TemplateKit.I(18), "P-40" },
            new[] { "P-60", "Geçişi tamamla", "Operasyon", TemplateKit.D(2026, 12, 4), TemplateKit.D(2026, 12, 4), TemplateKit.I(0), TemplateKit.I(12), "P-40,P-50" },
        });
        // Placed at Y 19, below the summary labels, it ends at 130, inside the 137-high summary
        // band; the Gantt options pass five of the task column names.
        ReportChartObject gantt = new() { Id = "projectGantt", X = 0, Y = 19, Width = 186, Height = 111, ChartType = ReportChartType.Gantt, DataSourceId = tasks.Id, CategoryColumn = "Gorev", ValueColumn = null, IncludeInExcel = true, Title = "Saha geçişi · görevler ve bağımlılıklar", SeriesColor = "#245E69", Legend = ReportChartLegend.Bottom, Gantt = new ReportGanttOptions("Baslangic", "Bitis", "Ilerleme", "Kod", "Onculler", true) };
        // With the sample rows, the count shows 6 and the hour total shows 16+24+32+48+18+12 =
        // 150.
        ReportBand overview = TemplateKit.Band("schedule", ReportBandKind.ReportSummary, 137, null,
            TemplateKit.Label("taskCountLabel", "Görev", 0, 0, 43, 6, point: 8, bold: true, fill: "#EEF2F6", color: "#5F6C7B"),
            TemplateKit.Text("taskCountValue", TemplateKit.RowCount(tasks.Id), 43, 0, 25, 6, point: 10, bold: true, fill: "#EEF2F6", color: "#234357"),
            TemplateKit.Label("laborLabel", "Planlanan saat", 74, 0, 52, 6, point: 8, bold: true, fill: "#EEF2F6", color: "#5F6C7B"),
            TemplateKit.Text("laborValue", TemplateKit.Total(tasks.Id, "Saat", ReportAggregateFunction.Sum), 126, 0, 60, 6, point: 10, bold: true, format: ReportTextFormat.Number0, fill: "#EEF2F6", color: "#234357"),
            TemplateKit.Label("scheduleNote", "Bitiş günü plana dahildir. Oklar tamamlanması gereken öncül görevleri gösterir.", 0, 8, 186, 6, point: 8, color: "#5F6C7B"), gantt);
        // Widths add up to 15+44+22+19+19+16+12+39 = 186, the same width the labels and chart use;
        // this one array drives both the PDF grid and the Excel sheet, so a column change shows in
        // both.
        TemplateColumn[] cols =
        [
            new TemplateColumn("Kod", "Kod", 15), new TemplateColumn("Görev", "Gorev", 44, Grow: true), new TemplateColumn("Sorumlu", "Sorumlu", 22),
            new TemplateColumn("Başlangıç", "Baslangic", 19, ReportTextFormat.Date), new TemplateColumn("Bitiş", "Bitis", 19, ReportTextFormat.Date),
            new TemplateColumn("İlerleme %", "Ilerleme", 16, ReportTextFormat.Number0), new TemplateColumn("Saat", "Saat", 12, ReportTextFormat.Number0), new TemplateColumn("Öncüller", "Onculler", 39),
        ];
        var grid = TemplateKit.Grid(tasks.Id, "task", cols, 7.5m, 8, 9, "#234357", "#FFFFFF");
        ReportBand footer = TemplateKit.Footer("Proje yürütme · planlanan tarihler", 186);
        // The detail page reuses the footer but prefixes its band Id and each object Id with
        // "task", so the two pages do not carry the same identifiers. Its header repeats on every
        // page, and the NoData band supplies text when the task source is empty. Each output
        // profile limits output to one page Id.
        ReportDefinition definition = new()
        {
            Title = "Proje zaman planı",
            Parameters = TemplateKit.Parameters(("Proje", "Proje"), ("Sorumlu", "Proje sorumlusu"), ("Guncelleme", "Güncelleme")),
            Page = new ReportPage { Id = "projectOverview", Name = "Zaman planı", Bands = [TemplateKit.TitleBand("Proje zaman planı", ("Proje", "Proje"), ("Sorumlu", "Sorumlu"), ("Güncelleme", "Guncelleme")), overview, footer] },
            AdditionalPages = [new ReportPage { Id = "projectDetail", Name = "Görev dökümü", Bands = [
                TemplateKit.Band("taskTitle", ReportBandKind.ReportTitle, 17, null, TemplateKit.Label("taskListTitle", "Görev dökümü", 0, 0, 186, 10, point: 17, bold: true, color: "#234357")),
                TemplateKit.Band("taskHeader", ReportBandKind.DataHeader, 8, tasks.Id, grid.Header) with { RepeatOnEveryPage = true },
                TemplateKit.Band("taskDetail", ReportBandKind.Data, 9, tasks.Id, grid.Row) with { AlternateFill = "#EEF2F6" },
                TemplateKit.Band("taskEmpty", ReportBandKind.NoData, 12, tasks.Id, TemplateKit.Label("taskEmptyText", "Bu proje için planlı görev yok.", 0, 0, 186, 8, point: 9, color: "#5F6C7B", align: ReportHorizontalAlignment.Left)),
                footer with { Id = "taskFooter", Objects = footer.Objects.Select(item => item with { Id = "task" + item.Id }).ToArray() },
            ] }],
            DataSources = [tasks], Excel = TemplateKit.Excel(tasks.Id, "Proje planı", cols),
            OutputProfiles =
            [
                new ReportOutputProfile("overview", "Özet zaman çizelgesi", Array.Empty<string>(), OnlyPageIds: ["projectOverview"]),
                new ReportOutputProfile("taskList", "Yalnız görev listesi", Array.Empty<string>(), OnlyPageIds: ["projectDetail"]),
            ],
        };
        // Rows are keyed by the source Id so the definition's data source finds them; the last
        // dictionary supplies sample parameter values by name.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet> { [tasks.Id] = data }, new() { ["Firma"] = "Örnek Endüstri", ["Proje"] = "Depo otomasyonu · saha geçişi", ["Sorumlu"] = "Operasyon planlama", ["Guncelleme"] = "27.11.2026" });
    }
}
