/*
 * Builds five ready-made list report templates, each returned as a TemplateBody that bundles a
 * ReportDefinition with sample rows and sample parameter values. Every method follows the same
 * path. It declares a ReportDataSource with typed columns and describes the visible columns.
 * Except for the catalog, it lets TemplateKit.Grid turn those columns into matching header and
 * detail cells. It then assembles sorting, parameters, Excel export and page bands, and hands
 * definition, data sets and parameter values to TemplateKit.Body. The string given as the source's
 * second argument, such as "urunler", is reused as the data-set key and in every band, sort and
 * Excel reference. Horizontal layouts fit within 186 units, the sum of each grid's column widths.
 */
namespace WebRaporMotoru;

// Düz listeler için şablonlar: fiyat listesi, sayım listesi, personel
// listesi, etkinlik yoklama sayfası ve ürün kataloğu. Hepsi başlık bandıyla
// başlar ve alt bilgiyle biter.
internal static class ListTemplates
{
    // 1) Gruplu fiyat listesi
    internal static TemplateBody PriceList()
    {
        // The source declares five columns, but the grid below shows only four. Kategori is
        // rendered once per group by the categoryHeader band rather than on every row.
        ReportDataSource urunler = TemplateKit.Source("fiyat-listesi", "urunler",
            TemplateKit.TextCol("Kategori"), TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Urun"),
            TemplateKit.TextCol("Birim"), TemplateKit.NumCol("Fiyat"));

        // Widths 28 + 92 + 22 + 44 add up to 186, the same width given to the categoryName text in
        // the group header, so the category strip spans the whole grid.
        TemplateColumn[] columns =
        {
            new("Kod", "Kod", 28),
            new("Ürün", "Urun", 92, Bold: true),
            new("Birim", "Birim", 22),
            new("Fiyat (KDV hariç)", "Fiyat", 44, Format: ReportTextFormat.CurrencyTry),
        };
        // Header and detail cells come from one column list, so captions and row values stay
        // aligned. The 7m passed here is the same height used for the productRow band.
        var (header, detail) = TemplateKit.Grid("urunler", "pl", columns,
            8.5M, 8m, 7m, TemplateKit.Accent, TemplateKit.White);

        // Sorting by Kategori first places every row of a category next to the others, matching
        // the kategori group keyed on the same field, and Kod then orders products inside it. The
        // Excel export prepends Kategori because the grid omits it, and counts rows per kategori
        // group and overall with a null field. In the group footer the count ends at 130 + 12 =
        // 142 and its "ürün" label starts at 143; the summary label runs from 100 to 154 and the
        // total from 154 to 186.
        var definition = new ReportDefinition
        {
            Title = "Fiyat Listesi",
            DataSources = new[] { urunler },
            Groups = new[] { new ReportGroupDefinition("kategori", "urunler", "Kategori") },
            Sort = new[]
            {
                new ReportSortDefinition("urunler", "Kategori"),
                new ReportSortDefinition("urunler", "Kod"),
            },
            Parameters = TemplateKit.Parameters(("Gecerlilik", "Geçerlilik tarihi"), ("Not", "Liste notu")),
            Excel = TemplateKit.Excel("urunler", "Fiyat listesi",
                new[] { new TemplateColumn("Kategori", "Kategori") }.Concat(columns),
                new[] { "kategori" },
                new[]
                {
                    new ReportExcelSummary("Kategori ürün sayısı", null, ReportAggregateFunction.CountRows, "kategori"),
                    new ReportExcelSummary("Ürün sayısı", null, ReportAggregateFunction.CountRows),
                }),
            Page = new ReportPage
            {
                Bands = new[]
                {
                    TemplateKit.TitleBand("Fiyat Listesi",
                        ("Geçerlilik", "Gecerlilik"), ("Not", "Not")),
                    TemplateKit.Band("productHeader", ReportBandKind.DataHeader, TemplateKit.RowH, "urunler", header)
                        with { RepeatOnEveryPage = true },
                    TemplateKit.GroupBand("categoryHeader", ReportBandKind.GroupHeader, TemplateKit.RowH, "kategori",
                        TemplateKit.Text("categoryName",
                            TemplateKit.First("urunler", "Kategori", "kategori"), 0, 0.5M, 186, 7, 10, true,
                            TemplateKit.Accent, ReportHorizontalAlignment.Left, ReportTextFormat.General,
                            TemplateKit.Soft)),
                    TemplateKit.Band("productRow", ReportBandKind.Data, 7m, "urunler", detail),
                    TemplateKit.GroupBand("categoryFooter", ReportBandKind.GroupFooter, 9m, "kategori",
                        TemplateKit.Text("categoryCount", TemplateKit.GroupCount("urunler", "kategori"),
                            130, 1, 12, 6, 8.5M, false, TemplateKit.Muted, ReportHorizontalAlignment.Right, ReportTextFormat.Number0),
                        TemplateKit.Label("categoryCountLabel", "ürün", 143, 1, 20, 6, 8.5M, false, TemplateKit.Muted)),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, 14m, null,
                        TemplateKit.Label("totalLabel", "Listedeki ürün sayısı", 100, 3, 54, 7, 9.5M, true,
                            TemplateKit.Ink, ReportHorizontalAlignment.Right),
                        TemplateKit.Text("totalCount", TemplateKit.RowCount("urunler"), 154, 3, 32, 7, 9.5M, true,
                            TemplateKit.Ink, ReportHorizontalAlignment.Right, ReportTextFormat.Number0, TemplateKit.Soft)),
                    TemplateKit.Footer("Fiyat listesi"),
                },
            },
        };

