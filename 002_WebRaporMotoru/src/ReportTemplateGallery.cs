/*
 * Keeps a fixed, ordered catalogue of bundled sample report templates and produces a
 * ready-to-render template on request. Each entry stores only its listing info and a builder
 * delegate, so building is deferred. List exposes the info of every entry without running any
 * builder. Get finds an entry by name without regard to case, runs its builder and wraps the
 * returned definition, data sets and parameters in a GalleryTemplate. CreateContext on that result
 * then turns it into a ReportDataContext for rendering.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace WebRaporMotoru;

/// <summary>Paketli, doğrudan render edilebilir örnek şablonların bilgisi.</summary>
public sealed record GalleryTemplateInfo(string Name, string Title, string Description, string Category);

/// <summary>
/// The result of Get: the entry's listing info together with the definition, named data sets and
/// string parameters that its builder returned.
/// </summary>
public sealed record GalleryTemplate(
    GalleryTemplateInfo Info,
    ReportDefinition Definition,
    IReadOnlyDictionary<string, ReportDataSet> Data,
    IReadOnlyDictionary<string, string> Parameters)
{
    /// <summary>
    /// Each call creates a new context from the three stored parts and passes null as the fourth
    /// constructor argument.
    /// </summary>
    public ReportDataContext CreateContext() => new(Definition, Data, Parameters, null);
}

public static class ReportTemplateGallery
{
    /// <summary>
    /// Every entry below uses one of these four display strings as its Category, so anything
    /// grouping List output by category sees exactly four distinct values.
    /// </summary>
    private const string Commercial = "Ticari belgeler";
    private const string Statements = "Ekstre ve özetler";
    private const string Lists = "Listeler ve formlar";
    private const string Labels = "Etiket ve kartlar";

    /// <summary>
    /// Array order is the order List returns. Names are the lookup keys for Get. Builders are
    /// stored as method groups and are not invoked when this array is initialized.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        Add("fatura", "Fatura", "KDV'li kalem listesi, ara toplam, KDV ve genel toplam.", Commercial, CommercialTemplates.Invoice),
        Add("proforma", "Proforma fatura", "Geçerlilik süreli, banka bilgili ön fatura.", Commercial, CommercialTemplates.Proforma),
        Add("teklif", "Fiyat teklifi", "İskontolu kalemler, teklif şartları ve onay alanı.", Commercial, CommercialTemplates.Quote),
        Add("siparis-formu", "Sipariş formu", "Teslim tarihli sipariş kalemleri ve imza alanları.", Commercial, CommercialTemplates.OrderForm),
        Add("irsaliye", "Sevk irsaliyesi", "Fiyatsız sevk kalemleri, plaka ve teslim alan imzası.", Commercial, CommercialTemplates.DeliveryNote),
        Add("tahsilat-makbuzu", "Tahsilat makbuzu", "Tek sayfalık makbuz: tutar, yalnız yazısı ve ödeme türü.", Commercial, CommercialTemplates.Receipt),
        Add("servis-formu", "Teknik servis formu", "Parça ve işçilik kalemli, müşteri ve teknisyen onaylı servis formu.", Commercial, ServiceTemplates.ServiceForm),
        Add("is-emri", "İş emri", "Sorumlu ve süre planlı, tamam kutulu iş emri formu.", Commercial, ServiceTemplates.WorkOrder),
        Add("masraf-bildirimi", "Masraf bildirim formu", "Fiş tarihli, kategorili masraf kalemleri ve üç imza alanlı bildirim formu.", Commercial, InventoryTemplates.ExpenseClaim),
        Add("cari-ekstre", "Cari hesap ekstresi", "Borç, alacak ve yürüyen bakiyeli hareket dökümü.", Statements, StatementTemplates.AccountStatement),
        Add("gider-ozeti", "Gider özeti", "Kategoriye göre gruplu, ara toplamlı gider listesi.", Statements, StatementTemplates.ExpenseSummary),
        Add("satis-ozeti", "Satış özeti", "Aylık hedef ve gerçekleşme grafiği ile göstergeler.", Statements, StatementTemplates.SalesSummary),
        Add("capraz-tablo", "Bölge x ürün çapraz tablosu", "Satış tutarlarını bölge ve ürüne göre özetleyen matris.", Statements, StatementTemplates.CrossTab),
        Add("borc-yaslandirma", "Borç yaşlandırma", "Müşteri bakiyelerini güncel ve gecikme dilimlerine ayıran yaşlandırma tablosu.", Statements, FinanceTemplates.Aging),
        Add("butce-gerceklesme", "Bütçe gerçekleşme", "Departmana göre gruplu bütçe, gerçekleşen ve sapma tablosu.", Statements, FinanceTemplates.BudgetActual),
        Add("kdv-ozeti", "KDV özeti", "Aylık hesaplanan, indirilecek ve ödenecek KDV özeti.", Statements, FinanceTemplates.VatSummary),
        Add("maas-bordrosu", "Maaş bordrosu özeti", "Brüt maaştan SGK ve vergi kesintileriyle net ücrete giden bordro özeti.", Statements, FinanceTemplates.Payroll),
        Add("stok-degerleme", "Stok değerleme", "Depoya göre gruplu, birim maliyetten stok değerini hesaplayan rapor.", Statements, InventoryTemplates.StockValuation),
        Add("fiyat-listesi", "Fiyat listesi", "Kategori başlıklı, gruplu ürün fiyat listesi.", Lists, ListTemplates.PriceList),
        Add("stok-sayim", "Stok sayım listesi", "Elle doldurulacak sayım ve fark kutulu raf listesi.", Lists, ListTemplates.StockCount),
        Add("personel-listesi", "Personel listesi", "Sicil, departman ve işe giriş tarihli personel dökümü.", Lists, ListTemplates.Staff),
        Add("urun-katalogu", "Ürün kataloğu", "İki sütunlu kartlar ve EAN-13 barkodlu ürün kataloğu.", Lists, ListTemplates.Catalog),
        Add("yoklama-listesi", "Yoklama listesi", "Sekiz oturumluk işaret kutulu katılım çizelgesi.", Lists, ListTemplates.Attendance),
        Add("randevu-programi", "Randevu programı", "Güne göre gruplu, süre toplamlı randevu çizelgesi.", Lists, ScheduleTemplates.Appointments),
        Add("toplanti-tutanagi", "Toplantı tutanağı", "Gündem, karar, sorumlu ve termin sütunlu imzalı toplantı tutanağı.", Lists, ScheduleTemplates.Minutes),
        Add("sevkiyat-listesi", "Sevkiyat listesi", "Rota bazlı durak, koli ve ağırlık toplamlı teslimat listesi.", Lists, ScheduleTemplates.DeliveryRoute),
        Add("fiyat-karsilastirma", "Fiyat karşılaştırma", "Üç tedarikçi fiyatını yan yana koyup en düşük teklifi bulan karşılaştırma.", Lists, ScheduleTemplates.PriceComparison),
        Add("zimmet-formu", "Demirbaş zimmet formu", "Seri numaralı demirbaşları teslim eden, alan ve yönetici imzalı zimmet formu.", Lists, InventoryTemplates.AssetAssignment),
        Add("arac-bakim", "Araç bakım çizelgesi", "Son ve sonraki bakım tarihine göre gecikmiş, yaklaşan ve planlı araçları gösteren çizelge.", Lists, InventoryTemplates.VehicleMaintenance),
        Add("proje-zaman-plani", "Proje zaman planı", "Bağımlılık ve ilerlemeli Gantt grafiği, görev dökümü ve planlanan saatler.", Lists, ProjectTemplates.Schedule),
        Add("vardiya-gerceklesme", "Vardiya gerçekleşme", "Üretim ve plan karşılaştırması, fire ve hat bazında sapma ısı haritası.", Lists, OperationsTemplates.ShiftOutput),
        Add("parti-skt-takibi", "Parti ve son kullanma takibi", "Kalan gün uyarıları ve isteğe bağlı GS1 DataMatrix parti etiketleri.", Lists, OperationsTemplates.LotExpiry),
        Add("raf-etiketi", "Raf etiketi", "60x32 mm, 3 sütunlu, EAN-13 barkodlu raf etiketi sayfası.", Labels, LabelTemplates.ShelfLabel),
        Add("kargo-etiketi", "Kargo etiketi", "Alıcı adresi, Code 128 takip barkodu ve QR'lı kargo etiketi.", Labels, LabelTemplates.ShippingLabel),
        Add("ziyaretci-karti", "Ziyaretçi kartı", "Ad, firma, görüşülen kişi ve QR kodlu ziyaretçi yaka kartı.", Labels, LabelTemplates.VisitorBadge)
    ];

    /// <summary>
    /// Projects only the Info of each entry into a new collection on each call, so callers cannot
    /// modify Entries through it and no template body is built.
    /// </summary>
    public static IReadOnlyList<GalleryTemplateInfo> List() => [.. Entries.Select(entry => entry.Info)];

    public static GalleryTemplate Get(string name)
    {
        // The ordinal, case-insensitive comparison lets "Fatura" or "FATURA" find "fatura". The
        // scan is linear and returns the first match. A null name equals no entry, so it falls
        // through to the exception below.
        var entry = Entries.FirstOrDefault(item => string.Equals(item.Info.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            throw new InvalidDataException($"'{name}' adlı hazır şablon yok. Kullanılabilir şablonlar: {string.Join(", ", Entries.Select(item => item.Info.Name))}.");
        // The builder runs on every call, so two Get calls for the same name each invoke it again.
        // Any exception it throws propagates to the caller unchanged.
        var body = entry.Build();
        return new GalleryTemplate(entry.Info, body.Definition, body.Data, body.Parameters);
    }

    /// <summary>
    /// Shorthand that keeps the array initializer compact by packing the four strings into a
    /// GalleryTemplateInfo and storing the builder without calling it.
    /// </summary>
    private static Entry Add(string name, string title, string description, string category, Func<TemplateBody> build) =>
        new(new GalleryTemplateInfo(name, title, description, category), build);

    /// <summary>
    /// Pairs the listing info with its deferred builder so that List can read the info without
    /// triggering the build.
    /// </summary>
    private sealed record Entry(GalleryTemplateInfo Info, Func<TemplateBody> Build);
}
