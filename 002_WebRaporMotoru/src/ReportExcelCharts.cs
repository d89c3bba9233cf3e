/*
 * Builds one extra worksheet that repeats a report's charts in an Excel export, together with a
 * shared drawing part and one chart part per chart that has data. Create gathers the charts and,
 * for each one, writes a block of rows: a title row, a header row and one row per category. If the
 * data is usable, it also adds a chart part whose series formulas point back at those cells, plus
 * an anchor in the drawing. ChartDocument turns the chart type into chart-group, series and axis
 * XML, and gauges go to GaugeDocument instead. The row number that Create passes as `first` has to
 * match the layout DataRows writes: header at first - 1, categories from first onward.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

internal static class ReportExcelCharts
{
    /// <summary>
    /// A part to be written into the package: its relative path as built here
    /// (drawings/drawing1.xml or charts/chartN.xml), its content type and its root element.
    /// </summary>
    internal sealed record Part(string Path, string MediaType, XElement Document);
    /// <summary>
    /// Rows is the same sheetData element that sits inside Worksheet, not a copy. When a drawing
    /// exists, it is the first entry of Parts.
    /// </summary>
    internal sealed record ChartSheet(string Name, XElement Worksheet, XElement Rows, Part[] Parts);
    /// <summary>
    /// Excel format code used in chart caches and axes; inside a date format, "mm" means month.
    /// </summary>
    private const string DateFormat = "dd.mm.yyyy";
    /// <summary>
    /// SpreadsheetML namespace for the worksheet and cells. The next ones are for drawing anchors,
    /// DrawingML shapes, fills and text, chart parts, and r:id relationship attributes.
    /// </summary>
    private static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Drawing = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
    private static readonly XNamespace Graphic = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace Chart = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private static readonly XNamespace Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Keeps '.' as the decimal separator in every number written to XML, whatever the current
    /// thread culture is.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns null when the report has no Excel chart at all, or when none of them sits in a
    /// visible title or summary band. sheetNames is only used to avoid a name clash.
    /// </summary>
    internal static ChartSheet? Create(
        ReportDefinition report,
        ReportDataContext data,
        ReportOutputProfile output,
        IEnumerable<string> sheetNames,
        CancellationToken cancellation)
    {
        // A cheap test over the main page, additional pages and subreport pages, ignoring band
        // kind and visibility, so that PrintOrder is not called for reports without Excel charts.
        if (!report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).SelectMany(page => page.Bands)
            .SelectMany(band => band.Objects).OfType<ReportChartObject>().Any(chart => chart.IncludeInExcel))
            return null;
        // Only visible report title and summary bands are used. Charts are ordered top to bottom, then
        // left to right, then by z-order. A chart that appears on several pages is kept once, by
        // Id.
        ReportChartObject[] charts = ReportSections.PrintOrder(report, data, output, true)
            .SelectMany(page => page.Bands.Where(band => band.Kind is ReportBandKind.ReportTitle or ReportBandKind.ReportSummary))
            .Where(band => band.Objects.OfType<ReportChartObject>().Any(chart => chart.IncludeInExcel) && data.BandVisible(band))
            .SelectMany(band => band.Objects.OfType<ReportChartObject>().Where(chart => chart.IncludeInExcel)
                .OrderBy(chart => chart.Y).ThenBy(chart => chart.X).ThenBy(chart => chart.ZOrder))
            .DistinctBy(chart => chart.Id).ToArray();
        // Charts may exist only in other band kinds or in hidden bands, which leaves this array
        // empty.
        if (charts.Length == 0) return null;

        // Names are compared case-insensitively. If "Grafikler" and "grafikler 2" are taken, the
        // loop settles on "Grafikler 3".
        var names = sheetNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = "Grafikler"; var suffix = 2;
        while (names.Contains(name)) name = $"Grafikler {suffix++}";
        var rows = new XElement(Sheet + "sheetData");
        var drawing = new XElement(Drawing + "wsDr");
        var parts = new List<Part>();
        // Column A holds categories, and each series of the widest chart gets one more column.
        // Example: at most 3 series gives width 4 with data in A–D, a narrow spacer in E, and
        // charts anchored from F.
        int width = 1 + charts.Max(ReportChartExport.SeriesCount);
        // One-based row where the next chart block's title goes.
        int next = 1;
        for (int chartIndex = 0; chartIndex < charts.Length; chartIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            var chart = charts[chartIndex];
            var values = data.ChartData(chart, null);
            string title = chart.DisplayTitle;
            rows.Add(Row(next, Text($"A{next}", title, 3)));
            // Leaves next + 1 for the header row that DataRows writes at first - 1.
            int first = next + 2;
            bool available = HasData(chart, values);
            // Prepare is applied only to usable data. Otherwise the raw values are still written
            // so the rows stay visible next to the message.
            var exported = available ? ReportChartExport.Prepare(chart, values) : values;
            rows.Add(DataRows(chart, exported, first));
            if (!available)
            {
                // The message goes just below the last category row; with no categories it takes
                // the first data row. Example: next = 1 with 0 categories gives the header on row
                // 2, the message on row 3 and next = 5.
                int message = first + values.Categories.Length;
                rows.Add(Row(message, Text($"A{message}", "Grafik verisi yok")));
                next = message + 2;
                continue;
            }
            // Counted before the drawing part is inserted at index 0, so chart N lands in
            // charts/chartN.xml and the anchor refers to it as rIdN.
            int number = parts.Count + 1;
            parts.Add(new Part($"charts/chart{number}.xml",
                "application/vnd.openxmlformats-officedocument.drawingml.chart+xml", ChartDocument(chart, name, first, exported)));
            // Drawing coordinates are zero-based. Row next - 1 is therefore the title row, and
            // column width + 1 is the first column after the spacer.
            drawing.Add(Anchor(next - 1, width + 1, number, title));
            // At least 16 rows are kept for the anchored chart. Longer tables take their category
            // count plus 4 (title, header and a two-row gap). Example: 30 categories advance next
            // by 34.
            next += Math.Max(16, values.Categories.Length + 4);
        }
        // The drawing part is added only if at least one chart produced a part; without one, the
        // worksheet also gets no drawing element below.
        if (parts.Count > 0)
            parts.Insert(0, new Part("drawings/drawing1.xml",
                "application/vnd.openxmlformats-officedocument.drawing+xml", drawing));

        // Children follow the SpreadsheetML sequence (sheetPr, sheetViews, cols, sheetData,
        // pageSetup, drawing). fitToHeight counts pages of 48 rows, rounded up: next = 50 means 49
        // used rows, so 2 pages. The drawing is referenced as rId1, so the sheet's relationship to
        // the drawing needs that id.
        var worksheet = new XElement(Sheet + "worksheet",
            new XElement(Sheet + "sheetPr", new XElement(Sheet + "pageSetUpPr", new XAttribute("fitToPage", 1))),
            new XElement(Sheet + "sheetViews", new XElement(Sheet + "sheetView", new XAttribute("workbookViewId", 0),
                new XAttribute("showGridLines", 0))),
            new XElement(Sheet + "cols", Width(1, 30), Enumerable.Range(2, width - 1).Select(column => Width(column, 20)),
                Width(width + 1, 4)),
            rows,
            new XElement(Sheet + "pageSetup", new XAttribute("orientation", "landscape"),
                new XAttribute("fitToWidth", 1), new XAttribute("fitToHeight", ((next - 1) + 48 - 1) / 48)),
            parts.Count == 0 ? null : new XElement(Sheet + "drawing", new XAttribute(Office + "id", "rId1")));
        return new ChartSheet(name, worksheet, rows, parts.ToArray());
    }

    /// <summary>
    /// Requires at least one category and, for the checked types, at least one series. Pie,
    /// doughnut and funnel need a positive first-series value, radar needs three categories,
    /// waterfall a nonzero value and gauge a first value. Other types pass with any categories.
    /// </summary>
    internal static bool HasData(ReportChartObject chart, ReportChartData data) =>
        data.Categories.Length > 0 && chart.ChartType switch
        {
            ReportChartType.Pie or ReportChartType.Doughnut or ReportChartType.Funnel =>
                data.Series[0].Values.Any(value => value > 0),
            ReportChartType.Radar => data.Categories.Length >= 3,
            ReportChartType.Waterfall => data.Series[0].Values.Any(value => value != 0),
            ReportChartType.Gauge => data.Series[0].Values[0].HasValue,
            _ => true,
        };

    /// <summary>
    /// Lazily yields the header row at first - 1, then one row per category starting at first;
    /// series i goes into column i + 1, so the first series lands in B.
    /// </summary>
    internal static IEnumerable<XElement> DataRows(ReportChartObject chart, ReportChartData values, int first)
    {
        // Gauges label column A "Bölge"; other charts use the category column name. Header cells
        // use style 2.
        yield return Row(first - 1, new[] { Text($"A{first - 1}",
                chart.ChartType == ReportChartType.Gauge ? "Bölge" : chart.CategoryColumn, 2) }
            .Concat(values.Series.Select((series, index) => Text(
                $"{Column(index + 1)}{first - 1}", series.Label, 2))).ToArray());
        for (int index = 0; index < values.Categories.Length; index++)
        {
            int line = first + index;
            var category = values.Categories[index];
            // Dates become serial numbers with style 30. Numbers stay numeric only for scatter and
            // bubble, whose x values are read from column A. Everything else is written as text.
            var categoryCell = category.Date.HasValue
                ? Number($"A{line}", DateSerial(category.Date.Value), 30)
                : category.Number.HasValue
                    && chart.ChartType is ReportChartType.Scatter or ReportChartType.Bubble
                    ? Number($"A{line}", category.Number.Value, 0)
                    : Text($"A{line}", category.Label, 0);
            // A null value creates no cell, so it stays empty and is drawn as a gap. Each value's
            // style comes from its axis number format and aggregation.
            yield return Row(line, new[] { categoryCell }.Concat(values.Series.Select((series, position) =>
                (series, position)).Where(item => item.series.Values[index].HasValue).Select(item =>
                Number($"{Column(item.position + 1)}{line}", item.series.Values[index]!.Value,
                    ReportExcel.ChartValueCellStyle(ReportChartAppearance.NumberFormat(chart,
                    item.series.Axis), item.series.Aggregation)))).ToArray());
        }
    }

    /// <summary>
    /// Returns the chartSpace root. sheet is the quoted name used in every formula, and first is
    /// the first category row written by DataRows.
    /// </summary>
    internal static XElement ChartDocument(ReportChartObject chart, string sheet, int first, ReportChartData data)
    {
        if (chart.ChartType == ReportChartType.Gauge)
            return GaugeDocument(chart, sheet, first, data);
        bool dates = chart.Axis == ReportChartAxis.Date;
        bool pie = ReportChartAppearance.Circular(chart);
        bool doughnut = chart.ChartType == ReportChartType.Doughnut, funnel = chart.ChartType == ReportChartType.Funnel;
        bool waterfall = chart.ChartType == ReportChartType.Waterfall, histogram = chart.ChartType == ReportChartType.Histogram;
        bool radar = chart.ChartType == ReportChartType.Radar, candle = chart.ChartType == ReportChartType.Candlestick;
        bool bubble = chart.ChartType == ReportChartType.Bubble, gantt = chart.ChartType == ReportChartType.Gantt;
        bool bar = chart.ChartType is ReportChartType.Bar or ReportChartType.Funnel or ReportChartType.Gantt,
            scatter = chart.ChartType is ReportChartType.Scatter or ReportChartType.Bubble,
            line = chart.ChartType == ReportChartType.Line;
        // Funnel, waterfall and Gantt bars are always drawn with stacked grouping, even when
        // stacking is off; percentStacked only applies when stacking is active.
        bool percent = ReportChartStack.Active(chart) && chart.Grouping == ReportChartGrouping.PercentStacked,
            stacked = ReportChartStack.Active(chart) || funnel || waterfall || gantt;
        string? grouping = percent ? "percentStacked" : stacked ? "stacked" : null;
        bool secondary = data.Series.Any(series => series.Axis == ReportChartValueAxis.Secondary),
            combined = data.Series.Any(series => series.Form != ReportChartSeriesForm.Automatic);
        // The primary scale is computed only when something needs it. Without it, no min/max is
        // written and Excel picks the range itself. Gantt always uses its own range.
        var primary = secondary || chart.PrimaryAxisMin is not null || chart.PrimaryAxisMax is not null
            || chart.PrimaryLogarithmic || combined ? ReportChartScale.For(chart, data, ReportChartValueAxis.Primary) : null;
        (decimal Min, decimal Max)? primaryRange = gantt ? ReportGantt.OfficeRange(data.Gantt)
            : primary is null ? null : (primary.Min, primary.Max);
        var scale = secondary ? ReportChartScale.For(chart, data, ReportChartValueAxis.Secondary) : null;
        bool percentLabels = pie && chart.LabelContent == ReportChartLabelContent.Percent;
        // order is only used when series are not combined: every SeriesElement call takes the next
        // number, so idx follows build order rather than source index.
        int visibleSeries = data.Series.Count(series => !series.Hidden), order = 0;
        var indexed = data.Series.Select((series, index) => (series, index)).ToArray();
        // Last category row; the caller only reaches here with data available, so there is at
        // least one category.
        int last = first + data.Categories.Length - 1;
        // Roughly six labels across the date span: (span + 5) / 6 is span / 6 rounded up. Example:
        // first and last dates 31 days apart gives a step of 6 days, and a single day gives 1.
        int labelStep = dates ? Math.Max(1, (data.Categories[^1].Date!.Value.DayNumber - data.Categories[0].Date!.Value.DayNumber + 5) / 6) : 0;

        // Builds the chart-group elements for one value axis, tying them to category axis id x and
        // value axis id y.
        XElement[] AxisSeries(ReportChartValueAxis axis, int x, int y)
        {
            // Secondary-axis series are always drawn as lines, whatever the chart type.
            bool drawLine = line || axis == ReportChartValueAxis.Secondary;
            bool area = chart.ChartType == ReportChartType.Area && axis == ReportChartValueAxis.Primary;
            // For bubble charts only series 0 becomes a series; series 1 is read as the bubble
            // sizes.
            var selected = indexed.Where(item => item.series.Axis == axis && (!bubble || item.index == 0)).ToArray();
            // With any explicit series form, each form becomes its own group (area, line or
            // clustered columns). This skips the type-specific groups and the trend overlay below.
            if (combined)
                return selected.GroupBy(item => ReportChartAppearance.SeriesForm(chart, item.series)).OrderBy(group => group.Key)
                    .Select(group =>
                    {
                        var series = group.Select(item => SeriesElement(item.series, item.index,
                            group.Key == ReportChartSeriesForm.Line, group.Key == ReportChartSeriesForm.Area));
                        var element = group.Key switch
                        {
                            ReportChartSeriesForm.Area => new XElement(Chart + "areaChart",
                                Value("grouping", "standard"), series),
                            ReportChartSeriesForm.Line => new XElement(Chart + "lineChart",
                                Value("grouping", "standard"), series),
                            _ => new XElement(Chart + "barChart", Value("barDir", "col"),
                                Value("grouping", "clustered"), series, Value("overlap", 0)),
                        };
                        element.Add(Value("axId", x), Value("axId", y));
                        return element;
                    }).ToArray();
            // Average series are split off into an extra line group on the same axes, unless the
            // main group already draws lines.
            var trendSeries = drawLine ? [] : selected.Where(item => item.series.AverageOf is not null).ToArray();
            // This local `first` is an array of series elements. SeriesElement still uses
            // ChartDocument's `first` row number.
            var first = selected.Where(item => drawLine || item.series.AverageOf is null).Select(item =>
                SeriesElement(item.series, item.index, drawLine, area)).ToArray();
            // Exactly one group is chosen. Doughnut is tested before pie, so a doughnut keeps its
            // hole settings even when pie is set. Candle colours have their first character
            // dropped before going into srgbClr.
            var common = candle
                ? new XElement(Chart + "stockChart", first,
                    new XElement(Chart + "hiLowLines", new XElement(Chart + "spPr",
                        Stroke("4C5D70"))),
                    new XElement(Chart + "upDownBars", Value("gapWidth", 100), new XElement(Chart + "upBars",
                        new XElement(Chart + "spPr", Fill(ReportChartAppearance.CandleColors(chart, data).Item1[1..]))),
                        new XElement(Chart + "downBars", new XElement(Chart + "spPr",
                        Fill(ReportChartAppearance.CandleColors(chart, data).Item2[1..])))))
                : doughnut
                    ? new XElement(Chart + "doughnutChart", Value("varyColors", 1), first, Value("firstSliceAng", 0), Value("holeSize", 55))
                    : pie
                    ? new XElement(Chart + "pieChart", Value("varyColors", 1), first)
                    : bubble
                    ? new XElement(Chart + "bubbleChart", Value("varyColors", 0), first, Value("bubbleScale", 100),
                        Value("showNegBubbles", 0), Value("sizeRepresents", "area"))
                    : scatter
                ? new XElement(Chart + "scatterChart", Value("scatterStyle", "lineMarker"),
                    Value("varyColors", 0), first)
                    : radar
                    ? new XElement(Chart + "radarChart", Value("radarStyle", "marker"), Value("varyColors", 0), first)
                    : area
                    ? new XElement(Chart + "areaChart", Value("grouping", grouping ?? "standard"), first)
                    : drawLine
                    ? new XElement(Chart + "lineChart", Value("grouping", "standard"), first)
                    : new XElement(Chart + "barChart", Value("barDir", bar ? "bar" : "col"),
                        Value("grouping", grouping ?? "clustered"), first,
                        funnel || waterfall || histogram ? Value("gapWidth", funnel ? 8 : waterfall ? 40 : 0) : null,
                        Value("overlap", stacked ? 100 : 0));
            // Pie and doughnut groups carry no axis ids, because no axes are written for them.
            if (!pie) common.Add(Value("axId", x), Value("axId", y));
            return trendSeries.Length == 0 ? [common] : [common,
                new XElement(Chart + "lineChart", Value("grouping", "standard"),
                    trendSeries.Select(item => SeriesElement(item.series, item.index, true, false)),
                    Value("axId", x), Value("axId", y))];
        }

        // Builds one c:ser element. Which branch runs depends on the chart flags and on whether
        // the series is an average or hidden.
        XElement SeriesElement(ReportChartValues values, int index, bool drawLine, bool area)
        {
            char column = Column(index + 1);
            string color = ReportChartAppearance.SeriesColor(chart, data, values, index)[1..];
            string valueFormat = ReportChartAppearance.ValueFormatCode(chart, values);
            // Combined charts keep the source index, so each form group refers to its series by
            // original position.
            int idx = combined ? index : order++;
            // No explicit label position for doughnut, area and radar; pie uses best fit, lines
            // and scatter go on top, stacked bars in the centre, and other bars outside the end.
            string? labels = doughnut || area || radar ? null : pie ? "bestFit"
                : drawLine || scatter ? "t" : stacked ? "ctr" : "outEnd";
            var labelChildren = new XElement(Chart + "dLbls",
                NumberFormatElement(percentLabels ? ReportChartAppearance.PercentFormatCode(chart)
                    : ReportChartAppearance.LabelFormatCode(chart, values)), labels is null ? null : Value("dLblPos", labels),
                Value("showLegendKey", 0), Value("showVal", percentLabels ? 0 : 1), Value("showCatName", 0),
                Value("showSerName", 0), Value("showPercent", percentLabels ? 1 : 0), Value("showBubbleSize", 0));
            // Labels appear only for visible series that ask to show values.
            var serieLabels = values.ShowValues && !values.Hidden ? labelChildren : null;
            var trend = values.Trendline ? new XElement(Chart + "trendline",
                new XElement(Chart + "name", ReportChartAppearance.TrendLabel(values)),
                new XElement(Chart + "spPr", Dashed(color)), Value("trendlineType", "linear"),
                Value("dispRSqr", 0), Value("dispEq", 0)) : null;
            // The value range spans rows first..last of the series column; the series name comes
            // from the header cell at first - 1.
            var numberRef = new XElement(Chart + "numRef", Ref(column, first, last),
                Cache("numCache", values.Values.Select(value => value?.ToString(Invariant)).ToArray(), valueFormat));
            var valueRef = new XElement(Chart + "tx", new XElement(Chart + "strRef",
                Ref(column, first - 1), Cache("strCache", [values.Label])));
            // Stock series get no line and no marker; only the hi-low lines and up/down bars of
            // the group are visible.
            if (candle)
                return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                    new XElement(Chart + "spPr", new XElement(Graphic + "ln",
                        new XAttribute("w", 19050), new XElement(Graphic + "noFill"))), new XElement(Chart + "marker",
                        Value("symbol", "none")), new XElement(Chart + "cat", Categories()), new XElement(Chart + "val",
                            numberRef), Value("smooth", 0));
            // x values come from column A and sizes from column C, which is where series 1 is
            // written (Column(2)). Fill alpha 65000 is 65% in DrawingML thousandths of a percent.
            if (bubble)
                return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                    new XElement(Chart + "spPr", Fill(color, 65000), Stroke(color)), Value("invertIfNegative", 0),
                    serieLabels,
                    new XElement(Chart + "xVal", new XElement(Chart + "numRef", Ref('A', first, last),
                        Cache("numCache", data.Categories.Select(item => item.Number!.Value.ToString(Invariant)).ToArray(), "General"))),
                    new XElement(Chart + "yVal", numberRef),
                    new XElement(Chart + "bubbleSize", new XElement(Chart + "numRef", Ref('C', first, last),
                        Cache("numCache", data.Series[1].Values.Select(value =>
                            value?.ToString(Invariant)).ToArray(), "General"))),
                    Value("bubble3D", 0));
            // Radar series are drawn as a 2 pt outline with circle markers.
            if (radar)
                return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                    new XElement(Chart + "spPr", Stroke(color, 25400)), new XElement(Chart + "marker",
                        Value("symbol", "circle"), Value("size", 6), new XElement(Chart + "spPr", Fill(color), Stroke(color))),
                    serieLabels, new XElement(Chart + "cat", Categories()), new XElement(Chart + "val", numberRef));
            // The connecting line is turned off, so only markers show; markers shrink from 7 to 4
            // above 40 points. The trendline element stays in this series.
            if (scatter)
                return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                    new XElement(Chart + "spPr", new XElement(Graphic + "ln", new XAttribute("w", 19050), new XElement(Graphic + "noFill"))), new XElement(Chart + "marker",
                        Value("symbol", "circle"), Value("size", data.Categories.Length > 40 ? 4 : 7), new XElement(Chart + "spPr", Fill(color), Stroke(color))),
                    serieLabels, trend,
                    new XElement(Chart + "xVal", new XElement(Chart + "numRef", Ref('A', first, last),
                        Cache("numCache", data.Categories.Select(item =>
                            item.Number!.Value.ToString(Invariant)).ToArray(), "General"))),
                    new XElement(Chart + "yVal", numberRef), Value("smooth", 0));
            // Average series are drawn as a dashed line without markers.
            if (values.AverageOf is not null)
                return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                    new XElement(Chart + "spPr", Dashed(color)), new XElement(Chart + "marker",
                    Value("symbol", "none")), new XElement(Chart + "cat", Categories()), new XElement(Chart + "val",
                        numberRef), Value("smooth", 0));
            // Hidden series stay in the chart without fill or line, so idx values and cell columns
            // keep their positions; their legend entries are deleted further down.
            if (values.Hidden)
                return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                    new XElement(Chart + "spPr", new XElement(Graphic + "noFill"), new XElement(Graphic + "ln", new XElement(Graphic + "noFill"))),
                    new XElement(Chart + "cat", Categories()), new XElement(Chart + "val", numberRef));
            // Area fill uses 45% alpha with a 1.5 pt edge, and lines are 2 pt. Each point gets its
            // own colour for pie charts, and for single visible-series bar charts except date axes
            // and histograms.
            return new XElement(Chart + "ser", Value("idx", idx), Value("order", idx), valueRef,
                new XElement(Chart + "spPr", area ? new object[] { Fill(color, 45000), Stroke(color, 19050) }
                    : new object[] { drawLine ? Stroke(color, 25400) : Fill(color) }),
                drawLine ? new XElement(Chart + "marker", Value("symbol", "circle"), Value("size", data.Categories.Length > 40 ? 3 : 6),
                    new XElement(Chart + "spPr", Fill(color), Stroke(color))) : null,
                pie && chart.Explosion != 0 ? Value("explosion", chart.Explosion) : null,
                !drawLine && !area && (pie || (!dates && visibleSeries == 1 && !histogram)) ? data.Categories.Select((_, i) =>
                    new XElement(Chart + "dPt", Value("idx", i), new XElement(Chart + "spPr",
                        Fill(ReportChartAppearance.PointColor(chart, data, values, i)[1..])))) : null,
                serieLabels, trend,
                new XElement(Chart + "cat", Categories()), new XElement(Chart + "val", numberRef),
                drawLine ? Value("smooth", 0) : null);

            // Date categories are cached as serial numbers with the date format; all others as
            // their text labels.
            XElement Categories() => dates ? new XElement(Chart + "numRef", Ref('A', first, last),
                Cache("numCache", data.Categories.Select(item => DateSerial(item.Date!.Value).ToString(Invariant)).ToArray(), DateFormat))
                : new XElement(Chart + "strRef", Ref('A', first, last), Cache("strCache", data.Categories.Select(item => item.Label).ToArray()));
        }

        // Absolute reference on the quoted sheet. Example: column B, rows 3 to 10 gives
        // 'Grafikler'!$B$3:$B$10.
        XElement Ref(char column, int start, int? end = null) => new(Chart + "f",
            $"'{sheet}'!${column}${start}" + (end is null ? "" : $":${column}${end}"));

        // Axis ids 1/2 belong to the primary pair and 3/4 to the secondary pair. Horizontal bars
        // put categories on the left in reversed order. The secondary category axis is deleted,
        // and only its value axis shows on the right.
        var plotChildren = new object?[]
        {
            new XElement(Chart + "layout"),
            AxisSeries(ReportChartValueAxis.Primary, 1, 2),
            secondary ? AxisSeries(ReportChartValueAxis.Secondary, 3, 4) : null,
            pie ? null : scatter
                ? Axis("valAx", 1, 2, "b", title: chart.CategoryAxisTitle, crossBetween: "midCat")
                : bar
                    ? Axis("catAx", 1, 2, "l", title: chart.CategoryAxisTitle, reversed: true, labels: "low")
                    : Axis(dates ? "dateAx" : "catAx", 1, 2, "b", labelStep, title: chart.CategoryAxisTitle),
            pie ? null : Axis("valAx", 2, 1, bar ? "b" : "l", hidden: funnel, range: primaryRange,
                title: chart.PrimaryAxisTitle,
                format: gantt ? DateFormat : percent ? "0%" : ReportChartAppearance.FormatCode(chart.PrimaryNumberFormat),
                crosses: bar ? "max" : null, grid: !funnel && !chart.HideGridlines,
                crossBetween: scatter ? "midCat" : null, logarithmic: primary?.Log ?? false),
            secondary ? Axis(dates ? "dateAx" : "catAx", 3, 4, "b", labelStep, true) : null,
            secondary ? Axis("valAx", 4, 3, "r", range: (scale!.Min, scale.Max), title: chart.SecondaryAxisTitle,
                format: ReportChartAppearance.FormatCode(chart.SecondaryNumberFormat), logarithmic: scale.Log) : null,
        };
        // Candlestick charts never get a legend; the other charts map the legend setting to a
        // position letter, or no legend.
        string? legend = candle ? null : ReportChartAppearance.Legend(chart, data) switch
        {
            ReportChartLegend.Top => "t",
            ReportChartLegend.Bottom => "b",
            ReportChartLegend.Left => "l",
            ReportChartLegend.Right => "r",
            _ => null,
        };
        // dispBlanksAs "gap" matches the empty cells DataRows leaves for missing values.
        // plotVisOnly means only visible cells feed the chart.
        return new XElement(Chart + "chartSpace", Value("lang", "tr-TR"),
            new XElement(Chart + "chart", Title(chart.DisplayTitle), new XElement(Chart + "plotArea",
                plotChildren.Where(element => element is not null).ToArray()),
            legend is null ? null : new XElement(Chart + "legend", Value("legendPos", legend),
                bubble ? null : indexed
                    .Where(item => item.series.Hidden).Select(item => new XElement(Chart + "legendEntry", Value("idx", item.index), Value("delete", 1))),
                Value("overlay", 0)),
            Value("plotVisOnly", 1), Value("dispBlanksAs", "gap"),
            data.Series.Any(series => series.ShowValues) ? Value("showDLblsOverMax", 1) : null));
    }

    /// <summary>
    /// Builds catAx, dateAx or valAx. id is this axis and cross is the axis it crosses.
    /// </summary>
    private static XElement Axis(string kind, int id, int cross, string position, int dateStep = 0,
        bool hidden = false, (decimal Min, decimal Max)? range = null, string? title = null, string? format = null,
        bool reversed = false, string? crosses = null, string? labels = null, bool? grid = null,
        string? crossBetween = null, bool logarithmic = false)
    {
        // Scaling children follow the schema order: logBase, orientation, max, min. Gridlines are
        // drawn when grid is true, or by default on a value axis on the left.
        var axis = new XElement(Chart + kind, Value("axId", id), new XElement(Chart + "scaling",
            logarithmic ? Value("logBase", 10) : null, Value("orientation", reversed ? "maxMin" : "minMax"),
            range is null ? null : new[] { Value("max", range.Value.Max), Value("min", range.Value.Min) }),
            Value("delete", hidden ? 1 : 0), Value("axPos", position),
            grid == true || (grid is null && kind == "valAx" && position == "l") ? new XElement(Chart + "majorGridlines",
                new XElement(Chart + "spPr", Stroke("DCE3EB"))) : null, Title(title),
        NumberFormatElement(dateStep > 0 ? DateFormat : format), Value("tickLblPos", labels ?? (hidden ? "none" : "nextTo")),
            new XElement(Chart + "spPr", Stroke("97A8BA")), Value("crossAx", cross),
            Value("crosses", crosses ?? (position == "r" ? "max" : "autoZero")));
        // Category axes centre their labels. Date axes use day units with dateStep as the major
        // unit, and value axes default crossBetween to "between".
        if (kind == "catAx") axis.Add(Value("auto", 1), Value("lblAlgn", "ctr"), Value("lblOffset", 100));
        else if (kind == "dateAx") axis.Add(Value("auto", 0), Value("lblOffset", 100), Value("baseTimeUnit", "days"),
            Value("majorUnit", dateStep), Value("majorTimeUnit", "days"));
        else axis.Add(Value("crossBetween", crossBetween ?? "between"));
        return axis;
    }

    /// <summary>
    /// Returns null for a blank or missing title, so callers can pass the result straight into a
    /// parent element.
    /// </summary>
    private static XElement? Title(string? title) => string.IsNullOrWhiteSpace(title) ? null :
        new XElement(Chart + "title", new XElement(Chart + "tx", new XElement(Chart + "rich",
            new XElement(Graphic + "bodyPr"), new XElement(Graphic + "lstStyle"),
            new XElement(Graphic + "p", new XElement(Graphic + "r", new XElement(Graphic + "t", title))))));
    /// <summary>
    /// sourceLinked 0 makes Excel use this format instead of the cell's format.
    /// </summary>
    private static XElement? NumberFormatElement(string? format) => format is null ? null :
        new XElement(Chart + "numFmt", new XAttribute("formatCode", format), new XAttribute("sourceLinked", 0));

    /// <summary>
    /// Fixed chart size in EMU, anchored at the zero-based cell given. The graphic frame points at
    /// its chart through relationship rId{id}, so the drawing's relationships must use that id for
    /// charts/chart{id}.xml.
    /// </summary>
    private static XElement Anchor(int row, int column, int id, string title) => new(Drawing + "oneCellAnchor",
        new XElement(Drawing + "from", new XElement(Drawing + "col", column), new XElement(Drawing + "colOff", 0),
            new XElement(Drawing + "row", row), new XElement(Drawing + "rowOff", 0)),
        new XElement(Drawing + "ext", new XAttribute("cx", 5200000), new XAttribute("cy", 2550000)),
        new XElement(Drawing + "graphicFrame", new XAttribute("macro", ""),
            new XElement(Drawing + "nvGraphicFramePr", new XElement(Drawing + "cNvPr", new XAttribute("id", id),
                new XAttribute("name", title)), new XElement(Drawing + "cNvGraphicFramePr")),
            new XElement(Drawing + "xfrm", new XElement(Graphic + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                new XElement(Graphic + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0))),
            new XElement(Graphic + "graphic", new XElement(Graphic + "graphicData",
                new XAttribute("uri", Chart.NamespaceName), new XElement(Chart + "chart", new XAttribute(Office + "id", $"rId{id}"))))),
        new XElement(Drawing + "clientData"));
    /// <summary>
    /// Chart-namespace element holding its value in a val attribute.
    /// </summary>
    private static XElement Value(string name, object value) => new(Chart + name, new XAttribute("val", value));
    /// <summary>
    /// Colour is written uppercase. alpha is in thousandths of a percent, so 100000 is opaque.
    /// </summary>
    private static XElement Fill(string color, int? alpha = null) => new(Graphic + "solidFill",
        new XElement(Graphic + "srgbClr", new XAttribute("val", color.ToUpperInvariant()), alpha is null ? null : new XElement(Graphic + "alpha", new XAttribute("val", alpha.Value))));
    /// <summary>
    /// Width is in EMU: 12700 is one point, so the default 9525 is 0.75 pt.
    /// </summary>
    private static XElement Stroke(string color, int width = 9525) => new(Graphic + "ln", new XAttribute("w", width), Fill(color));
    private static XElement Dashed(string color) => new(Graphic + "ln", new XAttribute("w", 19050), Fill(color), new XElement(Graphic + "prstDash", new XAttribute("val", "dash")));
    /// <summary>
    /// Sets a custom width for a single column; min and max are the same one-based column.
    /// </summary>
    private static XElement Width(int column, int width) => new(Sheet + "col", new XAttribute("min", column), new XAttribute("max", column), new XAttribute("width", width), new XAttribute("customWidth", 1));
    private static XElement Row(int number, params XElement[] cells) => new(Sheet + "row", new XAttribute("r", number), cells);
    private static XElement Text(string cell, string value, int style = 0) => ReportExcel.TextCell(cell, value, style);
    /// <summary>
    /// Writes the value with the invariant culture and the given style index.
    /// </summary>
    private static XElement Number(string cell, decimal value, int style) => new(Sheet + "c", new XAttribute("r", cell),
        new XAttribute("s", style), new XElement(Sheet + "v", value.ToString(Invariant)));
    /// <summary>
    /// Single-letter column name: 0 gives A and 1 gives B.
    /// </summary>
    private static char Column(int index) => (char)('A' + index);
    /// <summary>
    /// Converts a date to Excel's 1900 serial number.
    /// </summary>
    private static int DateSerial(DateOnly date)
    {
        if (date.Year < 1900) throw new InvalidDataException("Excel grafik tarihleri 1900 veya daha yeni olmalı.");
        // OLE dates count from 1899-12-30, so 1900-01-01 is 2.
        int serial = (int)date.ToDateTime(TimeOnly.MinValue).ToOADate();
        // Excel counts a nonexistent 1900-02-29, so OLE and Excel agree from March 1900 on. Before
        // that, 1 is taken off: 1900-01-01 becomes 1.
        return date.Year == 1900 && date.Month < 3 ? serial - 1 : serial;
    }

    /// <summary>
    /// Draws the gauge as a doughnut. The band rows give coloured slices, and the last category is
    /// an invisible remainder slice that turns the ring into an arc.
    /// </summary>
    private static XElement GaugeDocument(ReportChartObject chart, string sheet, int first, ReportChartData data)
    {
        var bands = ReportChartGauge.Bands(chart, data); int last = first + data.Categories.Length - 1;
        // Series 1 holds the gauge reading, which goes into the title. Series 0 holds the slice
        // sizes that are drawn.
        var value = data.Series[1];
        string title = chart.DisplayTitle + ": " + ReportChartAppearance.FormatValue(chart, value, value.Values[0]!.Value);
        // Index of the last category, which is the invisible remainder point.
        int pointCount = data.Categories.Length - 1;
        string? legend = ReportChartAppearance.Legend(chart, data) switch
        {
            ReportChartLegend.Top => "t",
            ReportChartLegend.Bottom => "b",
            ReportChartLegend.Left => "l",
            ReportChartLegend.Right => "r",
            _ => null,
        };
        // Each band slice gets its colour with a white 1 pt border.
        var points = bands.Select((band, index) => new XElement(Chart + "dPt", Value("idx", index),
            new XElement(Chart + "spPr", Fill(band.Item3[1..]),
                Stroke("FFFFFF", 12700))));
        var restPoint = new XElement(Chart + "dPt", Value("idx", pointCount), new XElement(Chart + "spPr", new XElement(Graphic + "noFill"),
            new XElement(Graphic + "ln", new XElement(Graphic + "noFill"))));
        // Slice sizes come from column B and labels from column A. Every value in series 0 must be
        // present, since each one is dereferenced. The first slice starts at 225 degrees for a
        // full gauge and at 270 degrees otherwise.
        var plot = new XElement(Chart + "doughnutChart", Value("varyColors", 1),
            new XElement(Chart + "ser", Value("idx", 0), Value("order", 0),
                new XElement(Chart + "tx", new XElement(Chart + "strRef", Ref('B', first - 1), new XElement(Chart + "strCache", Value("ptCount", 1),
                    new XElement(Chart + "pt", new XAttribute("idx", 0), new XElement(Chart + "v", data.Series[0].Label))))),
                points, restPoint,
                new XElement(Chart + "cat", new XElement(Chart + "strRef", Ref('A', first, last), new XElement(Chart + "strCache", Value("ptCount", data.Categories.Length),
                    data.Categories.Select((category, index) => new XElement(Chart + "pt", new XAttribute("idx", index), new XElement(Chart + "v", category.Label)))))),
                new XElement(Chart + "val", new XElement(Chart + "numRef", Ref('B', first, last), new XElement(Chart + "numCache",
                    new XElement(Chart + "formatCode", "General"), Value("ptCount", data.Categories.Length),
                    data.Series[0].Values.Select((value, index) => new XElement(Chart + "pt", new XAttribute("idx", index),
                        new XElement(Chart + "v", value!.Value.ToString(Invariant))))))), Value("firstSliceAng", chart.GaugeFull ? 225 : 270),
                Value("holeSize", 62)));
        // The legend hides the entry for the remainder slice, so only the band entries show.
        return new XElement(Chart + "chartSpace", Value("lang", "tr-TR"), new XElement(Chart + "chart", Title(title),
            new XElement(Chart + "plotArea", new XElement(Chart + "layout"), plot),
            legend is null ? null : new XElement(Chart + "legend", Value("legendPos", legend),
                new XElement(Chart + "legendEntry", Value("idx", pointCount), Value("delete", 1)), Value("overlay", 0)),
            Value("plotVisOnly", 1), Value("dispBlanksAs", "gap")));

        XElement Ref(char column, int start, int? end = null) => new(Chart + "f",
            $"'{sheet}'!${column}${start}" + (end is null ? "" : $":${column}${end}"));
    }
    /// <summary>
    /// ptCount covers all values, while null values get no pt element. Example: [1, null, 3] gives
    /// ptCount 3 with points at idx 0 and 2, so the middle one reads as blank.
    /// </summary>
    internal static XElement Cache(string kind, string?[] values, string? format = null) => new(Chart + kind,
        format is null ? null : new XElement(Chart + "formatCode", format), Value("ptCount", values.Length),
        values.Select((value, index) => value is null ? null : new XElement(Chart + "pt", new XAttribute("idx", index),
            new XElement(Chart + "v", value))));
}
