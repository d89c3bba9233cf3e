/*
 * Lays out a whole report into prepared pages. Each section, in print order, takes one of three
 * paths. A dynamic table is paginated with its own measurer and then projected. A visible summary
 * band holding a laid-out matrix goes through the matrix paginator. Everything else becomes a band
 * flow, which is either placed on label sheets or paginated. A second pass over the finished page
 * list then applies print conditions and fills page-number and page-count text, which is only
 * known once every section is laid out.
 */
using Microsoft.Playwright;

namespace WebRaporMotoru;

public static class ReportLayoutEngine
{
    public static async Task<PreparedReport> PrepareAsync(
        ReportDefinition report,
        IPage measurementPage,
        ReportDataContext data,
        CancellationToken cancellation = default,
        string? outputProfileId = null)
    {
        ReportXml.Validate(report);
        var pages = new List<PreparedPage>();
        var matrices = new List<ReportMatrixResult>();
        var output = ReportOutputProfiles.Resolve(report, outputProfileId);
        var sections = ReportSections.PrintOrder(report, data, output, true).ToArray();
        var visibility = report.VisibleTotalsOnly ? data.DetailVisibility(report, sections) : null;
        // Filled at the first matrix and reused after that; unlike the sections, it is built from
        // a print order that ignores the output profile.
        IReadOnlyDictionary<string, bool[]>? matrixVisibility = null;
        var measurer = new ReportBandMeasurer(measurementPage, data, cancellation, visibility, null);
        var nextNumber = 1;
        foreach (var source in sections)
        {
            cancellation.ThrowIfCancellationRequested();
            var section = ReportOutputColumns.Apply(source, report.OutputColumnLayout, output?.ColumnOrder);
            var dynamic = ReportDynamicTable.Create(section, data, cancellation);
            // The dynamic path builds a measurer that is given the dynamic table instead of
            // sharing the one above.
            if (dynamic is not null)
            {
                var dynamicMeasurer = new ReportBandMeasurer(measurementPage, data, cancellation, visibility, dynamic);
                var dynamicFlow = await ReportBandFlow.CreateAsync(report, section, data, dynamicMeasurer);
                var prepared = await new ReportPaginator(
                    section,
                    pages.Count,
                    dynamicMeasurer,
                    data,
                    cancellation).PrepareAsync(dynamicFlow);
                prepared = await new ReportDynamicPagination(dynamic, dynamicMeasurer, cancellation)
                    .ProjectAsync(prepared);
                AddPrepared(prepared, section);
                continue;
            }
            // SingleOrDefault throws if more than one laid-out matrix sits in the visible summary
            // bands.
            var matrix = section.Bands
                .Where(band => band.Kind == ReportBandKind.ReportSummary && data.BandVisible(band, null, null))
                .SelectMany(band => band.Objects).OfType<ReportMatrixObject>()
                .SingleOrDefault(item => item.Layout is not null);
            if (matrix is not null)
            {
                if (report.VisibleTotalsOnly && matrixVisibility is null)
                    matrixVisibility = data.DetailVisibility(report, ReportSections.PrintOrder(report, data, null, true));
                var result = ReportAdvancedMatrix.Create(
                    matrix,
                    data,
                    matrixVisibility?.GetValueOrDefault(matrix.DataSourceId),
                    cancellation);
                matrices.Add(result.Web());
                var prepared = await ReportMatrixPaginator.PrepareAsync(
                    section,
                    matrix,
                    result,
                    measurer,
                    data,
                    cancellation);
                AddPrepared(prepared, section);
                continue;
            }
            var flow = await ReportBandFlow.CreateAsync(report, section, data, measurer);
            var labels = section.Labels;
            PreparedPage[] sectionPages;
            if (labels is not null)
            {
                // pages.Count is passed as the section value, which prefixes the label instance
                // ids.
                sectionPages = ReportLabelLayout.Prepare(section, labels, flow, pages.Count, cancellation).ToArray();
            }
            else
            {
                sectionPages = await new ReportPaginator(
                    section,
                    pages.Count,
                    measurer,
                    data,
                    cancellation).PrepareAsync(flow);
            }

            AddPrepared(sectionPages, section);
            continue;

            // Stamps the section's pages in order. Numbering restarts at PageNumberStart when it
            // is set and otherwise continues. For example, a section starting at 5 with 3 pages is
            // numbered 5, 6, 7, and the next section continues at 8. An empty section returns
            // before it can change the numbering.
            void AddPrepared(IReadOnlyList<PreparedPage> preparedPages, ReportPage resultSection)
            {
                if (preparedPages.Count == 0) return;
                nextNumber = resultSection.PageNumberStart ?? nextNumber;
                for (var index = 0; index < preparedPages.Count; index++)
                {
                    // A heading goes only on a section's first page, and only when the report has
                    // more than one section.
                    pages.Add(preparedPages[index] with
                    {
                        SectionHeading = index == 0 && sections.Length > 1
                            ? resultSection.Name ?? resultSection.Id : null,
                        Watermark = section.Watermark,
                        PrintedNumber = nextNumber++,
                        FirstSectionPage = index == 0,
                        LastSectionPage = index == preparedPages.Count - 1,
                        SectionPageCount = preparedPages.Count
                    });
                }
            }
        }
        // Print conditions use the 0-based physical index, not PrintedNumber, so OddPage keeps the
        // 1st, 3rd and later odd pages whatever numbering the sections set. An object with no
        // rules always stays; an object with rules stays if any one of them holds.
        for (var index = 0; index < pages.Count; index++)
        {
            var physical = pages[index];
            var objects = physical.Objects.Where(item => item.Definition.PrintOn is not { Length: > 0 } rules
                || rules.Any(rule => rule switch
                {
                    ReportPrintCondition.FirstPage => index == 0,
                    ReportPrintCondition.LastPage => index == pages.Count - 1,
                    ReportPrintCondition.RepeatedBand => item.RepeatedBand,
                    ReportPrintCondition.OddPage => index % 2 == 0,
                    ReportPrintCondition.EvenPage => index % 2 != 0,
                    ReportPrintCondition.FirstSectionPage => physical.FirstSectionPage,
                    ReportPrintCondition.LastSectionPage => physical.LastSectionPage,
                    _ => false
                })).ToArray();
            // The stored record holds this same array, so the counter replacements written into
            // objects below show up in the page.
            pages[index] = physical with { Objects = objects };
            for (var box = 0; box < objects.Length; box++)
            {
                var item = objects[box];
                if (item.Definition is not ReportTextObject { Value: { Kind: ReportValueKind.System, SystemValue:
                        ReportSystemValue.PageNumber or ReportSystemValue.PageCount or ReportSystemValue.SectionPageCount } } text)
                    continue;
                // pageNumber is the printed number, but pageCount is the total physical page
                // count.
                var value = data.Resolve(text, null, null, pageNumber: physical.PrintedNumber, pageCount: pages.Count,
                    sectionPageCount: physical.SectionPageCount);
                var layout = await measurer.TextAsync(text, value);
                // Counters are measured only now, so a box too small for the final number fails
                // here, allowing a difference of up to 0.000001.
                if (layout.RequiredHeight > ReportTextOptions.Frame(text).Height + 1e-6m)
                    throw new InvalidDataException("Sayfa sayacı kutuya sığmıyor. Sayı alanının yüksekliğini artırın.");
                // The definition is replaced by one fitted with the measured font scale.
                objects[box] = item with { Text = layout, TextParts = [value],
                    Definition = ReportTextOptions.Fitted(text, layout.FontScale) };
            }
        }
        return new PreparedReport(report.Title, [.. pages], data.Resources(report))
        { Matrices = matrices, Fonts = report.Fonts };
    }
}
