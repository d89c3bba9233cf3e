/*
 * Builds three fixed label templates, each made of a report definition and an in-memory data set:
 * shelf labels with an EAN-13 barcode, shipping labels with a QR code and a Code 128 barcode, and
 * visitor badges with a QR code. Each method declares one data source with Source. It reuses that
 * source's name as the Excel sheet source, the data band source, every Field binding and the
 * dictionary key passed to Body. Rows are string arrays whose values follow the source's column
 * order. Numeric values pass through N before they go into a row.
 */
using System.Collections.Generic;
using System.Linq;
using static WebRaporMotoru.TemplateKit;

namespace WebRaporMotoru;

/// <summary>
/// Etiket ve rozet şablonları.
/// </summary>
internal static class LabelTemplates
{
    /// <summary>
    /// Bir A4'te 3 × 8 = 24 raf etiketi. Barkod her etiketin içindedir.
    /// </summary>
    internal static TemplateBody ShelfLabel()
    {
        // The column order here fixes the order of values in each row built below, and Fiyat is
        // the only numeric column.
        var source = Source("raf-etiketi", "etiketler", TextCol("Kod"), TextCol("Urun"), NumCol("Fiyat"), TextCol("Barkod"));

        var names = new[]
        {
            "Topraklı priz", "Uzatma kablosu 5 m", "LED ampul 9 W", "Otomatik sigorta 16 A",
            "Cıvata M8x40 (100'lü)", "Somun M8 (100'lü)", "Dübel 8 mm (200'lü)", "Vida 4x40 (500'lü)",
            "Çekiç 500 g", "Tornavida seti 12 parça", "Alyan anahtar takımı", "Şerit metre 5 m"
        };
        // Parallel to names: row i takes names[i] and prices[i]. The range below runs over
        // names.Length, so prices needs at least as many entries; both arrays hold 12.
        decimal[] prices = [48.5m, 215m, 34.9m, 58.25m, 138.4m, 64.9m, 112m, 96.5m, 185m, 242.9m, 156.75m, 72m];

        // In the label sheet, the first two values match the 60 × 32 box and band height, and the
        // next two match the 3 × 8 grid in the summary. Band elements use coordinates inside one
        // label. For example, the barcode spans x 28 to 59 and y 8 to 30, which stays inside the
        // 60 × 32 box.
        var def = new ReportDefinition
        {
            Title = "Raf Etiketleri",
            DataSources = [source],
            Excel = Excel("etiketler", "Raf etiketleri",
            [
                new TemplateColumn("Kod", "Kod", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Ürün", "Urun", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Fiyat", "Fiyat", 0, ReportTextFormat.CurrencyTry, null, false),
                new TemplateColumn("Barkod", "Barkod", 0, ReportTextFormat.General, null, false)
            ]),
            Page = new ReportPage
            {
                Margins = new ReportInsets(10, 10, 10, 10),
                Labels = new ReportLabelSheet(60, 32, 3, 8, 3, 2, 1),
                Bands =
                [
                    Band("label", ReportBandKind.Data, 32, "etiketler",
                        Box("labelBox", 0, 0, 60, 32, "#D5DCE4"),
                        Text("labelName", Field("etiketler", "Urun"), 2, 1.5m, 56, 6, 9.5m, bold: true, color: "#1F2A37"),
                        Text("labelPrice", Field("etiketler", "Fiyat"), 2, 9, 25, 7, 12, bold: true, color: "#234357", format: ReportTextFormat.CurrencyTry),
                        Text("labelCode", Field("etiketler", "Kod"), 2, 18, 25, 4.5m, 7.5m, color: "#5F6C7B"),
                        Code("labelBarcode", ReportCodeType.Ean13, Field("etiketler", "Barkod"), 28, 8, 31, 22, true))
                ]
            }
        };

        // For i = 0 this yields code RAF-001 and passes the 12-character string 869000200001 to
        // Ean13. The three-digit suffix keeps that string at 12 characters while i + 1 stays below
        // 1000.
        var rows = Enumerable.Range(0, names.Length).Select(i =>
        {
            return new string[] { $"RAF-{i + 1:000}", names[i], N(prices[i]), Ean13($"869000200{i + 1:000}") };
        });
        // The dictionary key must equal the source name that the band and Field bindings read, or
        // the rows would not reach the labels.
        return Body(def, new Dictionary<string, ReportDataSet> { ["etiketler"] = Rows(source, rows) }, null);
    }

