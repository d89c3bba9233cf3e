/*
 * Runs an acceptance scenario along a chain of published reports and compares each report's output
 * signatures with the suite's stored references. Starting at the root member, each step loads data
 * with the current parameters, renders PDF, Excel and Word, and fingerprints them. It records the
 * differences from the reference for that report code. The step then follows a link out of the
 * rendered report to choose the next member and build its parameters from the scenario's selector
 * id. SQL, layout-engine and data failures become an error prefixed with the current member's
 * title, and the run still returns the pins and the steps finished so far.
 */
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using System.Collections.Concurrent;
using Microsoft.Playwright;
using Microsoft.Data.SqlClient;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

// Zincirin bütün raporlarını çalıştırır, çıktı imzalarını referansa karşılaştırır.
internal static class ChainAcceptance
{
    /// <summary>
    /// Pins a member by its revision hashes of the template XML and the query snapshot, so a run
    /// can be tied to the exact published content it checked.
    /// </summary>
    internal static ChainAcceptancePin Pin(ChainPublication report) => new(
        report.ReportId, report.Code, report.Version.Value,
        ReportTemplateStore.Revision(report.Xml),
        ReportTemplateStore.Revision(report.Snapshot));

    internal static async Task<ChainAcceptanceRun> RunAsync(
        Guid connectionId, Guid root, Guid? batchId, ChainAcceptanceSuite suite,
        ChainPublication[] members, DesignerDataLoader loader, string actor,
        TimeProvider clock, CancellationToken cancellation)
    {
        var pins = members.Select(Pin).ToArray();
        var steps = new List<ChainAcceptanceStep>();
        var scenario = suite.Scenario;
        Dictionary<string, JsonElement> parameters = scenario.Parameters;
        // Single sits outside the try, so a root that is missing or appears twice throws to the
        // caller instead of becoming a run error.
        var member = members.Single(item => item.ReportId == root);
        // Keyed by report code with ordinal comparison; reaching a code a second time throws,
        // which stops link loops.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // There are two selectors, so a chain covers at most three reports. Index 0 picks the
        // customer through the subtotal link and index 1 picks the invoice through the invoice row
        // link.
        int[] selectors = [scenario.CustomerId, scenario.InvoiceId];
        string? error = null;
        try
        {
            // The bound is inclusive. The last pass, index 2, renders the final report and breaks
            // before any link lookup.
            for (var index = 0; index <= selectors.Length; index++)
            {
            cancellation.ThrowIfCancellationRequested();
            if (!visited.Add(member.Code))
                throw new InvalidDataException("Kabul zinciri aynı rapora geri dönüyor.");
            var report = member.Definition;
            // İlk raporun seçimleri senaryodan gelir; devamı bağlantıdan üretilen
            // parametrelerle normalize edilir.
            var request = new DesignerDocumentRequest(report, connectionId, null, parameters, null, "");
            var normalized = loader.ResolveParameters(report, request);
            // Data is read with the query snapshot stored at publication rather than the live
            // definition's queries.
            var queries = JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(member.Snapshot, JsonSerializerOptions.Web);
            // The request is reused with its parameters replaced by the normalized values.
            var data = await loader.ReadAsync(request with { Parameters = normalized }, cancellation, queries);
            if (data.RowCount == 0)
                throw new InvalidDataException("Rapor seçilen parametrelerle veri döndürmedi.");
            if (report.Excel is null || !ReportWord.Supports(report, null!))
                throw new InvalidDataException("Zincir kabulü için PDF, Excel ve Word çıktıları gerekli.");
            var pdf = await ReportPdfRenderer.RenderAsync(report, cancellation, data);
            var excel = ReportExcel.RenderSnapshot(report, data, null, cancellation);
            byte[] wordBytes = await ReportWord.RenderAsync(report, data, cancellation);
            AcceptanceFingerprint fingerprint = ReportAcceptanceEvaluator.Fingerprint(pdf, excel);
            // Each Word part's XML blocks are serialized without formatting, joined with newlines
            // and hashed, giving one revision per part name.
            var word = PublicationComparison.WordParts(wordBytes).ToDictionary(
                part => part.Key,
                part => ReportTemplateStore.Revision(string.Join("\n", part.Value.Select(block => block.ToString(SaveOptions.DisableFormatting)))),
                StringComparer.Ordinal);
            var actual = new ChainReference(member.Version!.Value, member.Draft, fingerprint.Pages,
                ReportTemplateStore.Revision(pdf.FontCss), fingerprint.Excel, word);
            var baseline = suite.References.GetValueOrDefault(member.Code);
            // Pages are compared by index over the longer of the two page lists, and the results
            // are 1-based. For example, a 3-page baseline against a 4-page render flags page 4,
            // because the missing baseline page compares as the default value. A font revision
            // change flags every page.
            var changedPages = baseline is null
                ? []
                : Enumerable.Range(0, Math.Max(baseline.Pdf.Length, actual.Pdf.Length))
                    .Where(page => baseline.Font != actual.Font || baseline.Pdf.ElementAtOrDefault(page) != actual.Pdf.ElementAtOrDefault(page))
                    .Select(page => page + 1).ToArray();
            steps.Add(new ChainAcceptanceStep(member.Code, report.Title, data.RowCount, pdf.SvgPages.Length,
                baseline is not null, changedPages, Changes(baseline?.Excel, actual.Excel),
                Changes(baseline?.Word, actual.Word), actual));
            if (index == selectors.Length)
                break;
            var invoice = selectors[index];
            // The first hop uses the first item of the subtotal result; later hops need a row of
            // the invoice link that carries the selector id.
            ReportLinkResult? link = index == 0
                ? PublishedReportRendering.Subtotals(report, data, pdf.Prepared, normalized, null).Item1
                : InvoiceLink(member.Code, report, data, pdf.Prepared, invoice);
            ChainPublication? next = link is null ? null : members.SingleOrDefault(item => item.Code == link.TargetCode);
            if (next is null)
                throw new InvalidDataException("Sonraki rapora açılan geçerli bir bağlantı bulunamadı.");
            // Rejects the hop if the target report's parameters no longer match the names and
            // types the link was captured with.
            if (!ReportLinks.Matches(next.Definition, link!.TargetParameter, link.ParameterNames, link.ParameterTypes))
                throw new InvalidDataException("Hedef raporun bağlantı parametreleri değişti.");
            // The next report's parameters start fresh, holding only the link target parameter set
            // to the selector id.
            parameters = new Dictionary<string, JsonElement>
            {
                [link.TargetParameter] = JsonSerializer.SerializeToElement(invoice),
            };
            // Carries the normalized Subeler value forward only when the next report declares it
            // as an integer-list input.
            if (next.Inputs.Any(input => input.Name is "Subeler" && input.Type is "integer-list") && normalized.TryGetValue("Subeler", out var subeler))
                parameters.Add("Subeler", subeler);
            var applied = ReportLinks.Apply(
                link,
                new PrintReportRequest(null, parameters, null, null, null));
            // A null result, or one without parameters, means the selected id was not among the
            // link's results.
            if (applied?.Parameters is not { } resolved)
                throw new InvalidDataException($"'{invoice}' seçimi raporun bağlantı sonuçlarında bulunamadı.");
            parameters = resolved;
            member = next;
            }
            // The walk must touch every member. For example, a four-member chain reaches at most
            // three codes and fails here.
            if (visited.Count != members.Length)
                throw new InvalidDataException("Seçilen geçişler etkin zincirin bütün raporlarını kapsamıyor.");
        }
        catch (SqlException) { error = member.Title + " · SQL Server sorgusu çalıştırılamadı."; }
        catch (PlaywrightException) { error = member.Title + " · Belge yerleşim motoru çıktı üretemedi."; }
        catch (InvalidDataException problem) { error = member.Title + " · " + problem.Message; }
        catch (QueryDesignException problem) { error = member.Title + " · " + problem.Message; }
        // A failed run also records the code of the member being processed when the exception
        // occurred.
        if (error is not null)
            return new(Guid.NewGuid(), batchId, actor, clock.GetUtcNow(), pins, steps.ToArray(), error, member.Code);
        return new(Guid.NewGuid(), batchId, actor, clock.GetUtcNow(), pins, steps.ToArray(), null);
    }

    /// <summary>
    /// Returns the captured invoice link only if some prepared object on some page maps through the
    /// row link to the requested invoice id. Otherwise it returns null, which the caller turns into
    /// an error.
    /// </summary>
    private static ReportLinkResult? InvoiceLink(string code, ReportDefinition report, ReportDataContext data, PreparedReport prepared, int invoice)
    {
        if (report.InvoiceLink is not { } link)
            return null;
        ReportLinkResult key = ReportLinks.Capture(code, report, link, data);
        Func<PreparedObject, int?>? row = PublishedReportRendering.RowLink(report, data, key);
        if (row is null || !prepared.Pages.Any(page => page.Objects.Any(item => row(item) == invoice)))
            return null;
        return key;
    }

    // Referanstan farklı olan Excel/Word parçalarını sıralı olarak döndürür.
    private static string[] Changes(Dictionary<string, string>? reference, Dictionary<string, string> actual) =>
        reference is null ? [] : reference.Keys.Union(actual.Keys)
            .Where(part => reference.GetValueOrDefault(part) != actual.GetValueOrDefault(part))
            .Order(StringComparer.Ordinal).ToArray();
}
