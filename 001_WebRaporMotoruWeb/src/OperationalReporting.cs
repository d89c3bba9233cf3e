/*
 * Runs one report acceptance case: it loads the report data once and renders both a PDF and an
 * Excel snapshot from it. Verify checks the outputs against the case's expected row and page
 * counts, PDF text, grand total and subtotal counts. Fingerprint hashes the outputs so that, given
 * a reference fingerprint, CheckAsync can list changed pages, workbook parts and cells. Four
 * exception types from loading or rendering become a failed result instead of escaping.
 */
using System.Data;
using System.Net.Mail;
using System.Text.Json;
using System.Xml.Linq;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed class ReportAcceptanceEvaluator(DesignerDataLoader loader)
{
    /// <summary>
    /// Used to parse the PDF-side totals and to format the expected total in error messages.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// SpreadsheetML namespace for the c (cell), is (inline string) and v (value) elements read
    /// below.
    /// </summary>
    private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public async Task<AcceptanceCaseResult> CheckAsync(
        Guid connectionId,
        ReportDefinition report,
        IReadOnlyDictionary<string, PublishedQuery> queries,
        ReportAcceptanceCase item,
        AcceptanceFingerprint? reference,
        CancellationToken cancellation)
    {
        try
        {
            // The same loaded data feeds both renderers, so the PDF and Excel checks describe one
            // data set built from the case's parameters and output profile.
            var data = await loader.ReadAsync(
                new DesignerDocumentRequest(report, connectionId, Parameters: item.Parameters, OutputProfileId: item.OutputProfileId),
                cancellation,
                queries);
            var pdf = await ReportPdfRenderer.RenderAsync(report, cancellation, data, item.OutputProfileId);
            var excel = ReportExcel.RenderSnapshot(report, data, item.OutputProfileId, cancellation);
            var (errors, observed) = Verify(item, data.RowCount, pdf, excel, report);
            var fingerprint = Fingerprint(pdf, excel);
            // Pages are compared by position up to the longer list, and changed indexes become
            // 1-based page numbers; with 3 reference pages and 4 new ones, page 4 is reported
            // because one side has no entry there.
            var changedPages = reference is null
                ? []
                : Enumerable.Range(0, Math.Max(reference.Pages.Length, fingerprint.Pages.Length))
                    .Where(index => reference.Pages.ElementAtOrDefault(index) != fingerprint.Pages.ElementAtOrDefault(index))
                    .Select(index => index + 1)
                    .ToArray();
            // A workbook part present on only one side counts as changed, because its missing hash
            // differs from the other side's hash.
            var changedExcel = reference is null
                ? []
                : reference.Excel.Keys.Union(fingerprint.Excel.Keys)
                    .Where(part => reference.Excel.GetValueOrDefault(part) != fingerprint.Excel.GetValueOrDefault(part))
                    .ToArray();
            // Cell comparison runs only when at least one part hash differs and both fingerprints
            // carry sheet maps.
            var changedCells = changedExcel.Length == 0 || reference?.WorkSheets is null || fingerprint.WorkSheets is null
                ? []
                : CompareCells(reference.WorkSheets, fingerprint.WorkSheets);
            // Only the first 100 cell changes are kept, but the full count is passed as well; the
            // last argument is false here and true in Failure.
            return new AcceptanceCaseResult(item.Id, item.Name, errors, changedPages, changedExcel,
                reference is not null, fingerprint, changedCells.Take(100).ToArray(), changedCells.Count, observed, false);
        }
        catch (Microsoft.Data.SqlClient.SqlException)
        {
            return Failure("SQL Server bağlantısı veya sorgu çalıştırma başarısız.");
        }
        catch (Microsoft.Playwright.PlaywrightException)
        {
            return Failure("PDF motoru çıktı üretemedi.");
        }
        catch (InvalidDataException exception)
        {
            return Failure(exception.Message);
        }
        catch (QueryDesignException exception)
        {
            return Failure(exception.Message);
        }

        // A failed case has the message as its only error and no fingerprint or observation, so
        // later runs have nothing to compare against.
        AcceptanceCaseResult Failure(string message) =>
            new(item.Id, item.Name, [message], [], [], reference is not null, null, null, null, null, true);
    }

    internal static (string[] Errors, AcceptanceObservation Observed) Verify(
        ReportAcceptanceCase item,
        int rows,
        ReportPdfResult pdf,
        ReportExcelSnapshot excel,
        ReportDefinition report)
    {
        var errors = new List<string>();
        Count("Veri satırı", item.Rows, rows);
        Count("PDF sayfası", item.Pages, pdf.Prepared.Pages.Length);
        // A valid PDF must start with the "%PDF-" header bytes.
        if (!pdf.Pdf.AsSpan().StartsWith("%PDF-"u8)) errors.Add("PDF dosyası üretilmedi.");
        var svgPages = pdf.SvgPages.Select(XElement.Parse).ToArray();
        // Takes elements marked as report text lines, plus text elements whose parent carries no
        // such mark, so a marked line is not also counted through its text children.
        var text = svgPages.SelectMany(page => page.Descendants()
            .Where(node => node.Attribute("data-report-text-line") is not null || (node.Name.LocalName == "text" && node.Parent?.Attribute("data-report-text-line") is null))
            .Select(node => node.Value)).ToArray();
        // Each expected term must occur as an ordinal substring of at least one collected text.
        foreach (var term in item.PdfText ?? []) if (!text.Any(value => value.Contains(term, StringComparison.Ordinal))) errors.Add($"PDF metni eksik: {term}.");
        // Summary band ids come from the main page, the additional pages and the subreport pages.
        var summaryBands = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .SelectMany(page => page.Bands).Where(band => band.Kind == ReportBandKind.ReportSummary).Select(band => band.Id).ToHashSet(StringComparer.Ordinal);
        // Candidate total texts are the joined lines of objects in summary bands, plus, for each
        // matrix, as many trailing cells of its last row as it has total columns.
        var normalizedSummaryText = pdf.Prepared.Pages.SelectMany(page => page.Objects)
            .Where(obj => obj.BandId != null && summaryBands.Contains(obj.BandId) && obj.Text != null)
            .Select(obj => string.Concat(obj.Text!.Lines.Select(line => line.Text)))
            .Concat(pdf.Prepared.Matrices.SelectMany(matrix => matrix.View.Rows.Last().Cells
                .TakeLast(matrix.View.Columns.Count(column => column.Total)).Select(cell => cell.Text)))
            .ToArray();
        // Total returns the expected value whenever any candidate matches it, so the total can
        // appear anywhere among the candidates.
        var pdfTotal = Total(normalizedSummaryText, Turkish, item.GrandTotal);
        if (pdfTotal != item.GrandTotal)
            errors.Add($"PDF genel toplamı beklenen {item.GrandTotal.ToString("N2", Turkish)} değerini içermiyor.");

        // Each row of every sheet becomes an array of its cell elements.
        var workbook = excel.Sheets
            .SelectMany(sheet => sheet.Rows.Elements())
            .Select(row => row.Elements(Spreadsheet + "c").ToArray())
            .ToArray();
        var workbookTotals = workbook.Where(row => (string?)row.FirstOrDefault()?.Element(Spreadsheet + "is") == "Genel Toplam").ToArray();
        // Only numeric cells (no t attribute or t="n") are read, and their v text is parsed with
        // the invariant culture rather than the Turkish one.
        var excelTotal = Total(workbookTotals.SelectMany(row => row.Where(cell => (string?)cell.Attribute("t") is null or "n")
            .Select(cell => (string?)cell.Element(Spreadsheet + "v"))), System.Globalization.CultureInfo.InvariantCulture, item.GrandTotal);
        if (excelTotal != item.GrandTotal)
            errors.Add($"Excel genel toplamı beklenen {item.GrandTotal.ToString("N2", Turkish)} sayısal değerini içermiyor.");
        // Subtotal counts are checked only when the case gives an expected number.
        Subtotals("Sipariş Ara Toplamı", item.OrderSubtotals);
        Subtotals("Cari Ara Toplamı", item.CustomerSubtotals);
        return (errors.ToArray(), new AcceptanceObservation(rows, pdf.Prepared.Pages.Length, item.GrandTotal, pdfTotal, excelTotal));

        void Count(string label, int expected, int actual)
        {
            if (expected != actual) errors.Add($"{label} sayısı: beklenen {expected}, bulunan {actual}.");
        }

        // The PDF count needs an exact text match with the heading; the Excel count matches the
        // inline string of a row's first cell.
        void Subtotals(string heading, int? expected)
        {
            if (expected is null) return;
            Count($"PDF {heading}", expected.Value, text.Count(value => value == heading));
            Count($"Excel {heading}", expected.Value,
                workbook.Count(row => (string?)row.FirstOrDefault()?.Element(Spreadsheet + "is") == heading));
        }
    }

    /// <summary>
    /// Parses each text as a currency-style number without parentheses and rounds it to 2 places
    /// away from zero, e.g. "1.234,565" in tr-TR gives 1234.565, then 1234.57. It returns at the
    /// first value equal to expected, otherwise the first value that parsed, or null if none did.
    /// </summary>
    private static decimal? Total(IEnumerable<string?> values, System.Globalization.CultureInfo culture, decimal expected)
    {
        decimal? fallback = null;
        foreach (var text in values)
        {
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Currency & ~System.Globalization.NumberStyles.AllowParentheses, culture, out var value)) continue;
            value = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
            if (value == expected) return value;
            fallback ??= value;
        }
        return fallback;
    }

    /// <summary>
    /// Builds three hash views: the SHA-256 of each workbook entry under xl/, a Revision hash of
    /// each cell's unformatted XML keyed by sheet and cell reference (cells without r are skipped),
    /// and a Revision hash of each page's visual SVG.
    /// </summary>
    internal static AcceptanceFingerprint Fingerprint(ReportPdfResult pdf, ReportExcelSnapshot excel)
    {
        // The workbook bytes are wrapped in a read-only stream, so hashing cannot alter
        // excel.File.
        using var workbook = new System.IO.Compression.ZipArchive(new MemoryStream(excel.File, false));
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in workbook.Entries.Where(entry => entry.FullName.StartsWith("xl/", StringComparison.Ordinal)))
        {
            using var stream = entry.Open();
            parts.Add(entry.FullName, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)));
        }
        var sheets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var sheet in excel.Sheets)
            sheets.Add(sheet.Name, sheet.Rows.Descendants(Spreadsheet + "c")
                .Where(cell => cell.Attribute("r") is not null)
                .ToDictionary(cell => cell.Attribute("r")!.Value, cell => ReportTemplateStore.Revision(cell.ToString(SaveOptions.DisableFormatting)), StringComparer.Ordinal));
        return new AcceptanceFingerprint(
            pdf.SvgPages.Select(svg => ReportTemplateStore.Revision(PublicationComparison.VisualPage(svg).ToString(SaveOptions.DisableFormatting))).ToArray(),
            parts,
            sheets);
    }

    /// <summary>
    /// A sheet missing on one side is treated as empty, so every cell of an added or removed sheet
    /// is reported as changed.
    /// </summary>
    private static List<AcceptanceExcelChange> CompareCells(
        IReadOnlyDictionary<string, Dictionary<string, string>> before,
        IReadOnlyDictionary<string, Dictionary<string, string>> after)
    {
        var changes = new List<AcceptanceExcelChange>();
        foreach (var sheet in before.Keys.Union(after.Keys))
        {
            var oldCells = before.GetValueOrDefault(sheet) ?? [];
            var newCells = after.GetValueOrDefault(sheet) ?? [];
            foreach (var reference in oldCells.Keys.Union(newCells.Keys))
                if (oldCells.GetValueOrDefault(reference) != newCells.GetValueOrDefault(reference))
                    changes.Add(new AcceptanceExcelChange(sheet, reference));
        }
        return changes;
    }
}

internal sealed record SaveAcceptanceSchedule(string Frequency, int? Weekday, string Time, bool? Enabled, long Revision);
