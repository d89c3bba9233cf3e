/*
 * Builds ready-made commercial document layouts as TemplateBody objects: invoice, proforma, quote,
 * order form, delivery note and collection receipt, each filled with sample rows and parameter
 * values. Each builder describes its variant in a Spec and turns its sample lines into string
 * arrays ordered exactly like Spec.SourceColumns. It then passes both, with a value dictionary
 * from Company, to Document. Document assembles one shared page: a title band from TitleObjects, a
 * repeating grid header, the data rows, a summary band laid out by Summary, and a footer. Every
 * document uses the data set name "lines" and the four Fixed parameters, which Company always
 * fills.
 */
namespace WebRaporMotoru;

/// <summary>
/// Hazır ticari belge tasarımları — fatura, teklif, irsaliye, tahsilat makbuzu gibi
/// her işletmede aynı yapıda kullanılan belgeler. Her biri örnek veriyle üretilir.
/// </summary>
internal static class CommercialTemplates
{
    /// <summary>Belge yapısı bütün ticari belgelerde aynıdır; yalnızca tablo sütunları ve
    /// toplam satırları belgeye göre değişir.</summary>
    internal sealed record Spec(
        string Name,                      // dosya adı
        string Title,                     // belge başlığı
        string PartyCaption,              // muhatap etiketi (SAYIN / TAHSİLAT YAPILAN ...)
        (string Label, string ParamKey)[] Meta,      // belge no, tarih, vade ... (sağdaki şeritte)
        ReportColumnDefinition[] SourceColumns,      // veri katmanındaki sütunlar
        TemplateColumn[] Columns,                    // ekranda gösterilen sütunlar
        TotalRow[] Totals,                           // toplam satırları
        ReportValueBinding[] Notes,                  // alt not satırları (param ya da sabit)
        string[] Signatures,                         // imza alanı başlıkları
        string[] ExcelSums,                          // Excel'de toplanacak sütunlar
        string Footer,
        (string Label, string ParamKey)[] Extra);

    /// <summary>
    /// Sample item line. Net and VatAmount are derived here, so the per-row amount, VAT and gross
    /// values match what the totals later sum. Vat defaults to 20 and Discount to 0 unless given by
    /// name.
    /// </summary>
    private sealed record Line(
        string Code, string Name, decimal Quantity, string Unit, decimal Price,
        int Vat = 20, decimal Discount = 0m,
        string? Delivery = null, string? Lot = null)
    {
        /// <summary>
        /// Quantity times price, reduced by the discount percentage, then passed through
        /// TemplateKit.Money; e.g. 14 × 3250 with Discount 10 gives 45500 × 0.9 = 40950.
        /// </summary>
        internal decimal Net => TemplateKit.Money(Quantity * Price * (1m - Discount / 100m));
        /// <summary>
        /// VAT is computed from the already discounted Net, so a discount lowers it too; for the
        /// 40950 example at the default rate 20 this gives 8190, making the gross 49140.
        /// </summary>
        internal decimal VatAmount => TemplateKit.Money(Net * Vat / 100m);
    }

    /// <summary>
    /// One summary line: a caption plus a bound value, usually an aggregate over "lines". Summary
    /// draws Strong rows bold, with a larger value font and a background fill.
    /// </summary>
    internal sealed record TotalRow(
        string Label, ReportValueBinding Value, ReportTextFormat Format = ReportTextFormat.Number2,
        bool Strong = false);

    /// <summary>
    /// Parameters that every document declares, as (key, label) pairs. TitleObjects binds all four
    /// and Company always fills them.
    /// </summary>
    private static readonly (string, string)[] Fixed =
    {
        ("Firma", "Firma adı"), ("FirmaBilgi", "Firma adres ve vergi bilgisi"),
        ("Musteri", "Muhatap adı"), ("MusteriBilgi", "Muhatap adres bilgisi")
    };

    /// <summary>
    /// Invoice meta strip, stored as (label, parameter key), the reverse of Fixed; Document flips
    /// it before building parameters.
    /// </summary>
    private static readonly (string, string)[] DocumentMeta =
    {
        ("Belge no", "BelgeNo"), ("Tarih", "Tarih"), ("Vade", "Vade"), ("Ödeme", "Odeme")
    };

