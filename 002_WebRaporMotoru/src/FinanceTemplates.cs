/*
 * Builds four sample finance report templates: receivables aging, budget against actual, monthly
 * VAT, and a payroll summary. Each returns the report definition, an in-memory dataset and
 * parameter values through TemplateKit.Body. In each template one TemplateColumn array drives the
 * page grid from TemplateKit.Grid, the Excel export and the summary totals. Derived figures such
 * as row totals, variances, taxes and net pay are computed here in C# before the rows reach
 * TemplateKit.Rows. ColumnTotals places total cells under the grid columns and is shared by every
 * summary band and by the department group footer.
 */
namespace WebRaporMotoru;

internal static class FinanceTemplates
{
    /// <summary>
    /// Aging report: one row per customer with balances split into age buckets plus a row total,
    /// sorted by customer name, with grand totals and a customer count in the summary.
    /// </summary>
    internal static TemplateBody Aging()
    {
        var data = TemplateKit.Source("borc-yaslandirma", "musteriler",
            TemplateKit.TextCol("Musteri"), TemplateKit.NumCol("Guncel"), TemplateKit.NumCol("Gun30"),
            TemplateKit.NumCol("Gun60"), TemplateKit.NumCol("Gun90"), TemplateKit.NumCol("Gun90Ustu"), TemplateKit.NumCol("Toplam"));
        // Widths add up to 186 (48 + 6 × 23), the same width used for full-width objects elsewhere
        // in this class, so the grid fills that span.
        var columns = new[]
        {
            new TemplateColumn("Müşteri", "Musteri", 48, ReportTextFormat.General, null, true),
            new TemplateColumn("Güncel", "Guncel", 23, ReportTextFormat.Number2),
            new TemplateColumn("1-30 gün", "Gun30", 23, ReportTextFormat.Number2),
            new TemplateColumn("31-60 gün", "Gun60", 23, ReportTextFormat.Number2),
            new TemplateColumn("61-90 gün", "Gun90", 23, ReportTextFormat.Number2),
            new TemplateColumn("90+ gün", "Gun90Ustu", 23, ReportTextFormat.Number2),
            new TemplateColumn("Toplam", "Toplam", 23, ReportTextFormat.Number2),
        };
        // The header and row object sets returned here become the contents of the repeating
        // DataHeader band and the Data band below. The "ag" prefix is also passed to ColumnTotals
        // for this report.
        var (header, row) = TemplateKit.Grid("musteriler", "ag", columns, 8.5m, 8, 7, "#234357", "#FFFFFF");
        // Only the five buckets are stored. Toplam is not stored here and is summed when the rows
        // are built in the return statement.
        var customers = new (string Name, decimal Current, decimal D30, decimal D60, decimal D90, decimal Over)[]
        {
            ("Deniz Mühendislik Ltd. Şti.", 12_500m, 8_400.5m, 0, 0, 0),
            ("Akdeniz Makine San. ve Tic. Ltd. Şti.", 0, 15_250m, 9_800m, 0, 0),
            ("Anadolu Lojistik A.Ş.", 32_100.25m, 0, 0, 4_275.75m, 0),
            ("Marmara Ambalaj Ltd. Şti.", 5_400m, 5_400m, 5_400m, 5_400m, 5_400m),
            ("Ege Market Zinciri A.Ş.", 48_750m, 22_300m, 0, 0, 0),
            ("Kuzey Enerji Çözümleri Ltd. Şti.", 0, 0, 0, 18_625.5m, 7_240m),
            ("Boğaz Yapı Malzemeleri", 9_150.75m, 0, 12_480m, 0, 3_320.25m),
            ("Çukurova Tarım A.Ş.", 21_700m, 6_350m, 0, 0, 14_880m)
        };
        // The Excel summaries skip the first column (the customer name) and add a Sum for every
        // bucket. The Toplam column gets the label "Genel toplam" and the others get "<heading>
        // toplamı". The page summary puts the same grand totals in a row at y=2 and the row count
        // at y=12.
        var definition = new ReportDefinition
        {
            Title = "Borç Yaşlandırma",
            DataSources = [data],
            Sort = [new ReportSortDefinition("musteriler", "Musteri")],
            Parameters = TemplateKit.Parameters(("Tarih", "Rapor tarihi"), ("Hazirlayan", "Hazırlayan")),
            Excel = TemplateKit.Excel("musteriler", "Borç yaşlandırma", columns, null,
                columns.Skip(1).Select(column => new ReportExcelSummary(column.Column == "Toplam" ? "Genel toplam" : $"{column.Heading} toplamı", column.Column, ReportAggregateFunction.Sum)).ToArray()),
            Page = new ReportPage
        {
            Bands =
            [
                TemplateKit.TitleBand("Borç Yaşlandırma", ("Rapor tarihi", "Tarih"), ("Hazırlayan", "Hazirlayan")),
                TemplateKit.Band("agingHeader", ReportBandKind.DataHeader, 8, "musteriler", header) with { RepeatOnEveryPage = true },
                TemplateKit.Band("agingRow", ReportBandKind.Data, 7, "musteriler", row),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 22, null,
                [
                    ..ColumnTotals("ag", "musteriler", columns, 1, "Genel toplam"),
                    TemplateKit.Label("countLabel", "Borçlu müşteri sayısı", 0, 12, 60, 6, 9, false, "#5F6C7B"),
                    TemplateKit.Text("count", TemplateKit.RowCount("musteriler"), 60, 12, 20, 6, 9, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.Number0)
                ]),
                TemplateKit.Footer("Borç yaşlandırma")
            ]
        }
        };
        // Each row's array follows the column order given to Source, and the last value is the sum
        // of the five buckets. For example, five equal buckets of 5,400 give a Toplam of 27,000.
        // The dictionary key matches the "musteriler" table name used by the bands and sorts.
        return TemplateKit.Body(definition,
            new Dictionary<string, ReportDataSet> { ["musteriler"] = TemplateKit.Rows(data, customers.Select(customer => new[] { customer.Name, TemplateKit.N(customer.Current), TemplateKit.N(customer.D30), TemplateKit.N(customer.D60), TemplateKit.N(customer.D90), TemplateKit.N(customer.Over), TemplateKit.N(customer.Current + customer.D30 + customer.D60 + customer.D90 + customer.Over) })) },
            new Dictionary<string, string> { ["Firma"] = "Örnek Ticaret A.Ş.", ["Tarih"] = "29.11.2026", ["Hazirlayan"] = "Muhasebe - Ayşe Demir" });
    }

    /// <summary>
    /// Budget against actual per line item, grouped by department. Each group has a header with the
    /// department name and a footer with department totals, and the report summary has grand
    /// totals.
    /// </summary>
    internal static TemplateBody BudgetActual()
    {
        // Departman is a source field but not a grid column. It appears only through the group
        // header and the Excel export.
        var data = TemplateKit.Source("butce-gerceklesme", "kalemler",
            TemplateKit.TextCol("Departman"), TemplateKit.TextCol("Kalem"), TemplateKit.NumCol("Butce"),
            TemplateKit.NumCol("Gerceklesen"), TemplateKit.NumCol("Sapma"), TemplateKit.NumCol("Oran"));
        // 62 + 4 × 31 = 186, again the full width.
        var columns = new[]
        {
            new TemplateColumn("Kalem", "Kalem", 62, ReportTextFormat.General, null, true),
            new TemplateColumn("Bütçe", "Butce", 31, ReportTextFormat.Number2),
            new TemplateColumn("Gerçekleşen", "Gerceklesen", 31, ReportTextFormat.Number2),
            new TemplateColumn("Sapma", "Sapma", 31, ReportTextFormat.Number2),
            new TemplateColumn("Gerçekleşme %", "Oran", 31, ReportTextFormat.Number2)
        };
        var (header, row) = TemplateKit.Grid("kalemler", "bg", columns, 8.5m, 8, 7, "#234357", "#FFFFFF");
        var budgets = new (string Dept, string Item, decimal Target, decimal Actual)[]
        {
            ("Satış ve pazarlama", "Reklam ve tanıtım", 120_000m, 134_250.5m),
            ("Satış ve pazarlama", "Fuar ve etkinlik", 85_000m, 62_300m),
            ("Satış ve pazarlama", "Müşteri ağırlama", 24_000m, 27_840.25m),
            ("Üretim", "Hammadde", 640_000m, 618_400m),
            ("Üretim", "Bakım ve onarım", 96_000m, 112_350.75m),
            ("Üretim", "Enerji", 148_000m, 151_220m),
            ("Üretim", "Ambalaj", 52_000m, 49_880.5m),
            ("Bilgi işlem", "Yazılım lisansları", 72_000m, 72_000m),
            ("Bilgi işlem", "Donanım yenileme", 54_000m, 38_900m),
            ("Bilgi işlem", "Bulut hizmetleri", 36_000m, 41_420.9m),
            ("İnsan kaynakları", "Eğitim", 30_000m, 18_750m),
            ("İnsan kaynakları", "İşe alım", 22_000m, 25_100m)
        };
        // Sorting by Departman and then Kalem keeps each department's rows next to each other and
        // ordered by item, which the "departman" group then splits into sections. In Excel the
        // Departman column is put first with width 0, and one summary is scoped to the "departman"
        // group.
        var definition = new ReportDefinition
        {
            Title = "Bütçe Gerçekleşme",
            DataSources = [data],
            Groups = [new ReportGroupDefinition("departman", "kalemler", "Departman")],
            Sort = [new ReportSortDefinition("kalemler", "Departman"), new ReportSortDefinition("kalemler", "Kalem")],
            Parameters = TemplateKit.Parameters(("Donem", "Dönem"), ("Hazirlayan", "Hazırlayan")),
            Excel = TemplateKit.Excel("kalemler", "Bütçe gerçekleşme",
                [new TemplateColumn("Departman", "Departman", 0, ReportTextFormat.General), ..columns],
                ["departman"],
                new ReportExcelSummary("Departman gerçekleşen", "Gerceklesen", ReportAggregateFunction.Sum, "departman"),
                new ReportExcelSummary("Toplam bütçe", "Butce", ReportAggregateFunction.Sum),
                new ReportExcelSummary("Toplam gerçekleşen", "Gerceklesen", ReportAggregateFunction.Sum),
                new ReportExcelSummary("Toplam sapma", "Sapma", ReportAggregateFunction.Sum)),
            Page = new ReportPage
        {
            Bands =
            [
                TemplateKit.TitleBand("Bütçe Gerçekleşme", ("Dönem", "Donem"), ("Hazırlayan", "Hazirlayan")),
                TemplateKit.Band("budgetHeader", ReportBandKind.DataHeader, 8, "kalemler", header) with { RepeatOnEveryPage = true },
                TemplateKit.GroupBand("departmentHeader", ReportBandKind.GroupHeader, 8, "departman", [
                    TemplateKit.Text("departmentName", TemplateKit.First("kalemler", "Departman", "departman"), 0, .5m, 186, 7, 10, true, "#234357", ReportHorizontalAlignment.Left, ReportTextFormat.General, "#EEF2F6")
                ]),
                TemplateKit.Band("budgetRow", ReportBandKind.Data, 7, "kalemler", row),
                TemplateKit.GroupBand("departmentFooter", ReportBandKind.GroupFooter, 9,
                    "departman", ColumnTotals("dp", "kalemler", columns, 1, "Departman toplamı", "departman", ["Oran"])),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 16, null, ColumnTotals("bt", "kalemler", columns, 1, "Genel toplam", null, ["Oran"])),
                TemplateKit.Footer("Bütçe gerçekleşme")
            ]
        }
        };
        // Sapma is Actual minus Target, so overspending is positive. Oran is Actual × 100 /
        // Target, passed through TemplateKit.Money. For example, 134,250.5 against 120,000 gives
        // Sapma 14,250.5 and Oran about 111.875. A Target of zero would throw
        // DivideByZeroException on decimal division. Both total rows skip Oran, because a sum of
        // percentages has no meaning.
        return TemplateKit.Body(definition,
            new Dictionary<string, ReportDataSet> { ["kalemler"] = TemplateKit.Rows(data, budgets.Select(item => new[]
            {
                item.Dept, item.Item, TemplateKit.N(item.Target), TemplateKit.N(item.Actual), TemplateKit.N(item.Actual - item.Target), TemplateKit.N(TemplateKit.Money(item.Actual * 100m / item.Target))
            })) },
            new Dictionary<string, string> { ["Firma"] = "Örnek Ticaret A.Ş.", ["Donem"] = "Ocak - Kasım 2026", ["Hazirlayan"] = "Mali işler - Pelin Kaplan" });
    }

    /// <summary>
    /// Monthly VAT summary: sales and purchase bases, VAT due and deductible VAT at a flat rate,
    /// the payable difference, and column totals.
    /// </summary>
    internal static TemplateBody VatSummary()
    {
        var data = TemplateKit.Source("kdv-ozeti", "aylar",
            TemplateKit.TextCol("Ay"), TemplateKit.NumCol("SatisMatrah"), TemplateKit.NumCol("HesaplananKdv"),
            TemplateKit.NumCol("AlisMatrah"), TemplateKit.NumCol("IndirilecekKdv"), TemplateKit.NumCol("OdenecekKdv"));
        // 36 + 5 × 30 = 186.
        var columns = new[]
        {
            new TemplateColumn("Ay", "Ay", 36, ReportTextFormat.General),
            new TemplateColumn("Satış matrahı", "SatisMatrah", 30, ReportTextFormat.Number2),
            new TemplateColumn("Hesaplanan KDV", "HesaplananKdv", 30, ReportTextFormat.Number2),
            new TemplateColumn("Alış matrahı", "AlisMatrah", 30, ReportTextFormat.Number2),
            new TemplateColumn("İndirilecek KDV", "IndirilecekKdv", 30, ReportTextFormat.Number2),
            new TemplateColumn("Ödenecek KDV", "OdenecekKdv", 30, ReportTextFormat.Number2)
        };
        var (header, row) = TemplateKit.Grid("aylar", "kd", columns, 8.5m, 8, 7, "#234357", "#FFFFFF");
        // months, sales and purchases are parallel arrays of 11 entries each, matched by index in
        // the Select below. Adding a month means extending all three arrays.
        var months = new[] { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım" };
        var sales = new[] { 410_000m, 385_000m, 452_500m, 431_250m, 478_900m, 465_300m, 512_800m, 498_600m, 530_450m, 547_200m, 589_900m };
        var purchases = new[] { 296_000m, 281_500m, 340_250m, 322_800m, 351_700m, 340_900m, 389_400m, 371_250m, 402_100m, 418_300m, 447_650m };
        // The indexed Select overload supplies the position used to read the parallel arrays. With
        // no Sort defined, rows keep this array order.
        var dataset = TemplateKit.Rows(data, months.Select((month, index) =>
        {
            // Both VAT amounts use a fixed 0.2 rate. For the first month, 410,000 × 0.2 = 82,000
            // due and 296,000 × 0.2 = 59,200 deductible, so 22,800 is payable.
            var vat = TemplateKit.Money(sales[index] * .2m);
            var deductible = TemplateKit.Money(purchases[index] * .2m);
            // Payable VAT is the difference of the two Money-passed amounts, not a separately
            // computed product.
            return new[] { month, TemplateKit.N(sales[index]), TemplateKit.N(vat), TemplateKit.N(purchases[index]), TemplateKit.N(deductible), TemplateKit.N(vat - deductible) };
        }));
        var definition = new ReportDefinition
        {
            Title = "KDV Özeti",
            DataSources = [data],
            Parameters = TemplateKit.Parameters(("Yil", "Beyan yılı"), ("Oran", "KDV oranı")),
            Excel = TemplateKit.Excel("aylar", "KDV özeti", columns, null, columns.Skip(1).Select(column => new ReportExcelSummary($"{column.Heading} toplamı", column.Column, ReportAggregateFunction.Sum)).ToArray()),
            Page = new ReportPage
        {
            Bands =
            [
                TemplateKit.TitleBand("KDV Özeti", ("Beyan yılı", "Yil"), ("KDV oranı", "Oran")),
                TemplateKit.Band("vatHeader", ReportBandKind.DataHeader, 8, "aylar", header) with { RepeatOnEveryPage = true },
                TemplateKit.Band("vatRow", ReportBandKind.Data, 7, "aylar", row),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 16, null, ColumnTotals("kd", "aylar", columns, 1, "Toplam")),
                TemplateKit.Footer("KDV özeti")
            ]
        }
        };
        // The "Oran" parameter is display text for the title band only. Changing it does not
        // change the 0.2 factor used in the calculation above.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet> { ["aylar"] = dataset }, new Dictionary<string, string> { ["Firma"] = "Örnek Ticaret A.Ş.", ["Yil"] = "2026", ["Oran"] = "%20" });
    }

    /// <summary>
    /// Payroll summary: gross pay per employee, with social security, income tax and stamp tax
    /// deducted to reach net pay. The summary shows column totals, a headcount and a note.
    /// </summary>
    internal static TemplateBody Payroll()
    {
        var data = TemplateKit.Source("maas-bordrosu", "personel",
            TemplateKit.TextCol("Sicil"), TemplateKit.TextCol("Ad"), TemplateKit.NumCol("Brut"),
            TemplateKit.NumCol("Sgk"), TemplateKit.NumCol("GelirVergisi"), TemplateKit.NumCol("DamgaVergisi"), TemplateKit.NumCol("Net"));
        // 16 + 42 + 26 + 24 + 28 + 24 + 26 = 186.
        var columns = new[]
        {
            new TemplateColumn("Sicil", "Sicil", 16, ReportTextFormat.General),
            new TemplateColumn("Ad soyad", "Ad", 42, ReportTextFormat.General, null, true),
            new TemplateColumn("Brüt", "Brut", 26, ReportTextFormat.Number2),
            new TemplateColumn("SGK %14", "Sgk", 24, ReportTextFormat.Number2),
            new TemplateColumn("Gelir vergisi", "GelirVergisi", 28, ReportTextFormat.Number2),
            new TemplateColumn("Damga vergisi", "DamgaVergisi", 24, ReportTextFormat.Number2),
            new TemplateColumn("Net ücret", "Net", 26, ReportTextFormat.Number2)
        };
        // The same grid as the other templates, but with an 8 instead of 8.5 in that argument.
        var (header, row) = TemplateKit.Grid("personel", "mb", columns, 8, 8, 7, "#234357", "#FFFFFF");
        // These tuples have no element names, so the code below reads them as Item1 (sicil), Item2
        // (name) and Item3 (gross).
        var people = new[]
        {
            ("P-0101", "Ayşe Demir", 62_000m), ("P-0107", "Mehmet Çelik", 41_500m), ("P-0112", "Zeynep Arslan", 48_250m),
            ("P-0203", "Burak Yılmaz", 57_800m), ("P-0218", "Elif Kaya", 39_900m), ("P-0224", "Can Özdemir", 36_400m),
            ("P-0301", "Hasan Türk", 44_100m), ("P-0309", "Murat Aydın", 33_750m), ("P-0401", "Kemal Yıldız", 46_800m),
            ("P-0502", "Ozan Polat", 58_900m)
        };
        // Two leading text columns, Sicil and Ad, are excluded: Skip(2) leaves them out of the
        // Excel summaries, and labelColumns 2 makes the total label 58 wide (16 + 42).
        var definition = new ReportDefinition
        {
            Title = "Maaş Bordrosu Özeti",
            DataSources = [data],
            Sort = [new ReportSortDefinition("personel", "Sicil")],
            Parameters = TemplateKit.Parameters(("Donem", "Bordro dönemi"), ("Hazirlayan", "Hazırlayan")),
            Excel = TemplateKit.Excel("personel", "Maaş bordrosu", columns, null, columns.Skip(2).Select(column => new ReportExcelSummary($"{column.Heading} toplamı", column.Column, ReportAggregateFunction.Sum)).ToArray()),
            Page = new ReportPage
        {
            Bands =
            [
                TemplateKit.TitleBand("Maaş Bordrosu Özeti", ("Bordro dönemi", "Donem"), ("Hazırlayan", "Hazirlayan")),
                TemplateKit.Band("payrollHeader", ReportBandKind.DataHeader, 8, "personel", header) with { RepeatOnEveryPage = true },
                TemplateKit.Band("payrollRow", ReportBandKind.Data, 7, "personel", row),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 24, null,
                [
                    ..ColumnTotals("mb", "personel", columns, 2, "Toplam"),
                    TemplateKit.Label("countLabel", "Personel sayısı", 0, 12, 60, 6, 9, false, "#5F6C7B"),
                    TemplateKit.Text("count", TemplateKit.RowCount("personel"), 60, 12, 20, 6, 9, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.Number0),
                    TemplateKit.Label("note", "Oranlar örnek amaçlıdır; güncel mevzuat parametreleriyle değiştirin.", 0, 18, 186, 5, 8, false, "#5F6C7B", ReportHorizontalAlignment.Left, null, true)
                ]),
                TemplateKit.Footer("Maaş bordrosu özeti")
            ]
        }
        };
        return TemplateKit.Body(definition,
            new Dictionary<string, ReportDataSet> { ["personel"] = TemplateKit.Rows(data, people.Select(person =>
            {
                // Security is 14% of gross. Income tax is 15% of gross minus security, and stamp
                // tax is 0.759% of gross, each passed through Money. For 62,000 this gives 8,680
                // security, 7,998 tax (15% of 53,320) and 470.58 stamp, so net is 44,851.42.
                var security = TemplateKit.Money(person.Item3 * .14m);
                var tax = TemplateKit.Money((person.Item3 - security) * .15m);
                var stamp = TemplateKit.Money(person.Item3 * .00759m);
                // Net is computed from the already passed components, so it equals gross minus the
                // three values shown in the same row.
                return new[] { person.Item1, person.Item2, TemplateKit.N(person.Item3), TemplateKit.N(security), TemplateKit.N(tax), TemplateKit.N(stamp), TemplateKit.N(person.Item3 - security - tax - stamp) };
            })) },
            new Dictionary<string, string> { ["Firma"] = "Örnek Ticaret A.Ş.", ["Donem"] = "Kasım 2026", ["Hazirlayan"] = "İnsan kaynakları - Gül Aksoy" });
    }

    /// <summary>
    /// Builds one row of total cells for a band. A right-aligned label spans the first labelColumns
    /// columns, and each later numeric column gets a Total expression at the x offset where that
    /// column starts in the grid. When group is given, the totals are scoped to that group, as in
    /// the department footer. The prefix keeps object names distinct between bands, which is why
    /// the footer and summary in BudgetActual use "dp" and "bt".
    /// </summary>
    internal static ReportObject[] ColumnTotals(string prefix, string source, TemplateColumn[] columns, int labelColumns, string label, string? group = null, string[]? skipped = null)
    {
        // The label width is the combined width of the leading columns. With labelColumns 1 in
        // BudgetActual this is 62.
        var labelWidth = columns.Take(labelColumns).Sum(column => column.Width);
        var result = new List<ReportObject> { TemplateKit.Label(prefix + "TotalLabel", label, 0, 2, labelWidth, 6.5m, 9, true, "#1F2A37", ReportHorizontalAlignment.Right) };
        var x = labelWidth;
        // x advances for every remaining column, including skipped and non-numeric ones, so each
        // total stays under its own column. In BudgetActual the totals sit at x = 62, 93 and 124,
        // and the skipped Oran column still takes 155 to 186.
        foreach (var column in columns.Skip(labelColumns))
        {
            // Only Number0 and Number2 columns get totals. A null skipped list makes the check
            // false for every column, so nothing is excluded. Each total cell keeps its column's
            // number format.
            if ((column.Format is ReportTextFormat.Number0 or ReportTextFormat.Number2) && skipped?.Contains(column.Column) != true)
                result.Add(TemplateKit.Text(prefix + "Total" + column.Column, TemplateKit.Total(source, column.Column, group: group), x, 2, column.Width, 6.5m, 8.5m, true, "#1F2A37", ReportHorizontalAlignment.Right, column.Format, "#EEF2F6"));
            x += column.Width;
        }
        return result.ToArray();
    }
}
