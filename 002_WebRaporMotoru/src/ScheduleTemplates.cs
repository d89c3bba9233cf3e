/*
 * Builds four ready-made report templates, each returned as a TemplateBody that bundles a
 * ReportDefinition with sample rows and parameter values: an appointment schedule grouped by day,
 * meeting minutes, a delivery list grouped by route, and a supplier price comparison. Each builder
 * works in the same order. It declares a data source and its typed columns, derives a grid from a
 * column list, and describes parameters, the Excel export and the page bands, adding groups and
 * sorting where the list is split. It then hands the definition to TemplateKit.Body with rows
 * built from a local tuple array. Within one builder, the same source name string is passed to the
 * source, the grid, the bands, the totals and the row dictionary key. Page content is laid out on
 * a width of 186, which the grid column widths add up to.
 */
namespace WebRaporMotoru;

// İzlenceler: randevu programı (gün gruplarıyla), toplantı tutanağı, sevkiyat
// listesi (rota gruplarıyla) ve tedarikçi fiyat karşılaştırma çizelgesi.
internal static class ScheduleTemplates
{
    /// <summary>
    /// Produces the appointment schedule: rows are sorted by date and time and grouped by the day
    /// label, with a per-day count and duration in each group footer and overall totals in the
    /// summary band.
    /// </summary>
    internal static TemplateBody Appointments()
    {
        // The order of these columns is the order each row array must follow in the Rows call at
        // the end: Tarih, Gun, Saat, Danisan, Hizmet, Uzman, Sure.
        var appointments = TemplateKit.Source("randevu-programi", "randevular",
            TemplateKit.DateCol("Tarih"), TemplateKit.TextCol("Gun"), TemplateKit.TextCol("Saat"),
            TemplateKit.TextCol("Danisan"), TemplateKit.TextCol("Hizmet"), TemplateKit.TextCol("Uzman"),
            TemplateKit.NumCol("Sure"));

        // Widths add up to 186 (20+52+52+40+22), the same width used by the day header text and
        // the footer, so the grid spans the band; the same array is reused in the Excel export
        // after two extra leading columns.
        var columns = new[] {
            new TemplateColumn("Saat", "Saat", 20m, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Danışan", "Danisan", 52m), new TemplateColumn("Hizmet", "Hizmet", 52m, ReportTextFormat.General, null, true),
            new TemplateColumn("Uzman", "Uzman", 40m), new TemplateColumn("Süre (dk)", "Sure", 22m, ReportTextFormat.Number0) };
        // The grid supplies the Header and Row element sets used by the DataHeader and Data bands
        // below; each builder passes its own short prefix ("rp", "tt", "sv", "fk").
        var grid = TemplateKit.Grid("randevular", "rp", columns);

        // Month and day are kept apart from the day label, but groups are keyed on the label text,
        // so the label must agree with the date or two dates with the same label would share a
        // group. Saat stays zero-padded text, so sorting it as text gives time order, e.g. "09:30"
        // before "10:30", whereas "9:30" would sort after "10:30".
        var visits = new (int m, int d, string gun, string saat, string danisan, string hizmet, string uzman, int sure)[] {
            (11, 30, "30 Kasım 2026 Pazartesi", "09:00", "Ayşe Demir", "Muayene ve kontrol", "Dt. Elif Kaya", 30),
            (11, 30, "30 Kasım 2026 Pazartesi", "10:00", "Mehmet Çelik", "Kanal tedavisi", "Dt. Burak Yılmaz", 60),
            (11, 30, "30 Kasım 2026 Pazartesi", "11:30", "Zeynep Arslan", "Diş taşı temizliği", "Dt. Elif Kaya", 45),
            (11, 30, "30 Kasım 2026 Pazartesi", "14:00", "Can Özdemir", "Dolgu", "Dt. Burak Yılmaz", 30),
            (12, 1, "1 Aralık 2026 Salı", "09:30", "Hasan Türk", "İmplant kontrolü", "Dt. Burak Yılmaz", 30),
            (12, 1, "1 Aralık 2026 Salı", "10:30", "Murat Aydın", "Diş beyazlatma", "Dt. Elif Kaya", 60),
            (12, 1, "1 Aralık 2026 Salı", "13:00", "Selin Koç", "Ortodonti kontrolü", "Dt. Elif Kaya", 20),
            (12, 1, "1 Aralık 2026 Salı", "15:00", "Derya Şahin", "Yirmilik diş çekimi", "Dt. Burak Yılmaz", 45),
            (12, 2, "2 Aralık 2026 Çarşamba", "09:00", "Ozan Polat", "Dolgu", "Dt. Elif Kaya", 45),
            (12, 2, "2 Aralık 2026 Çarşamba", "10:00", "Nehir Erdem", "Kanal tedavisi", "Dt. Burak Yılmaz", 60),
            (12, 2, "2 Aralık 2026 Çarşamba", "11:30", "Gül Aksoy", "Muayene ve kontrol", "Dt. Elif Kaya", 30),
            (12, 2, "2 Aralık 2026 Çarşamba", "14:30", "Tuna Bozkurt", "Porselen kaplama", "Dt. Burak Yılmaz", 40)};

        // Sorting by Tarih and then Saat keeps each day's rows adjacent and in time order before
        // they are split into the "gun" group. The Excel output prepends Gün and Tarih to the page
        // columns because the page shows the day only in its group header. Its three summaries are
        // a per-day sum of Sure scoped by "gun", a grand sum, and a row count that needs no field,
        // hence the null.
        var definition = new ReportDefinition {
            Title = "Randevu Programı",
            DataSources = [appointments],
            Groups = [new ReportGroupDefinition("gun", "randevular", "Gun")],
            Sort = [new ReportSortDefinition("randevular", "Tarih"), new ReportSortDefinition("randevular", "Saat")],
            Parameters = TemplateKit.Parameters(("Hafta", "Program haftası"), ("Hazirlayan", "Hazırlayan")),
            Excel = TemplateKit.Excel("randevular", "Randevu programı",
                [new TemplateColumn("Gün", "Gun"), new TemplateColumn("Tarih", "Tarih", 0m, ReportTextFormat.Date), .. columns],
                ["gun"],
                new ReportExcelSummary("Günlük süre", "Sure", ReportAggregateFunction.Sum, "gun"),
                new ReportExcelSummary("Toplam süre", "Sure", ReportAggregateFunction.Sum),
                new ReportExcelSummary("Randevu sayısı", null, ReportAggregateFunction.CountRows)),
            Page = new ReportPage { Bands = [
                TemplateKit.TitleBand("Randevu Programı", ("Program haftası", "Hafta"), ("Hazırlayan", "Hazirlayan")),
                TemplateKit.Band("appointmentHeader", ReportBandKind.DataHeader, 8, "randevular", grid.Header) with { RepeatOnEveryPage = true },
                TemplateKit.GroupBand("dayHeader", ReportBandKind.GroupHeader, 8, "gun",
                    TemplateKit.Text("dayName", TemplateKit.First("randevular", "Gun", "gun"), 0m, 5m, 186m, 7m, 10m, true, "#234357", ReportHorizontalAlignment.Left, ReportTextFormat.General, "#EEF2F6")),
                TemplateKit.Band("appointmentRow", ReportBandKind.Data, 7, "randevular", grid.Row),
                TemplateKit.GroupBand("dayFooter", ReportBandKind.GroupFooter, 9, "gun",
                    TemplateKit.Text("dayCount", TemplateKit.GroupCount("randevular", "gun"), 0m, 1m, 12m, 6m, 8.5m, false, "#5F6C7B", ReportHorizontalAlignment.Right, ReportTextFormat.Number0),
                    TemplateKit.Label("dayCountLabel", "randevu", 13m, 1m, 20m, 6m, 8.5m, color: "#5F6C7B"),
                    TemplateKit.Label("dayTotalLabel", "Günlük süre (dk)", 100m, 1m, 54m, 6m, 9m, true, align: ReportHorizontalAlignment.Right),
                    TemplateKit.Text("dayTotal", TemplateKit.Total("randevular", "Sure", ReportAggregateFunction.Sum, "gun"), 154m, 1m, 32m, 6m, 9m, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.Number0)),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 16, null,
                    TemplateKit.Label("grandLabel", "Toplam süre (dk)", 100m, 4m, 54m, 7m, 10.5m, true, align: ReportHorizontalAlignment.Right),
                    TemplateKit.Text("grandTotal", TemplateKit.Total("randevular", "Sure", ReportAggregateFunction.Sum), 154m, 4m, 32m, 7m, 10.5m, true, align: ReportHorizontalAlignment.Right, format: ReportTextFormat.Number0, fill: "#EEF2F6"),
                    TemplateKit.Text("grandCount", TemplateKit.RowCount("randevular"), 0m, 4m, 14m, 7m, 9m, false, "#5F6C7B", ReportHorizontalAlignment.Right, ReportTextFormat.Number0),
                    TemplateKit.Label("grandCountLabel", "randevu", 15m, 4m, 40m, 7m, 9m, false, "#5F6C7B")),
                TemplateKit.Footer("Randevu programı", 186m)]}
        };

        // Each tuple becomes an object array in source-column order: the year is fixed in the D
        // call while month and day come from the tuple, and the integer duration goes through I.
        // The third dictionary fills the Hafta and Hazirlayan parameters read by the title band,
        // plus Firma.
        return TemplateKit.Body(definition, new() {
            ["randevular"] = TemplateKit.Rows(appointments, visits.Select(item => new[] { TemplateKit.D(2026, item.m, item.d), item.gun, item.saat, item.danisan,
                item.hizmet, item.uzman, TemplateKit.I(item.sure) })) }, new() {
            ["Firma"] = "Örnek Diş Kliniği", ["Hafta"] = "30 Kasım - 4 Aralık 2026", ["Hazirlayan"] = "Resepsiyon - Gül Aksoy" });
    }