    /// <summary>
    /// Source columns shared by invoice and proforma, nine per row in the order Standard emits.
    /// KdvTutari and ToplamTutar are not displayed by VatColumns but are kept so VatTotals can sum
    /// them.
    /// </summary>
    private static readonly ReportColumnDefinition[] InvoiceColumns =
    {
        TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Aciklama"), TemplateKit.NumCol("Miktar"),
        TemplateKit.TextCol("Birim"), TemplateKit.NumCol("BirimFiyat"), TemplateKit.NumCol("KdvOrani"),
        TemplateKit.NumCol("Tutar"), TemplateKit.NumCol("KdvTutari"), TemplateKit.NumCol("ToplamTutar")
    };

    /// <summary>
    /// Only KLM-0003 overrides the VAT rate, to 10: its Net is 150 × 4.75 = 712.5 and its VAT is
    /// 71.25.
    /// </summary>
    private static readonly Line[] InvoiceLines =
    {
        new("KLM-0001", "Çelik filtre elemanı", 12, "Adet", 250),
        new("KLM-0002", "Isıya dayanıklı conta seti", 8, "Takım", 85.5m),
        new("KLM-0003", "Paslanmaz cıvata M8x40", 150, "Adet", 4.75m, 10),
        new("KLM-0004", "Örgülü hortum 3/4 inç", 24.5m, "Metre", 62),
        new("KLM-0005", "Montaj ve devreye alma hizmeti", 1, "Hizmet", 1800),
        new("KLM-0006", "Nakliye bedeli", 1, "Hizmet", 450)
    };

    /// <summary>
    /// Invoice: shared meta, VAT columns and totals, two literal notes, no signature area, and an
    /// Excel sum over Tutar.
    /// </summary>
    internal static TemplateBody Invoice()
    {
        var spec = new Spec(
            "fatura", "Fatura", "SAYIN", DocumentMeta,
            InvoiceColumns, VatColumns(), VatTotals(),
            new[]
            {
                TemplateKit.Lit("Faturanın ödeme koşulları yukarıda belirtilmiştir."),
                TemplateKit.Lit("Vadesinde ödenmeyen tutarlara gecikme faizi uygulanır.")
            },
            Array.Empty<string>(), new[] { "Tutar" }, "Örnek Ticaret A.Ş. - Fatura",
            Array.Empty<(string, string)>());
        // The pairs after the party data use the same keys as DocumentMeta, so each meta cell in
        // the title finds its value.
        return Document(spec, InvoiceLines.Select(Standard),
            Company("Deniz Mühendislik Ltd. Şti.", "Organize Sanayi Bölgesi 4. Cad. No:8 Gebze / Kocaeli\nGebze V.D. 987 654 3210",
            ("BelgeNo", "FTR-2026-0412"), ("Tarih", "29.11.2026"), ("Vade", "29.12.2026"), ("Odeme", "Havale / EFT")));
    }

    internal static TemplateBody Proforma()
    {
        // Proforma adds Banka and Iban through Extra and binds them as the first two notes.
        // Document reads the first element of each Extra pair as the key and the second as the
        // label.
        var spec = new Spec(
            "proforma", "Proforma Fatura", "ALICI", new[] { ("Belge no", "BelgeNo"), ("Tarih", "Tarih"), ("Geçerlilik", "Gecerlilik"), ("Teslimat", "Teslimat") },
            InvoiceColumns, VatColumns(), VatTotals(),
            new[]
            {
                TemplateKit.Param("Banka"), TemplateKit.Param("Iban"),
                TemplateKit.Lit("Bu belge mali değer taşımaz; sipariş onayı için düzenlenmiştir.")
            },
            Array.Empty<string>(), new[] { "Tutar" }, "Proforma - mali değer taşımaz",
            new[] { ("Banka", "Banka"), ("Iban", "IBAN") });
        var lines = new[]
        {
            new Line("MKN-2100", "CNC torna tezgâhı bakım paketi", 2, "Paket", 14500),
            new Line("MKN-2101", "Yedek iş mili", 1, "Adet", 9800),
            new Line("MKN-2102", "Soğutma sıvısı 20 L", 6, "Bidon", 1150, 10),
            new Line("MKN-2103", "Operatör eğitimi (1 gün)", 2, "Gün", 3200)
        };
        // The Banka and Iban values travel in the same dictionary as the meta values, written by
        // Company's indexer.
        return Document(spec, lines.Select(Standard),
            Company("Akdeniz Makine San. ve Tic. Ltd. Şti.", "Serbest Bölge Mah. 12. Sok. No:3 Mersin\nLiman V.D. 111 222 3344",
            ("BelgeNo", "PRF-2026-0087"), ("Tarih", "29.11.2026"), ("Gecerlilik", "13.12.2026"),
            ("Teslimat", "Ödemeden sonra 10 gün"), ("Banka", "Banka: Örnek Bankası Kadıköy Şubesi"),
            ("Iban", "IBAN: TR00 0000 0000 0000 0000 0000 00 (örnek)")));
    }

