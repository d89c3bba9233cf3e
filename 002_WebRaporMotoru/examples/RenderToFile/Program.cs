using WebRaporMotoru;

// Renders satis.xml over the rows of satis.csv to the file named on the command line; its
// extension picks the format (.pdf, .html, .xlsx, .docx, .csv, ...).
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
File.WriteAllBytes(args[0], await ReportOutputFormats.RenderAsync(report, data, args[0]));
Console.WriteLine($"{args[0]}: {ReportOutputFormats.ForPath(args[0]).Name}");
return 0;