        // Each tuple lists category, code, name, unit and price in the same order as the columns
        // passed to Source, with the price passed through TemplateKit.N. The parameter dictionary
        // supplies the Gecerlilik and Not keys that the title band reads, plus Firma.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["urunler"] = TemplateKit.Rows(urunler, new[]
            {
                ("Boya ve vernik", "BYA-101", "İç cephe boyası 15 L", "Kova", 1450M),
                ("Boya ve vernik", "BYA-102", "Dış cephe boyası 15 L", "Kova", 1895.5M),
                ("Boya ve vernik", "BYA-110", "Ahşap verniği 2,5 L", "Kutu", 685M),
                ("Boya ve vernik", "BYA-120", "Astar boya 7,5 L", "Kova", 790.25M),
                ("El aletleri", "ELA-201", "Çekiç 500 g", "Adet", 185M),
                ("El aletleri", "ELA-202", "Tornavida seti 12 parça", "Takım", 242.9M),
                ("El aletleri", "ELA-203", "Alyan anahtar takımı", "Takım", 156.75M),
                ("El aletleri", "ELA-204", "Şerit metre 5 m", "Adet", 72M),
                ("Bağlantı elemanları", "BGL-301", "Cıvata M8x40 (100'lü)", "Paket", 138.4M),
                ("Bağlantı elemanları", "BGL-302", "Somun M8 (100'lü)", "Paket", 64.9M),
                ("Bağlantı elemanları", "BGL-303", "Dübel 8 mm (200'lü)", "Kutu", 112M),
                ("Bağlantı elemanları", "BGL-304", "Vida 4x40 (500'lü)", "Kutu", 96.5M),
                ("Elektrik", "ELK-401", "Topraklı priz", "Adet", 48.5M),
                ("Elektrik", "ELK-402", "Uzatma kablosu 5 m", "Adet", 215M),
                ("Elektrik", "ELK-403", "LED ampul 9 W", "Adet", 34.9M),
                ("Elektrik", "ELK-404", "Otomatik sigorta 16 A", "Adet", 58.25M),
            }.Select(item => new[] { item.Item1, item.Item2, item.Item3, item.Item4, TemplateKit.N(item.Item5) })),
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Hırdavat Toptan A.Ş.",
            ["Gecerlilik"] = "01.12.2026 - 31.12.2026",
            ["Not"] = "Fiyatlar KDV hariçtir; stoklarla sınırlıdır.",
        });
    }

    // 2) Stok sayım listesi: raf, kod, ürün ve sistem stoku; sayım ve fark elle doldurulur
    internal static TemplateBody StockCount()
    {
        // Sistem is the only numeric column; it feeds the grid's Number0 column, the Sum shown in
        // the summary band and the Sum in the Excel export.
        ReportDataSource sayim = TemplateKit.Source("stok-sayim", "sayim",
            TemplateKit.TextCol("Raf"), TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Urun"),
            TemplateKit.TextCol("Birim"), TemplateKit.NumCol("Sistem"));

        // Son iki kolon elle doldurulmak üzere boş bırakılır.
        TemplateColumn[] columns =
        {
            new("Raf", "Raf", 20), new("Kod", "Kod", 26), new("Ürün", "Urun", 66, Bold: true),
            new("Birim", "Birim", 14), new("Sistem", "Sistem", 20, Format: ReportTextFormat.Number0),
            new("Sayım", "", 20), new("Fark", "", 20),
        };
        // Widths 20 + 26 + 66 + 14 + 20 + 20 + 20 add up to 186, the same total the other grids
        // use, so the summary and signature positions below line up with the table edges.
        var (header, detail) = TemplateKit.Grid("sayim", "sc", columns,
            8.5M, 8m, 8m, TemplateKit.Accent, TemplateKit.White);

        // Only Raf is sorted and no group is declared, so rows follow shelf codes in order without
        // group bands. The 36-unit summary band holds the item count and system total at y 3, plus
        // two signature blocks. Those blocks have rules at y 26 spanning 0–80 and 106–186, with
        // centred captions just below at 26.5.
        var definition = new ReportDefinition
        {
            Title = "Stok Sayım Listesi",
            DataSources = new[] { sayim },
            Sort = new[] { new ReportSortDefinition("sayim", "Raf") },
            Parameters = TemplateKit.Parameters(("Depo", "Depo"), ("SayimTarihi", "Sayım tarihi"), ("Sayici", "Sayımı yapan")),
            Excel = TemplateKit.Excel("sayim", "Sayım listesi", columns,
                null, new[]
                {
                    new ReportExcelSummary("Sistem toplamı", "Sistem", ReportAggregateFunction.Sum),
                    new ReportExcelSummary("Kalem sayısı", null, ReportAggregateFunction.CountRows),
                }),
            Page = new ReportPage
            {
                Bands = new[]
                {
                    TemplateKit.TitleBand("Stok Sayım Listesi",
                        ("Depo", "Depo"), ("Sayım tarihi", "SayimTarihi"), ("Sayımı yapan", "Sayici")),
                    TemplateKit.Band("countHeader", ReportBandKind.DataHeader, TemplateKit.RowH, "sayim", header)
                        with { RepeatOnEveryPage = true },
                    TemplateKit.Band("countRow", ReportBandKind.Data, TemplateKit.RowH, "sayim", detail),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, 36m, null,
                        TemplateKit.Label("itemsLabel", "Kalem sayısı", 0, 3, 60, 6, 9, false, TemplateKit.Muted),
                        TemplateKit.Text("items", TemplateKit.RowCount("sayim"), 60, 3, 20, 6, 9, true,
                            TemplateKit.Ink, ReportHorizontalAlignment.Right, ReportTextFormat.Number0),
                        TemplateKit.Label("systemLabel", "Sistem stok toplamı", 90, 3, 50, 6, 9, false,
                            TemplateKit.Muted, ReportHorizontalAlignment.Right),
                        TemplateKit.Text("systemTotal", TemplateKit.Total("sayim", "Sistem", ReportAggregateFunction.Sum),
                            140, 3, 46, 6, 9, true, TemplateKit.Ink, ReportHorizontalAlignment.Right,
                            ReportTextFormat.Number0, TemplateKit.Soft),
                        TemplateKit.Rule("countedRule", 0, 26, 80),
                        TemplateKit.Label("countedLabel", "Sayımı yapan", 0, 26.5M, 80, 5, 8.5M, false, TemplateKit.Muted, ReportHorizontalAlignment.Center),
                        TemplateKit.Rule("checkedRule", 106, 26, 80),
                        TemplateKit.Label("checkedLabel", "Kontrol eden", 106, 26.5M, 80, 5, 8.5M, false, TemplateKit.Muted, ReportHorizontalAlignment.Center)),
                    TemplateKit.Footer("Stok sayım listesi"),
                },
            },
        };

        // Each tuple ends with an integer system quantity passed through TemplateKit.N. The
        // parameter dictionary fills Depo, SayimTarihi and Sayici, the three keys the title band
        // shows.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["sayim"] = TemplateKit.Rows(sayim, new[]
            {
                ("A-01-01", "ELK-401", "Topraklı priz", "Adet", 240),
                ("A-01-02", "ELK-402", "Uzatma kablosu 5 m", "Adet", 85),
                ("A-01-03", "ELK-403", "LED ampul 9 W", "Adet", 410),
                ("A-02-01", "ELK-404", "Otomatik sigorta 16 A", "Adet", 130),
                ("A-02-02", "BGL-301", "Cıvata M8x40 (100'lü)", "Paket", 64),
                ("A-02-03", "BGL-302", "Somun M8 (100'lü)", "Paket", 72),
                ("B-01-01", "BGL-303", "Dübel 8 mm (200'lü)", "Kutu", 48),
                ("B-01-02", "BGL-304", "Vida 4x40 (500'lü)", "Kutu", 56),
                ("B-02-01", "ELA-201", "Çekiç 500 g", "Adet", 33),
                ("B-02-02", "ELA-202", "Tornavida seti 12 parça", "Takım", 27),
                ("B-02-03", "ELA-203", "Alyan anahtar takımı", "Takım", 19),
                ("B-03-01", "ELA-204", "Şerit metre 5 m", "Adet", 92),
                ("C-01-01", "BYA-101", "İç cephe boyası 15 L", "Kova", 38),
                ("C-01-02", "BYA-102", "Dış cephe boyası 15 L", "Kova", 22),
                ("C-02-01", "BYA-110", "Ahşap verniği 2,5 L", "Kutu", 41),
                ("C-02-02", "BYA-120", "Astar boya 7,5 L", "Kova", 29),
            }.Select(item => new[] { item.Item1, item.Item2, item.Item3, item.Item4, TemplateKit.N(item.Item5) })),
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Hırdavat Toptan A.Ş.",
            ["Depo"] = "Gebze ana depo",
            ["SayimTarihi"] = "30.11.2026",
            ["Sayici"] = "Hasan Türk",
        });
    }

    // 3) Personel listesi: ad, ünvan, departman ve işe giriş tarihi kolonları
    internal static TemplateBody Staff()
    {
        // IseGiris is the only column declared with DateCol, and the grid shows it with
        // ReportTextFormat.Date. Dahili is declared as text like the rest.
        ReportDataSource personel = TemplateKit.Source("personel-listesi", "personel",
            TemplateKit.TextCol("Sicil"), TemplateKit.TextCol("Ad"), TemplateKit.TextCol("Departman"),
            TemplateKit.TextCol("Unvan"), TemplateKit.DateCol("IseGiris"), TemplateKit.TextCol("Dahili"));

        // Widths 18 + 48 + 34 + 42 + 28 + 16 add up to 186. Dahili is the only column given
        // explicit centre alignment; the others use whatever default TemplateColumn carries.
        TemplateColumn[] columns =
        {
            new("Sicil", "Sicil", 18), new("Ad soyad", "Ad", 48), new("Departman", "Departman", 34),
            new("Ünvan", "Unvan", 42, Bold: true), new("İşe giriş", "IseGiris", 28, Format: ReportTextFormat.Date),
            new("Dahili", "Dahili", 16, Align: ReportHorizontalAlignment.Center),
        };
        // The 7m passed here matches the height of the staffRow band that places the detail cells.
        var (header, detail) = TemplateKit.Grid("personel", "pr", columns,
            8.5M, 8m, 7m, TemplateKit.Accent, TemplateKit.White);

        // Sorting by Departman and then Ad keeps each department's staff together, but no group is
        // declared, so departments appear only as a column value. The summary reuses the price
        // list's positions: the label spans 100 to 154 and the count 154 to 186.
        var definition = new ReportDefinition
        {
            Title = "Personel Listesi",
            DataSources = new[] { personel },
            Sort = new[]
            {
                new ReportSortDefinition("personel", "Departman"),
                new ReportSortDefinition("personel", "Ad"),
            },
            Parameters = TemplateKit.Parameters(("Tarih", "Rapor tarihi")),
            Excel = TemplateKit.Excel("personel", "Personel", columns,
                null, new[] { new ReportExcelSummary("Personel sayısı", null, ReportAggregateFunction.CountRows) }),
            Page = new ReportPage
            {
                Bands = new[]
                {
                    TemplateKit.TitleBand("Personel Listesi", ("Rapor tarihi", "Tarih")),
                    TemplateKit.Band("staffHeader", ReportBandKind.DataHeader, TemplateKit.RowH, "personel", header)
                        with { RepeatOnEveryPage = true },
                    TemplateKit.Band("staffRow", ReportBandKind.Data, 7m, "personel", detail),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, 14m, null,
                        TemplateKit.Label("totalLabel", "Toplam personel", 100, 3, 54, 7, 9.5M, true,
                            TemplateKit.Ink, ReportHorizontalAlignment.Right),
                        TemplateKit.Text("totalCount", TemplateKit.RowCount("personel"), 154, 3, 32, 7, 9.5M, true,
                            TemplateKit.Ink, ReportHorizontalAlignment.Right, ReportTextFormat.Number0, TemplateKit.Soft)),
                    TemplateKit.Footer("Personel listesi"),
                },
            },
        };

        // Each tuple has eight values, so C# moves the eighth, the Dahili text, into the nested
        // Rest tuple, where it is read as person.Rest.Item1. Item5, Item6 and Item7 are year,
        // month and day integers passed to TemplateKit.D to form the IseGiris value. The resulting
        // row order matches the six source columns.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["personel"] = TemplateKit.Rows(personel, new[]
            {
                ("P-0101", "Ayşe Demir", "Muhasebe", "Muhasebe müdürü", 2016, 3, 14, "1101"),
                ("P-0107", "Mehmet Çelik", "Muhasebe", "Ön muhasebe uzmanı", 2019, 9, 2, "1104"),
                ("P-0112", "Zeynep Arslan", "Muhasebe", "Finans uzmanı", 2022, 1, 17, "1105"),
                ("P-0203", "Burak Yılmaz", "Satış", "Satış yöneticisi", 2015, 6, 8, "2201"),
                ("P-0218", "Elif Kaya", "Satış", "Satış temsilcisi", 2020, 2, 24, "2204"),
                ("P-0224", "Can Özdemir", "Satış", "Satış temsilcisi", 2023, 5, 1, "2205"),
                ("P-0301", "Hasan Türk", "Depo", "Depo sorumlusu", 2014, 10, 20, "3301"),
                ("P-0309", "Murat Aydın", "Depo", "Forklift operatörü", 2018, 4, 11, "3302"),
                ("P-0315", "Selin Koç", "Depo", "Sevkiyat elemanı", 2024, 8, 5, "3303"),
                ("P-0401", "Kemal Yıldız", "Lojistik", "Lojistik şefi", 2017, 11, 27, "4401"),
                ("P-0407", "Derya Şahin", "Lojistik", "Şoför", 2021, 7, 12, "4402"),
                ("P-0502", "Ozan Polat", "Bilgi işlem", "Sistem yöneticisi", 2018, 1, 29, "5501"),
                ("P-0508", "Nehir Erdem", "Bilgi işlem", "Yazılım geliştirici", 2022, 10, 3, "5502"),
                ("P-0601", "Gül Aksoy", "İnsan kaynakları", "İK uzmanı", 2019, 12, 9, "6601"),
            }.Select(person => new[] { person.Item1, person.Item2, person.Item3, person.Item4,
                TemplateKit.D(person.Item5, person.Item6, person.Item7), person.Rest.Item1 })),
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Ticaret A.Ş.",
            ["Tarih"] = "30.11.2026",
        });
    }

    // 4) Etkinlik yoklama listesi: ad, birim ve boş imza hücreleri
    internal static TemplateBody Attendance()
    {
        // Only Ad and Birim are source columns. The "#" column and the eight day columns added
        // below are not declared here.
        ReportDataSource katilimci = TemplateKit.Source("yoklama-listesi", "katilimci",
            TemplateKit.TextCol("Ad"), TemplateKit.TextCol("Birim"));

        // Her gün için ayrı, dar ve ortalanmış boş bir imza sütunu eklenir.
        var columns = new List<TemplateColumn>
        {
            new("#", "#", 8, Align: ReportHorizontalAlignment.Center),
            new("Ad soyad", "Ad", 52),
            new("Birim", "Birim", 28),
        };
        // Enumerable.Range(1, 8) yields 1 through 8, so eight day columns are appended with
        // captions "1" to "8". At 12.25 each they take 98, and the fixed columns take 8 + 52 + 28
        // = 88, totalling 186. Keeping that total with a different day count means changing the
        // width too; for example, seven days at 14 each also give 98.
        foreach (int gun in Enumerable.Range(1, 8))
        {
            // The empty field name leaves every day cell blank, and gun.ToString() supplies the
            // header caption.
            columns.Add(new TemplateColumn(gun.ToString(), string.Empty, 12.25m, Align: ReportHorizontalAlignment.Center));
        }

        // columns is a List here, so it is copied to an array for Grid, while the Excel call below
        // receives the list itself. The 8.5M passed here matches the 8.5M height of attendanceRow,
        // taller than the 7m rows of the price and staff lists.
        var (header, detail) = TemplateKit.Grid("katilimci", "at", columns.ToArray(),
            8.5M, 8m, 8.5M, TemplateKit.Accent, TemplateKit.White);

        // The Excel sheet gets the full column list, including the eight blank day columns, and a
        // single CountRows summary. The 34-unit summary band places the participant count at y 3
        // and an instructor signature rule from 106 to 186 at y 24, with its centred caption at
        // 24.5.
        var definition = new ReportDefinition
        {
            Title = "Yoklama Listesi",
            DataSources = new[] { katilimci },
            Parameters = TemplateKit.Parameters(
                ("Etkinlik", "Etkinlik adı"), ("Tarih", "Tarih"), ("Egitmen", "Eğitmen")),
            Excel = TemplateKit.Excel("katilimci", "Yoklama", columns,
                null, new[] { new ReportExcelSummary("Katılımcı sayısı", null, ReportAggregateFunction.CountRows) }),
            Page = new ReportPage
            {
                Bands = new[]
                {
                    TemplateKit.TitleBand("Yoklama Listesi",
                        ("Etkinlik", "Etkinlik"), ("Tarih", "Tarih"), ("Eğitmen", "Egitmen")),
                    TemplateKit.Band("attendanceHeader", ReportBandKind.DataHeader, TemplateKit.RowH, "katilimci", header)
                        with { RepeatOnEveryPage = true },
                    TemplateKit.Band("attendanceRow", ReportBandKind.Data, 8.5M, "katilimci", detail),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, 34m, null,
                        TemplateKit.Label("totalLabel", "Katılımcı sayısı", 0, 3, 50, 6, 9, false, TemplateKit.Muted),
                        TemplateKit.Text("totalCount", TemplateKit.RowCount("katilimci"), 50, 3, 20, 6, 9, true,
                            TemplateKit.Ink, ReportHorizontalAlignment.Right, ReportTextFormat.Number0, TemplateKit.Soft),
                        TemplateKit.Rule("trainerRule", 106, 24, 80),
                        TemplateKit.Label("trainerLabel", "Eğitmen imzası", 106, 24.5M, 80, 5, 8.5M, false,
                            TemplateKit.Muted, ReportHorizontalAlignment.Center)),
                    TemplateKit.Footer("Yoklama listesi"),
                },
            },
        };

        // Each tuple carries only a name and a unit, in the same order as the two source columns.
        // The parameter dictionary supplies Etkinlik, Tarih and Egitmen for the title band.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["katilimci"] = TemplateKit.Rows(katilimci, new[]
            {
                ("Ayşe Demir", "Muhasebe"), ("Mehmet Çelik", "Muhasebe"), ("Zeynep Arslan", "Muhasebe"),
                ("Burak Yılmaz", "Satış"), ("Elif Kaya", "Satış"), ("Can Özdemir", "Satış"),
                ("Hasan Türk", "Depo"), ("Murat Aydın", "Depo"), ("Selin Koç", "Depo"),
                ("Kemal Yıldız", "Lojistik"), ("Derya Şahin", "Lojistik"), ("Ozan Polat", "Bilgi işlem"),
                ("Nehir Erdem", "Bilgi işlem"), ("Gül Aksoy", "İnsan kaynakları"), ("Tuna Bozkurt", "Satış"),
                ("Pelin Kaplan", "Muhasebe"), ("Okan Tekin", "Depo"), ("Ceren Uysal", "Lojistik"),
            }.Select(person => new[] { person.Item1, person.Item2 })),
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Ticaret A.Ş.",
            ["Etkinlik"] = "İş sağlığı ve güvenliği eğitimi",
            ["Tarih"] = "03.12.2026",
            ["Egitmen"] = "Dr. Levent Sarı",
        });
    }

    // 5) Ürün kataloğu: iki sütunlu ürün kartları (ad, açıklama, fiyat, barkod)
    internal static TemplateBody Catalog()
    {
        // Six columns are declared, with Fiyat as the only numeric one and Barkod kept as text. No
        // grid is built, because each row is drawn as a card by the card band.
        ReportDataSource urunler = TemplateKit.Source("urun-katalogu", "urunler",
            TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Urun"), TemplateKit.TextCol("Aciklama"),
            TemplateKit.TextCol("Kategori"), TemplateKit.NumCol("Fiyat"), TemplateKit.TextCol("Barkod"));

        // ReportPageColumns(2, 6m) lays the data band out in two columns 6 apart. Each card box is
        // 90 wide, and 90 + 6 + 90 = 186. The card band is 43 tall while its box is 41, leaving 2
        // between stacked cards. Inside a card, category, name, description and the EAN-13 code
        // start 3 in from the left. Price and product code are right-aligned between 50 and 87,
        // leaving the same 3 margin before the box edge at 90. The Excel export receives only its
        // columns, and Fiyat is given width 0 with CurrencyTry.
        var definition = new ReportDefinition
        {
            Title = "Ürün Kataloğu",
            DataSources = new[] { urunler },
            Parameters = TemplateKit.Parameters(("Sezon", "Katalog dönemi")),
            Excel = TemplateKit.Excel("urunler", "Katalog", new TemplateColumn[]
            {
                new("Kod", "Kod"), new("Ürün", "Urun"), new("Açıklama", "Aciklama"),
                new("Kategori", "Kategori"), new("Fiyat", "Fiyat", 0, ReportTextFormat.CurrencyTry), new("Barkod", "Barkod"),
            }),
            Page = new ReportPage
            {
                Columns = new ReportPageColumns(2, 6m),
                Bands = new[]
                {
                    TemplateKit.TitleBand("Ürün Kataloğu", ("Dönem", "Sezon")),
                    TemplateKit.Band("card", ReportBandKind.Data, 43m, "urunler",
                        TemplateKit.Box("cardBox", 0, 0, 90, 41, TemplateKit.Hairline, null),
                        TemplateKit.Text("cardCategory", TemplateKit.Field("urunler", "Kategori"),
                            3, 2, 50, 4, 7.5M, true, TemplateKit.Muted, ReportHorizontalAlignment.Left),
                        TemplateKit.Text("cardName", TemplateKit.Field("urunler", "Urun"),
                            3, 6.5M, 84, 6, 11, true, TemplateKit.Accent, ReportHorizontalAlignment.Left),
                        TemplateKit.Text("cardText", TemplateKit.Field("urunler", "Aciklama"),
                            3, 13, 84, 5, 8.5M, false, TemplateKit.Muted, ReportHorizontalAlignment.Left),
                        TemplateKit.Code("cardBarcode", ReportCodeType.Ean13, TemplateKit.Field("urunler", "Barkod"),
                            3, 18, 44, 22, true),
                        TemplateKit.Text("cardPrice", TemplateKit.Field("urunler", "Fiyat"),
                            50, 21, 37, 8, 14, true, TemplateKit.Ink, ReportHorizontalAlignment.Right, ReportTextFormat.CurrencyTry),
                        TemplateKit.Text("cardCode", TemplateKit.Field("urunler", "Kod"),
                            50, 31, 37, 5, 8, false, TemplateKit.Muted, ReportHorizontalAlignment.Right)),
                    TemplateKit.Footer("Ürün kataloğu"),
                },
            },
        };

        // Barcode values are built from each row's position. Select's index starts at 0, so {index
        // + 1:D3} gives "001" for the first product and "010" for the tenth. That suffix is
        // appended to the fixed prefix and passed to TemplateKit.Ean13. D3 only pads to at least
        // three digits, so a thousandth row would add a four-digit suffix.
        return TemplateKit.Body(definition, new Dictionary<string, ReportDataSet>
        {
            ["urunler"] = TemplateKit.Rows(urunler, new[]
            {
                ("KTL-001", "Seramik kupa", "350 ml, bulaşık makinesinde yıkanabilir.", "Mutfak", 129.9M),
                ("KTL-002", "Çelik termos", "500 ml, 12 saat sıcak tutar.", "Mutfak", 449M),
                ("KTL-003", "Pamuklu havlu", "70x140 cm, %100 pamuk.", "Banyo", 289.5M),
                ("KTL-004", "Bambu kesme tahtası", "Büyük boy, oluklu.", "Mutfak", 219M),
                ("KTL-005", "Cam saklama kabı", "Kapaklı, 1,2 litre.", "Mutfak", 159.75M),
                ("KTL-006", "Masa lambası", "Dokunmatik, 3 ışık kademesi.", "Aydınlatma", 399M),
                ("KTL-007", "Dekoratif yastık", "45x45 cm, dolgulu.", "Ev tekstili", 174.9M),
                ("KTL-008", "Çalışma defteri", "A5, 160 yaprak, çizgili.", "Kırtasiye", 64.5M),
                ("KTL-009", "Metal kalemlik", "Siyah, mıknatıslı kapak.", "Kırtasiye", 89M),
                ("KTL-010", "Duvar saati", "30 cm, sessiz mekanizma.", "Dekorasyon", 345M),
            }.Select((item, index) => new[] { item.Item1, item.Item2, item.Item3, item.Item4,
                TemplateKit.N(item.Item5), TemplateKit.Ean13($"869000100{index + 1:D3}") })),
        }, new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Ev ve Yaşam Ltd. Şti.",
            ["Sezon"] = "2027 İlkbahar",
        });
    }
}