    /// <summary>
    /// Quote puts a discount column (Iskonto) where the VAT rate was and shows no per-line VAT. It
    /// still uses VatTotals, which sums KdvTutari and ToplamTutar from the source rows.
    /// </summary>
    internal static TemplateBody Quote()
    {
        ReportColumnDefinition[] source =
        {
            TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Aciklama"), TemplateKit.NumCol("Miktar"),
            TemplateKit.TextCol("Birim"), TemplateKit.NumCol("BirimFiyat"), TemplateKit.NumCol("Iskonto"),
            TemplateKit.NumCol("Tutar"), TemplateKit.NumCol("KdvTutari"), TemplateKit.NumCol("ToplamTutar")
        };
        // "#" has no counterpart in the source columns. The widths add up to 186, the same as
        // every other column set in this class.
        var columns = new[]
        {
            new TemplateColumn("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Kod", "Kod", 22), new TemplateColumn("Açıklama", "Aciklama", 64, Grow: true),
            new TemplateColumn("Miktar", "Miktar", 16, Align: ReportHorizontalAlignment.Right),
            new TemplateColumn("Birim", "Birim", 14),
            new TemplateColumn("Birim fiyat", "BirimFiyat", 22, ReportTextFormat.Number2),
            new TemplateColumn("İsk. %", "Iskonto", 12, ReportTextFormat.Number0),
            new TemplateColumn("Tutar", "Tutar", 28, ReportTextFormat.Number2)
        };
        // With three totals and three notes, Summary gets bottom 21, puts the single signature
        // line at 29 + 14 with width 186, and returns height 50.
        var spec = new Spec(
            "teklif", "Fiyat Teklifi", "TEKLİF VERİLEN",
            new[] { ("Teklif no", "BelgeNo"), ("Tarih", "Tarih"), ("Geçerlilik", "Gecerlilik"), ("Hazırlayan", "Hazirlayan") },
            source, columns, VatTotals(),
            new[]
            {
                TemplateKit.Lit("Fiyatlara KDV dahil değildir; teslimat 15 iş günüdür."),
                TemplateKit.Lit("Ödeme: %50 peşin, kalan teslimatta."),
                TemplateKit.Lit("Teklif geçerlilik süresi sonunda hükümsüzdür.")
            },
            new[] { "Teklifi onaylayan" }, new[] { "Tutar" }, "Fiyat teklifi",
            Array.Empty<(string, string)>());
        var lines = new[]
        {
            new Line("ISK-310", "Endüstriyel raf sistemi 2x1 m", 14, "Adet", 3250, Discount: 10),
            new Line("ISK-311", "Raf ara bölme seti", 28, "Takım", 410, Discount: 10),
            new Line("ISK-320", "Palet transpalet 2,5 ton", 2, "Adet", 18900, Discount: 5),
            new Line("ISK-330", "Yerinde montaj ve kurulum", 1, "Hizmet", 12500)
        };
        // Rows are built inline in the order of source, with the discount where Standard puts the
        // VAT rate; e.g. ISK-320: 2 × 18900 × 0.95 = 35910 net.
        return Document(spec,
            lines.Select(line => new[]
            {
                line.Code, line.Name, TemplateKit.N(line.Quantity), line.Unit,
                TemplateKit.N(line.Price), TemplateKit.N(line.Discount),
                TemplateKit.N(line.Net), TemplateKit.N(line.VatAmount),
                TemplateKit.N(line.Net + line.VatAmount)
            }),
            Company("Anadolu Lojistik A.Ş.", "Ankara Yolu 12. km Eskişehir\nOdunpazarı V.D. 456 789 0123",
            ("BelgeNo", "TKL-2026-0231"), ("Tarih", "29.11.2026"), ("Gecerlilik", "14.12.2026"),
            ("Hazirlayan", "Satış - Elif Kaya")));
    }


