/*
 * Builds four sample report templates, each with fixed data: an account statement with a running
 * balance, an expense list grouped by category, a monthly sales summary with cards and a chart,
 * and a region-by-product sales table with a matrix. Each method declares the source columns, lays
 * out table columns whose widths add up to 186 (the same width used by rules, footers, charts and
 * matrices), builds the rows and returns a TemplateBody. AccountStatement hands its layout to
 * CommercialTemplates.Document. The other three assemble a ReportDefinition with bands themselves
 * and pass it to TemplateKit.Body, with row data keyed by the data source id and parameter values
 * keyed by parameter name. The class has no fields, so the methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebRaporMotoru;

/// <summary>
/// Each method stands alone and can be called in any order.
/// </summary>
internal static class StatementTemplates
{
    /// <summary>
    /// Produces a statement of account in which each row carries its own net amount and the balance
    /// after it.
    /// </summary>
    internal static TemplateBody AccountStatement()
    {
        // The source has seven columns, and Net is among them, because the closing balance total
        // sums Net.
        var columns = new[] { TemplateKit.DateCol("Tarih"), TemplateKit.TextCol("Belge"), TemplateKit.TextCol("Aciklama"), TemplateKit.NumCol("Borc"), TemplateKit.NumCol("Alacak"), TemplateKit.NumCol("Net"), TemplateKit.NumCol("Bakiye") };
        // Only six columns are printed (Net is left out), at widths 22+34+54+25+25+26 = 186.
        var tableColumns = new TemplateColumn[] { new("Tarih", "Tarih", 22, ReportTextFormat.Date), new("Belge", "Belge", 34), new("Açıklama", "Aciklama", 54, ReportTextFormat.General, null, true), new("Borç", "Borc", 25, ReportTextFormat.Number2), new("Alacak", "Alacak", 25, ReportTextFormat.Number2), new("Bakiye", "Bakiye", 26, ReportTextFormat.Number2) };
        // The lambda below captures this running balance, and it is updated as each row is
        // produced.
        decimal balance = 0;
        // Net is debit minus credit, and the balance adds each Net in row order: 8500, then
        // 8500+12000 = 20500, then 20500−10000 = 10500. The Select is lazy, so the balance is
        // computed only when the sequence is enumerated, and rows must come out in this order for
        // the balance column to be correct.
        var rows = new[]
        {
            (1,1,"DEVİR","Devir bakiyesi",8500m,0m), (1,14,"FTR-2026-0021","Ocak bakım hizmeti",12000m,0m), (1,30,"MKB-2026-0010","Havale tahsilatı",0m,10000m),
            (2,11,"FTR-2026-0044","Yedek parça satışı",4875.5m,0m), (2,27,"MKB-2026-0031","Çek tahsilatı",0m,8500m), (3,9,"FTR-2026-0072","Mart bakım hizmeti",12000m,0m), (3,21,"IAD-2026-0003","İade faturası",0m,1250.75m),
            (4,2,"FTR-2026-0095","Kurulum bedeli",22600m,0m), (4,25,"MKB-2026-0058","Havale tahsilatı",0m,20000m), (5,6,"FTR-2026-0118","Nisan bakım hizmeti",12000m,0m), (5,29,"MKB-2026-0077","Kredi kartı tahsilatı",0m,12000m)
        }.Select(item => { balance += item.Item5 - item.Item6; return new[] { TemplateKit.D(2026, item.Item1, item.Item2), item.Item3, item.Item4, TemplateKit.N(item.Item5), TemplateKit.N(item.Item6), TemplateKit.N(item.Item5 - item.Item6), TemplateKit.N(balance) }; });
        // The three total rows sum Borc (71975.5), Alacak (51750.75) and Net. Net sums to
        // 20224.75, which matches the Bakiye value on the last row. The parameter values fill the
        // header fields named in the tuple list (HesapKodu, Donem, Tarih, ParaBirimi) and the
        // party blocks.
        return CommercialTemplates.Document(new("cari-ekstre", "Cari Hesap Ekstresi", "HESAP SAHİBİ", new[] { ("Hesap kodu", "HesapKodu"), ("Dönem", "Donem"), ("Düzenleme", "Tarih"), ("Para birimi", "ParaBirimi") }, columns, tableColumns, new CommercialTemplates.TotalRow[] { new("Toplam borç", TemplateKit.Total("lines", "Borc", ReportAggregateFunction.Sum), ReportTextFormat.Number2, false), new("Toplam alacak", TemplateKit.Total("lines", "Alacak", ReportAggregateFunction.Sum), ReportTextFormat.Number2, false), new("Dönem sonu bakiye", TemplateKit.Total("lines", "Net", ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry, true) }, new[] { TemplateKit.Lit("Pozitif bakiye müşterinin borcunu gösterir."), TemplateKit.Lit("İtirazlar 7 gün içinde yazılı olarak bildirilmelidir.") }, Array.Empty<string>(), new[] { "Borc", "Alacak" }, "Cari hesap ekstresi", Array.Empty<(string, string)>()), rows, new() { ["Firma"] = "Örnek Ticaret A.Ş.", ["FirmaBilgi"] = "Atatürk Cad. No:12 Kadıköy / İstanbul\nBoğaziçi V.D. 123 456 7890", ["Musteri"] = "Deniz Mühendislik Ltd. Şti.", ["MusteriBilgi"] = "Organize Sanayi Bölgesi 4. Cad. No:8 Gebze / Kocaeli", ["HesapKodu"] = "120.01.0457", ["Donem"] = "01.01.2026 - 31.05.2026", ["Tarih"] = "31.05.2026", ["ParaBirimi"] = "TL" });
    }

    /// <summary>
    /// Lists expenses grouped by category, with a header and a footer for each group and a grand
    /// total at the end.
    /// </summary>
    internal static TemplateBody ExpenseSummary()
    {
        // Kategori is in the source but not in the printed table; it drives grouping and the group
        // header instead.
        var source = TemplateKit.Source("gider-ozeti", "giderler", TemplateKit.TextCol("Kategori"), TemplateKit.DateCol("Tarih"), TemplateKit.TextCol("Aciklama"), TemplateKit.TextCol("Tedarikci"), TemplateKit.NumCol("Tutar"));
        // The printed widths are 24+78+56+28 = 186.
        var tableColumns = new TemplateColumn[] { new("Tarih", "Tarih", 24, ReportTextFormat.Date), new("Açıklama", "Aciklama", 78, ReportTextFormat.General, null, true), new("Tedarikçi", "Tedarikci", 56), new("Tutar", "Tutar", 28, ReportTextFormat.Number2) };
        // Grid builds matching header cells and row cells from the same column list, so each
        // header lines up with its column.
        var (header, row) = TemplateKit.Grid("giderler", "gd", tableColumns, 8.5m, 8, 7, "#234357", "#FFFFFF");
        // Each tuple becomes Kategori, date, description, supplier and amount, in the same order
        // as the source columns.
        var data = TemplateKit.Rows(source, new[]
        {
            ("Kira ve aidat",11,1,"Ofis kirası - Kasım","Boğaz Gayrimenkul",38500m), ("Kira ve aidat",11,3,"Site aidatı","Kozyatağı Yönetimi",2450m),
            ("Ofis giderleri",11,6,"Kırtasiye ve toner","Plaza Kırtasiye",1385.9m), ("Ofis giderleri",11,12,"Çay, kahve ve su","Mutfak Market",960.25m), ("Ofis giderleri",11,19,"Temizlik malzemesi","Mutfak Market",740m),
            ("Personel",11,15,"Yemek kartı yüklemesi","Örnek Yemek",21600m), ("Personel",11,20,"Sağlık sigortası primi","Anadolu Sigorta",14250.75m),
            ("Seyahat",11,9,"İzmir müşteri ziyareti uçak","Hızlı Hava",4890m), ("Seyahat",11,10,"Otel konaklama 2 gece","Alsancak Otel",5320m), ("Seyahat",11,24,"Ankara taksi ve otopark","Çeşitli",865.4m),
            ("Yazılım ve abonelik",11,2,"Bulut sunucu aboneliği","Bulut Servis",7420.35m), ("Yazılım ve abonelik",11,2,"Ofis yazılım lisansları","Lisans Dünyası",6180m), ("Yazılım ve abonelik",11,14,"Alan adı yenileme","Alan Adı Evi",612.9m)
        }.Select(item => new[] { item.Item1, TemplateKit.D(2026, item.Item2, item.Item3), item.Item4, item.Item5, TemplateKit.N(item.Item6) }));
        // Sorting by Kategori and then Tarih puts each category's rows together in date order,
        // which lines up with the kategori group. The Excel export puts Kategori in front of the
        // printed columns with width 0, and adds a subtotal per category plus a grand total. The
        // bands run in this order: title, column header (repeated on every page via with), group
        // header showing the first Kategori of the group, data row, group footer with item count
        // and sum, then summary. For example, the "Kira ve aidat" footer shows 2 items and
        // 38500+2450 = 40950. The summary shows 13 items and a grand total of 105175.55.
        var definition = new ReportDefinition
        {
            Title = "Gider Özeti", DataSources = new[] { source }, Groups = new[] { new ReportGroupDefinition("kategori", "giderler", "Kategori") }, Sort = new[] { new ReportSortDefinition("giderler", "Kategori"), new ReportSortDefinition("giderler", "Tarih") },
            Parameters = new[] { TemplateKit.TextParameter("Firma", "Firma adı"), TemplateKit.TextParameter("Donem", "Dönem"), TemplateKit.TextParameter("Hazirlayan", "Hazırlayan") },
            Excel = TemplateKit.Excel("giderler", "Gider özeti", [new TemplateColumn("Kategori", "Kategori", 0), .. tableColumns], groups: new[] { "kategori" }, summaries: new[] { new ReportExcelSummary("Kategori toplamı", "Tutar", ReportAggregateFunction.Sum, "kategori"), new ReportExcelSummary("Genel toplam", "Tutar", ReportAggregateFunction.Sum) }),
            Page = new ReportPage { Bands = new[]
            {
                TemplateKit.Band("title", ReportBandKind.ReportTitle, 28, null, TemplateKit.Text("company", TemplateKit.Param("Firma"), 0, 0, 104, 8, 15, true, "#234357"), TemplateKit.Label("docTitle", "Gider Özeti", 106, 0, 80, 10, 20, true, "#234357", ReportHorizontalAlignment.Right), TemplateKit.Text("period", TemplateKit.Param("Donem"), 0, 9, 104, 5, 9.5m, false, "#5F6C7B"), TemplateKit.Label("preparedLabel", "Hazırlayan", 116, 11, 34, 5, 8.5m, false, "#5F6C7B", ReportHorizontalAlignment.Right), TemplateKit.Text("prepared", TemplateKit.Param("Hazirlayan"), 150, 11, 36, 5, 9, true, "#1F2A37", ReportHorizontalAlignment.Right), TemplateKit.Rule("titleRule", 0, 20, 186, "#234357", .5m)),
                TemplateKit.Band("expenseHeader", ReportBandKind.DataHeader, 8, "giderler", header.ToArray()) with { RepeatOnEveryPage = true },
                TemplateKit.GroupBand("categoryHeader", ReportBandKind.GroupHeader, 8, "kategori", new ReportObject[]{ TemplateKit.Text("categoryName", TemplateKit.First("giderler","Kategori","kategori"),0,.5m,186,7,10,true,"#234357",ReportHorizontalAlignment.Left,ReportTextFormat.General,"#EEF2F6")}),
                TemplateKit.Band("expenseRow", ReportBandKind.Data, 7, "giderler", row.ToArray()),
                TemplateKit.GroupBand("categoryFooter", ReportBandKind.GroupFooter, 9, "kategori", new ReportObject[]{ TemplateKit.Text("categoryCount", TemplateKit.GroupCount("giderler","kategori"),0,1,12,6,8.5m,false,"#5F6C7B",ReportHorizontalAlignment.Right,ReportTextFormat.Number0), TemplateKit.Label("categoryCountLabel", "kalem",13,1,20,6,8.5m,false,"#5F6C7B"), TemplateKit.Label("categoryTotalLabel", "Kategori toplamı",100,1,54,6,9,true,"#1F2A37",ReportHorizontalAlignment.Right), TemplateKit.Text("categoryTotal",TemplateKit.Total("giderler","Tutar",ReportAggregateFunction.Sum,"kategori"),154,1,32,6,9,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.Number2)}),
                TemplateKit.Band("summary", ReportBandKind.ReportSummary, 16, null, new ReportObject[]{ TemplateKit.Label("grandLabel","Genel toplam",100,4,54,7,10.5m,true,"#1F2A37",ReportHorizontalAlignment.Right), TemplateKit.Text("grandTotal",TemplateKit.Total("giderler","Tutar",ReportAggregateFunction.Sum),154,4,32,7,10.5m,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.CurrencyTry,"#EEF2F6"), TemplateKit.Text("grandCount",TemplateKit.RowCount("giderler"),0,4,14,7,9,false,"#5F6C7B",ReportHorizontalAlignment.Right,ReportTextFormat.Number0), TemplateKit.Label("grandCountLabel","gider kalemi",15,4,40,7,9,false,"#5F6C7B")}),
                TemplateKit.Footer("Gider özeti",186)
            } }
        };
        // The "giderler" key must match the data source id used by the bands, totals and Grid, or
        // the rows will not reach them.
        return TemplateKit.Body(definition, new() { ["giderler"] = data }, new() { ["Firma"] = "Örnek Ticaret A.Ş.", ["Donem"] = "Kasım 2026", ["Hazirlayan"] = "Muhasebe - Ayşe Demir" });
    }

    /// <summary>
    /// Compares monthly sales targets with actual sales, using four total cards, a column chart and
    /// a table.
    /// </summary>
    internal static TemplateBody SalesSummary()
    {
        // The source id "aylik" is repeated in Grid, the totals, the chart and the Body data key.
        var source = TemplateKit.Source("satis-ozeti", "aylik", TemplateKit.TextCol("Ay"), TemplateKit.NumCol("Hedef"), TemplateKit.NumCol("Gerceklesen"), TemplateKit.NumCol("Fark"), TemplateKit.NumCol("Oran"));
        // months, targets and actuals are parallel arrays of twelve entries, joined by index, so
        // any change must keep all three aligned.
        var months = new[] { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
        var targets = new[] { 120000m,120000,130000,130000,140000,140000,150000,150000,160000,160000,170000,180000 };
        var actuals = new[] { 112400.5m,118250,135780.25m,127300,149950.75m,138200,155400,163100.5m,158900,171250,169800.25m,192400 };
        // Fark is actual minus target, and Oran is actual×100/target passed through
        // TemplateKit.Money. For January, Fark is 112400.5−120000 = −7599.5, and Oran is about
        // 93.667 before Money.
        var rows = months.Select((month,index) => new[] { month, TemplateKit.N(targets[index]), TemplateKit.N(actuals[index]), TemplateKit.N(actuals[index]-targets[index]), TemplateKit.N(TemplateKit.Money(actuals[index]*100/targets[index])) });
        var tableColumns = new TemplateColumn[] { new("Ay","Ay",46), new("Hedef","Hedef",35,ReportTextFormat.Number2), new("Gerçekleşen","Gerceklesen",35,ReportTextFormat.Number2), new("Fark","Fark",35,ReportTextFormat.Number2), new("Gerçekleşme %","Oran",35,ReportTextFormat.Number2) };
        // The table widths are 46+35×4 = 186.
        var (header, row) = TemplateKit.Grid("aylik", "ay", tableColumns, 8.5m, 8, 7, "#234357", "#FFFFFF");
        var objects = new List<ReportObject>{ TemplateKit.Text("company", TemplateKit.Param("Firma"),0,0,104,8,15,true,"#234357"), TemplateKit.Label("docTitle","Satış Özeti",106,0,80,10,20,true,"#234357",ReportHorizontalAlignment.Right), TemplateKit.Text("period",TemplateKit.Param("Donem"),0,9,104,5,9.5m,false,"#5F6C7B") };
        // Each card pairs a caption with an aggregate over the whole source (sum, maximum or
        // average) and a currency format.
        var cardValues = new[] { ("Toplam satış", TemplateKit.Total("aylik","Gerceklesen",ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry), ("Toplam hedef", TemplateKit.Total("aylik","Hedef",ReportAggregateFunction.Sum), ReportTextFormat.CurrencyTry), ("En yüksek ay", TemplateKit.Total("aylik","Gerceklesen",ReportAggregateFunction.Maximum), ReportTextFormat.CurrencyTry), ("Aylık ortalama", TemplateKit.Total("aylik","Gerceklesen",ReportAggregateFunction.Average), ReportTextFormat.CurrencyTry) };
        // Cards sit 47 units apart and are 45 wide, which leaves a gap of 2. The fourth card
        // starts at 141 and ends at 186. Caption and value are inset by 1 unit, are 43 wide, and
        // stack inside the card's 17-unit height (21–25 and 26–35).
        for (var index=0; index < cardValues.Length; index++) { var left=index*47m; objects.Add(TemplateKit.Box($"card{index}",left,20,45,17,"#D5DCE4","#EEF2F6")); objects.Add(TemplateKit.Label($"cardCaption{index}",cardValues[index].Item1,left+1,21,43,4,7.5m,true,"#5F6C7B")); objects.Add(TemplateKit.Text($"cardValue{index}",cardValues[index].Item2,left+1,26,43,9,12,true,"#234357",ReportHorizontalAlignment.Left,cardValues[index].Item3)); }
        // The chart starts at Y 41, below the cards that end at 37, and reaches 113. That fits
        // inside the 117-unit title band it is placed in. Hedef is added as a second series next
        // to Gerceklesen.
        objects.Add(new ReportChartObject{ Id="salesChart", X=0, Y=41.0m, Width=186, Height=72, ChartType=ReportChartType.Column, DataSourceId="aylik", CategoryColumn="Ay", ValueColumn="Gerceklesen", SeriesName="Gerçekleşen", AdditionalSeries=new[]{new ReportChartSeries("Hedef", ReportChartAggregation.Sum, "Hedef")}, Title="Aylık hedef ve gerçekleşen satış", PrimaryAxisTitle="TL", Legend=ReportChartLegend.Bottom, IncludeInExcel=true });
        // The summary cells start at X 46, 81, 116 and 151, which are the running sums of the
        // column widths, so each total sits under its column. The Oran column gets an empty label,
        // so only its background is drawn and no percentage total is shown. The Excel summary sums
        // only Gerceklesen.
        var definition = new ReportDefinition { Title="Satış Özeti", DataSources=new[]{source}, Parameters=new[]{TemplateKit.TextParameter("Firma","Firma adı"),TemplateKit.TextParameter("Donem","Dönem")}, Excel=TemplateKit.Excel("aylik","Satış özeti",tableColumns, summaries:new[]{new ReportExcelSummary("Toplam","Gerceklesen",ReportAggregateFunction.Sum)}), Page=new ReportPage{Bands=new[]{TemplateKit.Band("title",ReportBandKind.ReportTitle,117,null,objects.ToArray()),TemplateKit.Band("monthHeader",ReportBandKind.DataHeader,8,"aylik",header.ToArray()) with {RepeatOnEveryPage=true},TemplateKit.Band("monthRow",ReportBandKind.Data,7,"aylik",row.ToArray()),TemplateKit.Band("summary",ReportBandKind.ReportSummary,10,null,new ReportObject[]{TemplateKit.Label("totalLabel","Toplam",0,1.5m,46,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Left,"#EEF2F6"), TemplateKit.Text("totalTarget",TemplateKit.Total("aylik","Hedef",ReportAggregateFunction.Sum),46,1.5m,35,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.Number2,"#EEF2F6"), TemplateKit.Text("totalActual",TemplateKit.Total("aylik","Gerceklesen",ReportAggregateFunction.Sum),81,1.5m,35,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.Number2,"#EEF2F6"), TemplateKit.Text("totalDiff",TemplateKit.Total("aylik","Fark",ReportAggregateFunction.Sum),116,1.5m,35,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.Number2,"#EEF2F6"), TemplateKit.Label("totalRatio","",151,1.5m,35,7,9.5m,false,"#1F2A37",ReportHorizontalAlignment.Left,"#EEF2F6")}),TemplateKit.Footer("Satış özeti",186)} } };
        return TemplateKit.Body(definition, new() { ["aylik"] = TemplateKit.Rows(source, rows) }, new() { ["Firma"]="Örnek Ticaret A.Ş.", ["Donem"]="2026 yılı" });
    }

    /// <summary>
    /// Lists sales per region and product, with a matrix that totals amounts by region and product,
    /// above a detail table.
    /// </summary>
    internal static TemplateBody CrossTab()
    {
        // The detail rows use Bolge and Urun as keys, and the matrix below pivots on the same two
        // columns.
        var source = TemplateKit.Source("capraz-tablo", "satislar", TemplateKit.TextCol("Bolge"), TemplateKit.TextCol("Urun"), TemplateKit.NumCol("Adet"), TemplateKit.NumCol("Tutar"));
        var regions = new[] { "Marmara","Ege","İç Anadolu","Akdeniz" };
        var products = new[] { ("Filtre",1250m), ("Conta",890m), ("Hortum",2300m), ("Vana",450m) };
        var rows = new List<string[]>();
        // Four regions × four products × two parts give 32 rows. Quantity is 5 plus a remainder
        // modulo 11, so it ranges from 5 to 15. For region 1, product 2, part 1: 7+6+5 = 18, 18 %
        // 11 = 7, quantity 12, and amount 12×2300 = 27600.
        for (var region=0; region < regions.Length; region++) for (var product=0; product < products.Length; product++) for (var part=0; part < 2; part++) { var quantity=5+((region*7+product*3+part*5)%11); rows.Add(new[]{regions[region],products[product].Item1,TemplateKit.I(quantity),TemplateKit.N(quantity*products[product].Item2)}); }
        // The widths 8+44+60+30+44 add up to 186. The "#" column is not among the source columns.
        var tableColumns = new TemplateColumn[] { new("#","#",8,ReportTextFormat.General,ReportHorizontalAlignment.Center), new("Bölge","Bolge",44), new("Ürün","Urun",60), new("Adet","Adet",30,ReportTextFormat.Number0), new("Tutar","Tutar",44,ReportTextFormat.Number2) };
        var (header, detail) = TemplateKit.Grid("satislar","st",tableColumns,8.5m,8,7,"#234357","#FFFFFF");
        // The matrix sits from Y 20 to 76 inside the 80-unit title band and sums Tutar for each
        // region and product pair, so the two part rows for each pair fall into one cell. In the
        // summary, the label spans 112 (8+44+60), so the Adet and Tutar totals land at 112 and 142
        // under their columns.
        var definition = new ReportDefinition { Title="Bölge x Ürün Satış Tablosu", DataSources=new[]{source}, Parameters=new[]{TemplateKit.TextParameter("Firma","Firma adı"),TemplateKit.TextParameter("Donem","Dönem")}, Excel=TemplateKit.Excel("satislar","Satış detayı",tableColumns, summaries:new[]{new ReportExcelSummary("Toplam","Tutar",ReportAggregateFunction.Sum)}), Page=new ReportPage{Bands=new[]{TemplateKit.Band("title",ReportBandKind.ReportTitle,80,null,TemplateKit.Text("company",TemplateKit.Param("Firma"),0,0,104,8,15,true,"#234357"),TemplateKit.Label("docTitle","Bölge x Ürün Satışları",86,0,100,10,17,true,"#234357",ReportHorizontalAlignment.Right),TemplateKit.Text("period",TemplateKit.Param("Donem"),0,9,104,5,9.5m,false,"#5F6C7B"),new ReportMatrixObject{Id="salesMatrix",X=0,Y=20,Width=186,Height=56,DataSourceId="satislar",RowColumn="Bolge",ColumnColumn="Urun",ValueColumn="Tutar",Aggregation=ReportChartAggregation.Sum}),TemplateKit.Band("detailHeader",ReportBandKind.DataHeader,8,"satislar",header.ToArray()) with {RepeatOnEveryPage=true},TemplateKit.Band("detailRow",ReportBandKind.Data,7,"satislar",detail.ToArray()),TemplateKit.Band("summary",ReportBandKind.ReportSummary,11,null,new ReportObject[]{TemplateKit.Label("totalLabel","Toplam",0,2,112,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Left,"#EEF2F6"), TemplateKit.Text("totalQuantity",TemplateKit.Total("satislar","Adet",ReportAggregateFunction.Sum),112,2,30,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.Number0,"#EEF2F6"), TemplateKit.Text("totalAmount",TemplateKit.Total("satislar","Tutar",ReportAggregateFunction.Sum),142,2,44,7,9.5m,true,"#1F2A37",ReportHorizontalAlignment.Right,ReportTextFormat.Number2,"#EEF2F6")}),TemplateKit.Footer("Bölge x ürün çapraz tablosu",186)} } };
        return TemplateKit.Body(definition,new(){["satislar"]=TemplateKit.Rows(source,rows)},new(){["Firma"]="Örnek Ticaret A.Ş.",["Donem"]="Kasım 2026"});
    }
}
