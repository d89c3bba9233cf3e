/*
 * Turns one report-object XML element into a typed ReportObject, and writes action and matrix
 * colour-scale elements back out. ReadObject picks a branch from the element's local name and
 * hands Shape the attribute and child names that branch accepts. It then builds the kind-specific
 * object and copies the properties every kind shares onto it with a record `with` expression.
 * Several kinds go to helpers such as ReadShape, ReadSparkline and ReadContainer, which receive
 * the same shared attribute list. WriteAction omits the kind attribute for the Report kind, and
 * ReadAction falls back to Report when it is missing, so that value round-trips without the
 * attribute.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportXml
{
    /// <summary>
    /// Works in two phases. The switch fixes the concrete type and its own fields. The final `with`
    /// then fills position, fill, stroke, rules, style, action, bookmark, container, print
    /// conditions and layer order. An element name outside the switch's mapping ends in
    /// InvalidDataException before any shared attribute is read.
    /// </summary>
    private static ReportObject ReadObject(XElement element)
    {
        // Every name here is read either in each branch (id, width, height) or in the shared tail
        // of the method. Each branch spreads this list into its own list or passes it to its
        // helper.
        var allowed = new[] { "id", "x", "y", "width", "height", "zOrder", "locked", "fill", "shiftDown", "anchorBottom", "printOn", "styleId", "bookmark", "container" };
        ReportObject result;
        // Maps the case-sensitive local name to a lowercase token. A name such as "text" or
        // "Label" yields null and so reaches the default branch.
        var kind = element.Name.LocalName switch { "Text" => "text", "Line" => "line", "Code" => "code", "Image" => "image", "Chart" => "chart", "Table" => "table", "Shape" => "shape", "Rectangle" => "rectangle", "Subreport" => "subreport", "Matrix" => "matrix", "Sparkline" => "sparkline", "Container" => "container", "CheckBox" => "checkbox", "Progress" => "progress", _ => null };
        switch (kind)
        {
            case "text":
                // The text branch also accepts the names in TextLayoutAttributes, which
                // ReadTextLayout reads into LayoutOptions.
                Shape(element, [.. allowed, "format", "wordWrap", "canGrow", "canShrink", "clip", "checkbox", "richText", "hideRepeated", .. TextLayoutAttributes], ["Stroke", "Style", "Value", "Rule", "Rules", "Runs", "Paragraphs", "Action"]);
                // A missing Style child gives a fresh ReportTextStyle rather than null. Paragraphs
                // stays null unless a Paragraphs element exists, while Runs is always passed to
                // ReadSection. Boolean defaults differ per flag: wordWrap and clip default to
                // true, the other flags to false.
                result = new ReportTextObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), Format = EnumAttribute(element, "format", ReportTextFormat.General), WordWrap = Boolean(element, "wordWrap", true), CanGrow = Boolean(element, "canGrow", false), CanShrink = Boolean(element, "canShrink", false), Clip = Boolean(element, "clip", true), Checkbox = Boolean(element, "checkbox", false), RichText = Boolean(element, "richText", false), HideRepeated = Boolean(element, "hideRepeated", false), LayoutOptions = ReadTextLayout(element), Style = Single(element, "Style", false) is { } style ? ReadStyle(style) : new ReportTextStyle(), Value = ReadValue(Single(element, "Value", true)), Runs = ReadSection(element, "Runs", "Run", ReadRun), Paragraphs = Single(element, "Paragraphs", false) == null ? null : ReadSection(element, "Paragraphs", "Paragraph", ReadParagraph) };
                break;
            case "line":
                Shape(element, [.. allowed, "direction"], ["Stroke", "Rule", "Rules", "Action"]);
                // direction falls back to Horizontal when the attribute is absent.
                result = new ReportLineObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), Direction = EnumAttribute(element, "direction", ReportLineDirection.Horizontal) };
                break;
            case "code":
                Shape(element, [.. allowed, "type", "showText"], ["Stroke", "Rule", "Rules", "Value", "Action"]);
                // type is read with the EnumAttribute overload that takes no fallback, unlike
                // showText, which defaults to false.
                result = new ReportCodeObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), CodeType = EnumAttribute<ReportCodeType>(element, "type"), ShowText = Boolean(element, "showText", false), Value = ReadValue(Single(element, "Value", true)) };
                break;
            case "image":
                Shape(element, [.. allowed, "resourceId", "sizing", "imageColumn"], ["Stroke", "Rule", "Rules", "Action"]);
                // A missing resourceId becomes an empty string, whereas a missing imageColumn
                // stays null.
                result = new ReportImageObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), ResourceId = Optional(element, "resourceId") ?? "", ImageColumn = Optional(element, "imageColumn"), Sizing = EnumAttribute(element, "sizing", ReportImageSizing.Contain) };
                break;
            case "chart":
                // Charts name only Stroke, Series, Band, Gantt and Action as children. Each Series
                // child adds one ReportChartSeries in document order. Each Band child adds one
                // ReportGaugeBand with a numeric upper bound and a required colour.
                Shape(element, [.. allowed, "type", "source", "category", "value", "title", "includeInExcel", "axis", "aggregation", "seriesName", "seriesAxis", "seriesForm", "seriesColor", "showValues", "categoryAxisTitle", "primaryAxisTitle", "secondaryAxisTitle", "primaryNumberFormat", "secondaryNumberFormat", "legend", "grouping", "sizeColumn", "binWidth", "theme", "customTheme", "trendline", "averageLine", "labelContent", "labelDecimals", "hideGridlines", "primaryMin", "primaryMax", "secondaryMin", "secondaryMax", "primaryLog", "secondaryLog", "explosion", "gaugeFull"], ["Stroke", "Series", "Band", "Gantt", "Action"]);
                // axis and aggregation test for the attribute itself before calling EnumAttribute,
                // giving Category and Sum when absent. binWidth, labelDecimals and the four axis
                // limits use the same test, so an absent attribute stays null instead of becoming
                // a number: primaryMin="0" gives 0, while omitting it gives null. explosion
                // instead becomes 0 when absent. The top-level trendline and averageLine fill
                // SeriesTrendline and SeriesAverageLine, while each Series child reads its own.
                var chart = new ReportChartObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), ChartType = EnumAttribute<ReportChartType>(element, "type"),
                    DataSourceId = Required(element, "source"),
                    CategoryColumn = Required(element, "category"),
                    ValueColumn = Optional(element, "value"),
                    Axis = element.Attribute("axis") is null ? ReportChartAxis.Category : EnumAttribute<ReportChartAxis>(element, "axis"),
                    Aggregation = element.Attribute("aggregation") is null ? ReportChartAggregation.Sum : EnumAttribute<ReportChartAggregation>(element, "aggregation"),
                    SeriesName = Optional(element, "seriesName"),
                    SeriesAxis = ReadChartValueAxis(element, "seriesAxis"),
                    SeriesColor = Optional(element, "seriesColor"),
                    SeriesForm = EnumAttribute(element, "seriesForm", ReportChartSeriesForm.Automatic),
                    ShowValues = Boolean(element, "showValues", false),
                    AdditionalSeries = [.. element.Elements("Series").Select(series => { Shape(series, ["value", "aggregation", "name", "axis", "color", "showValues", "trendline", "averageLine", "form"]); return new ReportChartSeries(Optional(series, "value"), EnumAttribute<ReportChartAggregation>(series, "aggregation"), Optional(series, "name"), ReadChartValueAxis(series, "axis"), Optional(series, "color"), Boolean(series, "showValues", false), Boolean(series, "trendline", false), Boolean(series, "averageLine", false), EnumAttribute(series, "form", ReportChartSeriesForm.Automatic)); })],
                    Title = Optional(element, "title"),
                    IncludeInExcel = Boolean(element, "includeInExcel", false),
                    CategoryAxisTitle = Optional(element, "categoryAxisTitle"),
                    PrimaryAxisTitle = Optional(element, "primaryAxisTitle"),
                    SecondaryAxisTitle = Optional(element, "secondaryAxisTitle"),
                    PrimaryNumberFormat = EnumAttribute(element, "primaryNumberFormat", ReportChartNumberFormat.Auto),
                    SecondaryNumberFormat = EnumAttribute(element, "secondaryNumberFormat", ReportChartNumberFormat.Auto),
                    Legend = EnumAttribute(element, "legend", ReportChartLegend.Auto),
                    Grouping = EnumAttribute(element, "grouping", ReportChartGrouping.Clustered),
                    SizeColumn = Optional(element, "sizeColumn"),
                    BinWidth = Optional(element, "binWidth") is null ? null : Number(element, "binWidth"),
                    SeriesTrendline = Boolean(element, "trendline", false),
                    SeriesAverageLine = Boolean(element, "averageLine", false),
                    LabelContent = EnumAttribute(element, "labelContent", ReportChartLabelContent.Value),
                    LabelDecimals = Optional(element, "labelDecimals") is null ? null : Integer(element, "labelDecimals"),
                    HideGridlines = Boolean(element, "hideGridlines", false),
                    PrimaryAxisMin = Optional(element, "primaryMin") is null ? null : Number(element, "primaryMin"),
                    PrimaryAxisMax = Optional(element, "primaryMax") is null ? null : Number(element, "primaryMax"),
                    SecondaryAxisMin = Optional(element, "secondaryMin") is null ? null : Number(element, "secondaryMin"),
                    SecondaryAxisMax = Optional(element, "secondaryMax") is null ? null : Number(element, "secondaryMax"),
                    PrimaryLogarithmic = Boolean(element, "primaryLog", false),
                    SecondaryLogarithmic = Boolean(element, "secondaryLog", false),
                    Explosion = Optional(element, "explosion") is null ? 0 : Integer(element, "explosion"),
                    GaugeFull = Boolean(element, "gaugeFull", false),
                    Gantt = ReadGantt(Single(element, "Gantt", false)),
                    GaugeBands = [.. element.Elements("Band").Select(band => { Shape(band, ["upper", "color"]); return new ReportGaugeBand(Number(band, "upper"), Required(band, "color")); })],
                    Theme = EnumAttribute(element, "theme", ReportChartTheme.Classic),
                    CustomThemeId = Optional(element, "customTheme"),
                };
                result = chart;
                break;
            case "table":
                Shape(element, [.. allowed, "source", "showHeader", "fontSizePt", "alternateFill"], ["Stroke", "Rule", "Rules", "Column", "Heading", "Grid", "DynamicColumns", "Action"]);
                // Each Column child becomes a ReportTableColumn whose alignment is null when the
                // attribute is missing and whose rule comes from ReadRule on that column. Each
                // Heading child carries a required text plus the names of its Field children, in
                // order. Grid and DynamicColumns stay null without their child elements, and
                // showHeader defaults to true.
                var table = new ReportTableObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), DataSourceId = Required(element, "source"), ShowHeader = Boolean(element, "showHeader", true), FontSizePt = Number(element, "fontSizePt"),
                    Columns = [.. element.Elements("Column").Select(column => { Shape(column, ["name", "heading", "weight", "format", "alignment"], ["Rule"]); return new ReportTableColumn(Required(column, "name"), Required(column, "heading"), Number(column, "weight"), EnumAttribute(column, "format", ReportTextFormat.General), Optional(column, "alignment") is null ? null : EnumAttribute<ReportHorizontalAlignment>(column, "alignment"), ReadRule(column)); })],
                    AlternateFill = Optional(element, "alternateFill"),
                    Grid = Single(element, "Grid", false) is { } grid ? ReadGrid(grid) : null,
                    DynamicColumns = Single(element, "DynamicColumns", false) is { } dynamicColumns ? ReadDynamicColumns(dynamicColumns) : null,
                    Headings = [.. element.Elements("Heading").Select(heading => { Shape(heading, ["text"], ["Field"]); return new ReportTableHeading(Required(heading, "text"), [.. heading.Elements("Field").Select(field => { Shape(field, ["name"]); return Required(field, "name"); })]); })],
                };
                result = table;
                break;
            case "shape":
                // ReadShape builds the whole object from the shared list. Its result still passes
                // through the shared tail below.
                result = ReadShape(element, allowed);
                break;
            case "rectangle":
                Shape(element, [.. allowed, "shape"], ["Stroke", "Rule", "Rules", "Action"]);
                // shape falls back to ReportShape.Rectangle when absent.
                result = new ReportRectangleObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), Shape = EnumAttribute(element, "shape", ReportShape.Rectangle) };
                break;
            case "subreport":
                // Only the Action child is named for a subreport, and the page attribute is
                // required and stored as PageId.
                Shape(element, [.. allowed, "page"], ["Action"]);
                result = new ReportSubreportObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), PageId = Required(element, "page") };
                break;
            case "sparkline":
                result = ReadSparkline(element, allowed);
                break;
            case "container":
                result = ReadContainer(element, allowed);
                break;
            case "checkbox":
                result = ReadCheckBox(element, allowed);
                break;
            case "progress":
                result = ReadProgress(element, allowed);
                break;
            case "matrix":
                Shape(element, [.. allowed, "source", "row", "column", "value", "aggregation", "excel"], ["Stroke", "Rule", "Rules", "Layout", "Action"]);
                // excel defaults to true here, unlike a chart's includeInExcel, which defaults to
                // false. Layout stays null without a Layout child. row and column are required,
                // while value may be absent.
                var matrix = new ReportMatrixObject { Id = Required(element, "id"), Width = Number(element, "width"), Height = Number(element, "height"), DataSourceId = Required(element, "source"), RowColumn = Required(element, "row"), ColumnColumn = Required(element, "column"), ValueColumn = Optional(element, "value"),
                    Aggregation = EnumAttribute<ReportChartAggregation>(element, "aggregation"),
                    IncludeInExcel = Boolean(element, "excel", true),
                    Layout = Single(element, "Layout", false) is { } layout ? ReadMatrixLayout(layout) : null,
                };
                result = matrix;
                break;
            default:
                // Reached only for names outside the mapping on the kind line.
                throw new InvalidDataException("Nesne türü desteklenmiyor.");
        }
        // Stroke is optional for every kind. When present it needs a colour and a width; without
        // it, Stroke stays null.
        var stroke = Single(element, "Stroke", false);
        ReportStroke? border = null;
        if (stroke != null) { Shape(stroke, ["color", "width"]); border = new(Required(stroke, "color"), Number(stroke, "width")); }
        var zOrder = Optional(element, "zOrder");
        // Validates zOrder before the `with`, so the later int.Parse cannot fail. Only digits with
        // an optional leading sign pass: "-3" and "+2" are accepted, while " 2", "1.5" and a value
        // beyond the int range throw InvalidDataException. Anything that passes here also
        // satisfies the default integer style of int.Parse.
        if (zOrder != null && !int.TryParse(zOrder, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) throw new InvalidDataException("Katman sırası geçerli bir tamsayı olmalı.");
        // The `with` copies the kind-specific object and sets the shared properties on the copy.
        // printOn is split on commas with no trimming, so "a,b" gives two conditions and "a, b"
        // passes " b" to ReadPrintCondition. An absent printOn leaves PrintOn null, Rules is null
        // without a Rules element, and ZOrder is 0 when zOrder is missing.
        return result with { X = Number(element, "x"), Y = Number(element, "y"), Fill = Optional(element, "fill"), Stroke = border, Rule = ReadRule(element), Rules = Single(element, "Rules", false) == null ? null : ReadSection(element, "Rules", "Rule", ReadRuleElement), StyleId = ReadStyleId(element, "styleId"), ShiftDown = Boolean(element, "shiftDown", false), AnchorBottom = Boolean(element, "anchorBottom", false), Locked = Boolean(element, "locked", false), Action = ReadAction(element), Bookmark = Optional(element, "bookmark"), ContainerId = Optional(element, "container"), PrintOn = Optional(element, "printOn")?.Split(',').Select(ReadPrintCondition).ToArray(), ZOrder = zOrder == null ? 0 : int.Parse(zOrder, CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// A null result adds nothing when given as content to an XElement. Kind Report is left out and
    /// restored by ReadAction's default. Each binding becomes a Bind element holding its parameter
    /// and value.
    /// </summary>
    private static XElement? WriteAction(ReportObjectAction? action) => action is null ? null : new XElement("Action", A("target", action.TargetCode), action.Kind == ReportActionKind.Report ? null : A("kind", Token(action.Kind)), action.Bindings.Select(binding => new XElement("Bind", A("parameter", binding.Parameter), WriteValue(binding.Value))));

    private static ReportObjectAction? ReadAction(XElement element)
    {
        // Without an Action child the object gets no action.
        var action = Single(element, "Action", false);
        if (action is null) return null;
        Shape(action, ["target", "kind"], ["Bind"]);
        // Kind is set by an initializer after the constructor, defaulting to Report. Each Bind
        // child needs a parameter and a Value child, and bindings keep document order.
        return new ReportObjectAction(Required(action, "target"), [.. action.Elements("Bind").Select(bind => { Shape(bind, ["parameter"], ["Value"]); return new ReportActionBinding(Required(bind, "parameter"), ReadValue(Single(bind, "Value", true))); })]) { Kind = EnumAttribute(action, "kind", ReportActionKind.Report) };
    }

    private static ReportMatrixLayout ReadMatrixLayout(XElement element)
    {
        // Row, Column and Measure children are each read in document order. sortDescending
        // defaults to true when the attribute is absent.
        Shape(element, ["orderColumn", "sortMeasure", "sortDescending"], ["Row", "Column", "Measure"]);
        // Each Measure needs a label and an aggregation and may name a column. percent defaults to
        // None, and a colour scale exists only when a ColorScale child is present. Arguments go to
        // the constructor by position: rows, columns, measures, orderColumn, sortMeasure,
        // sortDescending.
        return new([.. element.Elements("Row").Select(Axis)], [.. element.Elements("Column").Select(Axis)], [.. element.Elements("Measure").Select(node => { Shape(node, ["label", "column", "aggregation", "percent"], ["ColorScale"]); var label = Required(node, "label"); var aggregation = EnumAttribute<ReportChartAggregation>(node, "aggregation"); var column = Optional(node, "column"); var percent = EnumAttribute(node, "percent", ReportMatrixPercent.None); return new ReportMatrixMeasure(label, aggregation, column, percent, Single(node, "ColorScale", false) is { } scale ? ReadMatrixColorScale(scale) : null); })], Optional(element, "orderColumn"), Optional(element, "sortMeasure"), Boolean(element, "sortDescending", true));
        // Used for both Row and Column children: each needs a column name and reads group through
        // EnumAttribute with no fallback.
        ReportMatrixAxis Axis(XElement node) { Shape(node, ["column", "group"]); return new ReportMatrixAxis(Required(node, "column"), EnumAttribute<ReportMatrixDateGroup>(node, "group")); }
    }

    /// <summary>
    /// centerAtZero and showLegend are written only when true, so false is expressed by leaving
    /// them out. low, middle and high are always passed on.
    /// </summary>
    private static XElement WriteMatrixColorScale(ReportMatrixColorScale scale) => new("ColorScale", A("low", scale.Low), A("middle", scale.Middle), A("high", scale.High), scale.CenterAtZero ? A("centerAtZero", true) : null, scale.ShowLegend ? A("showLegend", true) : null);
}