    /// <summary>A4 üzerine 2 × 3 kargo etiketi. Takip barkodu gövde içindedir.</summary>
    internal static TemplateBody ShippingLabel()
    {
        // The eight columns map in order to tuple items Item1 to Item8 below, and Agirlik is the
        // only numeric one.
        var source = Source("kargo-etiketi", "gonderiler",
            TextCol("TakipNo"), TextCol("Gonderen"), TextCol("Alici"), TextCol("Adres"),
            TextCol("Ilce"), TextCol("Il"), TextCol("Telefon"), NumCol("Agirlik"));

        var rows = new[]
        {
            ("TRK202611290041", "Örnek Ticaret A.Ş.", "Deniz Mühendislik Ltd. Şti.", "OSB 4. Cad. No:8 Depo kapısı", "Gebze", "Kocaeli", "0262 555 01 01", 12.4m),
            ("TRK202611290042", "Örnek Ticaret A.Ş.", "Akdeniz Makine San. Ltd. Şti.", "Serbest Bölge Mah. 12. Sok. No:3", "Yenişehir", "Mersin", "0324 555 02 02", 48.75m),
            ("TRK202611290043", "Örnek Ticaret A.Ş.", "Anadolu Lojistik A.Ş.", "Ankara Yolu 12. km", "Odunpazarı", "Eskişehir", "0222 555 03 03", 6.2m),
            ("TRK202611290044", "Örnek Ticaret A.Ş.", "Marmara Ambalaj Ltd. Şti.", "Hadımköy Mah. Sanayi Cad. No:45", "Arnavutköy", "İstanbul", "0212 555 04 04", 21m),
            ("TRK202611290045", "Örnek Ticaret A.Ş.", "Ege Market Zinciri A.Ş.", "Alsancak Mah. 1471 Sok. No:9", "Konak", "İzmir", "0232 555 05 05", 130.5m),
            ("TRK202611290046", "Örnek Ticaret A.Ş.", "Kuzey Enerji Çözümleri Ltd. Şti.", "Çankaya Mah. Atatürk Bul. No:77", "Çankaya", "Ankara", "0312 555 06 06", 3.85m)
        };

        // The Excel export lists every source column except Gonderen, so the sender appears only
        // on the printed label. The rule at y 25 separates the sender block and its QR code (y 2
        // to 23) from the receiver block. The address is top-aligned in an 11-high box so that
        // longer addresses flow downward. The weight is built from two runs, the Number2-formatted
        // value and a literal " kg". The barcode ends at y 84, inside the 88-high label. Both the
        // QR code and the barcode encode TakipNo.
        var def = new ReportDefinition
        {
            Title = "Kargo Etiketleri",
            DataSources = [source],
            Excel = Excel("gonderiler", "Kargo etiketleri",
            [
                new TemplateColumn("Takip no", "TakipNo", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Alıcı", "Alici", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Adres", "Adres", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("İlçe", "Ilce", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("İl", "Il", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Telefon", "Telefon", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Ağırlık (kg)", "Agirlik", 0, ReportTextFormat.Number2, null, false)
            ]),
            Page = new ReportPage
            {
                Labels = new ReportLabelSheet(90, 88, 2, 3, 6, 4, 1),
                Bands =
                [
                    Band("label", ReportBandKind.Data, 88, "gonderiler",
                        Box("labelBox", 0, 0, 90, 88, "#D5DCE4"),
                        Label("senderCaption", "GÖNDEREN", 3, 2, 40, 4, 7, bold: true, color: "#5F6C7B"),
                        Text("sender", Field("gonderiler", "Gonderen"), 3, 6, 62, 5, 9, color: "#1F2A37"),
                        Code("trackingQr", ReportCodeType.Qr, Field("gonderiler", "TakipNo"), 67, 2, 21, 21, false),
                        Rule("labelRule", 0, 25, 90, "#1F2A37", 0.4m),
                        Label("receiverCaption", "ALICI", 3, 27, 40, 4, 7, bold: true, color: "#5F6C7B"),
                        Text("receiver", Field("gonderiler", "Alici"), 3, 31, 84, 7, 13, bold: true, color: "#1F2A37"),
                        Text("address", Field("gonderiler", "Adres"), 3, 39, 84, 11, 10, false, "#1F2A37", ReportHorizontalAlignment.Left, ReportTextFormat.General, null, false, false, ReportVerticalAlignment.Top),
                        Text("district", Field("gonderiler", "Ilce"), 3, 51, 40, 6, 11, bold: true, color: "#1F2A37"),
                        Text("city", Field("gonderiler", "Il"), 45, 51, 42, 6, 11, bold: true, color: "#1F2A37", align: ReportHorizontalAlignment.Right),
                        Text("phone", Field("gonderiler", "Telefon"), 3, 58, 50, 5, 9, color: "#5F6C7B"),
                        Runs("weight", 55, 58, 32, 5, 9, ReportHorizontalAlignment.Right,
                            Run(Field("gonderiler", "Agirlik"), bold: true, format: ReportTextFormat.Number2),
                            Run(Lit(" kg"), bold: true)),
                        Code("trackingBarcode", ReportCodeType.Code128, Field("gonderiler", "TakipNo"), 6, 65, 78, 19, true))
                ]
            }
        };

        // Item8 is the decimal weight and goes through N, while the other seven items are already
        // strings placed in source column order.
        var rowsData = rows.Select(r => new[] { r.Item1, r.Item2, r.Item3, r.Item4, r.Item5, r.Item6, r.Item7, N(r.Item8) });
        // The key matches the gonderiler source used by the band, the Field bindings and the Excel
        // sheet.
        return Body(def, new Dictionary<string, ReportDataSet> { ["gonderiler"] = Rows(source, rowsData) }, null);
    }

    /// <summary>A4 üzerine 2 × 4 adlı geçici kart. QR doğrudan kart numarasını taşır.</summary>
    internal static TemplateBody VisitorBadge()
    {
        // Tarih is the only date column, and the badge and Excel column both format it with
        // ReportTextFormat.Date.
        var source = Source("ziyaretci-karti", "ziyaretciler",
            TextCol("KartNo"), TextCol("Ad"), TextCol("Firma"), TextCol("Gorusulen"), DateCol("Tarih"));

        // The fourth tuple item is passed to D as its last argument, after two fixed arguments. It
        // does not come from the row index.
        var visitors = new[]
        {
            ("Cem Yıldırım", "Deniz Mühendislik", "Burak Yılmaz", 30),
            ("Sibel Aktaş", "Akdeniz Makine", "Ayşe Demir", 30),
            ("Tolga Kural", "Anadolu Lojistik", "Kemal Yıldız", 30),
            ("Naz Güneş", "Marmara Ambalaj", "Elif Kaya", 30),
            ("Barış Tan", "Ege Market", "Hasan Türk", 30),
            ("Leyla Önal", "Kuzey Enerji", "Ozan Polat", 30),
            ("Volkan Er", "Teknik servis", "Ozan Polat", 30),
            ("Merve Kılıç", "Danışmanlık", "Gül Aksoy", 30)
        };

        // The title strip spans the full 90-wide card with a filled background. KartNo is shown
        // twice: as a QR code from y 13 to 37, and as centered text just below it at y 38, so the
        // number can be read without a scanner.
        var def = new ReportDefinition
        {
            Title = "Ziyaretçi Kartları",
            DataSources = [source],
            Excel = Excel("ziyaretciler", "Ziyaretçiler",
            [
                new TemplateColumn("Kart no", "KartNo", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Ad soyad", "Ad", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Firma", "Firma", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Görüşülen", "Gorusulen", 0, ReportTextFormat.General, null, false),
                new TemplateColumn("Tarih", "Tarih", 0, ReportTextFormat.Date, null, false)
            ]),
            Page = new ReportPage
            {
                Labels = new ReportLabelSheet(90, 62, 2, 4, 6, 4, 1),
                Bands =
                [
                    Band("badge", ReportBandKind.Data, 62, "ziyaretciler",
                        Box("badgeBox", 0, 0, 90, 62, "#D5DCE4"),
                        Label("badgeTitle", "ZİYARETÇİ", 0, 0, 90, 10, 12, bold: true, color: "#FFFFFF", align: ReportHorizontalAlignment.Center, fill: "#234357"),
                        Text("visitorName", Field("ziyaretciler", "Ad"), 4, 13, 56, 8, 15, bold: true, color: "#1F2A37"),
                        Text("visitorCompany", Field("ziyaretciler", "Firma"), 4, 22, 56, 5, 10, color: "#5F6C7B"),
                        Label("hostCaption", "GÖRÜŞÜLEN", 4, 31, 40, 4, 7, bold: true, color: "#5F6C7B"),
                        Text("host", Field("ziyaretciler", "Gorusulen"), 4, 35, 56, 5, 10, bold: true, color: "#1F2A37"),
                        Label("dateCaption", "TARİH", 4, 42, 40, 4, 7, bold: true, color: "#5F6C7B"),
                        Text("visitDate", Field("ziyaretciler", "Tarih"), 4, 46, 40, 5, 10, color: "#1F2A37", format: ReportTextFormat.Date),
                        // QR kart numarasını doğrudan taşır.
                        Code("visitorQr", ReportCodeType.Qr, Field("ziyaretciler", "KartNo"), 63, 13, 24, 24, false),
                        Text("cardNumber", Field("ziyaretciler", "KartNo"), 60, 38, 30, 5, 8, color: "#5F6C7B", align: ReportHorizontalAlignment.Center),
                        Label("badgeNote", "Kartı görünür biçimde taşıyınız.", 4, 54, 82, 5, 7.5m, color: "#5F6C7B", italic: true))
                ]
            }
        };

        // Card numbers come from the row position, not the tuple. For example, i = 0 gives
        // ZYR-0001 and i = 7 gives ZYR-0008. The values follow the source order KartNo, Ad, Firma,
        // Gorusulen, Tarih.
        var rows = visitors.Select((v, i) => new[] { $"ZYR-{i + 1:0000}", v.Item1, v.Item2, v.Item3, D(2026, 11, v.Item4) });
        // The key must match the ziyaretciler source name bound by the badge band and its Field
        // references.
        return Body(def, new Dictionary<string, ReportDataSet> { ["ziyaretciler"] = Rows(source, rows) }, null);
    }
}
