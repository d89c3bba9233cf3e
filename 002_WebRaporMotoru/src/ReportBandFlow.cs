/*
 * Flattens a page's bands into an ordered list of measured band occurrences for later layout.
 * Title and page-header bands come first, then every detail band whose source is not the detail
 * side of a relation, then report-summary bands. Each detail goes through WriteDetailDataAsync,
 * which writes group scopes, headers, rows and footers, and recurses into related child sources
 * once per master row. When the measurer exposes a dynamic table, its row-visibility flags filter
 * the rows and synthesized subtotal, empty and total footers are added. All writers append to the
 * shared flow list, so the list order is the output order.
 */
namespace WebRaporMotoru;

internal static class ReportBandFlow
{
    public static async Task<List<BandOccurrence>> CreateAsync(ReportDefinition report, ReportPage page, ReportDataContext data, ReportBandMeasurer measurer)
    {
        var bands = page.Bands;
        var flow = new List<BandOccurrence>();
        var details = page.Bands.Where(band => band.Kind == ReportBandKind.Data).ToArray();
        var detailSources = details.Select(band => band.DataSourceId).ToHashSet(StringComparer.Ordinal);
        // Only relations whose master and detail sources both feed a Data band on this page are
        // followed.
        var relations = report.Relations.Where(relation =>
            detailSources.Contains(relation.MasterSourceId) && detailSources.Contains(relation.DetailSourceId)).ToArray();
        // Maps a master source to the Data bands fed by its detail sources; for a relation A to B,
        // bands on B become children written under each row of A.
        var children = relations.GroupBy(relation => relation.MasterSourceId).ToDictionary(group => group.Key,
            group => details.Where(band =>
                group.Any(relation => relation.DetailSourceId == band.DataSourceId)).ToArray(), StringComparer.Ordinal);
        // Sources on the detail side of a relation are skipped at top level and are only printed
        // nested under their master rows.
        var linked = relations.Select(relation => relation.DetailSourceId).ToHashSet(StringComparer.Ordinal);
        // Caches the table header per detail band id, including a null result, so TableHeaderAsync
        // runs at most once per band even though nested details are written once per master row.
        var tableHeaders = new Dictionary<string, MeasuredBand>();
        // Keyed by data source, so two NoData bands on one source make ToDictionary throw.
        var emptyBands = page.Bands.Where(band => band.Kind == ReportBandKind.NoData)
            .ToDictionary(band => band.DataSourceId, StringComparer.Ordinal);

        // Returns true only when a visible NoData band exists for the source; callers use that to
        // skip the rest of their output.
        async Task<bool> WriteNoDataAsync(string source, MeasuredBand[] masters)
        {
            if (!emptyBands.TryGetValue(source, out var band) ||
                !data.BandVisible(band)) return false;
            flow.Add(new(await measurer.MeasureAsync(band), [], null, masters, null));
            return true;
        }

        // Writes bands whose ParentBandId is the given band, evaluated against the parent's row.
        async Task WriteChildrenAsync(ReportBand parent, int? row, ReportGroupScope[] chain,
            MeasuredBand[] masters, MeasuredBand[] headers)
        {
            foreach (var child in bands.Where(band => band.ParentBandId == parent.Id))
                if (data.BandVisible(child, row, null))
                    flow.Add(new(await measurer.MeasureAsync(child, row, null), chain, null, masters, headers));
        }

        var dynamic = measurer.DynamicTable;
        foreach (var band in page.Bands.Where(band => band.Kind is ReportBandKind.ReportTitle
                     or ReportBandKind.PageHeader))
            if (data.BandVisible(band))
            {
                flow.Add(new(await measurer.MeasureAsync(band), [], null, null, null));
                await WriteChildrenAsync(band, null, [], [], []);
            }
        // A dynamic table with no visible rows prints its NoData band, or failing that its table
        // header and a synthesized "_empty" footer.
        if (dynamic != null && dynamic.VisibleCount == 0)
        {
            if (!await WriteNoDataAsync(dynamic.Band.DataSourceId, []))
            {
                var header = await measurer.TableHeaderAsync(dynamic.Band);
                if (header != null) flow.Add(new(header, [], null, null, null));
                flow.Add(new(await measurer.DynamicSummaryAsync(new()
                {
                    Id = dynamic.Band.Id + "_empty",
                    Kind = ReportBandKind.DataFooter
                }, null, true), [], null, null, null));
            }
        }
        else foreach (var detail in details.Where(band => !linked.Contains(band.DataSourceId)))
                await WriteDetailDataAsync(detail, 0, data.Rows(detail.DataSourceId).Count, []);
        // Writes rows start to start+count-1 of the detail's source; a zero count with no NoData
        // band still falls through so headers and the grid footer are written.
        async Task WriteDetailDataAsync(
            ReportBand detail, int start, int count, MeasuredBand[] masters)
        {
            var source = detail.DataSourceId;
            if (count == 0 && await WriteNoDataAsync(source, masters)) return;
            // Counts printed rows across all group scopes of this call; a nonzero count that ends
            // at zero triggers the NoData band.
            var printedCount = 0;
            var groups = data.Groups(source, start, count);
            async Task<MeasuredBand[]> WriteScopeAsync(ReportGroupScope scope,
                ReportGroupScope[] parents)
            {
                // In dynamic mode a scope with no visible rows is dropped whole, headers and
                // footers included.
                if (dynamic != null && !dynamic.HasRows(scope.Start, scope.Count))
                    return [];
                foreach (var header in bands.Where(band => band.Kind == ReportBandKind.GroupHeader &&
                             band.GroupId == scope.Definition.Id && data.BandVisible(band, null, scope)))
                    flow.Add(new(await measurer.MeasureAsync(header, null, scope), parents, scope, masters, null));
                var chain = parents.Append(scope).ToArray();
                var repeatHeaders = Array.Empty<MeasuredBand>();
                // With several child scopes the repeat headers of the last one are kept for this
                // scope's footers.
                if (scope.Children.Length > 0)
                    foreach (var child in scope.Children) repeatHeaders = await WriteScopeAsync(child, chain);
                else repeatHeaders = await WriteRowsAsync(scope.Start, scope.Count, chain);
                var footers = bands.Where(band => band.Kind == ReportBandKind.GroupFooter &&
                    band.GroupId == scope.Definition.Id).ToArray();
                // Dynamic tables get a synthesized subtotal footer for groups that define none.
                if (dynamic != null && footers.Length == 0)
                    footers = [new()
                    {
                        Id = scope.Definition.Id + "_subtotal",
                        Kind = ReportBandKind.GroupFooter,
                        GroupId = scope.Definition.Id
                    }];
                foreach (var footer in footers)
                    if (data.BandVisible(footer, null, scope))
                        flow.Add(new(dynamic == null
                            ? await measurer.MeasureAsync(footer, null, scope)
                            : await measurer.DynamicSummaryAsync(footer, scope, false), chain, scope,
                            masters, repeatHeaders));
                return repeatHeaders;
            }
            async Task<MeasuredBand[]> WriteRowsAsync(int start, int count, ReportGroupScope[] chain)
            {
                // Null means every row prints, which holds only without a dynamic table and
                // without a visibility rule; otherwise the dynamic Visible flag, indexed by row,
                // takes precedence over the band rule.
                var visible = dynamic == null && !data.HasVisibilityRule(detail)
                    ? null
                    : Enumerable.Range(start, count).Where(row =>
                        dynamic?.Visible[row] ?? data.BandVisible(detail, row)).ToHashSet();
                var headerRows = new List<MeasuredBand>();
                // Headers are skipped only when a filter leaves no visible row; a null set counts
                // as non-empty.
                if (visible?.Count != 0)
                {
                    foreach (var header in bands.Where(band => band.Kind == ReportBandKind.DataHeader &&
                                 band.DataSourceId == source))
                        if (data.BandVisible(header, start, null))
                            headerRows.Add(await measurer.MeasureAsync(header, start, null));
                    if (!tableHeaders.TryGetValue(detail.Id, out var tableHeader))
                        tableHeaders.Add(detail.Id, tableHeader = await measurer.TableHeaderAsync(detail));
                    if (tableHeader != null) headerRows.Add(tableHeader);
                    foreach (var header in headerRows)
                        flow.Add(new(header, chain, null, masters, null));
                }
                // Headers flagged RepeatOnEveryPage travel with each row so layout can repeat them
                // after a page break.
                var repeatHeaders = headerRows.Where(header => header.Definition.RepeatOnEveryPage).ToArray();
                // One tracker per call, so hidden repeated text carries over from row to row and
                // across the child bands of this range.
                var duplicates = detail.Objects.OfType<ReportTextObject>().Any(text => text.HideRepeated)
                    ? new ReportDuplicateText() : null;
                var alternateIndex = 0;
                for (var row = start; row < start + count; ++row)
                {
                    MeasuredBand? measured = null;
                    if (visible == null || visible.Contains(row))
                    {
                        measured = await measurer.MeasureAsync(detail, row);
                        printedCount++;
                        if (duplicates != null) measured = duplicates.Apply(measured);
                        // The counter advances only on printed rows, so with rows 0 to 3 and row 1
                        // hidden, rows 0, 2 and 3 get indices 0, 1 and 2 and row 2 takes the
                        // alternate fill.
                        if (alternateIndex++ % 2 != 0 && detail.AlternateFill is { } alternate)
                            measured = measured with { Fill = alternate };
                        flow.Add(new(measured, chain, null, masters, repeatHeaders));
                        await WriteChildrenAsync(detail, row, chain, masters, repeatHeaders);
                    }
                    // Related child sources are checked for every row in the range, hidden or not;
                    // the NoData band for an empty child is written only under a printed master
                    // row.
                    if (children.TryGetValue(source, out var childBands))
                    {
                        // A master row that repeats on every page is appended to the masters chain
                        // handed to its children.
                        var childMasters = detail.RepeatOnEveryPage && measured != null
                            ? [.. masters, measured] : masters;
                        foreach (var child in childBands)
                        {
                            var (_, first, rows) = data.RelatedRows(child.DataSourceId, row);
                            if (rows > 0) await WriteDetailDataAsync(child, first, rows, childMasters);
                            else if (measured != null)
                                await WriteNoDataAsync(child.DataSourceId, childMasters);
                        }
                    }
                }
                return repeatHeaders;
            }
            // Group scopes are used only when the report defines a group on this source; otherwise
            // the rows print flat.
            var hasPrintableGroups = report.Groups.Any(group => group.DataSourceId == source);
            if (hasPrintableGroups)
                foreach (var scope in groups) await WriteScopeAsync(scope, []);
            else await WriteRowsAsync(start, count, []);
            // When every row in a nonempty range was filtered out, the NoData band replaces the
            // footers.
            if (count > 0 && printedCount == 0 && await WriteNoDataAsync(source, masters)) return;
            var footer = await measurer.GridFooterAsync(detail);
            if (footer != null)
                flow.Add(new(footer, [], null, null, null));
            // Data footers print only for a nonempty range, while the grid footer above does not
            // depend on the count.
            if (count > 0) foreach (var band in bands.Where(band =>
                             band.Kind == ReportBandKind.DataFooter && band.DataSourceId == source))
                             if (data.BandVisible(band))
                                 flow.Add(new(await measurer.MeasureAsync(band), [], null, null, null));
        }
        // Summary bands made up only of subreport objects are skipped; a band with no objects is
        // kept.
        foreach (var band in page.Bands.Where(band => band.Kind == ReportBandKind.ReportSummary &&
                     (band.Objects.Length == 0 || band.Objects.Any(item => item is not ReportSubreportObject))))
            if (data.BandVisible(band))
                flow.Add(new(await measurer.MeasureAsync(band), [], null, null, null));
        // The dynamic table's grand total is added only when at least one of its rows is visible.
        if (dynamic?.VisibleCount > 0) flow.Add(new(await measurer.DynamicSummaryAsync(new()
        {
            Id = dynamic.Band.Id + "_total",
            Kind = ReportBandKind.ReportSummary
        }, null, false), [], null, null, null));
        return flow;
    }
}