    /// <summary>
    /// Produces meeting minutes as one ungrouped list of agenda items with decision, owner and due
    /// date, ending with a decision count and two signature lines.
    /// </summary>
    internal static TemplateBody Minutes()
    {
        // Termin is the only date column, and row arrays must follow the order Konu, Karar,
        // Sorumlu, Termin.
        var topics = TemplateKit.Source("toplanti-tutanagi", "maddeler", TemplateKit.TextCol("Konu"),
            TemplateKit.TextCol("Karar"), TemplateKit.TextCol("Sorumlu"), TemplateKit.DateCol("Termin"));
        // Widths sum to 186 (8+54+66+32+26), so the grid matches the footer width.
        var columns = new[] {
            new TemplateColumn("#", "#", 8m, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Gündem maddesi", "Konu", 54m, ReportTextFormat.General, null, true),
            new TemplateColumn("Karar", "Karar", 66m, ReportTextFormat.General, null, true),
            new TemplateColumn("Sorumlu", "Sorumlu", 32m), new TemplateColumn("Termin", "Termin", 26m, ReportTextFormat.Date) };
        var grid = TemplateKit.Grid("maddeler", "tt", columns);

        // Unlike the appointment data, each item carries its own year because the last item's due
        // date falls in the following year.
        var rows = new (string konu, string karar, string sorumlu, int y, int m, int d)[] {
            ("Önceki toplantı kararları", "Açık maddelerin dördü kapatıldı, kalan ikisi bu toplantıya taşındı.", "Ayşe Demir", 2026, 12, 4),
            ("Üçüncü çeyrek satış sonuçları", "Hedefin yüzde 94 oranında gerçekleştiği görüldü, kampanya takvimi yeniden ele alınacak.", "Burak Yılmaz", 2026, 12, 11),
            ("Bütçe revizyonu", "Bilgi işlem ve üretim kalemleri için ek ödenek talebi hazırlanacak.", "Pelin Kaplan", 2026, 12, 9),
            ("Depo yerleşim planı", "Yeni raf düzeni pilot olarak A koridorunda uygulanacak.", "Hasan Türk", 2026, 12, 18),
            ("Müşteri şikayetleri", "Teslimat gecikmeleri haftalık raporlanacak, kök neden analizi yapılacak.", "Kemal Yıldız", 2026, 12, 7),
            ("Eğitim planı", "İş sağlığı ve güvenliği eğitimi aralık ayı içinde tamamlanacak.", "Gül Aksoy", 2026, 12, 22),
            ("Bir sonraki toplantı", "Toplantı aynı saatte 14 Ocak 2027 Perşembe günü yapılacak.", "Selin Koç", 2027, 1, 14)};

        // Unlike the two grouped schedules, no groups or sort are set here. The summary band is 34
        // high to leave room for signature rules at y 24, with their labels half a unit below. The
        // two 80-wide blocks start at 0 and 106, so the right one ends at 186, the page width.
        var definition = new ReportDefinition {
            Title = "Toplantı Tutanağı", DataSources = [topics],
            Parameters = TemplateKit.Parameters(("Toplanti", "Toplantı"), ("Tarih", "Tarih"), ("Yer", "Yer"), ("Katilimci", "Katılımcılar")),
            Excel = TemplateKit.Excel("maddeler", "Toplantı tutanağı", columns, null,
                new ReportExcelSummary("Karar sayısı", null, ReportAggregateFunction.CountRows)),
            Page = new ReportPage { Bands = [
                TemplateKit.TitleBand("Toplantı Tutanağı", ("Toplantı", "Toplanti"), ("Tarih", "Tarih"), ("Yer", "Yer"), ("Katılımcılar", "Katilimci")),
                TemplateKit.Band("minutesHeader", ReportBandKind.DataHeader, 8, "maddeler", grid.Header) with { RepeatOnEveryPage = true },
                TemplateKit.Band("minutesRow", ReportBandKind.Data, 7, "maddeler", grid.Row),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 34, null, [
                    TemplateKit.Label("countLabel", "Karar sayısı", 0m, 3m, 50m, 6m, 9m, color: "#5F6C7B"),
                    TemplateKit.Text("count", TemplateKit.RowCount("maddeler"), 50m, 3m, 20m, 6m, 9m, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.Number0, "#EEF2F6"),
                    TemplateKit.Rule("chairRule", 0m, 24m, 80m, thickness: .3m),
                    TemplateKit.Label("chairLabel", "Toplantı başkanı", 0m, 24.5m, 80m, 5m, 8.5m, color: "#5F6C7B", align: ReportHorizontalAlignment.Center),
                    TemplateKit.Rule("writerRule", 106m, 24m, 80m, thickness: .3m),
                    TemplateKit.Label("writerLabel", "Tutanak yazarı", 106m, 24.5m, 80m, 5m, 8.5m, color: "#5F6C7B", align: ReportHorizontalAlignment.Center)]),
                TemplateKit.Footer("Toplantı tutanağı", 186m)]}
        };

        // Values follow the source order; the parameter keys Toplanti, Tarih, Yer and Katilimci
        // match those declared in Parameters and referenced by the title band.
        return TemplateKit.Body(definition, new() {
            ["maddeler"] = TemplateKit.Rows(topics, rows.Select(item => new[] { item.konu, item.karar, item.sorumlu, TemplateKit.D(item.y, item.m, item.d) })) },
            new() { ["Firma"] = "Örnek Ticaret A.Ş.", ["Toplanti"] = "Aylık yönetim toplantısı", ["Tarih"] = "27.11.2026",
                ["Yer"] = "Gebze toplantı salonu", ["Katilimci"] = "Yönetim ekibi - 7 katılımcı" });
    }

