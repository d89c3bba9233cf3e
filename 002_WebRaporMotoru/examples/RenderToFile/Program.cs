using WebRaporMotoru;

// Renders satis.xml over the rows of satis.csv to the file named on the command line; its
// extension picks the format (.pdf, .html, .xlsx, .docx, .csv, ..., or page images: .png, .svg,
// .png.zip, .svg.zip).
if (args.Length != 1)
{
    Console.Error.WriteLine($"Kullanım: RenderToFile <çıktı dosyası>  ({ReportOutputFormats.Supported})");
    return 1;
}
var report = ReportXml.Read(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "satis.xml")));
var source = report.DataSources[0];
var rows = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "satis.csv")).Skip(1)
    .Select(line => line.Split(';')).ToArray();
var data = new ReportDataContext(report, new Dictionary<string, ReportDataSet> { [source.Id] = new(source.Columns, rows) });
if (ReportPageImages.Target(args[0]) is { } target)
{
    // Page images: one archive for a .zip path, else one file per page.
    var set = target.Png ? await ReportPageImages.RenderPngAsync(report, data) : await ReportPageImages.RenderSvgAsync(report, data);
    if (target.Archive) File.WriteAllBytes(args[0], set.Archive());
    else foreach (var (file, page) in ReportPageImages.PageFiles(args[0], set.Pages.Length).Zip(set.Pages)) File.WriteAllBytes(file, page);
    Console.WriteLine($"{args[0]}: {set.Pages.Length} sayfa");
    return 0;
}
File.WriteAllBytes(args[0], await ReportOutputFormats.RenderAsync(report, data, args[0]));
Console.WriteLine($"{args[0]}: {ReportOutputFormats.ForPath(args[0]).Name}");
return 0;
