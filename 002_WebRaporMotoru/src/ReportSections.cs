/*
 * Checks and orders report pages that are linked through subreport objects in summary bands.
 * Validate walks the links depth-first to reject cycles, missing target pages and outputs above 64
 * sections. PrintOrder lazily yields each allowed top-level page, followed depth-first by the
 * pages its subreports point to. Both methods take child order from References.
 */
namespace WebRaporMotoru;

/// <summary>Alt rapor bağlarına göre ana ve bağlı sayfaların çalışma/basım sırasını çıkarır.</summary>
internal static class ReportSections
{
    public static void Validate(ReportDefinition report, ReportPage[] pages)
    {
        Dictionary<string, ReportPage> children = report.SubreportPages.ToDictionary(page => page.Id, StringComparer.Ordinal);
        HashSet<string> visiting = new(StringComparer.Ordinal);
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (ReportPage page in pages) Count(page);
        // Relies on pages including the main and additional pages, since their totals are read
        // from counts directly.
        if (counts[report.Page.Id] + report.AdditionalPages.Sum(page => counts[page.Id]) > 64)
            throw new InvalidDataException("Bir rapor çıktısında en fazla 64 sayfa bölümü çalıştırılabilir.");

        // Returns the sections a page runs: itself plus each linked child's total, memoized per
        // id. A page with two leaf subreports gives 1 + 1 + 1 = 3.
        int Count(ReportPage page)
        {
            if (counts.TryGetValue(page.Id, out int cached)) return cached;
            if (!visiting.Add(page.Id)) throw new InvalidDataException("Alt rapor bağlantıları döngü oluşturamaz.");
            int count = 1;
            foreach (ReportSubreportObject item in References(page))
            {
                if (!children.TryGetValue(item.PageId, out ReportPage? child)) throw new InvalidDataException("Alt raporun bağlandığı alt rapor sayfası bulunamadı.");
                // Capping at 65 keeps deep or wide trees from growing without bound while still
                // exceeding the 64 limit.
                count = Math.Min(65, count + Count(child));
            }
            visiting.Remove(page.Id);
            counts.Add(page.Id, count);
            return count;
        }
    }

    public static IEnumerable<ReportPage> PrintOrder(ReportDefinition report, ReportDataContext? data, ReportOutputProfile? output, bool honorBandVisibility = false)
    {
        Dictionary<string, ReportPage> children = report.SubreportPages.ToDictionary(page => page.Id, StringComparer.Ordinal);
        HashSet<string>? omitted = output?.ExcludedPageIds.ToHashSet(StringComparer.Ordinal);
        return report.AdditionalPages.Prepend(report.Page).Where(page => output?.OnlyPageIds is not string[] allowed || allowed.Contains(page.Id, StringComparer.Ordinal))
            .SelectMany(Expand);
        IEnumerable<ReportPage> Expand(ReportPage page)
        {
            // An excluded page drops together with its whole subreport subtree.
            if (omitted?.Contains(page.Id) == true) yield break;
            if (data is not null)
            {
                if (page.SkipWhenEmptySourceId is string sourceId && data.Rows(sourceId).Count == 0) yield break;
                if (!data.PageVisible(page)) yield break;
            }
            yield return page;
            // With honorBandVisibility off, hidden summary bands still contribute their
            // subreports.
            foreach (ReportSubreportObject item in References(page, honorBandVisibility ? data : null))
                foreach (ReportPage child in Expand(children[item.PageId])) yield return child;
        }
    }

    /// <summary>
    /// Only summary-band subreports count, ordered top to bottom, then left to right, then by
    /// z-order.
    /// </summary>
    static IEnumerable<ReportSubreportObject> References(ReportPage page, ReportDataContext? data = null) => page.Bands
        .Where(band => band.Kind == ReportBandKind.ReportSummary && (data is null || data.BandVisible(band)))
        .SelectMany(band => band.Objects).OfType<ReportSubreportObject>().OrderBy(item => item.Y).ThenBy(item => item.X).ThenBy(item => item.ZOrder);
}