    /// <summary>
    /// Produces the delivery list: stops are sorted by route and stop number and grouped by route,
    /// with per-route totals in each route footer and overall totals plus a stop count in the
    /// summary.
    /// </summary>
    internal static TemplateBody DeliveryRoute()
    {
        // Sira, Koli and Agirlik are declared numeric so they can be summed and number-formatted;
        // Pencere is a plain text time window.
        var stops = TemplateKit.Source("sevkiyat-listesi", "duraklar", TemplateKit.TextCol("Rota"),
            TemplateKit.NumCol("Sira"), TemplateKit.TextCol("Musteri"), TemplateKit.TextCol("Adres"),
            TemplateKit.NumCol("Koli"), TemplateKit.NumCol("Agirlik"), TemplateKit.TextCol("Pencere"));
        // Widths sum to 186 (14+48+62+18+24+20). Ağırlık is shown with two decimals and Koli with
        // none.
        var columns = new[] {
            new TemplateColumn("Sıra", "Sira", 14m, ReportTextFormat.Number0, ReportHorizontalAlignment.Center),
            new TemplateColumn("Müşteri", "Musteri", 48m), new TemplateColumn("Adres", "Adres", 62m, ReportTextFormat.General, null, true),
            new TemplateColumn("Koli", "Koli", 18m, ReportTextFormat.Number0), new TemplateColumn("Ağırlık (kg)", "Agirlik", 24m, ReportTextFormat.Number2),
            new TemplateColumn("Pencere", "Pencere", 20m, ReportTextFormat.General, ReportHorizontalAlignment.Center) };
        var grid = TemplateKit.Grid("duraklar", "sv", columns);

        // Route names begin "Rota 1", "Rota 2" and "Rota 3", so sorting the Rota text matches
        // route order, though a "Rota 10" would sort before "Rota 2". Sira restarts at 1 within
        // each route.
        var rows = new (string rota, int sira, string musteri, string adres, int koli, decimal agirlik, string pencere)[] {
            ("Rota 1 - Avrupa yakası", 1, "Boğaz Yapı Malzemeleri", "Maslak Mah. Büyükdere Cad. No:128 Sarıyer", 12, 186.50m, "09:00-11:00"),
            ("Rota 1 - Avrupa yakası", 2, "Ege Market Zinciri", "Hadımköy Mah. Lojistik Cad. No:5 Esenyurt", 9, 142.25m, "09:30-11:30"),
            ("Rota 1 - Avrupa yakası", 3, "Anadolu Lojistik A.Ş.", "Beylikdüzü OSB Mah. 3. Sk. No:14", 6, 98.75m, "11:00-13:00"),
            ("Rota 1 - Avrupa yakası", 4, "Marmara Ambalaj Ltd. Şti.", "Büyükçekmece Mimarsinan Mah. Sanayi Sk. No:9", 8, 171m, "13:30-15:30"),
            ("Rota 2 - Anadolu yakası", 1, "Kuzey Enerji Çözümleri Ltd. Şti.", "Kurtköy Mah. Çevre Yolu Sk. No:21 Pendik", 18, 312m, "09:00-11:00"),
            ("Rota 2 - Anadolu yakası", 2, "Çukurova Tarım A.Ş.", "Tuzla Aydınlı Mah. Sanayi Cad. No:7", 15, 268.50m, "10:30-12:30"),
            ("Rota 2 - Anadolu yakası", 3, "Akdeniz Makine San. ve Tic. Ltd. Şti.", "Ümraniye Çakmak Mah. Atatürk Cad. No:63", 11, 195.25m, "13:00-15:00"),
            ("Rota 2 - Anadolu yakası", 4, "Deniz Mühendislik Ltd. Şti.", "Kartal Yakacık Mah. Liman Yolu No:3", 10, 184m, "15:00-17:00"),
            ("Rota 3 - Kocaeli hattı", 1, "Gebze Üretim Tesisi", "Gebze OSB 4. Cad. No:8", 22, 164.50m, "09:00-10:30"),
            ("Rota 3 - Kocaeli hattı", 2, "Dilovası Merkez Depo", "Dilovası OSB Mah. 2. Sk. No:11", 20, 148.25m, "11:00-12:30"),
            ("Rota 3 - Kocaeli hattı", 3, "Gölcük Tersane Tedarik", "Gölcük Donanma Mah. İkmal Sk. No:2", 17, 140m, "14:00-16:00")};

        const string bandGray = "#5F6C7B";
        // The route footer and the summary both call FinanceTemplates.ColumnTotals with the same
        // columns and the same 3. The footer adds the group key "rota" and the summary leaves it
        // out, mirroring the Excel split between per-route and overall summaries. The summary
        // spreads the returned elements and appends the stop count at y 12 in a 22-high band. The
        // Excel export prepends Rota because the page shows the route only in its group header.
        var definition = new ReportDefinition {
            Title = "Sevkiyat Listesi", DataSources = [stops],
            Groups = [new ReportGroupDefinition("rota", "duraklar", "Rota")],
            Sort = [new ReportSortDefinition("duraklar", "Rota"), new ReportSortDefinition("duraklar", "Sira")],
            Parameters = TemplateKit.Parameters(("Tarih", "Sevkiyat tarihi"), ("Sorumlu", "Dağıtım sorumlusu")),
            Excel = TemplateKit.Excel("duraklar", "Sevkiyat listesi",
                [new TemplateColumn("Rota", "Rota"), .. columns], ["rota"],
                new ReportExcelSummary("Rota koli", "Koli", ReportAggregateFunction.Sum, "rota"),
                new ReportExcelSummary("Rota ağırlık", "Agirlik", ReportAggregateFunction.Sum, "rota"),
                new ReportExcelSummary("Toplam koli", "Koli", ReportAggregateFunction.Sum),
                new ReportExcelSummary("Toplam ağırlık", "Agirlik", ReportAggregateFunction.Sum)),
            Page = new ReportPage { Bands = [
                TemplateKit.TitleBand("Sevkiyat Listesi", ("Sevkiyat tarihi", "Tarih"), ("Dağıtım sorumlusu", "Sorumlu")),
                TemplateKit.Band("deliveryHeader", ReportBandKind.DataHeader, 8, "duraklar", grid.Header) with { RepeatOnEveryPage = true },
                TemplateKit.GroupBand("routeHeader", ReportBandKind.GroupHeader, 8, "rota",
                    TemplateKit.Text("routeName", TemplateKit.First("duraklar", "Rota", "rota"), 0m, 5m, 186m, 7m, 10m, true, "#234357", ReportHorizontalAlignment.Left, ReportTextFormat.General, "#EEF2F6")),
                TemplateKit.Band("deliveryRow", ReportBandKind.Data, 7, "duraklar", grid.Row),
                TemplateKit.GroupBand("routeFooter", ReportBandKind.GroupFooter, 9, "rota",
                    FinanceTemplates.ColumnTotals("rt", "duraklar", columns, 3, "Rota toplamı", "rota")),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 22, null,
                    [.. FinanceTemplates.ColumnTotals("dt", "duraklar", columns, 3, "Genel toplam"),
                     TemplateKit.Label("countLabel", "Durak sayısı", 0m, 12m, 60m, 6m, 9m, color: bandGray),
                     TemplateKit.Text("count", TemplateKit.RowCount("duraklar"), 60m, 12m, 20m, 6m, 9m, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.Number0)]),
                TemplateKit.Footer("Sevkiyat listesi", 186m)]}
        };

