/*
 * Turns a chart definition and its prepared data into an SVG element tree built with
 * System.Xml.Linq, laid out in a fixed 340 by 190 unit space that only the Gantt drawer enlarges.
 * Render writes the root element, the title and, for empty data, a message; otherwise it hands off
 * to one drawer per chart family, and every type not named there goes to the shared axis drawer,
 * which also covers line, area, scatter, bubble, histogram and waterfall charts. Each drawer first
 * derives plot bounds from the legend position and label lengths. It then places marks through
 * local mapping functions that close over those bounds, tags them through AddPoint and finishes
 * with a legend. Value labels are collected and appended after the marks so they paint on top.
 * Coordinates are written in invariant culture with three decimals, while most visible numbers and
 * dates use the Turkish culture exposed by ReportChartAppearance.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

internal static class ReportChartDrawing
{
    /// <summary>
    /// Every element is created in the SVG namespace so the tree serialises as SVG markup.
    /// </summary>
    static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Width taken from the plot area by a left or right legend; pie charts reserve the wider
    /// PieLegendWidth because their side legend also holds percentages.
    /// </summary>
    const double SideLegendWidth = 88;
    const double PieLegendWidth = 160;

    /// <summary>
    /// Width and height come from the chart object, but the viewBox stays 0 0 340 190, so every
    /// drawer works in those units and the viewer scales them. The data-chart-type and
    /// data-chart-axis attributes expose the lower-cased enum names.
    /// </summary>
    public static XElement Render(ReportChartObject chart, ReportChartData data)
    {
        bool circular = ReportChartAppearance.Circular(chart);
        var svg = new XElement(Svg + "svg",
            new XAttribute("width", chart.Width), new XAttribute("height", chart.Height), new XAttribute("viewBox", "0 0 340 190"),
            new XAttribute("overflow", "hidden"), new XAttribute("role", "img"),
            new XAttribute("data-chart-type", chart.ChartType.ToString().ToLowerInvariant()),
            new XAttribute("data-chart-axis", chart.Axis.ToString().ToLowerInvariant()),
            new XAttribute("font-family", "ReportSans"));
        string title = chart.DisplayTitle;
        // The full title goes into the title element, while the visible heading is cut to 46 text
        // elements so it fits the 340-unit width.
        svg.Add(new XElement(Svg + "title", title), Text(12, 18, Shorten(title, 46), 12, "start", true, "#22354b"));
        // When ReportExcelCharts.HasData rejects the data, only a centred message is drawn and no
        // drawer runs. The wording depends on the type, with a separate radar message when
        // categories exist but are too few.
        if (!ReportExcelCharts.HasData(chart, data))
        {
            svg.Add(Text(170, 98,
                circular || chart.ChartType == ReportChartType.Funnel
                    ? "Pozitif grafik verisi yok"
                    : chart.ChartType == ReportChartType.Radar && data.Categories.Length > 0
                        ? "Radar grafiği için en az 3 kategori gerekir"
                        : "Grafik verisi yok",
                11, "middle", false, "#22354b"));
            return svg;
        }

        // The legend position is resolved once and passed to every drawer, since each shrinks its
        // plot on the side where the legend sits. The circular check comes first, so pie-like
        // types never reach the type comparisons below.
        var legend = ReportChartAppearance.Legend(chart, data);
        if (circular) DrawPie(svg, chart, data, legend);
        else if (chart.ChartType == ReportChartType.Bar) DrawBars(svg, chart, data, legend);
        else if (chart.ChartType == ReportChartType.Radar) DrawRadar(svg, chart, data, legend);
        else if (chart.ChartType == ReportChartType.Funnel) DrawFunnel(svg, chart, data, legend);
        else if (chart.ChartType == ReportChartType.Candlestick) DrawCandles(svg, chart, data, legend);
        else if (chart.ChartType == ReportChartType.Gauge) DrawGauge(svg, chart, data, legend);
        else if (chart.ChartType == ReportChartType.Gantt) DrawGantt(svg, chart, data, legend);
        else DrawAxes(svg, chart, data, legend);
        return svg;
    }

    /// <summary>
    /// Draws every chart with a vertical value axis. It sizes margins first, then gridlines and
    /// axes, series in a sorted order, trendlines, waterfall connectors, deferred value labels,
    /// category labels and the legend. The local Y, X and AddValueLabel functions close over left,
    /// right, top, bottom, xMin and xMax, so these must be set before anything is drawn.
    /// </summary>
    static void DrawAxes(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        bool dated = chart.Axis == ReportChartAxis.Date;
        bool line = chart.ChartType is ReportChartType.Line or ReportChartType.Area;
        var forms = data.Series.Select(series => ReportChartAppearance.SeriesForm(chart, series)).ToArray();
        // mixed turns true once any series sets its own form; only then are series sorted by form,
        // so automatic charts keep the data order.
        bool mixed = data.Series.Any(series => series.Form != ReportChartSeriesForm.Automatic);
        bool scatter = chart.ChartType is ReportChartType.Scatter or ReportChartType.Bubble;
        bool bubble = chart.ChartType == ReportChartType.Bubble;
        bool histogram = chart.ChartType == ReportChartType.Histogram;
        bool cascade = chart.ChartType == ReportChartType.Waterfall;
        // Waterfall colours are needed both for the marks and for the three fixed legend entries;
        // other types leave the tuple at its default nulls, which are never read.
        var (rising, falling, total) = cascade ? ReportChartExport.WaterfallColors(chart, data) : default((string, string, string));
        bool secondaryAxis = data.Series.Any(series => series.Axis == ReportChartValueAxis.Secondary);
        var categories = data.Categories;
        var scale = ReportChartScale.For(chart, data);
        var rightScale = ReportChartScale.For(chart, data, ReportChartValueAxis.Secondary);
        // stacks holds, per series, one (base, top) pair per category. Waterfalls always use their
        // own layout; other types stack only when ReportChartStack.Active says so, and otherwise
        // each value is drawn from zero.
        var stacks = cascade ? ReportChartStack.WaterfallLayout(data) : ReportChartStack.Active(chart) ? ReportChartStack.Layout(chart, data) : null;
        var labels = ReportChartDrawing.TickLabels(scale, chart.PrimaryNumberFormat);
        var rightLabels = ReportChartDrawing.TickLabels(rightScale, chart.SecondaryNumberFormat);
        bool hasCategoryTitle = !string.IsNullOrWhiteSpace(chart.CategoryAxisTitle);
        bool hasPrimaryTitle = !string.IsNullOrWhiteSpace(chart.PrimaryAxisTitle);
        bool hasSecondaryTitle = secondaryAxis && !string.IsNullOrWhiteSpace(chart.SecondaryAxisTitle);
        // Non-dated category axes print index numbers under the plot and a key of labels in rows
        // of three below, so the reserved height grows by 10 per extra row: 7 categories give (7 +
        // 2) / 3 = 3 rows and 15 + 20 = 35. Date, scatter and histogram axes need one row of 17.
        int categoryLabelHeight = (dated || scatter || histogram ? 17 : 15 + 10 * ((categories.Length + 2) / 3 - 1));
        // Trendlines get their own legend entries, so they count toward the legend height.
        int entries = data.Series.Length + data.Series.Count(series => series.Trendline);
        int legendHeight = ReportChartDrawing.HorizontalLegendHeight(entries);
        // The left margin fits the longest primary tick label at about 4.7 units per character
        // plus 8, never less than 58, then adds room for a rotated axis title and a left legend; a
        // 14-character label gives 14 × 4.7 + 8 = 73.8.
        double left = Math.Max(58, labels.Max(label => label.Length) * 4.7 + 8) + (hasPrimaryTitle ? 12 : 0) + (legend == ReportChartLegend.Left ? SideLegendWidth : 0);
        // The right edge mirrors this: a secondary axis reserves at least 56 units for its labels,
        // otherwise only a 16-unit gutter is kept.
        double right = 340 - (secondaryAxis ? Math.Max(56, rightLabels.Max(label => label.Length) * 4.7 + 8) : 16) - (hasSecondaryTitle ? 12 : 0) - (legend == ReportChartLegend.Right ? SideLegendWidth : 0);
        int top = 34 + (legend == ReportChartLegend.Top ? legendHeight : 0);
        // bottom is capped at 116, so the plot never grows taller however little room the labels
        // need; titles and a bottom legend only raise it.
        int bottom = Math.Min(116, 186 - categoryLabelHeight - (hasCategoryTitle ? 13 : 0) - (legend == ReportChartLegend.Bottom ? legendHeight : 0));
        svg.SetAttributeValue("data-chart-min", scale.Min);
        svg.SetAttributeValue("data-chart-max", scale.Max);

        // Ticks pair with labels by index, because TickLabels formats scale.Ticks in the same
        // order.
        foreach (var (tick, position) in scale.Ticks.Select((value, index) => (value, index)))
        {
            double y = Y(tick, scale);
            if (!chart.HideGridlines) svg.Add(Line(left, y, right, y, "#dce3eb"));
            svg.Add(Text(left - 4, y + 2.5, labels[position], 8, "end", false, "#22354b"));
        }
        if (secondaryAxis) foreach (var (tick, position) in rightScale.Ticks.Select((value, index) => (value, index)))
            svg.Add(Text(right + 4, Y(tick, rightScale) + 2.5, rightLabels[position], 8, "start", false, "#22354b"));
        // The horizontal axis line is drawn at the primary scale's zero rather than the plot
        // bottom, so bars above and below zero share a visible baseline.
        svg.Add(Line(left, top, left, bottom, "#97a8ba"), Line(left, Y(0, scale), right, Y(0, scale), "#97a8ba"));
        if (secondaryAxis)
        {
            // Without axis titles, short captions above the two value axes tell which side is
            // which; the null children are ignored by XElement.Add.
            svg.Add(Line(right, top, right, bottom, "#97a8ba"),
                hasPrimaryTitle ? null : Text(left - 4, top - 9, "Sol", 8, "end", false, "#22354b"),
                hasSecondaryTitle ? null : Text(right + 4, top - 9, "Sağ", 8, "start", false, "#22354b"));
            // When the two scales put zero more than half a unit apart, the secondary zero gets
            // its own dashed line so bars on that axis have a visible base.
            if (Math.Abs(Y(0, scale) - Y(0, rightScale)) > .5)
            {
                var independentZero = Line(left, Y(0, rightScale), right, Y(0, rightScale), "#97a8ba");
                independentZero.Add(new XAttribute("stroke-dasharray", "3 3"));
                svg.Add(independentZero);
            }
        }

        // Rotated titles may run about the plot height plus 28 units at 4.5 units per character:
        // with top 34 and bottom 116 that is (82 + 28) / 4.5, truncated to 24.
        int titleLength = (int)((bottom - top + 28) / 4.5);
        int middle = (top + bottom) / 2;
        // Rotated titles sit at the outer edge, moved inward past the legend column when the
        // legend is on that side.
        if (hasPrimaryTitle) svg.Add(AxisTitle(legend == ReportChartLegend.Left ? 96 : 8, middle, Shorten(chart.PrimaryAxisTitle, titleLength), "primary", -90));
        if (hasSecondaryTitle) svg.Add(AxisTitle(legend == ReportChartLegend.Right ? 244 : 332, middle, Shorten(chart.SecondaryAxisTitle, titleLength), "secondary", 90));

        // Each category owns an equal slice of the plot width, and centres sit mid-slice.
        double step = (right - left) / categories.Length;
        // Date axes place categories by day offset: the first centre lands at left + step/2, the
        // last at right - step/2, and a date halfway through the span halfway between. A zero span
        // falls back to even spacing.
        int daySpan = dated ? categories[^1].Date!.Value.DayNumber - categories[0].Date!.Value.DayNumber : 0;
        // For scatter and bubble charts the number axis runs from the first to the last category's
        // number, and X maps values into that range.
        decimal xMin = scatter ? (decimal)categories[0].Number! : 0;
        decimal xMax = scatter ? (decimal)categories[^1].Number! : 0;
        var centres = scatter ? categories.Select(category => X(category.Number!.Value)).ToArray()
            : categories.Select((category, index) => left + step / 2 + (daySpan == 0 ? index * step : (right - left - step) * (category.Date!.Value.DayNumber - categories[0].Date!.Value.DayNumber) / daySpan)).ToArray();
        // Bar width uses the narrower of the slice width and the closest pair of centres, so
        // uneven date spacing cannot make bars overlap; DefaultIfEmpty covers a single category.
        // Ordinary bars take 70% of that span, histogram bins all of it.
        double barSpan = Math.Min(step, centres.Zip(centres.Skip(1), (first, second) => second - first).DefaultIfEmpty(step).Min()) * (histogram ? 1 : .7);
        // barInset positions a bar within its cluster slot and barCut trims its width; histograms
        // use 0.5 and 1 so adjacent bins touch.
        double barInset = histogram ? .5 : .46, barCut = histogram ? 1 : .92;
        int clustered = forms.Count(form => form == ReportChartSeriesForm.Column);
        // Unstacked column series split the span into equal slots, one each; stacked columns share
        // one full-width slot. A 28-unit span with two column series gives slots 14 wide.
        double clusterWidth = barSpan / (stacks is null ? Math.Max(1, clustered) : 1);
        int clusterIndex = 0;
        // A plain chart has one column series on an ordinary category axis; only then does each
        // bar take its own point colour, which the category key repeats.
        bool plain = data.Series.Length == 1 && clustered == 1 && !dated && !scatter && !histogram && !cascade;
        // Value labels are kept here with their horizontal extent and row, both to test later
        // labels for overlap and to append them after every mark.
        var deferred = new List<(double Start, double End, double Row, XElement Value)>();
        // Series are grouped by form when forms are mixed, and secondary-axis series come after
        // primary ones; later elements paint over earlier ones, so this order decides what covers
        // what.
        foreach (int index in Enumerable.Range(0, data.Series.Length).OrderBy(index => mixed ? forms[index] : ReportChartSeriesForm.Automatic).ThenBy(index => secondaryAxis && data.Series[index].Axis == ReportChartValueAxis.Secondary))
        {
            var series = data.Series[index]; string color = ReportChartAppearance.SeriesColor(chart, data, series, index);
            bool secondary = series.Axis == ReportChartValueAxis.Secondary;
            var form = forms[index];
            bool path = form is ReportChartSeriesForm.Line or ReportChartSeriesForm.Area;
            var seriesScale = secondary ? rightScale : scale;
            // A series with AverageOf is a reference line: its first value is the average, drawn
            // dashed from the first to the last centre, or across the whole plot when there is at
            // most one centre, and it gets no marks.
            if (series.AverageOf is not null)
            {
                decimal average = series.Values[0]!.Value;
                double averageLeft = centres.Length > 1 ? centres[0] : left;
                double averageY = Y(average, seriesScale);
                double averageRight = centres.Length > 1 ? centres[^1] : right;
                var reference = Line(averageLeft, averageY, averageRight, Y(average, seriesScale), color);
                reference.Add(new XAttribute("stroke-width", "1.5"), new XAttribute("stroke-dasharray", "6 3"), new XAttribute("data-chart-average", series.Label), new XAttribute("data-chart-average-value", average));
                svg.Add(reference);
                continue;
            }
            double zero = Y(0, seriesScale);
            // Secondary-axis series are never stacked, even when the chart stacks its primary
            // series.
            var stack = secondary ? null : stacks == null ? null : stacks[index];
            if (path)
            {
                // Area fills use the stack top as the upper edge and the stack base as the lower
                // one; unstacked areas fall to the zero line and break at null values.
                if (form == ReportChartSeriesForm.Area)
                    svg.Add(AreaFill(series, centres, zero, upper: index => stack == null && series.Values[index] is null ? null : Y(stack == null ? series.Values[index]!.Value : stack[index].Item2, seriesScale),
                        stack == null ? null : index => Y(stack[index].Item1, seriesScale), color));
                // A point starts a new subpath with M when it is first or follows a null, so gaps
                // stay open; null points yield empty strings that only add spaces to the path
                // data.
                var points = series.Values.Select((value, index) => value is decimal number ? $"{(index == 0 || series.Values[index - 1] == null ? 'M' : 'L')} {N(centres[index])} {N(Y(stack == null ? number : stack[index].Item2, seriesScale))}" : "");
                string d = string.Join(" ", points);
                // A wider white stroke underneath separates the line from bars it crosses. Since
                // && binds tighter than ||, it is drawn for any chart type other than line or
                // area, and for those only when column series are mixed in.
                if (!line || mixed && clustered > 0) svg.Add(new XElement(Svg + "path", new XAttribute("fill", "none"), new XAttribute("stroke", "#ffffff"), new XAttribute("stroke-width", "3.5"), new XAttribute("d", d)));
                svg.Add(new XElement(Svg + "path", new XAttribute("fill", "none"), new XAttribute("stroke", color), new XAttribute("stroke-width", "2"), new XAttribute("d", d)));
            }
            for (int position = 0; position < categories.Length; position++)
            {
                if (series.Values[position] is not decimal number) continue;
                // Bars move from the category centre into their cluster slot; once the inset is
                // taken off again below, the rect starts at centre - barSpan/2 + clusterIndex ×
                // clusterWidth. With span 28, slot 14 and clusterIndex 1, the bar starts at the
                // centre and is 14 × 0.92 = 12.88 wide.
                double x = path || scatter ? centres[position] : centres[position] - barSpan / 2 + (clusterIndex + barInset) * clusterWidth;
                double y = Y(stack == null ? number : stack[position].Item2, seriesScale);
                double baseline = stack == null ? zero : Y(stack[position].Item1, seriesScale);
                // Points are circles for line, area and scatter forms: bubbles scale with their
                // size, and charts with more than 40 categories shrink markers to 1.5. Bars are
                // rects from baseline to value, at least 0.5 high so zero values stay visible.
                XElement mark = path || scatter ? new XElement(Svg + "circle", A("cx", x), A("cy", y), A("r", bubble ? BubbleRadius(series, position) : scatter ? 3.5 : categories.Length > 40 ? 1.5 : 3)) :
                    new XElement(Svg + "rect", A("x", x - barInset * clusterWidth), A("y", Math.Min(y, baseline)), A("width", clusterWidth * barCut), A("height", Math.Max(.5, Math.Abs(y - baseline))));
                // In a waterfall the last category is the total and the others are increases or
                // decreases by sign. kind stays null for other types, and the fill falls back to
                // the series or point colour.
                string kind = cascade ? position == categories.Length - 1 ? "total" : number >= 0 ? "increase" : "decrease" : null;
                mark.Add(new XAttribute("fill", kind switch { "increase" => rising, "decrease" => falling, "total" => total, _ => !plain ? color : ReportChartAppearance.PointColor(chart, data, series, position) }));
                if (kind is not null) mark.Add(new XAttribute("data-chart-kind", kind));
                if (bubble) mark.Add(new XAttribute("fill-opacity", "0.65"));
                if (histogram) mark.Add(new XAttribute("stroke", "#ffffff"), new XAttribute("stroke-width", "0.5"));
                AddPoint(mark, chart, categories[position], series, number, bubble ? series.Sizes[position] : null);
                svg.Add(mark);
                // Stacked bar segments carry a centred label only when at least 9 units tall.
                // Waterfall decreases anchor their label at the segment's baseline, and
                // AddValueLabel then tries the row below it first.
                bool bar = stack != null && !path && !cascade;
                if (series.ShowValues && (!bar || Math.Abs(y - baseline) >= 9)) AddValueLabel(series, number, x, bar ? (y + baseline) / 2 : cascade && number < 0 ? baseline : y, bar);
            }
            // Only unstacked series that are not lines or areas advance the slot index, so stacked
            // and path series keep the current one.
            if (!path && stack == null) clusterIndex++;
        }
        // Trendlines are drawn after all series so they lie on top, and take the colour of their
        // series' original index.
        foreach (var (series, position) in data.Series.Select((candidate, position) => (candidate, position)).Where(item => item.Item1.Trendline))
        {
            var values = data.TrendPositions;
            // ReportChartTrend.Fit fits the series values against data.TrendPositions; a null
            // result skips the series. The line spans the first to last centre, evaluated at the
            // first and last trend positions.
            var fit = ReportChartTrend.Fit(values, series.Values);
            if (fit is null) continue;
            var trendScale = series.Axis == ReportChartValueAxis.Secondary ? rightScale : scale;
            var trend = Line(centres[0], Y((decimal)(fit.Value.Intercept + fit.Value.Slope * values[0]), trendScale), centres[^1], Y((decimal)(fit.Value.Intercept + fit.Value.Slope * values[^1]), trendScale), ReportChartAppearance.SeriesColor(chart, data, series, position));
            trend.Add(new XAttribute("stroke-width", "1.5"), new XAttribute("stroke-dasharray", "5 3"), new XAttribute("data-chart-trendline", series.Label), new XAttribute("data-chart-slope", fit.Value.Slope.ToString("0.########", CultureInfo.InvariantCulture)), new XAttribute("data-chart-intercept", fit.Value.Intercept.ToString("0.########", CultureInfo.InvariantCulture)));
            svg.Add(trend);
        }
        // Waterfall connectors follow the running total of the first series, with nulls adding
        // zero: values 10 and -3 put the lines at 10 and then 7. Each runs from the right edge of
        // one bar to the left edge of the next bar's span, and the total category gets none.
        if (cascade)
        {
            decimal running = 0;
            for (int position = 0; position < categories.Length - 1; position++)
            {
                running += data.Series[0].Values[position] ?? 0;
                var connector = Line(centres[position] - barSpan / 2 + clusterWidth * barCut, Y(running, scale), centres[position + 1] - barSpan / 2, Y(running, scale), "#97a8ba");
                connector.Add(new XAttribute("stroke-dasharray", "2 2"), new XAttribute("data-chart-connector", running));
                svg.Add(connector);
            }
        }
        // Deferred value labels go in after marks, trendlines and connectors, so nothing drawn so
        // far covers them.
        svg.Add(deferred.Select(label => label.Value));
        // Scatter axes get five evenly spaced number ticks, or a single one at the centre when all
        // x values are equal. Because they go through X, the ticks line up with the marks.
        if (scatter) foreach (int index in Enumerable.Range(0, xMax == xMin ? 1 : 5))
        {
            double x = X(xMin + (xMax - xMin) * index / 4);
            svg.Add(Line(x, bottom, x, bottom + 4, "#97a8ba"), Text(x, bottom + 16, AxisLabel((double)(xMin + (xMax - xMin) * index / 4)), 8, "middle", false, "#22354b"));
        }
        else if (histogram)
        {
            // Histogram ticks mark bin edges, each bin's lower bound plus the last bin's upper
            // bound, at slice boundaries rather than centres. Only every interval-th edge is
            // labelled so labels stay about 34 units apart; a 10-unit slice gives an interval of
            // 4.
            var edges = categories.Select(category => category.Number!.Value).Append(categories[^1].Upper!.Value).ToArray();
            int interval = Math.Max(1, (int)Math.Ceiling(34 / step));
            foreach (int index in Enumerable.Range(0, edges.Length))
            {
                if (index % interval != 0) continue;
                double x = left + step * index;
                svg.Add(Line(x, bottom, x, bottom + 4, "#97a8ba"), Text(x, bottom + 16, AxisLabel((double)edges[index]), 8, "middle", false, "#22354b"));
            }
        }
        else if (!dated) for (int index = 0; index < categories.Length; index++)
        {
            // Non-dated axes number each category under its centre and list number and label in a
            // key of three columns, each 109 units wide, with 10 units per row; on a plain chart
            // the key entries take the bar colours.
            svg.Add(Text(centres[index], bottom + 9, (index + 1).ToString(CultureInfo.InvariantCulture), 8, "middle", false, "#22354b"));
            svg.Add(Text(12 + index % 3 * 109, bottom + 20 + index / 3 * 10, $"{index + 1}  {Shorten(categories[index].Label, 19)}", 8, "start", false, plain ? ReportChartAppearance.PointColor(chart, data, data.Series[0], index) : "#22354b"));
        }
        else
        {
            // A date label is skipped when it falls within 44 units of the last one drawn;
            // interior labels are also skipped within 44 units of the last centre, keeping room
            // for the final date. previous starts at left - 44, so the first date is always drawn.
            double previous = left - 44;
            for (int index = 0; index < categories.Length; index++)
            {
                double position = centres[index];
                if (position < previous + 44 || index > 0 && index < categories.Length - 1 && position > centres[^1] - 44) continue;
                svg.Add(Line(position, bottom, position, bottom + 4, "#97a8ba"), Text(position, bottom + 16, categories[index].Date!.Value.ToString("dd.MM.yy", ReportChartAppearance.Turkish), 8, "middle", false, "#22354b"));
                previous = position;
            }
        }
        // The category title sits under the labels and key, whose height was reserved in
        // categoryLabelHeight.
        if (hasCategoryTitle) svg.Add(AxisTitle((left + right) / 2, bottom + categoryLabelHeight + (dated ? 10 : 14), Shorten(chart.CategoryAxisTitle, 42), "category"));
        bool sideLabels = legend is ReportChartLegend.Right or ReportChartLegend.Left;
        int secondaryLegendLabelLength = sideLabels ? 10 : 14;
        // A waterfall shows its three fixed colours. Otherwise there is one entry per series, with
        // secondary ones shortened and marked as right-axis, then one per trendline in series
        // order, which matches the count used for legendHeight.
        var legendEntries = cascade ? new[] { ("Artış", rising), ("Azalış", falling), ("Toplam", total) } :
            data.Series.Select((series, index) => (series.Axis == ReportChartValueAxis.Secondary ? Shorten(series.Label, secondaryLegendLabelLength) + " (sağ)" : series.Label, ReportChartAppearance.SeriesColor(chart, data, series, index)))
                .Concat(data.Series.Select((series, index) => (series, index)).Where(item => item.series.Trendline).Select(item => (ReportChartAppearance.TrendLabel(item.series), ReportChartAppearance.SeriesColor(chart, data, item.series, item.index)))).ToArray();
        DrawLegend(svg, legend, legendEntries);

        // Y maps a value through the scale's fraction onto the plot height: fraction 0 lands on
        // bottom and 1 on top, so with top 34 and bottom 116 a fraction of 0.5 gives 75.
        double Y(decimal value, ReportChartScale axis) => bottom - axis.Fraction(value) * (bottom - top);

        // X keeps 14 units of padding at each end so edge points are not drawn on the axis; equal
        // xMin and xMax put every point in the middle.
        double X(decimal value) => left + 14 + (right - left - 28) * (xMax == xMin ? .5 : (double)((value - xMin) / (xMax - xMin)));

        // Places one value label clear of earlier ones. Width is estimated at 4.4 units per
        // character: a label wider than the plot is dropped, others are clamped inside it. Inside
        // labels get one row, while outside labels try above and then below, or below first for
        // negative values.
        void AddValueLabel(ReportChartValues series, decimal value, double x, double y, bool inside = false)
        {
            string text = ReportChartAppearance.FormatValue(chart, series, value);
            double width = text.Length * 4.4 + 2;
            if (width > right - left) return;
            double centre = Math.Clamp(x, left + width / 2, right - width / 2);
            double start = centre - width / 2, end = centre + width / 2;
            double above = y - 5, below = y + 11;
            double[] rows = inside ? new[] { y + 3 } : value < 0 ? new[] { below, above } : new[] { above, below };
            foreach (double row in rows)
            {
                // A row is rejected when it lies more than 4 units outside the plot, or when it
                // overlaps a deferred label horizontally within 10 units vertically; if every row
                // is rejected, the label is omitted.
                if (row < top - 4 || row > bottom + 4 || deferred.Any(other => start < other.End && end > other.Start && Math.Abs(row - other.Row) < 10)) continue;
                var label = ValueLabel(series, text, centre, row, "middle");
                // The white stroke painted under the fill keeps text readable over marks and
                // gridlines.
                label.Add(new XAttribute("stroke", "white"), new XAttribute("stroke-width", 2), new XAttribute("paint-order", "stroke"));
                deferred.Add((start, end, row, label));
                return;
            }
        }
    }

    /// <summary>
    /// Draws pie and doughnut charts from the first series only. Only categories with positive
    /// values become slices, each sized by its value over total. Slices start at twelve o'clock and
    /// run clockwise, because SVG's y axis points down.
    /// </summary>
    static void DrawPie(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        // A doughnut's hole is 55% of the outer radius; 0 gives a solid pie.
        double inner = chart.ChartType == ReportChartType.Doughnut ? .55 : 0;
        var series = data.Series[0];
        var points = data.Categories.Select((category, index) => (category, index)).Where(item => series.Values[item.index] > 0).ToArray();
        bool side = legend is ReportChartLegend.Left or ReportChartLegend.Right;
        int chartLegendHeight = ReportChartDrawing.HorizontalLegendHeight(points.Length);
        // The vertical room shrinks for a top or bottom legend, whose height depends on the slice
        // count, and the centre moves away from a side legend.
        int chartTop = legend == ReportChartLegend.Top ? 30 + chartLegendHeight : 30;
        int chartBottom = legend == ReportChartLegend.Bottom ? 186 - chartLegendHeight : 186;
        double cx = legend == ReportChartLegend.Left ? 250 : legend == ReportChartLegend.Right ? 90 : 170;
        double cy = (chartTop + chartBottom) / 2;
        double explosion = chart.Explosion / 100d;
        // Dividing by 1 + explosion keeps exploded slices inside the space: explosion 20 gives a
        // radius of 68 / 1.2 ≈ 56.7, and slices move out by 56.7 × 0.2 ≈ 11.3.
        double outer = Math.Min(68, (chartBottom - chartTop) / 2) / (1 + explosion);
        bool percentLabels = chart.LabelContent == ReportChartLabelContent.Percent;
        // total sums every value in the series, with nulls as zero.
        double total = series.Values.Sum(value => (double)(value ?? 0));
        double start = -Math.PI / 2;
        var placed = new List<(double X, double Y)>();
        var labels = new List<XElement>();
        var entries = new List<(string Label, string Color)>();
        foreach (var (category, index) in points)
        {
            decimal raw = series.Values[index]!.Value;
            double fraction = (double)raw / total;
            double span = fraction * 2 * Math.PI;
            double end = start + span;
            double middle = (start + end) / 2;
            // Each slice moves outward along its bisecting angle, except one that fills the whole
            // pie, which stays centred.
            double offset = fraction == 1 ? 0 : outer * explosion * Math.Cos(middle);
            double offsetY = fraction == 1 ? 0 : outer * explosion * Math.Sin(middle);
            string color = ReportChartAppearance.PointColor(chart, data, series, index);
            // A slice that fills the whole pie becomes a circle or full ring, because an arc whose
            // start and end coincide draws nothing. Otherwise the path goes from the centre to the
            // start angle, arcs to the end and closes, with the large-arc flag set above half a
            // circle.
            var slice = inner > 0 ? Ring(cx + offset, cy + offsetY, outer, outer * inner, start, end, fraction == 1)
                : fraction == 1 ? new XElement(Svg + "circle", A("cx", cx + offset), A("cy", cy + offsetY), A("r", outer))
                : new XElement(Svg + "path", new XAttribute("d", $"M {N(cx + offset)} {N(cy + offsetY)} L {N(cx + offset + outer * Math.Cos(start))} {N(cy + offsetY + outer * Math.Sin(start))} " +
                    $"A {N(outer)} {N(outer)} 0 {(span > Math.PI ? 1 : 0)} 1 {N(cx + offset + outer * Math.Cos(end))} {N(cy + offsetY + outer * Math.Sin(end))} Z"));
            slice.Add(new XAttribute("fill", color));
            AddPoint(slice, chart, category, series, raw);
            svg.Add(slice);
            // The percent text uses LabelDecimals only when labels show percentages, otherwise one
            // decimal; the P format multiplies the fraction by 100.
            string defaultPercent = fraction.ToString("P" + (percentLabels ? chart.LabelDecimals ?? 1 : 1).ToString(), ReportChartAppearance.Turkish);
            // With a side legend, percentages and, when numbers are shown, values 37 units further
            // left form a column whose rows start at 40 and step by 12, the same rows DrawLegend
            // uses.
            if (side)
            {
                double labelX = legend == ReportChartLegend.Left ? PieLegendWidth : 328;
                int labelY = 40 + entries.Count * 12;
                labels.Add(percentLabels && series.ShowValues ? ValueLabel(series, defaultPercent, labelX, labelY, "end") : Text(labelX, labelY, defaultPercent, 8, "end"));
                if (series.ShowValues && !percentLabels) labels.Add(ValueLabel(series, ReportChartAppearance.FormatValue(chart, series, raw), labelX - 37, labelY, "end"));
            }
            else if (series.ShowValues)
            {
                // Labels sit at 64% of the radius on a pie and midway across a doughnut's ring: (1
                // + 0.55) / 2 = 0.775.
                double labelRadius = inner > 0 ? (1 + inner) / 2 : .64;
                double labelX = cx + offset + outer * labelRadius * Math.Cos(middle), labelY = cy + offsetY + outer * labelRadius * Math.Sin(middle);
                // A label is dropped when an earlier one lies within 57 units horizontally and 10
                // vertically, so neighbouring small slices do not pile text on each other.
                if (!placed.Any(point => Math.Abs(point.X - labelX) < 57 && Math.Abs(point.Y - labelY) < 10))
                {
                    var value = ValueLabel(series, percentLabels ? defaultPercent : ReportChartAppearance.FormatValue(chart, series, raw),
                        labelX, labelY, "middle");
                    value.Add(new XAttribute("stroke", "white"), new XAttribute("stroke-width", 2), new XAttribute("paint-order", "stroke"));
                    labels.Add(value);
                    placed.Add((labelX, labelY));
                }
            }
            entries.Add((category.Label, color));
            start = end;
        }
        // Labels go in after every slice so none is covered. The legend is told it belongs to a
        // pie, which gives it the wider column, and whether value labels share its rows.
        svg.Add(labels);
        DrawLegend(svg, legend, entries.ToArray(), true, series.ShowValues && !percentLabels);
    }

    /// <summary>
    /// Builds a ring sector between two radii from angle start to end. A full ring is two circles,
    /// each drawn as two half arcs because one arc cannot end where it starts; the inner one runs
    /// the opposite way, and the even-odd rule leaves the hole empty.
    /// </summary>
    static XElement Ring(double x, double y, double outer, double inner, double start, double end, bool full)
    {
        string Point(double radius, double angle) => N(x + radius * Math.Cos(angle)) + " " + N(y + radius * Math.Sin(angle));
        // A partial sector runs along the outer arc, in to the inner radius, back along the inner
        // arc and closes; both arcs set the large-arc flag when the sector spans more than half a
        // turn.
        string data = full
            ? $"M {N(x - outer)} {N(y)} A {N(outer)} {N(outer)} 0 1 1 {N(x + outer)} {N(y)} A {N(outer)} {N(outer)} 0 1 1 {N(x - outer)} {N(y)} Z " +
              $"M {N(x - inner)} {N(y)} A {N(inner)} {N(inner)} 0 1 0 {N(x + inner)} {N(y)} A {N(inner)} {N(inner)} 0 1 0 {N(x - inner)} {N(y)} Z"
            : $"M {Point(outer, start)} A {N(outer)} {N(outer)} 0 {(end - start > Math.PI ? 1 : 0)} 1 {Point(outer, end)} " +
              $"L {Point(inner, end)} A {N(inner)} {N(inner)} 0 {(end - start > Math.PI ? 1 : 0)} 0 {Point(inner, start)} Z";
        var path = new XElement(Svg + "path", new XAttribute("d", data));
        if (full) path.Add(new XAttribute("fill-rule", "evenodd"));
        return path;
    }

    /// <summary>
    /// Builds one fill path with a closed subpath per run of consecutive points whose upper value
    /// is not null. upper returns each point's top y, or null at a gap; lower returns the stacked
    /// base y and is null for unstacked areas, which close to the zero line instead.
    /// </summary>
    static XElement AreaFill(ReportChartValues series, double[] centres, double zero, Func<int, double?> upper, Func<int, double>? lower, string color)
    {
        // A null gap must end the area; drawing across it would invent values.
        var pieces = new List<string>();
        for (int index = 0; index < series.Values.Length; index++)
        {
            if (upper(index) is null) continue;
            int end = index; while (end + 1 < series.Values.Length && upper(end + 1) is not null) end++;
            // The way back is one step down to zero at the last centre when unstacked, or the base
            // points in reverse when stacked, with Z closing at the first base. A run over points
            // 2 to 4 visits upper 2, 3, 4, then base 4, 3, and closes at base 2.
            string reverse = lower is null ? " L " + N(centres[end]) + " " + N(zero) :
                " " + string.Join(" ", Enumerable.Range(index + 1, end - index).Reverse().Select(position => "L " + N(centres[position]) + " " + N(lower(position))));
            pieces.Add($"M {N(centres[index])} {N(lower?.Invoke(index) ?? zero)} " +
                string.Join(" ", Enumerable.Range(index, end - index + 1).Select(position => $"L {N(centres[position])} {N(upper(position)!.Value)}")) + reverse + " Z");
            // Jumping to the run's end lets the loop's increment resume after it, so every point
            // belongs to one run only.
            index = end;
        }
        return new XElement(Svg + "path", new XAttribute("fill", color), new XAttribute("fill-opacity", "0.28"), new XAttribute("data-chart-area", series.Label), new XAttribute("d", string.Join(" ", pieces)));
    }

    /// <summary>
    /// Draws horizontal bar charts: categories run down the left, one row each, and values run left
    /// to right. Series sit in separate lanes within a row unless the chart is stacked, in which
    /// case each segment spans its stack's base to top.
    /// </summary>
    static void DrawBars(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        var categories = data.Categories;
        var scale = ReportChartScale.For(chart, data);
        var stacks = ReportChartStack.Active(chart) ? ReportChartStack.Layout(chart, data) : null;
        var labels = ReportChartDrawing.TickLabels(scale, chart.PrimaryNumberFormat);
        bool hasCategoryTitle = !string.IsNullOrWhiteSpace(chart.CategoryAxisTitle);
        bool hasPrimaryTitle = !string.IsNullOrWhiteSpace(chart.PrimaryAxisTitle);
        int legendHeight = ReportChartDrawing.HorizontalLegendHeight(data.Series.Length);
        // The left margin fits category labels of up to 18 characters at 4.4 units each, plus 10,
        // capped at 96 units.
        double left = Math.Min(96, categories.Max(category => Math.Min(category.Label.Length, 18)) * 4.4 + 10) + (hasCategoryTitle ? 12 : 0) + (legend == ReportChartLegend.Left ? SideLegendWidth : 0);
        // Value tick labels are centred under their ticks, so only about half their width needs
        // room on the right: about 2.4 units per character plus 4, at least 16.
        double right = 340 - Math.Max(16, labels.Max(label => label.Length) * 2.4 + 4) - (legend == ReportChartLegend.Right ? SideLegendWidth : 0);
        int top = 34 + (legend == ReportChartLegend.Top ? legendHeight : 0);
        int bottom = 169 - (hasPrimaryTitle ? 13 : 0) - (legend == ReportChartLegend.Bottom ? legendHeight : 0);
        // zero is the base of unstacked bars and the place of the vertical zero line; X reads left
        // and right, which must already be set.
        double zero = X(0);
        svg.SetAttributeValue("data-chart-min", scale.Min);
        svg.SetAttributeValue("data-chart-max", scale.Max);
        foreach (var (position, index) in scale.Ticks.Select((value, index) => (value, index)))
        {
            double x = X(position);
            if (!chart.HideGridlines) svg.Add(Line(x, top, x, bottom, "#dce3eb"));
            svg.Add(Text(x, bottom + 9, labels[index], 8, "middle", false, "#22354b"));
        }
        svg.Add(Line(left, bottom, right, bottom, "#97a8ba"), Line(left, top, left, bottom, "#97a8ba"), Line(zero, top, zero, bottom, "#97a8ba"));
        if (hasCategoryTitle) svg.Add(AxisTitle(legend == ReportChartLegend.Left ? 96 : 8, (top + bottom) / 2, Shorten(chart.CategoryAxisTitle, (int)((bottom - top + 28) / 4.5)), "category", -90));
        if (hasPrimaryTitle) svg.Add(AxisTitle((left + right) / 2, bottom + 24, Shorten(chart.PrimaryAxisTitle, 42), "primary"));
        // rowHeight uses integer division, so a few units may stay unused at the bottom. Bars fill
        // 70% of a row, split equally between series unless stacked.
        int rowHeight = (bottom - top) / categories.Length;
        double barHeight = rowHeight * .7;
        double barHeightInSeries = barHeight / (stacks is null ? data.Series.Length : 1);
        bool plain = data.Series.Length == 1;
        var deferred = new List<XElement>();
        for (int position = 0; position < categories.Length; position++)
        {
            double centre = top + rowHeight * (position + .5);
            svg.Add(Text(left - 4, centre + 3, Shorten(categories[position].Label, 18), 8, "end", false, plain ? ReportChartAppearance.PointColor(chart, data, data.Series[0], position) : "#22354b"));
            for (int index = 0; index < data.Series.Length; index++)
            {
                var series = data.Series[index];
                if (series.Values[position] is not decimal value) continue;
                var box = stacks is null ? null : stacks[index];
                // Each bar runs from start to end on the value axis. Unstacked bars start at zero
                // and step down by series index inside the row, with a 0.04 lane offset, and are
                // 92% of a lane high.
                double end = X(box == null ? value : box[position].Item2), start = box == null ? zero : X(box[position].Item1), y = centre - barHeight / 2 + ((box == null ? index : 0) + .04) * barHeightInSeries;
                var mark = new XElement(Svg + "rect",
                    A("x", Math.Min(end, start)), A("y", y), A("width", Math.Max(0.5, Math.Abs(end - start))),
                    A("height", barHeightInSeries * .92), new XAttribute("fill", plain ? ReportChartAppearance.PointColor(chart, data, series, position) : ReportChartAppearance.SeriesColor(chart, data, series, index)));
                AddPoint(mark, chart, categories[position], series, value);
                svg.Add(mark);
                if (series.ShowValues)
                {
                    string label = ReportChartAppearance.FormatValue(chart, series, value);
                    double labelWidth = label.Length * 4.4 + 2;
                    // Stacked segments get a centred label only when it fits inside with 2 units
                    // to spare; narrower segments get none.
                    if (box != null && Math.Abs(end - start) < labelWidth + 2) continue;
                    // Unstacked labels go outside the bar end when they fit before the plot edge,
                    // at left for negatives or 336 for positives, otherwise inside. (value < 0) ==
                    // outside picks the side: a positive outside label starts at end + 3, a
                    // positive inside one ends at end - 3, and negatives mirror this.
                    bool outside = value < 0 ? end - 3 - labelWidth >= left : end + 3 + labelWidth <= 336;
                    XElement valueLabel = box != null ? ValueLabel(series, label, (start + end) / 2, y + barHeightInSeries * .46 + 3, "middle") :
                        ValueLabel(series, label, value < 0 == outside ? end - 3 : end + 3, y + barHeightInSeries * .46 + 3, value < 0 == outside ? "end" : "start");
                    valueLabel.Add(new XAttribute("stroke", "white"), new XAttribute("stroke-width", 2), new XAttribute("paint-order", "stroke"));
                    deferred.Add(valueLabel);
                }
            }
        }
        // Labels are appended after every bar so no later bar covers them.
        svg.Add(deferred);
        DrawLegend(svg, legend, data.Series.Select((series, index) => (series.Label, ReportChartAppearance.SeriesColor(chart, data, series, index))).ToArray());

        // X maps a value through the scale's fraction across the plot width, so fraction 0 is left
        // and 1 is right.
        double X(decimal value) => left + scale.Fraction(value) * (right - left);
    }

    /// <summary>
    /// A hidden legend draws nothing. Side legends stack entries 12 units apart from y 40 in the
    /// left or right column; top and bottom legends use three columns 109 units wide and 10-unit
    /// rows, a bottom block starting at 195 minus its height.
    /// </summary>
    static void DrawLegend(XElement svg, ReportChartLegend legend, (string Label, string Color)[] entries, bool pie = false, bool pieValues = false)
    {
        if (legend == ReportChartLegend.Hidden) return;
        var group = new XElement(Svg + "g", new XAttribute("data-chart-legend", legend.ToString().ToLowerInvariant()));
        bool side = legend is ReportChartLegend.Left or ReportChartLegend.Right;
        double sideWidth = pie ? PieLegendWidth : SideLegendWidth;
        for (int position = 0; position < entries.Length; position++)
        {
            var (label, color) = entries[position];
            double columnX = side ? legend == ReportChartLegend.Left ? 12 : 340 - sideWidth + 4 : 12 + position % 3 * 109;
            int rowY = side ? 40 + position * 12 : (legend == ReportChartLegend.Top ? 32 : 195 - HorizontalLegendHeight(entries.Length)) + position / 3 * 10;
            // Labels are cut by the room available: 12 in a pie side legend that shares rows with
            // value labels, 24 in other pie side legends, 16 in other side legends and 20 in
            // horizontal ones.
            int labelLength = side ? pie ? pieValues ? 12 : 24 : 16 : 20;
            group.Add(new XElement(Svg + "rect", A("x", columnX), A("y", rowY - 6), A("width", 7), A("height", 7), new XAttribute("fill", color)),
                Text(columnX + 11, rowY, Shorten(label, labelLength), 8));
        }
        svg.Add(group);
    }

    /// <summary>
    /// Rows hold three entries: the first row takes 12 units and each further row 10, so 1 to 3
    /// entries give 12 and 4 to 6 give 22.
    /// </summary>
    static int HorizontalLegendHeight(int entries) => 12 + ((entries + 2) / 3 - 1) * 10;

    /// <summary>
    /// The rotation is placed before the transform that ReportSvgText.Draw already set on the text,
    /// so that transform applies first and the result turns about (x, y); the code expects the
    /// attribute to be present.
    /// </summary>
    static XElement AxisTitle(double x, double y, string title, string axis, int rotation = 0)
    {
        var text = Text(x, y, title, 8, "middle", true, "#22354b");
        text.Add(new XAttribute("data-chart-axis-title", axis));
        if (rotation != 0) text.SetAttributeValue("transform", $"rotate({rotation} {N(x)} {N(y)}) {text.Attribute("transform")!.Value}");
        return text;
    }

    /// <summary>
    /// Bubble area, not radius, follows size: the radius is 14 × √(size / largest), so size 25
    /// against a largest of 100 gives 7. Radii never drop below 1.5, and every bubble uses 1.5 when
    /// the largest size is zero or missing.
    /// </summary>
    static double BubbleRadius(ReportChartValues series, int index)
    {
        decimal largest = series.Sizes.Max() ?? 0;
        return largest == 0 ? 1.5 : Math.Max(1.5, 14 * Math.Sqrt((double)(series.Sizes[index] ?? 0) / (double)largest));
    }

    /// <summary>
    /// Tags a mark with its category, value, series, value axis and, when present, size and ISO
    /// date, and adds a title child shown as a tooltip; absent parts are null and skipped by Add.
    /// </summary>
    static void AddPoint(XElement mark, ReportChartObject chart, ReportChartCategory category, ReportChartValues series, decimal value, decimal? size = null) => mark.Add(
        new XAttribute("data-chart-label", category.Label), new XAttribute("data-chart-value", value),
        size is null ? null : new XAttribute("data-chart-size", size),
        new XAttribute("data-chart-series", series.Label), new XAttribute("data-chart-value-axis", series.Axis.ToString().ToLowerInvariant()),
        category.Date is null ? null : new XAttribute("data-chart-date", category.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        new XElement(Svg + "title", category.Label + " · " + series.Label + " · " + ReportChartAppearance.FormatValue(chart, series, value) + (size is null ? "" : " · boyut " + size.Value.ToString("N2", ReportChartAppearance.Turkish))));

    static XElement ValueLabel(ReportChartValues series, string value, double x, double y, string align)
    {
        var label = Text(x, y, value, 8, align, true, "#22354b");
        label.Add(new XAttribute("data-chart-value-label", series.Label));
        return label;
    }

    /// <summary>
    /// Percentage scales show ticks multiplied by 100 as whole percents. Without a format code,
    /// AxisLabel picks the style. Large values swap the fixed-decimal part of the code for
    /// scientific notation, from 100,000 for the percent format and from 10,000,000 otherwise.
    /// </summary>
    static string[] TickLabels(ReportChartScale scale, ReportChartNumberFormat format) => scale.Ticks.Select(tick =>
    {
        double value = (double)tick;
        if (scale.Percent) return value.ToString("0%", ReportChartAppearance.Turkish);
        string code = ReportChartAppearance.FormatCode(format);
        if (code is null) return AxisLabel(value);
        if (Math.Abs(value) >= (format == ReportChartNumberFormat.Percent ? 100000 : 10000000))
            code = code.Replace(format == ReportChartNumberFormat.Percent ? "0.00" : "#,##0.00", "0.##E+0", StringComparison.Ordinal);
        return value.ToString(code, ReportChartAppearance.Turkish);
    }).ToArray();

    /// <summary>
    /// Coordinates are rounded to three decimals before ReportSvgText.Draw receives them, matching
    /// the precision of N.
    /// </summary>
    static XElement Text(double x, double y, string value, double size, string align = "start", bool bold = false, string fill = "#22354b") =>
        ReportSvgText.Draw(value, Math.Round((decimal)x, 3), Math.Round((decimal)y, 3), (decimal)size, fill, bold, false, align);

    static XElement Line(double x, double y, double endX, double endY, string color) =>
        new(Svg + "line", A("x1", x), A("y1", y), A("x2", endX), A("y2", endY), new XAttribute("stroke", color));

    /// <summary>
    /// Magnitudes of at least one million, or non-zero ones below 0.01, use scientific notation;
    /// everything else, including zero, gets digit grouping and up to two decimals, so 1234.5
    /// prints grouped and 2500000 in exponent form.
    /// </summary>
    static string AxisLabel(double value)
    {
        double magnitude = Math.Abs(value);
        return magnitude is >= 1_000_000 or > 0 and < .01
            ? value.ToString("0.##E+0", ReportChartAppearance.Turkish)
            : value.ToString("#,0.##", ReportChartAppearance.Turkish);
    }

    /// <summary>
    /// Counts text elements rather than chars, so combining marks stay with their base.
    /// ParseCombiningCharacters returns each element's start index, and a longer string keeps its
    /// first max - 1 elements plus an ellipsis, max elements in all; a longer string therefore
    /// needs max of at least 1.
    /// </summary>
    static string Shorten(string value, int max)
    {
        var elements = StringInfo.ParseCombiningCharacters(value);
        return elements.Length <= max ? value : value[..elements[max - 1]] + "…";
    }

    /// <summary>
    /// Attribute numbers use invariant culture with at most three decimals, so SVG always gets a
    /// dot as the decimal separator.
    /// </summary>
    static XAttribute A(string name, double value) => new(name, N(value));
    static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A filled rectangle whose optional part name becomes data-gantt-part.
    /// </summary>
    internal static XElement Rect(double x, double y, double w, double h, string color, string? part = null) =>
        new(Svg + "rect", A("x", x), A("y", y), A("width", w), A("height", h), new XAttribute("fill", color), part == null ? null : new XAttribute("data-gantt-part", part));

    /// <summary>
    /// Draws a Gantt chart with one 14-unit row per task, a day-based time axis, optional weekend
    /// shading, predecessor connectors, planned and completed bars and a two-entry legend. Its
    /// height grows with the task count, so it rewrites the viewBox that Render set. The second and
    /// third series supply the completed and planned colours.
    /// </summary>
    static void DrawGantt(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        var tasks = data.Gantt;
        var culture = ReportCulture.Current.Info;
        // The day count is inclusive: tasks starting on day 100 and ending no later than day 109
        // give days = 10.
        int first = tasks.Min(task => task.Start.DayNumber), days = tasks.Max(task => task.End.DayNumber) + 1 - first;
        double left = 112 + (legend == ReportChartLegend.Left ? 57 : 0);
        double right = 308 - (legend == ReportChartLegend.Right ? 57 : 0);
        double top = legend == ReportChartLegend.Top ? 58 : 40;
        double height = top + tasks.Length * 14;
        // The viewBox height is the bottom of the last row plus room for the legend below, never
        // less than 112.
        svg.SetAttributeValue("viewBox", "0 0 " + N(340) + " " + N(Math.Max(112, height + (legend == ReportChartLegend.Bottom ? 27 : 12))));
        svg.SetAttributeValue("data-gantt-start", DateOnly.FromDayNumber(first).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        svg.SetAttributeValue("data-gantt-days", days);
        string actual = data.Series[1].Color, planned = data.Series[2].Color;
        var positions = tasks.Select((task, index) => (
            Task: task, Start: X(task.Start.DayNumber), End: X(task.End.DayNumber + 1), Y: top + (index + .5) * 14)).ToArray();
        // Predecessors are looked up by key ignoring case; ToDictionary throws when two tasks
        // share a key under that comparison.
        var byKey = positions.ToDictionary(item => item.Task.Key, StringComparer.OrdinalIgnoreCase);

        // Weekend days get a shaded column, but only for spans of up to 92 days.
        if (chart.Gantt.ShadeWeekends && days <= 92)
        {
            var shading = new XElement(Svg + "g", new XAttribute("data-gantt-weekends", ""));
            for (int day = first; day < first + days; day++)
            {
                var date = DateOnly.FromDayNumber(day);
                if (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                    shading.Add(Rect(X(day), top, X(day + 1) - X(day), height - top, "#F4F1E8"));
            }

            svg.Add(shading);
        }

        // Tick spacing grows with the span: daily up to a week, every second day up to two weeks,
        // weekly up to 43 days, fortnightly up to 86, then every 30, 62 and 183 days; spans over a
        // year show month and year.
        int tickSpan = days <= 7 ? 1 : days <= 14 ? 2 : days <= 43 ? 7 : days <= 86 ? 14 : days <= 182 ? 30 : days <= 366 ? 62 : 183;
        for (int day = 0; day < days; day += tickSpan)
        {
            double x = X(first + day);
            var date = DateOnly.FromDayNumber(first + day);
            if (!chart.HideGridlines) svg.Add(Line(x, top, x, height, "#DCE5ED"));
            // The first tick label is left-aligned so it does not spill past the left edge of the
            // plot.
            svg.Add(Text(x, top - 5, date.ToString(days > 366 ? "MM.yy" : "dd.MM", culture), 7, day == 0 ? "start" : "middle"));
        }

        // Row lines and connectors are drawn before any bar, so the bars paint over them.
        foreach (var item in positions)
        {
            if (!chart.HideGridlines) svg.Add(Line(11, item.Y + 7, right, item.Y + 7, "#E5EBF0"));
            foreach (string predecessor in item.Task.Predecessors)
            {
                if (!byKey.TryGetValue(predecessor, out var source)) continue;
                // Connectors leave the predecessor's end, go 3 units right, kept inside the plot,
                // turn to the successor's row and run to its start. The arrowhead's tip sits at
                // that start and points the way the last segment travels: left when the start lies
                // before the turn, right otherwise. Unknown predecessor keys are skipped.
                double cut = Math.Min(right - 1, source.End + 3), endX = item.Start, direction = endX < cut ? 2.5 : -2.5;
                svg.Add(new XElement(Svg + "g", new XAttribute("data-gantt-predecessor", predecessor), new XAttribute("data-gantt-successor", item.Task.Key),
                    new XElement(Svg + "path", new XAttribute("d", $"M {N(source.End)} {N(source.Y)} H {N(cut)} V {N(item.Y)} H {N(endX)}"),
                        new XAttribute("fill", "none"), new XAttribute("stroke", "#687C91"), new XAttribute("stroke-width", ".8")),
                    new XElement(Svg + "path", new XAttribute("d", $"M {N(endX)} {N(item.Y)} l {N(direction)} -1.5 v 3 Z"), new XAttribute("fill", "#687C91"))));
            }
        }

        foreach (var item in positions)
        {
            var task = item.Task;
            // The completed width is the span times the progress percent: 40 on a 50-unit bar
            // fills 20 units. Zero progress adds no overlay.
            double width = (item.End - item.Start) * (double)(task.Progress / 100m);
            string hover = $"{task.Label} · {task.Start.ToString("dd.MM.yyyy", culture)} – {task.End.ToString("dd.MM.yyyy", culture)} · %{task.Progress.ToString("0.##", culture)}";
            // The planned colour covers the whole span and the completed overlay sits on top; the
            // group's title gives label, dates and progress on hover.
            var bar = new XElement(Svg + "g", new XAttribute("data-gantt-task", task.Key), new XAttribute("data-gantt-progress", task.Progress), new XAttribute("data-gantt-days", task.Days),
                new XElement(Svg + "title", hover), Text(12 + (legend == ReportChartLegend.Left ? 57 : 0), item.Y + 2.5, Shorten(task.Label, 23), 8), Rect(item.Start, item.Y - 3.25, item.End - item.Start, 6.5, planned));
            if (width > 0) bar.Add(Rect(item.Start, item.Y - 3.25, width, 6.5, actual, "complete"));
            if (chart.Gantt.ProgressColumn is not null) bar.Add(Text(right + 4, item.Y + 2.5, "%" + task.Progress.ToString("0.#", culture), 7));
            svg.Add(bar);
        }

        // Axis lines come last so they lie above the bars.
        svg.Add(Line(left, top, left, height, "#91A3B5"), Line(left, height, right, height, "#91A3B5"));
        if (legend == ReportChartLegend.Hidden) return;
        // The two legend entries go side by side, 75 units apart, for a top or bottom legend and
        // stack 13 units apart for a side legend.
        double legendY = legend == ReportChartLegend.Top ? 29 : legend == ReportChartLegend.Bottom ? height + 13 : top + 7;
        double legendX = legend == ReportChartLegend.Left ? 9 : legend == ReportChartLegend.Right ? right + 34 : left;
        bool side = legend is ReportChartLegend.Left or ReportChartLegend.Right;
        DrawGanttLegend(svg, legendX, legendY, data.Series[1]);
        DrawGanttLegend(svg, side ? legendX : legendX + 75, side ? legendY + 13 : legendY, data.Series[2]);

        // X maps a day number across the plot; a task's end uses the following day, so a one-day
        // task still has width.
        double X(int day) => left + (double)(day - first) / days * (right - left);
    }

    /// <summary>
    /// Legend swatch and label for one Gantt series, with the label cut to 11 characters.
    /// </summary>
    static void DrawGanttLegend(XElement svg, double x, double y, ReportChartValues series) =>
        svg.Add(Rect(x, y - 5, 7, 6, series.Color), Text(x + 10, y, Shorten(series.Label, 11), 7));

    /// <summary>
    /// Draws a half or full dial: coloured bands from ReportChartGauge, edge labels, a needle at
    /// the first value and the formatted value below. Angles follow SVG and grow clockwise from the
    /// positive x axis, because y points down.
    /// </summary>
    static void DrawGauge(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        // The first value and both primary axis limits must be present; .Value throws when any of
        // them is null.
        var series = data.Series[0]; decimal value = series.Values[0]!.Value, minimum = chart.PrimaryAxisMin!.Value, maximum = chart.PrimaryAxisMax!.Value;
        var bands = ReportChartGauge.Bands(chart, data);
        bool full = chart.GaugeFull;
        // A half gauge starts at nine o'clock (π) and sweeps π over the top to three o'clock; a
        // full one starts at bottom left (3π/4) and sweeps 3π/2 to bottom right. On a half gauge a
        // fraction of 0.25 gives 5π/4, upper left.
        double start = full ? 3 * Math.PI / 4 : Math.PI, sweep = full ? 3 * Math.PI / 2 : Math.PI;
        int legendHeight = ReportChartDrawing.HorizontalLegendHeight(bands.Length);
        int top = legend == ReportChartLegend.Top ? 34 + legendHeight : 34;
        int bottom = legend == ReportChartLegend.Bottom ? 186 - legendHeight : 186;
        double cx = legend == ReportChartLegend.Left ? 214 : legend == ReportChartLegend.Right ? 126 : 170;
        // A half dial uses only the space above its centre, so the centre moves 36 units below the
        // middle and the radius is limited by the room above it.
        int cy = full ? (top + bottom) / 2 - 4 : (top + bottom) / 2 + 36;
        int radius = full ? Math.Min(64, (bottom - top) / 2 - 12) : Math.Min(80, cy - top - 12);
        double inner = radius * .62;
        double angle = start + sweep * ReportChartGauge.Fraction(chart, value);
        svg.SetAttributeValue("data-chart-min", minimum);
        svg.SetAttributeValue("data-chart-max", maximum);
        var bandGroup = new XElement(Svg + "g", new XAttribute("data-chart-gauge", full ? "full" : "half"));
        for (int band = 0; band < bands.Length; band++)
        {
            var item = bands[band];
            var path = Ring(cx, cy, radius, inner, start + sweep * ReportChartGauge.Fraction(chart, item.Lower), start + sweep * ReportChartGauge.Fraction(chart, item.Upper), false);
            path.Add(new XAttribute("fill", item.Color), new XAttribute("data-chart-gauge-band", band), new XAttribute("data-chart-from", item.Lower), new XAttribute("data-chart-to", item.Upper), new XElement(Svg + "title", ReportChartGauge.Range(item, chart)));
            bandGroup.Add(path);
        }
        svg.Add(bandGroup);
        // Edge labels go at each band's lower bound and the last band's upper bound, 9 units
        // outside the ring, aligned away from the dial on the left and right and centred near the
        // top and bottom.
        foreach (decimal edge in bands.Select(band => band.Lower).Append(bands[^1].Upper))
        {
            double edgeAngle = start + sweep * ReportChartGauge.Fraction(chart, edge), cosine = Math.Cos(edgeAngle);
            var text = Text(cx + (radius + 9) * cosine, cy + (radius + 9) * Math.Sin(edgeAngle) + 3, ReportChartGauge.Label(chart, edge), 7, cosine > .3 ? "start" : cosine < -.3 ? "end" : "middle");
            text.Add(new XAttribute("data-chart-gauge-edge", edge));
            svg.Add(text);
        }
        // The needle reaches 92% of the radius, ending inside the bands; its angle is also exposed
        // in degrees.
        var needle = Line(cx, cy, cx + radius * .92 * Math.Cos(angle), cy + radius * .92 * Math.Sin(angle), "#22354b");
        needle.Add(new XAttribute("stroke-width", "2"), new XAttribute("stroke-linecap", "round"), new XAttribute("data-chart-gauge-needle", series.Label), new XAttribute("data-chart-value", value), new XAttribute("data-chart-angle", Math.Round(angle * 180 / Math.PI, 2).ToString("0.##", CultureInfo.InvariantCulture)));
        svg.Add(needle, new XElement(Svg + "circle", A("cx", cx), A("cy", cy), A("r", 4), new XAttribute("fill", "#22354b")));
        // The value sits inside a full dial's lower opening, or just under the centre of a half
        // dial.
        var gaugeValue = Text(cx, full ? cy + radius * .78 : cy + 26, ReportChartAppearance.FormatValue(chart, series, value), 13, "middle", true, "#22354b");
        gaugeValue.Add(new XAttribute("data-chart-gauge-value", series.Label));
        svg.Add(gaugeValue);
        DrawLegend(svg, legend, bands.Select(band => (ReportChartGauge.Range(band, chart), band.Color)).ToArray());
    }

    /// <summary>
    /// Draws candlesticks from four series read in order as open, high, low and close; every value
    /// must be present, because .Value throws on null. Layout follows the axis drawer without a
    /// secondary axis.
    /// </summary>
    static void DrawCandles(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        bool dated = chart.Axis == ReportChartAxis.Date;
        var categories = data.Categories;
        var scale = ReportChartScale.For(chart, data);
        var labels = ReportChartDrawing.TickLabels(scale, chart.PrimaryNumberFormat);
        var (risingColor, fallingColor) = ReportChartAppearance.CandleColors(chart, data);
        bool hasCategoryTitle = !string.IsNullOrWhiteSpace(chart.CategoryAxisTitle);
        bool hasPrimaryTitle = !string.IsNullOrWhiteSpace(chart.PrimaryAxisTitle);
        int categoryLabelHeight = dated ? 17 : 15 + 10 * ((categories.Length + 2) / 3 - 1);
        int legendHeight = ReportChartDrawing.HorizontalLegendHeight(2);
        double left = Math.Max(58, labels.Max(label => label.Length) * 4.7 + 8) + (hasPrimaryTitle ? 12 : 0) + (legend == ReportChartLegend.Left ? SideLegendWidth : 0);
        double right = 324 - (legend == ReportChartLegend.Right ? SideLegendWidth : 0);
        int top = 34 + (legend == ReportChartLegend.Top ? legendHeight : 0);
        int bottom = Math.Min(116, 186 - categoryLabelHeight - (hasCategoryTitle ? 13 : 0) - (legend == ReportChartLegend.Bottom ? legendHeight : 0));
        svg.SetAttributeValue("data-chart-min", scale.Min);
        svg.SetAttributeValue("data-chart-max", scale.Max);
        for (int index = 0; index < scale.Ticks.Length; index++)
        {
            double y = Y(scale.Ticks[index]);
            if (!chart.HideGridlines) svg.Add(Line(left, y, right, y, "#dce3eb"));
            svg.Add(Text(left - 4, y + 2.5, labels[index], 8, "end"));
        }
        svg.Add(Line(left, top, left, bottom, "#97a8ba"), Line(left, bottom, right, bottom, "#97a8ba"));
        if (hasPrimaryTitle) svg.Add(AxisTitle(legend == ReportChartLegend.Left ? 96 : 8, (top + bottom) / 2, Shorten(chart.PrimaryAxisTitle, (int)((bottom - top + 28) / 4.5)), "primary", -90));
        double step = (right - left) / categories.Length;
        int daySpan = dated ? categories[^1].Date!.Value.DayNumber - categories[0].Date!.Value.DayNumber : 0;
        double[] centres = categories.Select((category, index) => left + step / 2 + (daySpan == 0 ? index * step : (right - left - step) * (category.Date!.Value.DayNumber - categories[0].Date!.Value.DayNumber) / daySpan)).ToArray();
        // Candle bodies are 60% of the closest spacing between centres, and at least 1 unit wide.
        double barWidth = Math.Max(1, Math.Min(step, centres.Zip(centres.Skip(1), (first, second) => second - first).DefaultIfEmpty(step).Min()) * .6);
        for (int index = 0; index < categories.Length; index++)
        {
            var quote = data.Series.Select(series => series.Values[index]!.Value).ToArray();
            decimal open = quote[0], high = quote[1], low = quote[2], close = quote[3];
            // A close equal to the open counts as rising.
            string color = close >= open ? risingColor : fallingColor;
            var candle = new XElement(Svg + "g", new XAttribute("data-chart-candle", categories[index].Label),
                new XAttribute("data-chart-open", open), new XAttribute("data-chart-high", high), new XAttribute("data-chart-low", low), new XAttribute("data-chart-close", close),
                new XAttribute("data-chart-direction", close >= open ? "up" : "down"), categories[index].Date is null ? null : new XAttribute("data-chart-date", categories[index].Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XElement(Svg + "title", categories[index].Label + " · " + string.Join(" · ", data.Series.Select((series, position) => series.Label + " " + ReportChartAppearance.FormatValue(chart, series, quote[position])))));
            var wick = Line(centres[index], Y(high), centres[index], Y(low), color);
            wick.Add(new XAttribute("stroke-width", "1"));
            // The body spans from the higher of open and close down to the lower, at least 1 unit
            // high, so a candle whose open equals its close still shows a line.
            candle.Add(wick, new XElement(Svg + "rect", A("x", centres[index] - barWidth / 2), A("y", Y(Math.Max(open, close))), A("width", barWidth), A("height", Math.Max(1, Math.Abs(Y(open) - Y(close)))), new XAttribute("fill", color)));
            svg.Add(candle);
        }
        // Category labels follow the same numbered-key and spaced-date rules as the axis drawer.
        if (!dated) for (int index = 0; index < categories.Length; index++)
        {
            svg.Add(Text(centres[index], bottom + 9, (index + 1).ToString(CultureInfo.InvariantCulture), 8, "middle"));
            svg.Add(Text(12 + index % 3 * 109, bottom + 20 + index / 3 * 10, $"{index + 1}  {Shorten(categories[index].Label, 19)}", 8));
        }
        else
        {
            double previous = left - 44;
            for (int index = 0; index < categories.Length; index++)
            {
                double x = centres[index];
                if (x < previous + 44 || index > 0 && index < categories.Length - 1 && x > centres[^1] - 44) continue;
                svg.Add(Line(x, bottom, x, bottom + 4, "#97a8ba"), Text(x, bottom + 16, categories[index].Date!.Value.ToString("dd.MM.yy", ReportChartAppearance.Turkish), 8, "middle"));
                previous = x;
            }
        }
        if (hasCategoryTitle) svg.Add(AxisTitle((left + right) / 2, bottom + categoryLabelHeight + (dated ? 10 : 14), Shorten(chart.CategoryAxisTitle, 42), "category"));
        DrawLegend(svg, legend, new[] { ("Artış", risingColor), ("Düşüş", fallingColor) });

        // Y maps a value through the scale's fraction, with 0 at bottom and 1 at top.
        double Y(decimal value) => bottom - scale.Fraction(value) * (bottom - top);
    }

    /// <summary>
    /// Draws radar charts: one spoke per category, starting at twelve o'clock and going clockwise,
    /// and one translucent polygon per series scaled by the scale's fraction.
    /// </summary>
    static void DrawRadar(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        var categories = data.Categories;
        var scale = ReportChartScale.For(chart, data);
        var labels = ReportChartDrawing.TickLabels(scale, chart.PrimaryNumberFormat);
        int legendHeight = ReportChartDrawing.HorizontalLegendHeight(data.Series.Length);
        int top = 34 + (legend == ReportChartLegend.Top ? legendHeight : 0), bottom = 186 - (legend == ReportChartLegend.Bottom ? legendHeight : 0);
        double left = legend == ReportChartLegend.Left ? SideLegendWidth : 0, right = 340 - (legend == ReportChartLegend.Right ? SideLegendWidth : 0);
        // The radius leaves 52 units on each side for category labels and 14 above and below.
        double x = (left + right) / 2, y = (top + bottom) / 2, radius = Math.Min((right - left) / 2 - 52, (bottom - top) / 2 - 14);
        (double X, double Y) Spoke(int spoke, double distance) => (x + distance * Axis(spoke).X, y + distance * Axis(spoke).Y);
        (double X, double Y) Axis(int spoke) => (Math.Cos(-Math.PI / 2 + 2 * Math.PI * spoke / categories.Length), Math.Sin(-Math.PI / 2 + 2 * Math.PI * spoke / categories.Length));
        // This local Ring hides the static one and builds a polygon's points as x,y pairs, one per
        // spoke, at the distance the callback returns.
        string Ring(Func<int, double> distance) => string.Join(" ", Enumerable.Range(0, categories.Length).Select(spoke => Spoke(spoke, distance(spoke))).Select(point => N(point.X) + "," + N(point.Y)));
        svg.SetAttributeValue("data-chart-min", scale.Min);
        svg.SetAttributeValue("data-chart-max", scale.Max);
        // Four grid rings at quarter radii, left out entirely when gridlines are hidden.
        for (int ring = 1; ring <= 4 && !chart.HideGridlines; ring++)
        {
            double distance = radius * ring / 4;
            svg.Add(new XElement(Svg + "polygon", new XAttribute("points", Ring(_ => distance)), new XAttribute("fill", "none"), new XAttribute("stroke", "#dce3eb"), new XAttribute("data-chart-ring", ring)));
        }
        for (int index = 0; index < categories.Length; index++)
        {
            var end = Spoke(index, radius);
            var (directionX, directionY) = Axis(index);
            var labelPoint = Spoke(index, radius + 7);
            // Category labels sit 7 units past the spoke end, moved down below the centre and up
            // above it, and aligned away from the centre on the sides.
            svg.Add(Line(x, y, end.X, end.Y, "#dce3eb"), Text(labelPoint.X, labelPoint.Y + (directionY > .5 ? 8 : directionY < -.5 ? -1 : 3), Shorten(categories[index].Label, 14), 8, directionX > .25 ? "start" : directionX < -.25 ? "end" : "middle"));
        }
        // Ring labels read tick labels 1 to 4 and are drawn even when gridlines are hidden; the
        // label at index 0 is never drawn.
        for (int ring = 1; ring <= 4; ring++)
        {
            var label = Text(x + 3, y - radius * ring / 4 - 2, labels[ring], 7, "start");
            label.Add(new XAttribute("stroke", "white"), new XAttribute("stroke-width", 2), new XAttribute("paint-order", "stroke"));
            svg.Add(label);
        }
        for (int index = 0; index < data.Series.Length; index++)
        {
            var series = data.Series[index]; string color = ReportChartAppearance.SeriesColor(chart, data, series, index);
            // In the polygon a null value counts as 0, while the point markers below skip nulls.
            svg.Add(new XElement(Svg + "polygon", new XAttribute("points", Ring(spoke => radius * scale.Fraction(series.Values[spoke] ?? 0))), new XAttribute("fill", color), new XAttribute("fill-opacity", "0.2"), new XAttribute("stroke", color), new XAttribute("stroke-width", "2"), new XAttribute("data-chart-radar-series", series.Label)));
            for (int position = 0; position < categories.Length; position++)
            {
                if (series.Values[position] is not decimal value) continue;
                var point = Spoke(position, radius * scale.Fraction(value));
                var mark = new XElement(Svg + "circle", A("cx", point.X), A("cy", point.Y), A("r", 3), new XAttribute("fill", color));
                AddPoint(mark, chart, categories[position], series, value);
                svg.Add(mark);
                if (series.ShowValues)
                {
                    var vertex = Axis(position);
                    double directionX = vertex.X, directionY = vertex.Y;
                    // Value labels move 9 units outward along their spoke so they clear the
                    // marker.
                    var valueLabel = ValueLabel(series, ReportChartAppearance.FormatValue(chart, series, value), point.X + directionX * 9, point.Y + directionY * 9 + 3, "middle");
                    valueLabel.Add(new XAttribute("stroke", "white"), new XAttribute("stroke-width", 2), new XAttribute("paint-order", "stroke")); svg.Add(valueLabel);
                }
            }
        }
        DrawLegend(svg, legend, data.Series.Select((series, index) => (series.Label, ReportChartAppearance.SeriesColor(chart, data, series, index))).ToArray());
    }

    /// <summary>
    /// Draws a funnel from the first series. Each category is a trapezoid whose top width is its
    /// value over the largest value times the plot width and whose bottom width is the next
    /// category's, so neighbours join; the last one tapers to 70% of its own width.
    /// </summary>
    static void DrawFunnel(XElement svg, ReportChartObject chart, ReportChartData data, ReportChartLegend legend)
    {
        var categories = data.Categories;
        var series = data.Series[0];
        double largest = (double)series.Values.Max(value => value ?? 0);
        int legendHeight = ReportChartDrawing.HorizontalLegendHeight(categories.Length);
        int top = 34 + (legend == ReportChartLegend.Top ? legendHeight : 0), bottom = 186 - (legend == ReportChartLegend.Bottom ? legendHeight : 0);
        double left = Math.Min(96, categories.Max(category => Math.Min(category.Label.Length, 18)) * 4.4 + 10) + (legend == ReportChartLegend.Left ? SideLegendWidth : 0);
        double right = 328 - (legend == ReportChartLegend.Right ? SideLegendWidth : 0);
        double middle = (left + right) / 2;
        double Width(decimal? value) => (right - left) * (double)(value ?? 0) / largest;
        // Rows use integer division, and each segment leaves a 1-unit gap at its top and bottom.
        int step = (bottom - top) / categories.Length;
        for (int index = 0; index < categories.Length; index++)
        {
            // A null value leaves its row empty, and a null next value gives a zero bottom width,
            // so the segment narrows to a point.
            if (series.Values[index] is not decimal value) continue;
            double upper = Width(value), lower = index + 1 < categories.Length ? Width(series.Values[index + 1]) : upper * .7;
            int start = top + step * index + 1, end = top + step * (index + 1) - 1;
            string color = ReportChartAppearance.PointColor(chart, data, series, index);
            var segment = new XElement(Svg + "path", new XAttribute("d", $"M {N(middle - upper / 2)} {N(start)} L {N(middle + upper / 2)} {N(start)} L {N(middle + lower / 2)} {N(end)} L {N(middle - lower / 2)} {N(end)} Z"), new XAttribute("fill", color));
            AddPoint(segment, chart, categories[index], series, value);
            svg.Add(segment, Text(left - 4, (start + end) / 2 + 3, Shorten(categories[index].Label, 18), 8, "end", false, color));
            if (series.ShowValues)
            {
                var label = ValueLabel(series, ReportChartAppearance.FormatValue(chart, series, value), middle, (start + end) / 2 + 3, "middle");
                label.Add(new XAttribute("stroke", "white"), new XAttribute("stroke-width", 2), new XAttribute("paint-order", "stroke")); svg.Add(label);
            }
        }
        // The legend has one entry per category, in the same point colours as the segments.
        DrawLegend(svg, legend, categories.Select((category, index) => (category.Label, ReportChartAppearance.PointColor(chart, data, series, index))).ToArray());
    }

}
