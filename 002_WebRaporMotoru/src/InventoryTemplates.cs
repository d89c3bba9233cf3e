/*
 * Builds four sample report templates, returned as TemplateBody values: an expense claim, an asset
 * assignment form, a stock valuation report and a vehicle maintenance schedule. The expense and
 * asset forms describe themselves through a CommercialTemplates.Spec and pass it to
 * CommercialTemplates.Document, along with the row arrays and the header values from
 * CommercialTemplates.Company. The stock and vehicle reports instead build a full ReportDefinition
 * with page bands, sorting and Excel export. They then hand it, with their data set and a
 * parameter dictionary, to TemplateKit.Body. In every template each sample row is a string array
 * whose positions follow the order of the data source's column definitions.
 */
namespace WebRaporMotoru;

/// <summary>
/// Holds no fields; every method assembles its template from local literals only.
/// </summary>
internal static class InventoryTemplates
{
    /// <summary>
    /// Expense claim with one row per receipt, plus a receipt count and a currency-formatted Sum of
    /// Tutar. For the six sample amounts the sum is 3250 + 4800 + 1385.50 + 620 + 2150 + 438.75 =
    /// 12644.25, and the count is 6.
    /// </summary>
    internal static TemplateBody ExpenseClaim()
    {
        // Data columns of the lines data set. Their order fixes the position of each value in the
        // row arrays built at the return, so reordering here means reordering there.
        var columns = new ReportColumnDefinition[]
        {
            TemplateKit.TextCol("Fis"),
            TemplateKit.DateCol("FisTarihi"),
            TemplateKit.TextCol("Aciklama"),
            TemplateKit.TextCol("Kategori"),
            TemplateKit.NumCol("Tutar")
        };
        // Each grid entry pairs a printed heading with the data column it shows. Only Aciklama is
        // marked Grow, and FisTarihi and Tutar get the Date and Number2 formats.
        TemplateColumn[] grid =
        [
            new("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new("Fiş no", "Fis", 24),
            new("Tarih", "FisTarihi", 24, ReportTextFormat.Date),
            new("Açıklama", "Aciklama", 66, Grow: true),
            new("Kategori", "Kategori", 36),
            new("Tutar", "Tutar", 28, ReportTextFormat.Number2)
        ];
        // Header fields pair a printed label with a key. The same keys (BelgeNo, Tarih, Departman,
        // Donem) appear in the pairs passed to CommercialTemplates.Company at the return, so
        // renaming one side means renaming the other.
        CommercialTemplates.Spec spec = new("masraf-bildirimi", "Masraf Bildirim Formu", "ÇALIŞAN",
            [("Form no", "BelgeNo"), ("Tarih", "Tarih"), ("Departman", "Departman"), ("Dönem", "Donem")],
            columns, grid,
            [
                new("Fiş sayısı", TemplateKit.RowCount("lines"), ReportTextFormat.Number0),
                new("Toplam masraf", TemplateKit.Total("lines", "Tutar", ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry, true)
            ],
            [TemplateKit.Lit("Fiş ve faturalar bu forma eklenmelidir."),
             TemplateKit.Lit("Belgesiz veya onaylanmamış masraflar ödenmez.")],
            ["Çalışan", "Departman yöneticisi", "Muhasebe"], ["Tutar"],
            "Masraf bildirim formu", []);
        (string No, int Day, string Description, string Category, decimal Amount)[] items =
        [
            ("FIS-0412", 3, "Müşteri ziyareti uçak bileti", "Ulaşım", 3250m),
            ("FIS-0415", 4, "Ankara otel konaklaması (2 gece)", "Konaklama", 4800m),
            ("FIS-0417", 4, "Müşteri yemeği", "Yemek", 1385.50m),
            ("FIS-0421", 5, "Havalimanı taksi ücreti", "Ulaşım", 620m),
            ("FIS-0426", 10, "Fuar katılımcı rozeti", "Etkinlik", 2150m),
            ("FIS-0431", 17, "Kırtasiye ve ofis malzemesi", "Ofis", 438.75m)
        ];
        // Each tuple becomes a row in column order: receipt number, then a date built through
        // TemplateKit.D from the tuple's Day within one fixed month, then description, category,
        // and the amount converted by TemplateKit.N.
        return CommercialTemplates.Document(spec,
            items.Select(item => new[] { item.No, TemplateKit.D(2026, 11, item.Day), item.Description, item.Category, TemplateKit.N(item.Amount) }),
            CommercialTemplates.Company("Pelin Kaplan", "Mali işler departmanı",
                [("BelgeNo", "MSF-2026-0087"), ("Tarih", "29.11.2026"),
                 ("Departman", "Mali işler"), ("Donem", "Kasım 2026")]));
    }

    /// <summary>
    /// Asset assignment form listing the items handed over. Its summary counts rows and sums Adet,
    /// so the six sample rows give 6 items and 1 + 1 + 2 + 1 + 1 + 1 = 7 units.
    /// </summary>
    internal static TemplateBody AssetAssignment()
    {
        var columns = new ReportColumnDefinition[]
        {
            TemplateKit.TextCol("Kod"),
            TemplateKit.TextCol("Aciklama"),
            TemplateKit.TextCol("SeriNo"),
            TemplateKit.NumCol("Adet"),
            TemplateKit.TextCol("Durum")
        };
        // Adet uses Number0 because the quantities here are whole numbers. The serial column holds
        // free text, such as "Yok" for items without a serial.
        TemplateColumn[] grid =
        [
            new("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new("Demirbaş no", "Kod", 28),
            new("Açıklama", "Aciklama", 62, Grow: true),
            new("Seri no", "SeriNo", 34),
            new("Adet", "Adet", 16, ReportTextFormat.Number0),
            new("Durum", "Durum", 38)
        ];
        // As in ExpenseClaim, the header keys BelgeNo, Tarih, Departman and Sicil must match the
        // pairs given to CommercialTemplates.Company in the return.
        CommercialTemplates.Spec spec = new("zimmet-formu", "Demirbaş Zimmet Formu", "ZİMMET ALAN",
            [("Form no", "BelgeNo"), ("Tarih", "Tarih"), ("Departman", "Departman"), ("Sicil no", "Sicil")],
            columns, grid,
            [
                new("Toplam kalem", TemplateKit.RowCount("lines"), ReportTextFormat.Number0),
                new("Toplam adet", TemplateKit.Total("lines", "Adet", ReportAggregateFunction.Sum), ReportTextFormat.Number0, true)
            ],
            [TemplateKit.Lit("Zimmetli demirbaşlar alan kişinin sorumluluğundadır."),
             TemplateKit.Lit("Kayıp ve hasar derhal bildirilir; işten ayrılmada tamamı iade edilir.")],
            ["Teslim eden", "Zimmet alan", "Birim yöneticisi"], ["Adet"],
            "Demirbaş zimmet formu", []);
        (string Code, string Description, string Serial, int Quantity, string Condition)[] items =
        [
            ("DMB-1204", "Dizüstü bilgisayar 14 inç", "SN-4471920", 1, "Yeni"),
            ("DMB-1205", "Dizüstü bilgisayar çantası", "Yok", 1, "Yeni"),
            ("DMB-1210", "27 inç monitör", "SN-8830154", 2, "Kullanılmış"),
            ("DMB-1233", "Kablosuz klavye ve fare seti", "SN-2209871", 1, "Yeni"),
            ("DMB-1241", "Cep telefonu", "SN-6150382", 1, "Yeni"),
            ("DMB-1250", "Ofis koltuğu", "Yok", 1, "Kullanılmış")
        ];
        // Row values follow the column order Kod, Aciklama, SeriNo, Adet, Durum. The int quantity
        // goes through TemplateKit.N.
        return CommercialTemplates.Document(spec,
            items.Select(item => new[] { item.Code, item.Description, item.Serial, TemplateKit.N(item.Quantity), item.Condition }),
            CommercialTemplates.Company("Ozan Polat", "Bilgi işlem departmanı",
                [("BelgeNo", "ZMT-2026-0112"), ("Tarih", "29.11.2026"),
                 ("Departman", "Bilgi işlem"), ("Sicil", "P-0502")]));
    }

    /// <summary>
    /// Stock valuation report grouped by warehouse, with a subtotal footer per warehouse, then a
    /// grand total and an item count at the end. Stock value is not in the sample tuples; each row
    /// derives it from quantity and unit cost.
    /// </summary>
    internal static TemplateBody StockValuation()
    {
        // The source keeps Depo even though the printed grid omits it. The warehouse name is
        // printed by the group header instead, and it is put back as the first Excel column.
        ReportDataSource stocks = TemplateKit.Source("stok-degerleme", "stoklar",
            TemplateKit.TextCol("Depo"), TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Urun"),
            TemplateKit.NumCol("Miktar"), TemplateKit.TextCol("Birim"),
            TemplateKit.NumCol("BirimMaliyet"), TemplateKit.NumCol("Deger"));
        // There is no "#" column here. Deger is the derived value column that the footer and
        // summary totals cover.
        TemplateColumn[] grid =
        [
            new("Kod", "Kod", 24),
            new("Ürün", "Urun", 60, Grow: true),
            new("Miktar", "Miktar", 22, ReportTextFormat.Number2),
            new("Birim", "Birim", 18),
            new("Birim maliyet", "BirimMaliyet", 30, ReportTextFormat.Number2),
            new("Stok değeri", "Deger", 32, ReportTextFormat.Number2)
        ];
        // Grid returns one object set for the valuationHeader band and one for each valuationRow
        // band, both bound to the "stoklar" source.
        var (header, rowBands) = TemplateKit.Grid("stoklar", "sv", grid, 8.5m, 8m, 7m, "#234357");
        (string Warehouse, string Code, string Product, decimal Quantity, string Unit, decimal Cost)[] items =
        [
            ("Merkez depo", "STK-1001", "Çelik filtre elemanı", 240m, "Adet", 142.50m),
            ("Merkez depo", "STK-1002", "Isıya dayanıklı conta seti", 180m, "Takım", 48.75m),
            ("Merkez depo", "STK-1003", "Paslanmaz cıvata M8x40", 5200m, "Adet", 2.40m),
            ("Merkez depo", "STK-1004", "Örgülü hortum 3/4 inç", 310.50m, "Metre", 34m),
            ("Gebze şube", "STK-2001", "Hidrolik yağ 20 L", 42m, "Bidon", 1180m),
            ("Gebze şube", "STK-2002", "Rulman 6205", 380m, "Adet", 62.35m),
            ("Gebze şube", "STK-2003", "V kayış B-52", 95m, "Adet", 118.20m),
            ("Ankara şube", "STK-3001", "Basınç şalteri", 64m, "Adet", 412.90m),
            ("Ankara şube", "STK-3002", "Soğutucu gaz R410A", 125.50m, "Kg", 540m),
            ("Ankara şube", "STK-3003", "Kontaktör 25 A", 48m, "Adet", 285.75m)
        ];
        // Grouping on Depo and sorting by Depo and then Kod orders items by code within each
        // warehouse. The Excel export groups by the same "depo" id and adds a per-warehouse Deger
        // sum and an overall one. The warehouse footer and the summary call
        // FinanceTemplates.ColumnTotals on the same grid, once with group id "depo" and once with
        // null. Both calls pass Miktar and BirimMaliyet, columns that mix units such as Adet,
        // Metre and Kg or hold per-unit prices.
        ReportDefinition definition = new()
        {
            Title = "Stok Değerleme Raporu",
            DataSources = [stocks],
            Groups = [new("depo", "stoklar", "Depo")],
            Sort = [new("stoklar", "Depo"), new("stoklar", "Kod")],
            Parameters = TemplateKit.Parameters(("Tarih", "Rapor tarihi"), ("Hazirlayan", "Hazırlayan")),
            Excel = TemplateKit.Excel("stoklar", "Stok değerleme", [new TemplateColumn("Depo", "Depo"), .. grid], ["depo"],
                summaries: [
                    new("Depo stok değeri", "Deger", ReportAggregateFunction.Sum, GroupId: "depo"),
                    new("Toplam stok değeri", "Deger", ReportAggregateFunction.Sum)
                ]),
            Page = new()
            {
                Bands =
                [
                    TemplateKit.TitleBand("Stok Değerleme Raporu", ("Rapor tarihi", "Tarih"), ("Hazırlayan", "Hazirlayan")),
                    TemplateKit.Band("valuationHeader", ReportBandKind.DataHeader, 8, "stoklar", header) with { RepeatOnEveryPage = true },
                    // One band per warehouse; subtotal over the warehouse's rows only.
                    TemplateKit.GroupBand("warehouseHeader", ReportBandKind.GroupHeader, 8, "depo",
                    [
                        TemplateKit.Text("warehouseName", TemplateKit.First("stoklar", "Depo", "depo"),
                            0, 0, 186, 7, 10,
                            color: "#234357", grow: true)
                    ]),
                    TemplateKit.Band("valuationRow", ReportBandKind.Data, 7, "stoklar", rowBands),
                    TemplateKit.GroupBand("warehouseFooter", ReportBandKind.GroupFooter, 9, "depo",
                        FinanceTemplates.ColumnTotals("wf", "stoklar", grid, 5, "Depo toplamı", "depo", ["Miktar", "BirimMaliyet"])),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, 22,
                        objects: [.. FinanceTemplates.ColumnTotals("sf", "stoklar", grid, 5, "Genel toplam",
                            null, ["Miktar", "BirimMaliyet"]),
                            TemplateKit.Label("countLabel", "Stok kalemi sayısı", 0, 12, 60, 6, point: 9,
                                color: "#5F6C7B"),
                            TemplateKit.Text("count", TemplateKit.RowCount("stoklar"), 60, 12, 20, 6,
                                format: ReportTextFormat.Number0, bold: true)]),
                    TemplateKit.Footer("Stok değerleme raporu")
                ]
            }
        };

        // Values follow the source order, ending with Deger = Money(Quantity × Cost). For example,
        // the first item gives 240 × 142.50 = 34200, and the four Merkez depo items give 34200 +
        // 8775 + 12480 + 10557 = 66012 before anything TemplateKit.Money may change.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["stoklar"] = TemplateKit.Rows(stocks, items.Select(item => new[]
                { item.Warehouse, item.Code, item.Product, TemplateKit.N(item.Quantity), item.Unit,
                  TemplateKit.N(item.Cost), TemplateKit.N(TemplateKit.Money(item.Quantity * item.Cost)) }))
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Ticaret A.Ş.",
            ["Tarih"] = "29.11.2026",
            ["Hazirlayan"] = "Depo müdürlüğü - Selin Koç"
        });
    }

    /// <summary>
    /// Vehicle maintenance schedule sorted by next service date. It has a status column computed
    /// while the rows are built and a total of estimated costs.
    /// </summary>
    internal static TemplateBody VehicleMaintenance()
    {
        // Durum is declared as a text column but has no field in the sample tuples; its value is
        // computed per row at the return.
        ReportDataSource vehicles = TemplateKit.Source("arac-bakim", "araclar",
            TemplateKit.TextCol("Plaka"), TemplateKit.TextCol("Arac"), TemplateKit.NumCol("Km"),
            TemplateKit.DateCol("SonBakim"), TemplateKit.DateCol("SonrakiBakim"),
            TemplateKit.TextCol("Durum"), TemplateKit.NumCol("Maliyet"));
        TemplateColumn[] grid =
        [
            new("Plaka", "Plaka", 24),
            new("Araç", "Arac", 44, Grow: true),
            new("Kilometre", "Km", 22, ReportTextFormat.Number0),
            new("Son bakım", "SonBakim", 24, ReportTextFormat.Date),
            new("Sonraki bakım", "SonrakiBakim", 24, ReportTextFormat.Date),
            new("Durum", "Durum", 20, Align: ReportHorizontalAlignment.Center),
            new("Tahmini maliyet", "Maliyet", 28, ReportTextFormat.Number2)
        ];
        // Same Grid helper as the stock report, producing the header objects and row objects for
        // the "araclar" source.
        var (header, rowBands) = TemplateKit.Grid("araclar", "ab", grid, 8.5m, 8m, 7m, "#234357");
        // Fixed reference day for the status column. Statuses come from this constant, not from
        // the current clock, and all sample dates are at midnight, so the comparisons work in
        // whole days.
        DateTime reference = new(2026, 11, 29);
        (string Plate, string Vehicle, int Km, DateTime LastService, DateTime NextService, decimal Cost)[] items =
        [
            ("34 ABC 482", "Ford Transit Kamyonet", 84250, new DateTime(2026, 6, 12), new DateTime(2026, 12, 12), 4850m),
            ("06 KMN 117", "Renault Clio", 61300, new DateTime(2026, 9, 3), new DateTime(2027, 3, 3), 3250m),
            ("35 EMZ 482", "Fiat Doblo", 112800, new DateTime(2026, 5, 20), new DateTime(2026, 11, 20), 5200m),
            ("41 GBZ 905", "Mercedes Sprinter", 143600, new DateTime(2026, 8, 18), new DateTime(2026, 11, 30), 7400m),
            ("16 BRS 330", "Volkswagen Caddy", 47200, new DateTime(2026, 10, 2), new DateTime(2027, 4, 2), 3600m),
            ("34 TRK 071", "Iveco Daily", 198400, new DateTime(2026, 4, 14), new DateTime(2026, 11, 14), 8900m),
            ("26 ESK 664", "Toyota Corolla", 29800, new DateTime(2026, 11, 5), new DateTime(2027, 5, 5), 2950m),
            ("07 ANT 258", "Hyundai H100", 91500, new DateTime(2026, 7, 27), new DateTime(2026, 12, 27), 4400m)
        ];
        // Rows are sorted only by SonrakiBakim. The summary places ColumnTotals for the grid
        // beside a vehicle row count, and the Excel sheet adds a Sum of Maliyet.
        ReportDefinition definition = new()
        {
            Title = "Araç Bakım Çizelgesi",
            DataSources = [vehicles],
            Sort = [new("araclar", "SonrakiBakim")],
            Parameters = TemplateKit.Parameters(("Tarih", "Rapor tarihi"), ("Hazirlayan", "Hazırlayan")),
            Excel = TemplateKit.Excel("araclar", "Araç bakım çizelgesi", grid,
                summaries: [new("Toplam maliyet", "Maliyet", ReportAggregateFunction.Sum)]),
            Page = new()
            {
                Bands =
                [
                    TemplateKit.TitleBand("Araç Bakım Çizelgesi", ("Rapor tarihi", "Tarih"), ("Hazırlayan", "Hazirlayan")),
                    TemplateKit.Band("maintenanceHeader", ReportBandKind.DataHeader, 8, "araclar", header) with { RepeatOnEveryPage = true },
                    TemplateKit.Band("maintenanceRow", ReportBandKind.Data, 7, "araclar", rowBands),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, 22,
                        objects: [.. FinanceTemplates.ColumnTotals("ab", "araclar", grid, 6, "Toplam tahmini maliyet"),
                            TemplateKit.Label("countLabel", "Araç sayısı", 0, 12, 60, 6, point: 9,
                                color: "#5F6C7B"),
                            TemplateKit.Text("count", TemplateKit.RowCount("araclar"), 60, 12, 20, 6,
                                format: ReportTextFormat.Number0, bold: true)]),
                    TemplateKit.Footer("Araç bakım çizelgesi")
                ]
            }
        };

        // A next service before the reference is "Gecikmiş"; from the reference up to 30 days
        // after it, inclusive, is "Yaklaşıyor"; anything later is "Planlı". Among the samples,
        // those due 9 and 15 days before the reference are Gecikmiş, those due 1, 13 and 28 days
        // after are Yaklaşıyor, and those months away are Planlı. Km goes through TemplateKit.I,
        // and both dates are rebuilt through TemplateKit.D from their year, month and day.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["araclar"] = TemplateKit.Rows(vehicles, items.Select(vehicle => new[]
                { vehicle.Plate, vehicle.Vehicle, TemplateKit.I(vehicle.Km), TemplateKit.D(vehicle.LastService.Year, vehicle.LastService.Month, vehicle.LastService.Day),
                  TemplateKit.D(vehicle.NextService.Year, vehicle.NextService.Month, vehicle.NextService.Day),
                  vehicle.NextService < reference ? "Gecikmiş" : vehicle.NextService <= reference.AddDays(30) ? "Yaklaşıyor" : "Planlı",
                  TemplateKit.N(vehicle.Cost) }))
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Ticaret A.Ş.",
            ["Tarih"] = "29.11.2026",
            ["Hazirlayan"] = "Filo yönetimi - Selim Eren"
        });
    }
}
