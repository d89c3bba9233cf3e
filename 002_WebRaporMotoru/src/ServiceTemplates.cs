/*
 * Builds two ready-made sample documents, a priced service form and an unpriced work order, each
 * returned as a TemplateBody from CommercialTemplates.Document. Each method declares source
 * columns, display columns bound to those source keys, totals, notes and signatures in a Spec,
 * then supplies sample rows and header values. PricedRow turns each service line tuple into the
 * eight string cells the service form's source columns expect, deriving amounts and VAT.
 */
namespace WebRaporMotoru;

/// <summary>Field service and maintenance documents.</summary>
internal static class ServiceTemplates
{
    /// <summary>
    /// Line totals come from PricedRow, and the footer totals and spreadsheet sums are taken from
    /// those derived columns.
    /// </summary>
    internal static TemplateBody ServiceForm()
    {
        // The column order must match the order of the cells returned by PricedRow, eight in each.
        var columns = new ReportColumnDefinition[]
        {
            TemplateKit.TextCol("Kod"),
            TemplateKit.TextCol("Aciklama"),
            TemplateKit.NumCol("Miktar"),
            TemplateKit.TextCol("Birim"),
            TemplateKit.NumCol("BirimFiyat"),
            TemplateKit.NumCol("Tutar"),
            TemplateKit.NumCol("KdvTutari"),
            TemplateKit.NumCol("ToplamTutar"),
        };
        // The second argument of each entry names the source column it shows. KdvTutari and
        // ToplamTutar are not shown per line and appear only in the totals.
        var displayColumns = new[]
        {
            new TemplateColumn("#", "#", 8, Align: ReportHorizontalAlignment.Center),
            new TemplateColumn("Kod", "Kod", 24),
            new TemplateColumn("Açıklama", "Aciklama", 70, Grow: true),
            new TemplateColumn("Miktar", "Miktar", 16, Align: ReportHorizontalAlignment.Right),
            new TemplateColumn("Birim", "Birim", 14),
            new TemplateColumn("Birim fiyat", "BirimFiyat", 26, ReportTextFormat.Number2),
            new TemplateColumn("Tutar", "Tutar", 28, ReportTextFormat.Number2),
        };
        // Meta pairs a printed label with a key, and the same keys must appear in the values
        // passed to Company below. With the sample lines, the subtotal is 7335, VAT is 1467 and
        // the grand total is 8802.
        var spec = new CommercialTemplates.Spec(
            "servis-formu", "Teknik Servis Formu", "MÜŞTERİ",
            Meta: new[] { ("Form no", "BelgeNo"), ("Tarih", "Tarih"), ("Cihaz", "Cihaz"), ("Teknisyen", "Teknisyen") },
            SourceColumns: columns,
            Columns: displayColumns,
            Totals: new[]
            {
                new CommercialTemplates.TotalRow("Ara toplam", TemplateKit.Total("lines", "Tutar")),
                new CommercialTemplates.TotalRow("KDV toplamı", TemplateKit.Total("lines", "KdvTutari")),
                new CommercialTemplates.TotalRow("Genel toplam", TemplateKit.Total("lines", "ToplamTutar"), ReportTextFormat.CurrencyTry, true),
            },
            Notes: new ReportValueBinding[]
            {
                TemplateKit.Lit("Değişen parçalar 6 ay, işçilik 3 ay garantilidir."),
                TemplateKit.Lit("Cihaz servis sonrasında test edilerek teslim edilmiştir."),
            },
            Signatures: new[] { "Müşteri onayı", "Servis teknisyeni" },
            ExcelSums: new[] { "Tutar" },
            "Teknik servis formu",
            Array.Empty<(string, string)>());
        // Tuples are quantity and unit price, in the field order PricedRow expects.
        var lineData = new[]
        {
            ("SRV-101", "Kompresör bakımı ve performans testi", 1m, "Hizmet", 2400m),
            ("SRV-102", "Basınç şalteri", 1m, "Adet", 685m),
            ("SRV-103", "Soğutucu gaz R410A", 2.5m, "Kg", 780m),
            ("SRV-104", "Yerinde işçilik", 3m, "Saat", 650m),
            ("SRV-105", "Yol ve nakliye", 1m, "Hizmet", 350m),
        };
        // The key/value pairs fill the header fields named by the Meta keys of the spec.
        return CommercialTemplates.Document(spec, lineData.Select(PricedRow), CommercialTemplates.Company(
            "Deniz Mühendislik Ltd. Şti.",
            "Organize Sanayi Bölgesi 4. Cad. No:8 Gebze / Kocaeli\nGebze V.D. 987 654 3210",
            ("BelgeNo", "SRV-2026-0147"),
            ("Tarih", "29.11.2026"),
            ("Cihaz", "Vidalı kompresör 15 kW"),
            ("Teknisyen", "Kemal Yıldız")));
    }

