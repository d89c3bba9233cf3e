/*
 * Builds two sample operations report templates, one for shift output against plan and one for
 * stock lots by expiry date. Both methods follow the same path. They declare a data source schema
 * through TemplateKit and fill it with inline rows, then lay out a grid whose last cell is swapped
 * for a custom object and add summary bands, extra pages and an Excel profile. They finish by
 * passing the definition, the dataset keyed by the source id, and default parameter values to
 * TemplateKit.Body. ShiftRow formats ShiftOutput's rows. No state is shared, so every call builds
 * new objects.
 */
using System.Globalization;

namespace WebRaporMotoru;

/// <summary>Şablon kütüphanesinin operasyon raporları (vardiya gerçekleşmesi, son kullanma / parti takibi).</summary>
internal static class OperationsTemplates {
    internal static TemplateBody ShiftOutput() {
        // ShiftRow emits its values in exactly this column order (Hat, Vardiya, Gun, Plan, Uretim,
        // Fire, Fark), so adding or reordering a column here means changing ShiftRow too.
        ReportDataSource source = TemplateKit.Source("vardiya-gerceklesme", "vardiyalar",
            TemplateKit.TextCol("Hat"), TemplateKit.TextCol("Vardiya"), TemplateKit.DateCol("Gun"),
            TemplateKit.NumCol("Plan"), TemplateKit.NumCol("Uretim"), TemplateKit.NumCol("Fire"), TemplateKit.NumCol("Fark"));
        // There are eight rows: two lines times two shifts times days 26 and 27. For the first
        // row, plan 440 and output 418 give Fark = 418 − 440 = −22.
        ReportDataSet dataset = TemplateKit.Rows(source,
            ShiftRow("Dolum 1", "Sabah", 26, 440, 418, 8),
            ShiftRow("Dolum 1", "Akşam", 26, 385, 397, 4),
            ShiftRow("Paketleme 2", "Sabah", 26, 380, 370, 11),
            ShiftRow("Paketleme 2", "Akşam", 26, 340, 352, 5),
            ShiftRow("Dolum 1", "Sabah", 27, 450, 454, 3),
            ShiftRow("Dolum 1", "Akşam", 27, 390, 365, 12),
            ShiftRow("Paketleme 2", "Sabah", 27, 400, 410, 2),
            ShiftRow("Paketleme 2", "Akşam", 27, 344, 370, 4));
        // The widths add up to 186 (36+24+26+24+24+22+30), the same width used for the footer, the
        // matrix and the empty-data label. Keep that total if a width changes.
        TemplateColumn[] columns = [
            new TemplateColumn("Üretim hattı", "Hat", 36),
            new TemplateColumn("Vardiya", "Vardiya", 24),
            new TemplateColumn("Gün", "Gun", 26, ReportTextFormat.Date),
            new TemplateColumn("Plan", "Plan", 24, ReportTextFormat.Number0),
            new TemplateColumn("Üretim", "Uretim", 24, ReportTextFormat.Number0),
            new TemplateColumn("Fire", "Fire", 22, ReportTextFormat.Number0),
            new TemplateColumn("Sapma", "Fark", 30, ReportTextFormat.Number0)];
        // The grid keeps the first six columns and drops Sapma, then appends an unbound 30-wide
        // column, so it still spans 156 + 30 = 186. Index 6 is only a placeholder that the next
        // statement overwrites. The full columns array, with Fark included, is kept for the Excel
        // profile.
        TemplateColumn[] gridColumns = [.. columns[..6], new TemplateColumn("Plana göre", "", 30)];
        (ReportObject[] headers, ReportObject[] cells) = TemplateKit.Grid(source.Id, "shift", gridColumns, 7.5m, 8, 8,
            headerFill: "#234357");
        // Puts a progress bar into the seventh grid cell, which starts at x = 156, and keeps it
        // inside that cell (157 to 185). Each row's Uretim is the value and its Plan is the
        // target. The scale of 0 to 500 covers every sample output figure, the largest being 454.
        cells[6] = new ReportProgressObject {
            Id = "shiftProgress", X = 157, Y = 1.25m, Width = 28, Height = 4.5m,
            Maximum = 500, Value = TemplateKit.Field(source.Id, "Uretim"), Target = TemplateKit.Field(source.Id, "Plan"),
            ProgressColor = "#17665C", BelowTargetColor = "#9B342D"
        };
        // The sums come to 3136 for Uretim and 49 for Fire. The Fark sum is 7. Every Fark is
        // output minus plan, so that 7 equals the total output of 3136 minus the total plan of
        // 3129.
        ReportBand totals = new() {
            Id = "shiftTotals", Kind = ReportBandKind.ReportSummary, MinHeight = 18, Fill = "#EEF2F6", Objects = [
                TemplateKit.Label("totalProductionTitle", "Üretilen adet", 2, 2, 43, 6, 9, true, "#234357"),
                TemplateKit.Text("totalProduction", TemplateKit.Total(source.Id, "Uretim", ReportAggregateFunction.Sum), 47, 2, 28, 6, 11, true, "#234357",
                    ReportHorizontalAlignment.Left, ReportTextFormat.Number0, null, false, false, ReportVerticalAlignment.Middle),
                TemplateKit.Label("totalScrapTitle", "Fire", 88, 2, 21, 6, 9, true, "#234357"),
                TemplateKit.Text("totalScrap", TemplateKit.Total(source.Id, "Fire", ReportAggregateFunction.Sum), 111, 2, 26, 6, 11, true, "#234357",
                    ReportHorizontalAlignment.Left, ReportTextFormat.Number0, null, false, false, ReportVerticalAlignment.Middle),
                TemplateKit.Label("totalVarianceTitle", "Sapma", 140, 2, 23, 6, 9, true, "#234357"),
                TemplateKit.Text("totalVariance", TemplateKit.Total(source.Id, "Fark", ReportAggregateFunction.Sum), 163, 2, 22, 6, 11, true, "#234357",
                    ReportHorizontalAlignment.Left, ReportTextFormat.Number0, null, false, false, ReportVerticalAlignment.Middle),
                TemplateKit.Label("barCaption", "Çubuk üretimi, dikey işaret planı gösterir. İkinci bölüm hat ve gün bazında sapmayı özetler.", 2, 9, 180, 7, 8, false, "#5F6C7B")]
        };
        // The rows group by Hat and then Vardiya, and the columns group Gun by day. Each cell
        // shows summed Fark, with a three-colour scale, plus summed Fire. For example, Dolum 1 /
        // Sabah / day 26 shows Sapma −22 and Fire 8.
        ReportMatrixObject matrix = new() {
            Id = "shiftMatrix", Width = 186, Height = 8, DataSourceId = source.Id, RowColumn = "Hat", ColumnColumn = "Gun",
            Layout = new ReportMatrixLayout(
                [new ReportMatrixAxis("Hat"), new ReportMatrixAxis("Vardiya")],
                [new ReportMatrixAxis("Gun", ReportMatrixDateGroup.Day)],
                [
                    new ReportMatrixMeasure("Sapma", ReportChartAggregation.Sum, "Fark", ReportMatrixPercent.None,
                        new ReportMatrixColorScale("#9B342D", "#FAF6EB", "#17665C", true, true)),
                    new ReportMatrixMeasure("Fire", ReportChartAggregation.Sum, "Fire")
                ], null, "Sapma", true)
        };
        // The footer is built once. The second page copies it and renames its ids.
        ReportBand footer = TemplateKit.Footer("Üretim kontrol · vardiya kapanışı", 186);
        // Excel receives the full columns array, so the sheet holds the numeric Sapma value rather
        // than the progress bar.
        ReportExcelProfile excel = TemplateKit.Excel(source.Id, "Vardiya verisi", columns, null,
            new ReportExcelSummary("Toplam üretim", "Uretim", ReportAggregateFunction.Sum),
            new ReportExcelSummary("Toplam fire", "Fire", ReportAggregateFunction.Sum));
        // The Excel copy adds a structured table, a hidden-value data bar on the Uretim column
        // only, and print options. The shiftShare output profile lists only the shiftList page, so
        // the matrix page is left out of that output. Rows sort by Gun and then Hat.
        ReportDefinition definition = new() {
            Title = "Vardiya gerçekleşme",
            Parameters = TemplateKit.Parameters(("Tesis", "Tesis"), ("Donem", "Dönem")),
            Page = new ReportPage {
                Id = "shiftList", Name = "Vardiya listesi", Bands = [
                    TemplateKit.TitleBand("Vardiya gerçekleşme", ("Tesis", "Tesis"), ("Dönem", "Donem")),
                    TemplateKit.Band("shiftHeader", ReportBandKind.DataHeader, 8, source.Id, headers) with { RepeatOnEveryPage = true },
                    TemplateKit.Band("shiftRows", ReportBandKind.Data, 8, source.Id, cells) with { AlternateFill = "#EEF2F6" },
                    TemplateKit.Band("shiftEmpty", ReportBandKind.NoData, 12, source.Id, [
                        TemplateKit.Label("noShifts", "Bu dönem için üretim kaydı yok.", 0, 1, 186, 8, 9, false, "#1F2A37")]),
                    totals, footer]
            },
            AdditionalPages = [
                new ReportPage {
                    // The copied footer gets a new band Id, and every object id is prefixed with
                    // "matrix". This keeps the second page's ids different from those of the
                    // footer on the first page.
                    Id = "shiftSummary", Name = "Hat ve gün bazında sapma", Bands = [
                        TemplateKit.Band("matrixTitle", ReportBandKind.PageHeader, 14, objects: [
                            TemplateKit.Label("matrixHeading", "Hat ve vardiya bazında plan sapması", 0, 1, 186, 9, 14, true, "#234357")]),
                        TemplateKit.Band("matrixBody", ReportBandKind.ReportSummary, 8, objects: [matrix]),
                        footer with { Id = "matrixFooter", Objects = [.. footer.Objects.Select(item => item with { Id = "matrix" + item.Id })] }]
                }],
            DataSources = [source],
            Sort = [new ReportSortDefinition(source.Id, "Gun"), new ReportSortDefinition(source.Id, "Hat")],
            Excel = excel with {
                StructuredTable = new ReportExcelTableOptions("VardiyaVerisi", ReportExcelTableTheme.Green),
                Columns = [.. excel.Columns.Select(column =>
                    column.Name == "Uretim" ? column with {
                        DataBar = new ReportExcelDataBar("#20736F", null, null, ShowValue: false)
                    }
                    : column)],
                Print = new ReportExcelPrintOptions(ReportExcelPaper.A4, true, null, true, true, null, false, false, false, true, null, null, true)
            },
            OutputProfiles = [
                new ReportOutputProfile("shiftShare", "Paylaşılabilir vardiya listesi", [], null, null, null, ["shiftList"], null, null, null, true)]
        };
        // Besides Tesis and Donem, the defaults also give Firma. Donem is shown in the title band,
        // and its value is the text of the covered days.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet> { [source.Id] = dataset },
            new Dictionary<string, string> { ["Firma"] = "Örnek Endüstri", ["Tesis"] = "Gebze üretim tesisi", ["Donem"] = "26–27 Kasım 2026" });
    }

    internal static TemplateBody LotExpiry() {
        // Gs1 holds the full text of the label code that LabelCode builds for each row. The label
        // page's DataMatrix reads it.
        ReportDataSource source = TemplateKit.Source("parti-skt-takibi", "partiler",
            TemplateKit.TextCol("Depo"), TemplateKit.TextCol("Konum"), TemplateKit.TextCol("Parti"), TemplateKit.TextCol("Urun"),
            TemplateKit.DateCol("Skt"), TemplateKit.NumCol("Miktar"), TemplateKit.TextCol("Birim"), TemplateKit.TextCol("Gs1"));
        // The parenthesised prefixes are GS1 application identifiers: (01) for the item number and
        // (17) for an expiry date in YYMMDD form. The identifier (10), added later, marks the
        // batch.
        const string gs1Prefix = "(01)09501101530003(17)";
        // The date is written as yyMMdd with the invariant culture, so the digits don't depend on
        // the machine's locale. LabelCode(2026, 11, 28, "LT-441") yields the prefix followed by
        // "261128(10)LT-441". DateOnly throws on an invalid date.
        string LabelCode(int year, int month, int day, string batch) =>
            gs1Prefix + new DateOnly(year, month, day).ToString("yyMMdd", CultureInfo.InvariantCulture) + "(10)" + batch;
        // Each row passes the same date to TemplateKit.D and to LabelCode, so the encoded expiry
        // always matches the Skt column.
        ReportDataSet dataset = TemplateKit.Rows(source,
            ["Merkez", "A-03-02", "LT-441", "Pastörize süt", TemplateKit.D(2026, 11, 28), TemplateKit.I(48), "Adet", LabelCode(2026, 11, 28, "LT-441")],
            ["Merkez", "A-03-04", "LT-447", "Pastörize süt", TemplateKit.D(2026, 12, 3), TemplateKit.I(36), "Adet", LabelCode(2026, 12, 3, "LT-447")],
            ["Merkez", "C-01-01", "LT-502", "Yoğurt", TemplateKit.D(2026, 12, 10), TemplateKit.I(80), "Adet", LabelCode(2026, 12, 10, "LT-502")],
            ["Soğuk depo", "B-07-01", "LT-619", "Krema", TemplateKit.D(2026, 11, 29), TemplateKit.I(24), "Adet", LabelCode(2026, 11, 29, "LT-619")],
            ["Soğuk depo", "B-08-01", "LT-651", "Ayran", TemplateKit.D(2026, 12, 20), TemplateKit.I(60), "Adet", LabelCode(2026, 12, 20, "LT-651")],
            ["Soğuk depo", "D-03-04", "LT-721", "Tereyağı", TemplateKit.D(2027, 1, 8), TemplateKit.I(18), "Adet", LabelCode(2027, 1, 8, "LT-721")]);
        // These widths add up to 156. Appending the 30-wide "Kalan gün" column brings the grid to
        // 186.
        TemplateColumn[] columns = [
            new TemplateColumn("Depo", "Depo", 25),
            new TemplateColumn("Raf", "Konum", 21),
            new TemplateColumn("Parti", "Parti", 21),
            new TemplateColumn("Ürün", "Urun", 32, ReportTextFormat.General, null, true),
            new TemplateColumn("SKT", "Skt", 23, ReportTextFormat.Date),
            new TemplateColumn("Miktar", "Miktar", 18, ReportTextFormat.Number0),
            new TemplateColumn("Birim", "Birim", 16)];
        // Index 7 is the unbound placeholder that cells[7] overwrites below. The Excel profile
        // uses the seven bound columns only.
        TemplateColumn[] gridColumns = [.. columns, new TemplateColumn("Kalan gün", "", 30)];
        // The two conditions don't overlap: a difference below 0 takes the first style, and a
        // difference from 0 up to and including UyariGun takes the second. With the defaults
        // Kontrol = 29 Nov and UyariGun = 7, and reading the difference as days from Kontrol to
        // Skt (as the legend's "0 gün = kontrol günü" implies), the results are: LT-441 (28 Nov)
        // at −1 is red, LT-619 at 0 and LT-447 at 4 are amber, and LT-502 at 11 is unstyled.
        ReportConditionalFormat[] warnings = [
            new ReportConditionalFormat("DATEDIFF([@Kontrol], [Skt]) < 0", false, "#FFFFFF", "#922F27"),
            new ReportConditionalFormat("DATEDIFF([@Kontrol], [Skt]) >= 0 AND DATEDIFF([@Kontrol], [Skt]) <= [@UyariGun]", false, "#45270D", "#FFE3B0")];
        (ReportObject[] headers, ReportObject[] cells) = TemplateKit.Grid(source.Id, "lot", gridColumns, 7.5m, 8, 8, headerFill: "#234357");
        // The cell computes the same DATEDIFF as the rules, so the number shown and the colour it
        // gets always agree.
        cells[7] = TemplateKit.Text("daysLeft", new ReportValueBinding {
            Kind = ReportValueKind.Expression, DataSourceId = source.Id, Text = "[DATEDIFF([@Kontrol], [Skt])]"
        }, 156, 0, 30, 7.5m, 8, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.General, null, false, false,
            ReportVerticalAlignment.Middle) with { Rules = warnings };
        // With the sample data, the summary shows 6 lots and 48+36+80+24+60+18 = 266 units. The
        // two legend labels reuse the exact foreground and fill colours of the warning rules, so a
        // colour change has to be made in both places.
        ReportBand summary = TemplateKit.Band("expirySummary", ReportBandKind.ReportSummary, 23, null, [
            TemplateKit.Label("lotCount", "Listelenen parti", 0, 1, 45, 7, 9, true, "#234357", ReportHorizontalAlignment.Left, "#EEF2F6"),
            TemplateKit.Text("lotCountValue", TemplateKit.RowCount(source.Id), 45, 1, 22, 7, 11, true, "#234357",
                ReportHorizontalAlignment.Left, ReportTextFormat.General, "#EEF2F6", false, false, ReportVerticalAlignment.Middle),
            TemplateKit.Label("qtyCaption", "Kalan stok", 73, 1, 34, 7, 9, true, "#234357", ReportHorizontalAlignment.Left, "#EEF2F6"),
            TemplateKit.Text("qtyTotal", TemplateKit.Total(source.Id, "Miktar", ReportAggregateFunction.Sum), 107, 1, 28, 7, 11, true, "#234357",
                ReportHorizontalAlignment.Left, ReportTextFormat.Number0, "#EEF2F6", false, false, ReportVerticalAlignment.Middle),
            TemplateKit.Label("expiredKey", "Süresi dolmuş", 0, 12, 47, 7, 8, true, "#FFFFFF", fill: "#922F27"),
            TemplateKit.Label("warningKey", "Uyarı gün aralığında", 50, 12, 56, 7, 8, true, "#45270D", fill: "#FFE3B0"),
            TemplateKit.Label("expiryKey", "0 gün = kontrol günü", 109, 12, 77, 7, 8, false, "#5F6C7B")]);
        ReportBand footer = TemplateKit.Footer("Depo operasyonu · önce en yakın son kullanma tarihi", 186);
        // The Excel copy below attaches only warnings[0] to the Skt column. The sheet therefore
        // marks expired lots but not the lots inside the UyariGun window.
        ReportExcelProfile excel = TemplateKit.Excel(source.Id, "Parti takibi", columns, null,
            new ReportExcelSummary("Toplam stok", "Miktar", ReportAggregateFunction.Sum));
        // Kontrol and UyariGun feed the DATEDIFF expressions and rules, and Etiket controls the
        // label page's VisibleWhen. Sorting on Skt and then Depo lists the nearest expiry first,
        // as the footer says. The lotListOnly profile contains only the lotList page.
        ReportDefinition definition = new() {
            Title = "Parti ve son kullanma takibi",
            Parameters = [
                TemplateKit.TextParameter("Firma", "Firma adı"),
                new ReportParameterDefinition("Kontrol", ReportValueType.Date, true, "date", "Kontrol tarihi"),
                new ReportParameterDefinition("UyariGun", ReportValueType.Number, true, "integer", "Uyarı süresi (gün)", null, "0", "365"),
                new ReportParameterDefinition("Etiket", ReportValueType.Boolean, false, null, "Parti etiketlerini ekle")],
            Page = new ReportPage {
                Id = "lotList", Name = "Parti listesi", Bands = [
                    TemplateKit.TitleBand("Parti ve son kullanma takibi", ("Kontrol", "Kontrol"), ("Uyarı (gün)", "UyariGun")),
                    TemplateKit.Band("lotHeader", ReportBandKind.DataHeader, 8, source.Id, headers) with { RepeatOnEveryPage = true },
                    TemplateKit.Band("lotDetail", ReportBandKind.Data, 8, source.Id, cells) with { AlternateFill = "#EEF2F6" },
                    TemplateKit.Band("lotEmpty", ReportBandKind.NoData, 12, source.Id, [
                        TemplateKit.Label("noLots", "Parti bulunamadı.", 0, 1, 186, 7, 9, false, "#1F2A37")]),
                    summary, footer]
            },
            AdditionalPages = [
                new ReportPage {
                    // The page appears only when Etiket is true and is skipped when the source has
                    // no rows. Its band height of 36 and the 90×36 border box match the 90×36
                    // label size. The DataMatrix at x = 61 sits to the right of the text runs,
                    // which end at x = 58.
                    Id = "lotLabels", Name = "Parti etiketleri", VisibleWhen = "[@Etiket] = true", SkipWhenEmptySourceId = source.Id,
                    Labels = new ReportLabelSheet(90, 36, 2, 7, 4, 2, 1), Bands = [
                        TemplateKit.Band("lotLabel", ReportBandKind.Data, 36, source.Id, [
                            TemplateKit.Box("lotLabelBorder", 0, 0, 90, 36, "#D5DCE4"),
                            TemplateKit.Text("lotLabelProduct", TemplateKit.Field(source.Id, "Urun"), 2, 2, 55, 7, 11, true, "#234357"),
                            TemplateKit.Runs("lotLabelBatch", 2, 11, 56, 6, 9, runs: [
                                TemplateKit.Run(TemplateKit.Lit("PARTİ  "), true), TemplateKit.Run(TemplateKit.Field(source.Id, "Parti"))]),
                            TemplateKit.Runs("lotLabelDate", 2, 18, 56, 6, 9, runs: [
                                TemplateKit.Run(TemplateKit.Lit("SKT  "), true), TemplateKit.Run(TemplateKit.Field(source.Id, "Skt"), format: ReportTextFormat.Date)]),
                            TemplateKit.Runs("lotLabelShelf", 2, 25, 56, 6, 9, runs: [
                                TemplateKit.Run(TemplateKit.Field(source.Id, "Depo")), TemplateKit.Run(TemplateKit.Lit("  /  ")),
                                TemplateKit.Run(TemplateKit.Field(source.Id, "Konum"), true)]),
                            TemplateKit.Code("lotLabelGs1", ReportCodeType.Gs1DataMatrix, TemplateKit.Field(source.Id, "Gs1"), 61, 4, 26, 26)])
                    ]
                }],
            DataSources = [source],
            OutputProfiles = [
                new ReportOutputProfile("lotListOnly", "Yalnız kontrol listesi", [], null, null, null, ["lotList"], null, null, null, false)],
            Sort = [new ReportSortDefinition(source.Id, "Skt"), new ReportSortDefinition(source.Id, "Depo")],
            Excel = excel with {
                StructuredTable = new ReportExcelTableOptions("DepoPartileri", Theme: ReportExcelTableTheme.Orange),
                Columns = [.. excel.Columns.Select(column =>
                    column.Name == "Skt" ? column with { Rule = warnings[0] } : column)]
            }
        };
        // Etiket defaults to "true", so the label page is included unless the caller overrides it.
        // Kontrol = 29 Nov and UyariGun = 7 produce the colouring traced above.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet> { [source.Id] = dataset },
            new Dictionary<string, string> { ["Firma"] = "Örnek Gıda", ["Kontrol"] = TemplateKit.D(2026, 11, 29), ["UyariGun"] = TemplateKit.I(7), ["Etiket"] = "true" });
    }

    /// <summary>
    /// Dates fall in November 2026 on the given day. The last value is derived as actual − target,
    /// so Dolum 1 Akşam on day 26 gives 397 − 385 = 12 and output below plan gives a negative
    /// number.
    /// </summary>
    internal static string[] ShiftRow(string line, string shift, int day, int target, int actual, int scrap) => [
        line, shift, TemplateKit.D(2026, 11, day), TemplateKit.I(target), TemplateKit.I(actual), TemplateKit.I(scrap), TemplateKit.I(actual - target)];
}
