/*
 * Turns report layout objects and value bindings into XML elements, and reads pages and bands back
 * from XML into report records. WriteObject names each element after the object's runtime type. It
 * writes the shared attributes first, then one type-specific branch, then the stroke, the rules,
 * the action and the text-only children. On the way back, ReadPage checks a page's allowed
 * attributes and children, reads its guides and optional label, column and watermark settings, and
 * hands each Band to ReadBand, which reads every child as a layout object. The element names
 * written here and the child names ReadBand accepts must stay in step, or a saved layout cannot be
 * loaded again.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportXml
{
    /// <summary>
    /// Writes one layout object to XML. The common position, style and flag attributes come first,
    /// then the type-specific parts, then the stroke, rules and action. For text objects, the
    /// style, value, runs and paragraphs are added last.
    /// </summary>
    private static XElement WriteObject(ReportObject item)
    {
        // The element name comes from the runtime type and must match a child name that ReadBand
        // accepts, or the saved file cannot be read back. An unlisted type throws
        // InvalidDataException instead of being silently dropped.
        var element = new XElement(item switch
        {
            ReportTextObject => "Text",
            ReportImageObject => "Image",
            ReportLineObject => "Line",
            ReportRectangleObject => "Rectangle",
            ReportChartObject => "Chart",
            ReportTableObject => "Table",
            ReportCodeObject => "Code",
            ReportMatrixObject => "Matrix",
            ReportSubreportObject => "Subreport",
            ReportShapeObject => "Shape",
            ReportCheckBoxObject => "CheckBox",
            ReportSparklineObject => "Sparkline",
            ReportProgressObject => "Progress",
            ReportContainerObject => "Container",
            _ => throw new InvalidDataException("Nesne türü desteklenmiyor.")
        },
            A("id", item.Id), A("x", item.X), A("y", item.Y), A("width", item.Width), A("height", item.Height),
            A("styleId", item.StyleId), A("zOrder", item.ZOrder), A("locked", item.Locked), A("fill", item.Fill), A("shiftDown", item.ShiftDown), A("anchorBottom", item.AnchorBottom), A("bookmark", item.Bookmark), A("container", item.ContainerId),
            item.PrintOn is { Length: > 0 } printOn ? A("printOn", string.Join(',', printOn.Select(Token))) : null);
        // At most one branch of this chain runs for an object. Many optional settings in it are
        // written only when they differ from their default. For example, a text object whose
        // checkbox, richText or hideRepeated flag is false gets no attribute for it, and a chart
        // with Sum aggregation, Automatic series form or Classic theme gets no attribute for
        // those. By contrast, wordWrap, canGrow, canShrink and clip are written for every text
        // object whatever their value.
        if (item is ReportTextObject text)
            element.Add(A("format", Token(text.Format)), A("wordWrap", text.WordWrap), A("canGrow", text.CanGrow), A("canShrink", text.CanShrink), A("clip", text.Clip), text.Checkbox ? A("checkbox", true) : null, text.RichText ? A("richText", true) : null, text.HideRepeated ? A("hideRepeated", true) : null, WriteTextLayout(text.LayoutOptions));
        else if (item is ReportImageObject image)
            element.Add(A("resourceId", string.IsNullOrEmpty(image.ResourceId) ? null : image.ResourceId), A("imageColumn", image.ImageColumn), A("sizing", Token(image.Sizing)));
        else if (item is ReportRectangleObject rectangle) { if (rectangle.Shape != default) element.Add(A("shape", Token(rectangle.Shape))); }
        else if (item is ReportLineObject line) element.Add(A("direction", Token(line.Direction)));
        else if (item is ReportChartObject chart)
            element.Add(
                A("type", Token(chart.ChartType)), A("source", chart.DataSourceId), A("category", chart.CategoryColumn),
                A("value", chart.ValueColumn), A("title", chart.Title), chart.IncludeInExcel ? A("includeInExcel", true) : null, chart.Axis == ReportChartAxis.Date ? A("axis", Token(chart.Axis)) : null, A("seriesName", chart.SeriesName), chart.Aggregation != ReportChartAggregation.Sum ? A("aggregation", Token(chart.Aggregation)) : null,
                chart.SeriesAxis == ReportChartValueAxis.Secondary ? A("seriesAxis", Token(chart.SeriesAxis)) : null, chart.SeriesForm != ReportChartSeriesForm.Automatic ? A("seriesForm", Token(chart.SeriesForm)) : null, A("seriesColor", chart.SeriesColor), chart.ShowValues ? A("showValues", true) : null,
                A("categoryAxisTitle", chart.CategoryAxisTitle), A("primaryAxisTitle", chart.PrimaryAxisTitle), A("secondaryAxisTitle", chart.SecondaryAxisTitle), chart.PrimaryNumberFormat != ReportChartNumberFormat.Auto ? A("primaryNumberFormat", Token(chart.PrimaryNumberFormat)) : null,
                chart.SecondaryNumberFormat != ReportChartNumberFormat.Auto ? A("secondaryNumberFormat", Token(chart.SecondaryNumberFormat)) : null, chart.Legend != ReportChartLegend.Auto ? A("legend", Token(chart.Legend)) : null, chart.Grouping != ReportChartGrouping.Clustered ? A("grouping", Token(chart.Grouping)) : null,
                A("sizeColumn", chart.SizeColumn), A("binWidth", chart.BinWidth), chart.SeriesTrendline ? A("trendline", true) : null, chart.SeriesAverageLine ? A("averageLine", true) : null,
                chart.LabelContent != ReportChartLabelContent.Value ? A("labelContent", Token(chart.LabelContent)) : null, A("labelDecimals", chart.LabelDecimals), chart.HideGridlines ? A("hideGridlines", true) : null,
                A("primaryMin", chart.PrimaryAxisMin), A("primaryMax", chart.PrimaryAxisMax), A("secondaryMin", chart.SecondaryAxisMin), A("secondaryMax", chart.SecondaryAxisMax), chart.PrimaryLogarithmic ? A("primaryLog", true) : null, chart.SecondaryLogarithmic ? A("secondaryLog", true) : null, chart.Explosion != 0 ? A("explosion", chart.Explosion) : null, chart.GaugeFull ? A("gaugeFull", true) : null,
                chart.Theme != ReportChartTheme.Classic ? A("theme", Token(chart.Theme)) : null, A("customTheme", chart.CustomThemeId), chart.Gantt is { } gantt ? WriteGantt(gantt) : null,
                chart.GaugeBands.Select(band => new XElement("Band", A("upper", band.Upper), A("color", band.Color))),
                chart.AdditionalSeries.Select(series => new XElement("Series", A("value", series.ValueColumn), A("aggregation", Token(series.Aggregation)), A("name", series.Name),
                    series.Axis == ReportChartValueAxis.Secondary ? A("axis", Token(series.Axis)) : null, A("color", series.Color), series.ShowValues ? A("showValues", true) : null, series.Form != ReportChartSeriesForm.Automatic ? A("form", Token(series.Form)) : null, series.Trendline ? A("trendline", true) : null, series.AverageLine ? A("averageLine", true) : null)));
        else if (item is ReportTableObject table)
        {
            // Columns come before Headings in the element. Each Heading lists the names of the
            // columns it spans as Field children. A column's alignment attribute is written only
            // when an alignment is set, so an unset alignment stays unset after a save.
            element.Add(
                A("source", table.DataSourceId), A("showHeader", table.ShowHeader), A("fontSizePt", table.FontSizePt), A("alternateFill", table.AlternateFill),
                table.Columns.Select(column => new XElement("Column",
                    A("name", column.Name), A("heading", column.Heading), A("weight", column.Weight), A("format", Token(column.Format)), column.Alignment is { } alignment ? A("alignment", Token(alignment)) : null, WriteRule(column.Rule))),
                table.Headings.Select(heading => new XElement("Heading", A("text", heading.Text), heading.Columns.Select(column => new XElement("Field", A("name", column))))));
            // The grid and dynamic column elements are written only when they are set.
            if (table.Grid is { } grid) element.Add(WriteGrid(grid));
            // Because DynamicColumns is added after Grid, a table with both set has its grid
            // element ahead of its dynamic column element, after all Column and Heading children.
            if (table.DynamicColumns is { } dynamicColumns) element.Add(WriteDynamicColumns(dynamicColumns));
        }
        else if (item is ReportCodeObject code) element.Add(A("type", Token(code.CodeType)), A("showText", code.ShowText), WriteValue(code.Value));
        else if (item is ReportMatrixObject matrix)
        {
            // These matrix attributes are written for every matrix, whether or not a Layout is
            // also present.
            element.Add(A("source", matrix.DataSourceId), A("row", matrix.RowColumn), A("column", matrix.ColumnColumn), A("value", matrix.ValueColumn), A("aggregation", Token(matrix.Aggregation)), A("excel", matrix.IncludeInExcel));
            // sortDescending is written only when SortMeasure is set, so a descending flag with no
            // sort measure does not reach the XML. A measure's percent attribute is left out when
            // it is None, and its color scale element is added only when one is set.
            if (matrix.Layout is { } layout) element.Add(new XElement("Layout",
                A("orderColumn", layout.OrderColumn), A("sortMeasure", layout.SortMeasure), layout.SortMeasure is null ? null : A("sortDescending", layout.SortDescending),
                layout.Rows.Select(axis => new XElement("Row", A("column", axis.Column), A("group", Token(axis.Group)))),
                layout.Columns.Select(axis => new XElement("Column", A("column", axis.Column), A("group", Token(axis.Group)))),
                layout.Measures.Select(measure => new XElement("Measure", A("label", measure.Label), A("column", measure.Column), A("aggregation", Token(measure.Aggregation)),
                    measure.Percent == ReportMatrixPercent.None ? null : A("percent", Token(measure.Percent)), measure.ColorScale is { } scale ? WriteMatrixColorScale(scale) : null))));
        }
        else if (item is ReportSubreportObject subreport) element.Add(A("page", subreport.PageId));
        else if (item is ReportShapeObject shape) element.Add(WriteShape(shape));
        else if (item is ReportCheckBoxObject checkBox) element.Add(WriteCheckBox(checkBox));
        else if (item is ReportSparklineObject sparkline) element.Add(WriteSparkline(sparkline));
        else if (item is ReportProgressObject progress) element.Add(WriteProgress(progress));
        else if (item is ReportContainerObject container) element.Add(WriteContainer(container));
        // Stroke is handled outside the type branches, so any object type that carries a stroke
        // gets a Stroke child, written after its type-specific children.
        if (item.Stroke is { } stroke) element.Add(new XElement("Stroke", A("color", stroke.Color), A("width", stroke.Width)));
        // A null Rules list is written like an empty one.
        element.Add(WriteRule(item.Rule), Section("Rules", (item.Rules ?? []).Select(WriteRule)), WriteAction(item.Action));
        // The text-only children are added after Rules and Action, so in a text object's element
        // they always come last.
        if (item is ReportTextObject textObject)
        {
            // Style is added before Value, so a text element holds its style child ahead of the
            // binding that WriteValue builds.
            element.Add(WriteStyle(textObject.Style));
            element.Add(WriteValue(textObject.Value));
            // Runs goes through Section on every text object, even one with no runs, unlike
            // Paragraphs below. Each paragraph reuses WriteRun for its own runs, inside a
            // Paragraph element that also carries its kind and alignment.
            element.Add(Section("Runs", textObject.Runs.Select(WriteRun)));
            // The Paragraphs section is written only when Paragraphs is not null.
            if (textObject.Paragraphs is { } paragraphs) element.Add(Section("Paragraphs", paragraphs.Select(paragraph =>
                new XElement("Paragraph", A("kind", Token(paragraph.Kind)), A("alignment", Token(paragraph.Alignment)), paragraph.Runs.Select(WriteRun)))));
        }
        // The element is returned without a parent, so the code that calls WriteObject decides
        // where it goes in the document.
        return element;
    }

    /// <summary>
    /// Writes a value binding. The binding text becomes the element content, and all other settings
    /// become attributes.
    /// </summary>
    private static XElement WriteValue(ReportValueBinding value)
    {
        // The string converts implicitly to an XName with no namespace, so the element is a plain
        // Value element.
        XName name = "Value";
        // Function and SystemValue are nullable. Each is turned into a token only when it has a
        // value; otherwise null is passed in its place. Text goes last, as the element's content
        // rather than an attribute.
        return new XElement(name, A("kind", Token(value.Kind)), A("source", value.DataSourceId), A("column", value.Column), A("parameter", value.ParameterName),
            A("group", value.GroupId), A("function", value.Function is { } function ? Token(function) : null), A("percentile", value.Percentile),
            A("system", value.SystemValue is { } system ? Token(system) : null), A("runningField", value.RunningFieldId), value.Text);
    }

    /// <summary>
    /// Reads a page, its bands, guides and optional label sheet, column layout and watermark.
    /// Width, height and the four margins are read on every page through Number.
    /// </summary>
    private static ReportPage ReadPage(XElement page)
    {
        // Lists every attribute and child element name a page may carry. Shape checks the page
        // against this list, so any new page attribute has to be added here as well as read below.
        Shape(page, ["id", "name", "skipWhenEmpty", "pageNumberStart", "visibleWhen", "visibleConditionId", "width", "height", "marginLeft", "marginTop", "marginRight", "marginBottom"], ["Band", "Guide", "Labels", "Columns", "Watermark"]);
        // Labels and Columns are each fetched once before the page is built. The same element is
        // then both shape-checked and read, with no second lookup.
        XElement? labels = Single(page, "Labels", false);
        // The label sheet and column settings are optional, so their attributes are checked only
        // when the element is present.
        if (labels is not null) Shape(labels, ["width", "height", "columns", "rows", "gapX", "gapY", "firstSlot"]);
        // Columns follows the same pattern as Labels. It has only the count and gap settings,
        // checked just below when present.
        XElement? columns = Single(page, "Columns", false);
        // The label attributes are read later with Number and Integer, and both the column count
        // and the label sheet's columns, rows and firstSlot go through Integer. A negative value,
        // a sign or a space in any of them is rejected.
        if (columns is not null) Shape(columns, ["count", "gap"]);
        // Guides are shape-checked one at a time inside the Select, so a bad guide fails while the
        // page is being built. Bands keep their document order, because each Band element is
        // mapped in turn through ReadBand. Watermark is passed the Single result even when it is
        // null, so ReadWatermark sees the element whether or not it exists.
        return new ReportPage
        {
            Id = Required(page, "id"),
            Name = Optional(page, "name"),
            Width = Number(page, "width"),
            Height = Number(page, "height"),
            SkipWhenEmptySourceId = Optional(page, "skipWhenEmpty"),
            PageNumberStart = OptionalInteger(page, "pageNumberStart"),
            VisibleWhen = Optional(page, "visibleWhen"),
            VisibleConditionId = Optional(page, "visibleConditionId"),
            Margins = new ReportInsets(Number(page, "marginLeft"), Number(page, "marginTop"), Number(page, "marginRight"), Number(page, "marginBottom")),
            Guides = page.Elements("Guide").Select(guide => { Shape(guide, ["axis", "value"]); return new ReportGuide(Required(guide, "axis"), Number(guide, "value")); }).ToArray(),
            Bands = page.Elements("Band").Select(ReadBand).ToArray(),
            Labels = labels is null ? null : new ReportLabelSheet(Number(labels, "width"), Number(labels, "height"),
                Integer(labels, "columns"), Integer(labels, "rows"), Number(labels, "gapX"), Number(labels, "gapY"), Integer(labels, "firstSlot")),
            Columns = columns is null ? null : new ReportPageColumns(Integer(columns, "count"), Number(columns, "gap")),
            Watermark = ReadWatermark(Single(page, "Watermark", false))
        };
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits only. For example, "12" parses, but "-1", " 3", "+3",
    /// "1,000" and any value above int.MaxValue all throw.
    /// </summary>
    private static int Integer(XElement element, string name) =>
        int.TryParse(Required(element, name), NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : throw new InvalidDataException($"'{name}' tam sayı olmalı.");

    /// <summary>
    /// Reads a band and its objects. The allowed attributes are the fixed list below plus
    /// BandTransformAttributes.
    /// </summary>
    private static ReportBand ReadBand(XElement band)
    {
        // A List is used so that BandTransformAttributes can be appended. The spread below turns
        // it back into the collection Shape takes.
        var bandAttributes = new List<string> { "id", "type", "minHeight", "source", "group", "canGrow", "canBreak", "keepTogether", "newPageBefore", "repeatOnEveryPage", "visibleWhen", "visibleConditionId", "parentBand", "printAtBottom", "fill", "alternateFill" };
        // Adding these names makes them pass the Shape check, alongside the fixed list above.
        bandAttributes.AddRange(BandTransformAttributes);
        // Every child element of a band is read as a layout object. Any child name added here
        // therefore also needs a case in the object reader and a matching name in WriteObject.
        Shape(band, [.. bandAttributes], ["Text", "Image", "Line", "Rectangle", "Chart", "Table", "Matrix", "Code", "Subreport", "Shape", "CheckBox", "Sparkline", "Progress", "Container"]);
        // CanGrow and KeepTogether pass true as a third argument to Boolean, unlike the other band
        // flags. Objects maps every child element through ReadObject in document order, so the
        // object order in the band follows the XML. The Shape check above has already limited
        // those children to the fourteen object names.
        return new ReportBand
        {
            Id = Required(band, "id"),
            Kind = EnumAttribute<ReportBandKind>(band, "type"),
            MinHeight = Number(band, "minHeight"),
            DataSourceId = Optional(band, "source"),
            GroupId = Optional(band, "group"),
            CanGrow = Boolean(band, "canGrow", true),
            CanBreak = Boolean(band, "canBreak"),
            KeepTogether = Boolean(band, "keepTogether", true),
            NewPageBefore = Boolean(band, "newPageBefore"),
            RepeatOnEveryPage = Boolean(band, "repeatOnEveryPage"),
            VisibleWhen = Optional(band, "visibleWhen"),
            VisibleConditionId = Optional(band, "visibleConditionId"),
            ParentBandId = Optional(band, "parentBand"),
            PrintAtBottom = Boolean(band, "printAtBottom"),
            Fill = Optional(band, "fill"),
            AlternateFill = Optional(band, "alternateFill"),
            Filter = Optional(band, "filter"),
            MaxRows = OptionalInteger(band, "maxRows"),
            SkipRows = OptionalInteger(band, "skipRows"),
            DistinctBy = ReadDistinctBy(band),
            Objects = band.Elements().Select(ReadObject).ToArray()
        };
    }
}