    /// <summary>
    /// Rows carry no prices, so totals are a line count and a sum of hours instead of money.
    /// </summary>
    internal static TemplateBody WorkOrder()
    {
        // The four source columns line up with the four cells built per line below.
        var columns = new ReportColumnDefinition[]
        {
            TemplateKit.TextCol("Kod"),
            TemplateKit.TextCol("Aciklama"),
            TemplateKit.TextCol("Sorumlu"),
            TemplateKit.NumCol("Sure"),
        };
        // Tamam has an empty source key, so it names no source column. The notes ask for this box
        // to be ticked once each job is finished.
        var displayColumns = new[]
        {
            new TemplateColumn("#", "#", 8, Align: ReportHorizontalAlignment.Center),
            new TemplateColumn("Kod", "Kod", 24),
            new TemplateColumn("İş tanımı", "Aciklama", 84, Grow: true),
            new TemplateColumn("Sorumlu", "Sorumlu", 38),
            new TemplateColumn("Süre (saat)", "Sure", 20, ReportTextFormat.Number2),
            new TemplateColumn("Tamam", "", 12),
        };
        // With the sample rows, the count total is 5 and the hours total is 6 + 2.5 + 3 + 4.5 + 8
        // = 24.
        var spec = new CommercialTemplates.Spec(
            "is-emri", "İş Emri", "TALEP EDEN BİRİM",
            Meta: new[] { ("İş emri no", "BelgeNo"), ("Tarih", "Tarih"), ("Öncelik", "Oncelik"), ("Hedef bitiş", "Teslim") },
            SourceColumns: columns,
            Columns: displayColumns,
            Totals: new[]
            {
                new CommercialTemplates.TotalRow("İş kalemi", TemplateKit.RowCount("lines"), ReportTextFormat.Number0),
                new CommercialTemplates.TotalRow("Toplam süre (saat)", TemplateKit.Total("lines", "Sure"), ReportTextFormat.Number2, true),
            },
            Notes: new ReportValueBinding[]
            {
                TemplateKit.Lit("Her iş tamamlandığında Tamam kutusu işaretlenir."),
                TemplateKit.Lit("Planlanan süreyi aşan işler için sorumlu bilgilendirilir."),
            },
            Signatures: new[] { "Talep eden", "Sorumlu teknisyen", "Onaylayan" },
            ExcelSums: new[] { "Sure" },
            "İş emri",
            Array.Empty<(string, string)>());
        var lineData = new[]
        {
            ("IE-2101", "Hat 3 konveyör bandı değişimi", "Kemal Yıldız", 6m),
            ("IE-2102", "Pano topraklama ölçümü ve raporu", "Ozan Polat", 2.5m),
            ("IE-2103", "Hidrolik pres yağ değişimi", "Murat Aydın", 3m),
            ("IE-2104", "Forklift periyodik bakımı", "Hasan Türk", 4.5m),
            ("IE-2105", "Depo aydınlatma armatürlerinin yenilenmesi", "Selin Koç", 8m),
        };
        // Cells are built in source column order; only the hours value goes through TemplateKit.N.
        return CommercialTemplates.Document(spec, lineData.Select(line => new[]
        {
            line.Item1, line.Item2, line.Item3, TemplateKit.N(line.Item4),
        }), CommercialTemplates.Company(
            "Gebze Üretim Tesisi",
            "Bakım ve onarım müdürlüğü",
            ("BelgeNo", "IE-2026-0318"),
            ("Tarih", "29.11.2026"),
            ("Oncelik", "Yüksek"),
            ("Teslim", "05.12.2026")));
    }

    /// <summary>
    /// Returns cells in the service form's source column order: code, description, quantity, unit,
    /// unit price, amount, VAT, total.
    /// </summary>
    private static string[] PricedRow((string code, string name, decimal amount, string unit, decimal price) line)
    {
        // Example: 2.5 × 780 gives 1950 as the line amount.
        var subtotal = TemplateKit.Money(line.amount * line.price);
        // VAT is fixed at 20% of the amount from TemplateKit.Money, so 1950 gives 390.
        var vat = TemplateKit.Money(subtotal * 0.2m);
        // The last cell adds amount and VAT, 1950 + 390 = 2340, rather than reading any total from
        // the input.
        return
        [
            line.code,
            line.name,
            TemplateKit.N(line.amount),
            line.unit,
            TemplateKit.N(line.price),
            TemplateKit.N(subtotal),
            TemplateKit.N(vat),
            TemplateKit.N(subtotal + vat),
        ];
    }
}