    /// <summary>
    /// Order form: no VAT, a delivery date per line, and totals made of a currency sum of Tutar
    /// plus a row count.
    /// </summary>
    internal static TemplateBody OrderForm()
    {
        ReportColumnDefinition[] source =
        {
            TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Aciklama"), TemplateKit.NumCol("Miktar"),
            TemplateKit.TextCol("Birim"), TemplateKit.NumCol("BirimFiyat"), TemplateKit.DateCol("TeslimTarihi"),
            TemplateKit.NumCol("Tutar")
        };
        var columns = new[]
        {
            new TemplateColumn("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Kod", "Kod", 24), new TemplateColumn("Açıklama", "Aciklama", 54, Grow: true),
            new TemplateColumn("Miktar", "Miktar", 16, Align: ReportHorizontalAlignment.Right),
            new TemplateColumn("Birim", "Birim", 14),
            new TemplateColumn("Birim fiyat", "BirimFiyat", 22, ReportTextFormat.Number2),
            new TemplateColumn("Teslim", "TeslimTarihi", 20, ReportTextFormat.Date),
            new TemplateColumn("Tutar", "Tutar", 28, ReportTextFormat.Number2)
        };
        var spec = new Spec(
            "siparis-formu", "Sipariş Formu", "TEDARİKÇİ",
            new[] { ("Sipariş no", "BelgeNo"), ("Tarih", "Tarih"), ("Talep eden", "TalepEden"), ("Teslim yeri", "TeslimYeri") },
            source, columns,
            new[]
            {
                new TotalRow("Sipariş toplamı", TemplateKit.Total("lines", "Tutar", ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry, Strong: true),
                new TotalRow("Kalem sayısı", TemplateKit.RowCount("lines"), ReportTextFormat.Number0)
            },
            new[]
            {
                TemplateKit.Lit("Teslim tarihlerinde gecikme olması durumunda bilgi verilmesi rica olunur."),
                TemplateKit.Lit("Fiyatlara KDV dahil değildir.")
            },
            new[] { "Sipariş veren", "Tedarikçi onayı" }, new[] { "Tutar" }, "Sipariş formu",
            Array.Empty<(string, string)>());
        (Line, string)[] lines =
        {
            (new Line("AMB-001", "Oluklu mukavva koli 40x30x20", 2000, "Adet", 6.8m), TemplateKit.D(2026, 12, 8)),
            (new Line("AMB-002", "Streç film 500 mm", 120, "Rulo", 142.5m), TemplateKit.D(2026, 12, 8)),
            (new Line("AMB-003", "Koli bandı şeffaf 48 mm", 600, "Adet", 18.9m), TemplateKit.D(2026, 12, 15)),
            (new Line("AMB-004", "Hava kabarcıklı naylon 1,2 m", 40, "Rulo", 385), TemplateKit.D(2026, 12, 15)),
            (new Line("AMB-005", "Palet köşebent 50x50x2000", 800, "Adet", 12.25m), TemplateKit.D(2026, 12, 22))
        };
        // Each tuple pairs a Line with its delivery date value. Item2 fills the TeslimTarihi slot
        // and Net fills Tutar, e.g. 2000 × 6.8 = 13600.
        return Document(spec, lines.Select(item => new[]
        {
            item.Item1.Code, item.Item1.Name, TemplateKit.N(item.Item1.Quantity), item.Item1.Unit,
            TemplateKit.N(item.Item1.Price), item.Item2, TemplateKit.N(item.Item1.Net)
        }),
            Company("Marmara Ambalaj Ltd. Şti.", "Hadımköy Mah. Sanayi Cad. No:45 Arnavutköy / İstanbul",
            ("BelgeNo", "SIP-2026-1186"), ("Tarih", "29.11.2026"), ("TalepEden", "Satın alma - Murat Aydın"), ("TeslimYeri", "Gebze depo")));
    }

    /// <summary>
    /// Delivery note with quantities and lot numbers only, no prices. Its totals are the row count
    /// and a sum of Miktar, and Miktar is also the Excel sum column.
    /// </summary>
    internal static TemplateBody DeliveryNote()
    {
        ReportColumnDefinition[] source =
        {
            TemplateKit.TextCol("Kod"), TemplateKit.TextCol("Aciklama"), TemplateKit.NumCol("Miktar"),
            TemplateKit.TextCol("Birim"), TemplateKit.TextCol("Lot")
        };
        var columns = new[]
        {
            new TemplateColumn("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Kod", "Kod", 28), new TemplateColumn("Açıklama", "Aciklama", 78, Grow: true),
            new TemplateColumn("Miktar", "Miktar", 20, ReportTextFormat.Number2),
            new TemplateColumn("Birim", "Birim", 20),
            new TemplateColumn("Lot / seri", "Lot", 32)
        };
        // Two signatures give width (186 − 10) / 2 = 88, at x 0 and 98. Totals end at 15 and the
        // single note at 11.6, so the signatures start at 23 and the band is 44 high.
        var spec = new Spec(
            "irsaliye", "Sevk İrsaliyesi", "ALICI",
            new[] { ("İrsaliye no", "BelgeNo"), ("Düzenleme", "Tarih"), ("Plaka", "Plaka"), ("Şoför", "Sofor") },
            source, columns,
            new[]
            {
                new TotalRow("Toplam kalem", TemplateKit.RowCount("lines"), ReportTextFormat.Number0),
                new TotalRow("Toplam miktar", TemplateKit.Total("lines", "Miktar", ReportAggregateFunction.Sum), ReportTextFormat.Number2, Strong: true)
            },
            new[] { TemplateKit.Lit("Mal teslim alındığında sayım ve hasar kontrolü yapılmıştır.") },
            new[] { "Teslim eden", "Teslim alan" }, new[] { "Miktar" }, "Sevk irsaliyesi",
            Array.Empty<(string, string)>());
        (string, string, decimal, string, string)[] lines =
        {
            ("GDA-101", "Zeytinyağı 5 L teneke", 48, "Adet", "L26-1104"),
            ("GDA-102", "Salça 700 g cam", 120, "Adet", "L26-1090"),
            ("GDA-103", "Makarna 500 g", 360, "Adet", "L26-1121"),
            ("GDA-104", "Pirinç baldo 5 kg", 75, "Çuval", "L26-1077"),
            ("GDA-105", "Kuru fasulye 1 kg", 210.5m, "Kg", "L26-1130")
        };
        // Rows come from plain tuples rather than Line, so no Net or VAT is computed; only the
        // quantity goes through TemplateKit.N.
        return Document(spec, lines.Select(item => new[]
        {
            item.Item1, item.Item2, TemplateKit.N(item.Item3), item.Item4, item.Item5
        }),
            Company("Ege Market Zinciri A.Ş.", "Alsancak Mah. 1471 Sok. No:9 Konak / İzmir",
            ("BelgeNo", "IRS-2026-3340"), ("Tarih", "29.11.2026"), ("Plaka", "35 EMZ 482"), ("Sofor", "Kemal Yıldız")));
    }

    /// <summary>
    /// Receipt lists settled documents with their amounts. The single strong total sums Tutar, here
    /// 12500 + 4875.5 + 1250 = 18625.5.
    /// </summary>
    internal static TemplateBody Receipt()
    {
        ReportColumnDefinition[] source =
        {
            TemplateKit.TextCol("Belge"), TemplateKit.TextCol("Aciklama"), TemplateKit.NumCol("Tutar")
        };
        var columns = new[]
        {
            new TemplateColumn("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
            new TemplateColumn("Belge", "Belge", 40), new TemplateColumn("Açıklama", "Aciklama", 98, Grow: true),
            new TemplateColumn("Tutar", "Tutar", 40, ReportTextFormat.Number2)
        };
        // YalnizYazi is declared through Extra and shown as the first note. Its text is a fixed
        // value passed to Company, not derived from the rows.
        var spec = new Spec(
            "tahsilat-makbuzu", "Tahsilat Makbuzu", "TAHSİLAT YAPILAN",
            new[] { ("Makbuz no", "BelgeNo"), ("Tarih", "Tarih"), ("Ödeme türü", "OdemeTuru"), ("Kasa", "Kasa") },
            source, columns,
            new[]
            {
                new TotalRow("Toplam tahsilat", TemplateKit.Total("lines", "Tutar", ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry, Strong: true)
            },
            new[]
            {
                TemplateKit.Param("YalnizYazi"),
                TemplateKit.Lit("Bu makbuz yukarıdaki belgelerin tahsilatını gösterir.")
            },
            new[] { "Tahsil eden", "Ödeyen" }, new[] { "Tutar" }, "Tahsilat makbuzu",
            new[] { ("YalnizYazi", "Tutar yazıyla") });
        (string, string, decimal)[] lines =
        {
            ("FTR-2026-0398", "Ekim dönemi bakım hizmeti", 12500),
            ("FTR-2026-0405", "Yedek parça satışı", 4875.5m),
            ("FTR-2026-0411", "Nakliye bedeli", 1250)
        };
        return Document(spec, lines.Select(item => new[]
        {
            item.Item1, item.Item2, TemplateKit.N(item.Item3)
        }),
            Company("Kuzey Enerji Çözümleri Ltd. Şti.", "Çankaya Mah. Atatürk Bul. No:77 Ankara",
            ("BelgeNo", "MKB-2026-0952"), ("Tarih", "29.11.2026"), ("OdemeTuru", "Banka havalesi"),
            ("Kasa", "Merkez kasa"), ("YalnizYazi", "Yalnız onsekizbin altıyüzyirmibeş Türk Lirası ve elli kuruştur.")));
    }

    /// <summary>
    /// Takes the Spec, rows already ordered like spec.SourceColumns, and the parameter values. The
    /// name "lines" links the source, grid, bands, totals, Excel summary and row set, so it must
    /// match in each of them.
    /// </summary>
    internal static TemplateBody Document(
        Spec spec, IEnumerable<string[]> rows, Dictionary<string, string> values)
    {
        // The 8 and 7 passed to Grid equal the header and data band heights used below.
        ReportDataSource source = TemplateKit.Source(spec.Name, "lines", spec.SourceColumns);
        (ReportObject[] header, ReportObject[] rowObjects) = TemplateKit.Grid(
            "lines", "ln", spec.Columns, 8.5m, 8, 7, "#234357", "#FFFFFF");
        (ReportObject[] summary, decimal summaryHeight) = Summary(spec);
        // Parameters are Fixed, then Meta flipped to (key, label), then Extra, each read with
        // Item1 as key and Item2 as label. Excel gets one "Toplam" sum for each ExcelSums entry.
        // The header band is copied with RepeatOnEveryPage set, and the footer's 186 matches the
        // right edge used by the title, totals and signatures.
        ReportDefinition day = new()
        {
            Title = spec.Title,
            DataSources = new[] { source },
            Parameters = Fixed.Concat(spec.Meta.Select(meta => (Key: meta.ParamKey, Label: meta.Label))).Concat(spec.Extra)
                .Select(parameter => TemplateKit.TextParameter(parameter.Item1, parameter.Item2)).ToArray(),
            Excel = TemplateKit.Excel("lines", spec.Title, spec.Columns, null,
                spec.ExcelSums.Select(column => new ReportExcelSummary("Toplam", column, ReportAggregateFunction.Sum)).ToArray()),
            Page = new ReportPage
            {
                Bands = new[]
                {
                    TemplateKit.Band("title", ReportBandKind.ReportTitle, 54, null, TitleObjects(spec)),
                    TemplateKit.Band("lineHeader", ReportBandKind.DataHeader, 8, "lines", header) with { RepeatOnEveryPage = true },
                    TemplateKit.Band("lineRow", ReportBandKind.Data, 7, "lines", rowObjects),
                    TemplateKit.Band("summary", ReportBandKind.ReportSummary, summaryHeight, null, summary),
                    TemplateKit.Footer(spec.Footer, 186)
                }
            }
        };
        // Rows are registered under "lines", the same key that the data bands and aggregates name.
        return TemplateKit.Body(day, new Dictionary<string, ReportDataSet> { ["lines"] = TemplateKit.Rows(source, rows) }, values);
    }

    /// <summary>
    /// The left column (x 0–104) holds the firm name, firm info and party box. The right side holds
    /// the document title and the meta strip, both ending at x 186.
    /// </summary>
    private static ReportObject[] TitleObjects(Spec spec)
    {
        var items = new List<ReportObject>
        {
            TemplateKit.Text("company", TemplateKit.Param("Firma"), 0, 0, 104, 8, 15, bold: true,
                color: "#234357", vertical: ReportVerticalAlignment.Middle),
            TemplateKit.Text("companyInfo", TemplateKit.Param("FirmaBilgi"), 0, 8.5m, 104, 10, 8.5m, color: "#5F6C7B", wrap: true),
            TemplateKit.Label("docTitle", spec.Title, 106, 0, 80, 10, 20, bold: true, color: "#234357",
                align: ReportHorizontalAlignment.Right),
            TemplateKit.Box("partyBox", 0, 32, 104, 19, color: "#D5DCE4"),
            TemplateKit.Label("partyCaption", spec.PartyCaption, 2, 33, 60, 4, 7.5m, bold: true, color: "#5F6C7B"),
            TemplateKit.Text("party", TemplateKit.Param("Musteri"), 2, 37, 100, 5.5m, 10.5m, bold: true,
                color: "#1F2A37", vertical: ReportVerticalAlignment.Middle),
            TemplateKit.Text("partyInfo", TemplateKit.Param("MusteriBilgi"), 2, 43, 100, 7.5m, 8.5m,
                color: "#5F6C7B", wrap: true)
        };
        for (int i = 0; i < spec.Meta.Length; i++)
        {
            // Meta rows step 5.2 from 11. Four entries sit at 11, 16.2, 21.4 and 26.6, and the
            // last ends at 31.6, just above the party box at 32; the title band is 54 high.
            decimal top = 11 + i * 5.2m;
            items.Add(TemplateKit.Label($"metaLabel{i}", spec.Meta[i].Label, 116, top, 34, 5, 8.5m, color: "#5F6C7B",
                align: ReportHorizontalAlignment.Right));
            items.Add(TemplateKit.Text($"metaValue{i}", TemplateKit.Param(spec.Meta[i].ParamKey), 150, top, 36, 5, 9,
                bold: true, color: "#1F2A37", align: ReportHorizontalAlignment.Right,
                vertical: ReportVerticalAlignment.Middle));
        }
        return items.ToArray();
    }

    /// <summary>Toplam satırları + notlar + imza alanları.</summary>
    private static (ReportObject[] Objects, decimal Height) Summary(Spec spec)
    {
        // Totals go in a right column (x 108–186) and notes in a left column (x 0–104), both
        // starting at 3. Optional signatures go below whichever column is taller, and the method
        // returns the objects with the band height Document uses.
        var items = new List<ReportObject>();
        for (int i = 0; i < spec.Totals.Length; i++)
        {
            TotalRow row = spec.Totals[i];
            // Totals step 6 from 3. Strong rows change the label color, raise the value font to
            // 10.5 and pass a fill instead of null.
            decimal top = 3 + i * 6;
            items.Add(TemplateKit.Label($"totalLabel{i}", row.Label, 108, top, 46, 5.5m, 9, row.Strong,
                row.Strong ? "#1F2A37" : "#5F6C7B", ReportHorizontalAlignment.Right));
            items.Add(TemplateKit.Text($"totalValue{i}", row.Value, 154, top, 32, 5.5m,
                row.Strong ? 10.5m : 9, row.Strong, "#1F2A37", ReportHorizontalAlignment.Right, row.Format,
                row.Strong ? "#EEF2F6" : null, vertical: ReportVerticalAlignment.Middle));
        }

        // Starts under the totals: three rows give 3 + 3 × 6 = 21; with no totals it is 3.
        decimal bottom = 3 + spec.Totals.Length * 6;
        // The NOTLAR caption sits at 3 and notes step 4.6 from 7. Two notes end at 16.2, so with
        // three totals bottom stays 21. With no notes, no caption is drawn.
        if (spec.Notes.Length > 0)
        {
            items.Add(TemplateKit.Label("notesCaption", "NOTLAR", 0, 3, 100, 4, 7.5m, bold: true, color: "#5F6C7B"));
            for (int i = 0; i < spec.Notes.Length; i++)
                items.Add(TemplateKit.Text($"note{i}", spec.Notes[i], 0, 7 + i * 4.6m, 104, 4.6m, 8,
                    color: "#5F6C7B", vertical: ReportVerticalAlignment.Middle));
            bottom = Math.Max(bottom, 7 + spec.Notes.Length * 4.6m);
        }

        // Without signatures the height is bottom plus 3, e.g. 24 for the invoice.
        if (spec.Signatures.Length == 0) return (items.ToArray(), bottom + 3);

        decimal top2 = bottom + 8;
        // Width is 186 minus 10 per gap, divided evenly and truncated to two decimals so the row
        // stays within 186. Three signatures give (186 − 20) / 3 = 55.333… → 55.33, and the third
        // ends at 130.66 + 55.33 = 185.99.
        decimal width = Math.Floor((186m - (spec.Signatures.Length - 1) * 10) / spec.Signatures.Length * 100) / 100;
        for (int i = 0; i < spec.Signatures.Length; i++)
        {
            // Each rule sits at top2 + 14 with its caption just below, ending at top2 + 19.5; the
            // returned height top2 + 21 covers it.
            decimal left = i * (width + 10);
            items.Add(TemplateKit.Rule($"signRule{i}", left, top2 + 14, width, "#1F2A37", 0.3m));
            items.Add(TemplateKit.Label($"signLabel{i}", spec.Signatures[i], left, top2 + 14.5m, width, 5, 8.5m,
                color: "#5F6C7B", align: ReportHorizontalAlignment.Center));
        }
        return (items.ToArray(), top2 + 21);
    }
    /// <summary>
    /// Seeds the issuing firm's fixed name and info plus the given party, then copies each extra
    /// pair through the indexer. A repeated name keeps its last value, and a "Firma" entry in more
    /// would replace the default firm text.
    /// </summary>
    internal static Dictionary<string, string> Company(
        string customer, string customerInfo, params (string Name, string Value)[] more)
    {
        var values = new Dictionary<string, string>
        {
            ["Firma"] = "Örnek Ticaret A.Ş.", ["FirmaBilgi"] = "Atatürk Cad. No:12 Kadıköy / İstanbul\nBoğaziçi V.D. 123 456 7890",
            ["Musteri"] = customer, ["MusteriBilgi"] = customerInfo
        };
        foreach ((string name, string value) in more) values[name] = value;
        return values;
    }

    /// <summary>
    /// Maps a Line to the nine InvoiceColumns values in order, with gross = Net + VatAmount; e.g.
    /// KLM-0004: 24.5 × 62 = 1519, VAT 303.8, gross 1822.8.
    /// </summary>
    private static string[] Standard(Line line) =>
        new[] { line.Code, line.Name, TemplateKit.N(line.Quantity), line.Unit, TemplateKit.N(line.Price),
            TemplateKit.I(line.Vat), TemplateKit.N(line.Net), TemplateKit.N(line.VatAmount), TemplateKit.N(line.Net + line.VatAmount) };

    /// <summary>
    /// Net, VAT and gross sums over "lines", with only the gross row currency-formatted and strong.
    /// Each call returns a new array.
    /// </summary>
    private static TotalRow[] VatTotals() => new[]
    {
        new TotalRow("Ara toplam", TemplateKit.Total("lines", "Tutar", ReportAggregateFunction.Sum)),
        new TotalRow("KDV toplamı", TemplateKit.Total("lines", "KdvTutari", ReportAggregateFunction.Sum)),
        new TotalRow("Genel toplam", TemplateKit.Total("lines", "ToplamTutar", ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry, true)
    };

    /// <summary>
    /// Shows the VAT rate but not the VAT amount or gross; widths 8+24+62+16+14+22+12+28 = 186,
    /// with Açıklama set to grow.
    /// </summary>
    private static TemplateColumn[] VatColumns() => new[]
    {
        new TemplateColumn("#", "#", 8, ReportTextFormat.General, ReportHorizontalAlignment.Center),
        new TemplateColumn("Kod", "Kod", 24), new TemplateColumn("Açıklama", "Aciklama", 62, Grow: true),
        new TemplateColumn("Miktar", "Miktar", 16, Align: ReportHorizontalAlignment.Right),
        new TemplateColumn("Birim", "Birim", 14),
        new TemplateColumn("Birim fiyat", "BirimFiyat", 22, ReportTextFormat.Number2),
        new TemplateColumn("KDV %", "KdvOrani", 12, ReportTextFormat.Number0),
        new TemplateColumn("Tutar", "Tutar", 28, ReportTextFormat.Number2)
    };
}