        return TemplateKit.Body(definition, new() {
            ["duraklar"] = TemplateKit.Rows(stops, rows.Select(stop => new[] { stop.rota, TemplateKit.I(stop.sira), stop.musteri, stop.adres,
                TemplateKit.I(stop.koli), TemplateKit.N(stop.agirlik), stop.pencere })) }, new() {
            ["Firma"] = "Örnek Ticaret A.Ş.", ["Tarih"] = "30.11.2026", ["Sorumlu"] = "Lojistik - Kemal Yıldız" });
    }

    /// <summary>
    /// Produces the price comparison: for each item the lowest of three supplier offers, the letter
    /// of the supplier who gave it, and the cost at that price are computed while building rows
    /// rather than inside the report.
    /// </summary>
    internal static TemplateBody PriceComparison()
    {
        // EnDusuk, EnUygun and Tutar are not part of the tuple data; the row builder below derives
        // them from the three offer prices.
        var products = TemplateKit.Source("fiyat-karsilastirma", "urunler", TemplateKit.TextCol("Urun"),
            TemplateKit.NumCol("Miktar"), TemplateKit.NumCol("FiyatA"), TemplateKit.NumCol("FiyatB"),
            TemplateKit.NumCol("FiyatC"), TemplateKit.NumCol("EnDusuk"), TemplateKit.TextCol("EnUygun"), TemplateKit.NumCol("Tutar"));
        // Widths sum to 186 (50+14+20+20+20+22+16+24).
        var columns = new[] {
            new TemplateColumn("Ürün", "Urun", 50m, ReportTextFormat.General, null, true),
            new TemplateColumn("Miktar", "Miktar", 14m, ReportTextFormat.Number0),
            new TemplateColumn("Teklif A", "FiyatA", 20m, ReportTextFormat.Number2), new TemplateColumn("Teklif B", "FiyatB", 20m, ReportTextFormat.Number2),
            new TemplateColumn("Teklif C", "FiyatC", 20m, ReportTextFormat.Number2),
            new TemplateColumn("En düşük", "EnDusuk", 22m, ReportTextFormat.Number2),
            new TemplateColumn("Tercih", "EnUygun", 16m, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Tutar", "Tutar", 24m, ReportTextFormat.Number2) };
        var grid = TemplateKit.Grid("urunler", "fk", columns);

        var rows = new (string urun, int miktar, decimal fiyatA, decimal fiyatB, decimal fiyatC)[] {
            ("Çelik profil 40x40", 120, 148.5m, 152m, 144.75m),
            ("Galvaniz sac 1,5 mm", 40, 1890m, 1845.5m, 1910m),
            ("Kaynak teli 1,2 mm", 60, 412.9m, 398.25m, 405m),
            ("Boya astarı 20 L", 25, 2150m, 2240.5m, 2125.75m),
            ("Eldiven", 500, 38.4m, 36.9m, 37.5m),
            ("İş güvenliği ayakkabısı", 60, 645m, 670m, 652.5m),
            ("Disk taşlama 125 mm", 300, 24.9m, 26.5m, 23.75m),
            ("Rulman 6204", 80, 86m, 79.9m, 84.5m),
            ("Hidrolik yağ 20 L", 18, 1640m, 1599m, 1675.5m)};

        // These are the fields totalled in the summary row. Tutar and the text columns are not
        // listed, and the Excel export sums Tutar through its own summary.
        string[] totals = ["Miktar", "FiyatA", "FiyatB", "FiyatC", "EnDusuk"];
        var definition = new ReportDefinition {
            Title = "Fiyat Karşılaştırma", DataSources = [products],
            Parameters = TemplateKit.Parameters(("Talep", "Talep no"), ("Tedarikciler", "Teklif veren firmalar")),
            Excel = TemplateKit.Excel("urunler", "Fiyat karşılaştırma", columns, null,
                new ReportExcelSummary("Toplam tutar", "Tutar", ReportAggregateFunction.Sum)),
            Page = new ReportPage { Bands = [
                TemplateKit.TitleBand("Fiyat Karşılaştırma", ("Talep no", "Talep"), ("Teklif veren firmalar", "Tedarikciler")),
                TemplateKit.Band("comparisonHeader", ReportBandKind.DataHeader, 8, "urunler", grid.Header) with { RepeatOnEveryPage = true },
                TemplateKit.Band("comparisonRow", ReportBandKind.Data, 7, "urunler", grid.Row),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 22, null,
                    [.. FinanceTemplates.ColumnTotals("pc", "urunler", columns, 7, "Toplam (en düşük tekliflerle)", null, totals),
                     TemplateKit.Label("countLabel", "Karşılaştırılan kalem", 0m, 12m, 60m, 6m, 9m, color: "#5F6C7B"),
                     TemplateKit.Text("count", TemplateKit.RowCount("urunler"), 60m, 12m, 20m, 6m, 9m, true, "#1F2A37", ReportHorizontalAlignment.Right, ReportTextFormat.Number0)]),
                TemplateKit.Footer("Fiyat karşılaştırma", 186m)]}
        };

        // Because the row lambda computes EnDusuk, EnUygun and Tutar, the report receives them as
        // ready values like any other column.
        return TemplateKit.Body(definition, new() {
            ["urunler"] = TemplateKit.Rows(products, rows.Select(product => {
                // The A, B, C order of this array is what maps an index to a supplier letter
                // below.
                decimal[] prices = [product.fiyatA, product.fiyatB, product.fiyatC];
                // Takes the minimum of the three offers; for the first item, 148.5, 152 and 144.75
                // give 144.75.
                var best = prices.Min();
                // Array.IndexOf returns the first matching index, so on a tie the earlier supplier
                // wins: A over B, and B over C. For the first item, 144.75 sits at index 2, giving
                // "C", and 144.75 × 120 = 17370 is passed through Money for Tutar. For the second
                // item, 1845.5 at index 1 gives "B", and 1845.5 × 40 = 73820.
                return new[] { product.urun, TemplateKit.I(product.miktar), TemplateKit.N(product.fiyatA), TemplateKit.N(product.fiyatB),
                    TemplateKit.N(product.fiyatC), TemplateKit.N(best), "ABC"[Array.IndexOf(prices, best)].ToString(),
                    TemplateKit.N(TemplateKit.Money(best * product.miktar)) }; })) }, new() {
            ["Firma"] = "Örnek Ticaret A.Ş.", ["Talep"] = "SAT-2026-0412",
            ["Tedarikciler"] = "A: Demirsan, B: Kuzey Metal, C: Anadolu Çelik" });
    }
}
