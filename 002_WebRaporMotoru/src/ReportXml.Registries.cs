/*
 * Converts report parts such as styles, value bindings, resources, Excel, PDF and Gantt options,
 * and progress, shape, sparkline, text-layout and watermark objects to and from XML. Each reader
 * first calls Shape to reject unknown attributes, children or text. It then pulls values through
 * Required, Optional, Number, Boolean and EnumAttribute, and fills in defaults for anything left
 * out. The writers skip many attributes whose value matches the default the reader would supply,
 * so reading the output back gives equal values with less XML. Every validation failure is raised
 * as InvalidDataException.
 */
using System.Globalization;
using System.Xml.Linq;
namespace WebRaporMotoru;

/// <summary>Rapor nesnesini sürüm geçmişi olmadan okunur ve diff edilebilir XML'e çevirir.</summary>
public static partial class ReportXml
{
    static ReportMatrixColorScale ReadMatrixColorScale(XElement element)
    {
        // No child elements or text are accepted. The three colour stops must be non-empty
        // strings, and both flags default to false when absent.
        Shape(element, ["low", "middle", "high", "centerAtZero", "showLegend"], [], false);
        return new(Required(element, "low"), Required(element, "middle"), Required(element, "high"), Boolean(element, "centerAtZero", false), Boolean(element, "showLegend", false));
    }

    static ReportValueBinding ReadValue(XElement value)
    {
        // Text is allowed through Shape here, because whether content is legal depends on the
        // kind. Child elements are still rejected.
        Shape(value, ["kind", "source", "column", "parameter", "group", "function", "percentile", "system", "runningField"], [], true);
        var kind = EnumAttribute<ReportValueKind>(value, "kind");
        // For other kinds, whitespace-only content such as indentation passes the check below and
        // is dropped, because Text is set to null.
        bool textOwner = kind is ReportValueKind.Literal or ReportValueKind.Expression;
        // Only Literal and Expression bindings may carry content. For those kinds the content is kept
        // exactly as written, including surrounding whitespace.
        if (!textOwner && !string.IsNullOrWhiteSpace(value.Value))
            throw new InvalidDataException("Yalnız sabit metin veya ifade metin içeriği taşıyabilir.");
        return new()
        {
            Kind = kind,
            Text = textOwner ? value.Value : null,
            DataSourceId = Optional(value, "source"),
            Column = Optional(value, "column"),
            ParameterName = Optional(value, "parameter"),
            GroupId = Optional(value, "group"),
            Function = Optional(value, "function") is null ? null : EnumAttribute<ReportAggregateFunction>(value, "function"),
            Percentile = OptionalNumber(value, "percentile"),
            SystemValue = Optional(value, "system") is null ? null : EnumAttribute<ReportSystemValue>(value, "system"),
            RunningFieldId = Optional(value, "runningField")
        };
    }

    static ReportTextStyle ReadStyle(XElement style)
    {
        // Padding is the only allowed child, and Single allows it at most once. Font size and line
        // height are mandatory decimals.
        Shape(style, ["fontFamily", "fontSizePt", "bold", "italic", "color", "lineHeight", "alignment", "verticalAlignment"], ["Padding"]);
        var padding = Single(style, "Padding", false);
        if (padding is not null) Shape(padding, ["left", "top", "right", "bottom"], []);
        return new()
        {
            FontFamily = Required(style, "fontFamily"),
            FontSizePt = Number(style, "fontSizePt"),
            Bold = Boolean(style, "bold", false),
            Italic = Boolean(style, "italic", false),
            Color = Required(style, "color"),
            LineHeight = Number(style, "lineHeight"),
            Alignment = EnumAttribute(style, "alignment", ReportHorizontalAlignment.Left),
            VerticalAlignment = EnumAttribute(style, "verticalAlignment", ReportVerticalAlignment.Top),
            Padding = padding is null ? new(0, 0, 0, 0) : new(Number(padding, "left"), Number(padding, "top"), Number(padding, "right"), Number(padding, "bottom"))
        };
    }

    static ReportResource ReadResource(XElement resource)
    {
        Shape(resource, ["id", "mediaType"], [], true);
        // Whitespace is removed first, so wrapped or indented Base64 text is accepted and counted
        // without line breaks.
        var compact = new string(resource.Value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The limit is the Base64 length of exactly 2 MiB: 2,097,152 bytes / 3 = 699,050.67,
        // rounded up to 699,051 groups, times 4 characters = 2,796,204. The check runs before
        // decoding, so oversized input is never decoded.
        if (compact.Length > 2_796_204) throw new InvalidDataException("Resim kaynağı 2 MiB sınırını aşıyor.");
        try { return new(Required(resource, "id"), Required(resource, "mediaType"), Convert.FromBase64String(compact)); }
        catch (FormatException exception) { throw new InvalidDataException("Resim kaynağının Base64 içeriği geçersiz.", exception); }
    }

    /// <summary>
    /// Reads a list container that appears at most once. If the section is absent, the result is an
    /// empty array rather than an error. If present, it may hold only childName elements, with no
    /// attributes or text, and each child is passed to read in document order.
    /// </summary>
    static T[] ReadSection<T>(XElement root, string sectionName, string childName, Func<XElement, T> read)
    {
        var section = Single(root, sectionName, false);
        if (section is null) return [];
        Shape(section, [], [childName]);
        return section.Elements(childName).Select(read).ToArray();
    }

    static XElement? Section(string name, IEnumerable<XElement?> children)
    {
        var values = children.ToArray();
        // Returning null for an empty input lets the caller pass the result straight into an
        // XElement constructor, which ignores null content, so empty sections are left out of the
        // output.
        return values.Length == 0 ? null : new XElement(name, values);
    }

    /// <summary>
    /// Null values give no attribute. Decimals are written with invariant culture, so 1.5m becomes
    /// "1.5" on every machine. Other values go to the XAttribute constructor, which writes bool as
    /// lowercase "true"/"false", the only spellings Boolean accepts.
    /// </summary>
    static XAttribute? A(string name, object? value) => value is null ? null : new(name, value is decimal d ? d.ToString(CultureInfo.InvariantCulture) : value);

    /// <summary>
    /// Turns an enum member name into the XML token by lowercasing only its first character, so
    /// DarkBlue becomes "darkBlue". EnumAttribute relies on this exact mapping when reading.
    /// </summary>
    static string Token<T>(T value) where T : struct, Enum
    {
        var raw = value.ToString();
        var first = char.ToLowerInvariant(raw[0]);
        return first + raw[1..];
    }

    static T EnumAttribute<T>(XElement element, string name, T? fallback = null) where T : struct, Enum
    {
        var token = Optional(element, name);
        // The fallback applies only when the attribute is absent. A present value that matches no
        // token, including the wrong case such as "Left", falls through to the exception.
        if (token is null && fallback is { } value) return value;
        // The lookup is a linear search comparing each member's Token with the attribute text,
        // using ordinal string equality. With no fallback and no attribute, token is null, nothing
        // matches, and the method throws.
        foreach (var candidate in Enum.GetValues<T>())
            if (Token(candidate) == token) return candidate;
        throw new InvalidDataException($"'{element.Name}' öğesindeki '{name}' değeri geçersiz.");
    }

    /// <summary>
    /// Lets callers pass a plain enum value as the default. It forwards the value as a nullable so
    /// the method above does the work.
    /// </summary>
    static T EnumAttribute<T>(XElement element, string name, T fallback) where T : struct, Enum => EnumAttribute(element, name, (T?)fallback);

    /// <summary>
    /// Only an optional leading sign and a decimal point are allowed. "-2.5" parses, but "1,5",
    /// "1e3", " 3" and grouped thousands throw. Missing or empty values already fail in Required,
    /// before parsing.
    /// </summary>
    static decimal Number(XElement element, string name) => decimal.TryParse(Required(element, name), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
        ? value : throw new InvalidDataException($"'{name}' ölçüsü noktalı ondalık biçiminde olmalı.");

    static bool Boolean(XElement element, string name, bool fallback = false) =>
        Optional(element, name) switch { "true" => true, "false" => false, null => fallback, _ => throw new InvalidDataException($"'{name}' değeri true veya false olmalı.") };

    /// <summary>
    /// Attributes are looked up by local name with no namespace.
    /// </summary>
    static string? Optional(XElement element, string name) => element.Attribute(name)?.Value;

    static string Required(XElement element, string name) =>
        Optional(element, name) is { Length: > 0 } value ? value : throw new InvalidDataException($"'{element.Name}' öğesinde '{name}' zorunlu.");

    static XElement? Single(XElement parent, string name, bool required = false)
    {
        var values = parent.Elements(name).ToArray();
        // Because && binds tighter than ||, more than one match always throws, while zero matches
        // throws only when the section is required. On success the result is the single element or
        // null.
        if (values.Length > 1 || required && values.Length != 1)
            throw new InvalidDataException($"'{name}' bölümü {(required ? "tam bir" : "en fazla bir")} kez bulunmalı.");
        return values.SingleOrDefault();
    }

    /// <summary>
    /// This is the strict schema gate used before every read. The element must have no namespace,
    /// and every attribute and child name must appear in the given lists. Unless text is true, any
    /// non-whitespace text node (CDATA included, since it derives from XText) is rejected. Names
    /// are compared as XName strings, so a namespaced attribute such as xml:space never matches a
    /// bare name. The gate does not check counts or whether values are present; the accessor calls
    /// do that.
    /// </summary>
    static void Shape(XElement element, string[] attributes, string[]? children = null, bool text = false, bool requireAllChildren = false)
    {
        children ??= [];
        if (element.Name.Namespace != XNamespace.None
            || element.Attributes().Any(attribute => !attributes.Contains(attribute.Name.ToString(), StringComparer.Ordinal))
            || element.Elements().Any(child => !children.Contains(child.Name.ToString(), StringComparer.Ordinal))
            || (!text && element.Nodes().OfType<XText>().Any(node => !string.IsNullOrWhiteSpace(node.Value))))
            throw new InvalidDataException($"'{element.Name}' öğesi desteklenmeyen içerik veya özellik barındırıyor.");
    }

    /// <summary>
    /// Every flag is written, even when it equals the reader's default, so the defaults in
    /// ReadExcelTable only matter for hand-written XML.
    /// </summary>
    static XElement WriteExcelTable(ReportExcelTableOptions table) => new("StructuredTable",
        A("name", table.Name), A("theme", Token(table.Theme)), A("autoFilter", table.AutoFilter), A("bandedRows", table.BandedRows), A("bandedColumns", table.BandedColumns), A("filterTotals", table.FilterTotals));

    static ReportExcelTableOptions ReadExcelTable(XElement element)
    {
        Shape(element, ["name", "theme", "autoFilter", "bandedRows", "bandedColumns", "filterTotals"], []);
        // When absent, the defaults are: theme blue, auto filter and banded rows on, banded
        // columns and filter totals off.
        return new(Required(element, "name"), EnumAttribute(element, "theme", ReportExcelTableTheme.Blue), Boolean(element, "autoFilter", true), Boolean(element, "bandedRows", true), Boolean(element, "bandedColumns", false), Boolean(element, "filterTotals", false));
    }

    static XElement WriteExcelPrint(ReportExcelPrintOptions print) => new("Print",
        A("paper", Token(print.Paper)), A("landscape", print.Landscape), A("fitWidth", print.FitWidth), A("repeatHeader", print.RepeatHeader), A("repeatColumns", print.RepeatColumns), A("centerHorizontally", print.CenterHorizontally), A("blackAndWhite", print.BlackAndWhite), A("gridlines", print.Gridlines), A("printArea", print.PrintArea), A("header", print.Header), A("footer", print.Footer), A("pageNumbers", print.PageNumbers),
        print.Margins is { } margins ? new XElement("Margins", A("left", margins.Left), A("top", margins.Top), A("right", margins.Right), A("bottom", margins.Bottom)) : null);

    static ReportExcelPrintOptions? ReadExcelPrint(XElement? element)
    {
        // A missing Print element means no print options at all, not default ones.
        if (element is null) return null;
        Shape(element, ["paper", "landscape", "fitWidth", "repeatHeader", "repeatColumns", "centerHorizontally", "blackAndWhite", "gridlines", "printArea", "header", "footer", "pageNumbers"], ["Margins"]);
        ReportInsets? margins = null;
        var item = Single(element, "Margins", false);
        if (item is not null)
        {
            Shape(item, ["left", "top", "right", "bottom"], []);
            margins = new(Number(item, "left"), Number(item, "top"), Number(item, "right"), Number(item, "bottom"));
        }
        // When absent, paper is A4 and repeatHeader, printArea and pageNumbers are true. Header
        // and footer stay null when missing.
        return new(EnumAttribute(element, "paper", ReportExcelPaper.A4), Boolean(element, "landscape", false), margins, Boolean(element, "fitWidth", false), Boolean(element, "repeatHeader", true), OptionalInteger(element, "repeatColumns"), Boolean(element, "centerHorizontally", false), Boolean(element, "blackAndWhite", false), Boolean(element, "gridlines", false), Boolean(element, "printArea", true), Optional(element, "header"), Optional(element, "footer"), Boolean(element, "pageNumbers", true));
    }

    static XElement WriteGantt(ReportGanttOptions options) => new("Gantt", A("start", options.StartColumn), A("end", options.EndColumn), A("progress", options.ProgressColumn), A("key", options.KeyColumn),
        A("predecessors", options.PredecessorsColumn), options.ShadeWeekends ? null : A("shadeWeekends", false));

    static ReportGanttOptions? ReadGantt(XElement? element)
    {
        if (element is null) return null;
        Shape(element, ["start", "end", "progress", "key", "predecessors", "shadeWeekends"], []);
        // Start and end columns are mandatory. Progress, key and predecessors columns are
        // optional.
        return new(Required(element, "start"), Required(element, "end"), Optional(element, "progress"), Optional(element, "key"), Optional(element, "predecessors"), Boolean(element, "shadeWeekends", true));
    }

    static XElement WritePdfSheet(ReportPdfSheetLayout sheet) => new("PdfSheet", A("width", sheet.Width), A("height", sheet.Height), A("columns", sheet.Columns),
        A("rows", sheet.Rows), A("margin", sheet.Margin), A("gap", sheet.Gap), A("columnFirst", sheet.ColumnFirst), A("enlarge", sheet.Enlarge), A("drawBorders", sheet.DrawBorders),
        sheet.Booklet ? A("booklet", true) : null, A("signatureSize", sheet.SignatureSize), sheet.RightBinding ? A("rightBinding", true) : null,
        sheet.Marks is { } marks ? new XElement("Marks", A("trim", marks.Trim), A("fold", marks.Fold), A("registration", marks.Registration), A("length", marks.Length), A("clearance", marks.Clearance)) : null);

    static ReportPdfSheetLayout? ReadPdfSheet(XElement? sheet)
    {
        if (sheet is null) return null;
        Shape(sheet, ["width", "height", "columns", "rows", "margin", "gap", "columnFirst", "enlarge", "drawBorders", "booklet", "signatureSize", "rightBinding"], ["Marks"]);
        var marks = Single(sheet, "Marks", false);
        if (marks is not null) Shape(marks, ["trim", "fold", "registration", "length", "clearance"], []);
        // Width, height, columns and rows are mandatory. A missing margin becomes 8 and a missing
        // gap becomes 4.
        return new(Number(sheet, "width"), Number(sheet, "height"), Integer(sheet, "columns"), Integer(sheet, "rows"), Optional(sheet, "margin") is null ? 8 : Number(sheet, "margin"), Optional(sheet, "gap") is null ? 4 : Number(sheet, "gap"),
            Boolean(sheet, "columnFirst", false), Boolean(sheet, "enlarge", false), Boolean(sheet, "drawBorders", false), Boolean(sheet, "booklet", false), OptionalInteger(sheet, "signatureSize"), Boolean(sheet, "rightBinding", false),
            marks is null ? null : new(Boolean(marks, "trim", true), Boolean(marks, "fold", false), Boolean(marks, "registration", false), OptionalNumber(marks, "length") ?? 1.5m, OptionalNumber(marks, "clearance") ?? 0.4m));
    }

    /// <summary>
    /// Returns mixed attributes and child content for the caller to place inside its own element.
    /// WriteValue writes the bound value, and an optional Target wrapper holds a second value.
    /// </summary>
    static IEnumerable<object?> WriteProgress(ReportProgressObject bar) =>
    [
        A("minimum", bar.Minimum), A("maximum", bar.Maximum), A("progressColor", bar.ProgressColor), A("belowTargetColor", bar.BelowTargetColor), A("targetColor", bar.TargetColor), bar.RightToLeft ? A("rightToLeft", true) : null,
        WriteValue(bar.Value), bar.Target is null ? null : new XElement("Target", WriteValue(bar.Target))
    ];

    /// <summary>
    /// attributes is the caller's list of common attribute names, and id, width and height are read
    /// from it here. Stroke and rule children pass Shape but are not read by this method.
    /// </summary>
    static ReportProgressObject ReadProgress(XElement element, string[] attributes)
    {
        Shape(element, [.. attributes, "minimum", "maximum", "progressColor", "belowTargetColor", "targetColor", "rightToLeft"], ["Stroke", "Rule", "Rules", "Value", "Target"]);
        var target = Single(element, "Target", false);
        // Target may appear at most once, and when present it must hold exactly one Value.
        if (target is not null) Shape(target, [], ["Value"]);
        return new()
        {
            Id = Required(element, "id"),
            Width = Number(element, "width"),
            Height = Number(element, "height"),
            Minimum = OptionalNumber(element, "minimum") ?? 0,
            Maximum = OptionalNumber(element, "maximum") ?? 100,
            ProgressColor = Optional(element, "progressColor") ?? "#20736F",
            BelowTargetColor = Optional(element, "belowTargetColor") ?? "#C76632",
            TargetColor = Optional(element, "targetColor") ?? "#263B4A",
            RightToLeft = Boolean(element, "rightToLeft", false),
            Value = ReadValue(Single(element, "Value", true)!),
            Target = target is null ? null : ReadValue(Single(target, "Value", true)!)
        };
    }

    static IEnumerable<object?> WriteShape(ReportShapeObject shape) =>
    [
        A("form", Token(shape.Form)), shape.CornerRadius == 0 ? null : A("cornerRadius", shape.CornerRadius), shape.StrokeStyle == ReportStrokeStyle.Solid ? null : A("strokeStyle", Token(shape.StrokeStyle)),
        shape.Points.Select(point => new XElement("Point", A("x", point.X), A("y", point.Y))),
        shape.Gradient is { } gradient ? new XElement("Gradient", A("kind", Token(gradient.Kind)), A("from", gradient.From), A("to", gradient.To), gradient.Angle == 0 ? null : A("angle", gradient.Angle)) : null,
        shape.Shadow is { } shadow ? new XElement("Shadow", A("color", shadow.Color), A("offsetX", shadow.OffsetX), A("offsetY", shadow.OffsetY), A("opacity", shadow.Opacity)) : null
    ];

    static ReportShapeObject ReadShape(XElement element, string[] attributes)
    {
        // Unlike progress bars, shapes also accept Action children. Gradient and Shadow may each
        // appear at most once.
        Shape(element, [.. attributes, "form", "cornerRadius", "strokeStyle"], ["Stroke", "Rule", "Rules", "Action", "Point", "Gradient", "Shadow"]);
        var gradient = Single(element, "Gradient", false);
        if (gradient is not null) Shape(gradient, ["kind", "from", "to", "angle"], []);
        var shadow = Single(element, "Shadow", false);
        if (shadow is not null) Shape(shadow, ["color", "offsetX", "offsetY", "opacity"], []);
        return new()
        {
            Id = Required(element, "id"),
            Width = Number(element, "width"),
            Height = Number(element, "height"),
            Form = EnumAttribute<ReportShapeForm>(element, "form"),
            CornerRadius = Optional(element, "cornerRadius") is null ? 0 : Number(element, "cornerRadius"),
            StrokeStyle = EnumAttribute(element, "strokeStyle", ReportStrokeStyle.Solid),
            Points = element.Elements("Point").Select(point => { Shape(point, ["x", "y"], []); return new ReportShapePoint(Number(point, "x"), Number(point, "y")); }).ToArray(),
            Gradient = gradient is null ? null : new(EnumAttribute<ReportGradientKind>(gradient, "kind"), Required(gradient, "from"), Required(gradient, "to"), Optional(gradient, "angle") is null ? 0 : Number(gradient, "angle")),
            Shadow = shadow is null ? null : new(Required(shadow, "color"), Number(shadow, "offsetX"), Number(shadow, "offsetY"), Number(shadow, "opacity"))
        };
    }

    static IEnumerable<object?> WriteSparkline(ReportSparklineObject item)
    {
        var sparkline = item.Sparkline;
        // A throwaway instance holds the type's initializer defaults for colour, negative colour
        // and line width. The required members are set to empty strings only so it can be built.
        // The reader builds the same instance, so omitted values round-trip.
        var defaults = new ReportSparkline { DataSourceId = "", ValueColumn = "" };
        return
        [
            A("source", sparkline.DataSourceId), A("value", sparkline.ValueColumn), A("key", sparkline.KeyColumn), A("match", sparkline.MatchColumn),
            sparkline.Kind == ReportSparklineKind.Line ? null : A("kind", Token(sparkline.Kind)), sparkline.Color == defaults.Color ? null : A("color", sparkline.Color),
            sparkline.NegativeColor == defaults.NegativeColor ? null : A("negativeColor", sparkline.NegativeColor), sparkline.LineWidth == defaults.LineWidth ? null : A("lineWidth", sparkline.LineWidth), sparkline.Markers ? A("markers", true) : null
        ];
    }

    static ReportSparklineObject ReadSparkline(XElement element, string[] attributes)
    {
        Shape(element, [.. attributes, "source", "value", "key", "match", "kind", "color", "negativeColor", "lineWidth", "markers"], ["Stroke", "Rule", "Rules", "Action"]);
        var defaults = new ReportSparkline { DataSourceId = "", ValueColumn = "" };
        return new()
        {
            Id = Required(element, "id"),
            Width = Number(element, "width"),
            Height = Number(element, "height"),
            Sparkline = new ReportSparkline
            {
                DataSourceId = Required(element, "source"),
                ValueColumn = Required(element, "value"),
                KeyColumn = Optional(element, "key"),
                MatchColumn = Optional(element, "match"),
                Kind = EnumAttribute<ReportSparklineKind>(element, "kind", ReportSparklineKind.Line),
                Color = Optional(element, "color") ?? defaults.Color,
                NegativeColor = Optional(element, "negativeColor") ?? defaults.NegativeColor,
                LineWidth = Optional(element, "lineWidth") is null ? defaults.LineWidth : Number(element, "lineWidth"),
                Markers = Boolean(element, "markers", false)
            }
        };
    }

    /// <summary>Metin hizalama ve sarma ayarlarını öğe özniteliği olarak yazar; açık varsayılanlar atlanır.</summary>
    static IEnumerable<XAttribute?> WriteTextLayout(ReportTextLayoutOptions? options)
    {
        // Null options produce no attributes, so the owning element carries none of the layout
        // names.
        if (options is null) return [];
        return
        [
            options.Rotation == 0 ? null : A("rotation", options.Rotation),
            options.ShrinkToFit ? A("shrinkToFit", true) : null,
            options.MinFontSizePt == 4m ? null : A("minFontSize", options.MinFontSizePt),
            options.Wrap == ReportTextWrap.Word ? null : A("wrap", Token(options.Wrap)),
            options.FirstLineIndent == 0m ? null : A("firstLineIndent", options.FirstLineIndent),
            options.LetterSpacingPt == 0m ? null : A("letterSpacing", options.LetterSpacingPt)
        ];
    }

    /// <summary>Bilinen hiçbir metin yerleşimi özniteliği yoksa <c>null</c>.</summary>
    static ReportTextLayoutOptions? ReadTextLayout(XElement element)
    {
        // TextLayoutAttributes lists the names that mark layout data. If none is present the
        // method returns null immediately, without building an options object.
        if (!TextLayoutAttributes.Any(name => element.Attribute(name) is not null)) return null;
        var options = new ReportTextLayoutOptions
        {
            Rotation = Optional(element, "rotation") is not { } raw ? 0
                : int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var degrees) ? degrees : throw new InvalidDataException("'rotation' değeri derece cinsinden tam sayı olmalı."),
            ShrinkToFit = Boolean(element, "shrinkToFit", false),
            MinFontSizePt = Optional(element, "minFontSize") is null ? 4m : Number(element, "minFontSize"),
            Wrap = EnumAttribute(element, "wrap", ReportTextWrap.Word),
            FirstLineIndent = Optional(element, "firstLineIndent") is null ? 0m : Number(element, "firstLineIndent"),
            LetterSpacingPt = Optional(element, "letterSpacing") is null ? 0m : Number(element, "letterSpacing")
        };
        // Attributes that only restate defaults, such as rotation="0", still give null, so the
        // model matches what WriteTextLayout would produce.
        return options == new ReportTextLayoutOptions() ? null : options;
    }

    /// <summary>Filigran: yalnız varsayılandan farklı öznitelikler yazılır.</summary>
    static XElement WriteWatermark(ReportWatermark mark)
    {
        // A default instance supplies the comparison values, so any field left at its initializer
        // value is omitted. Text and resource are written whenever they are non-null.
        var defaults = new ReportWatermark();
        return new("Watermark",
            A("text", mark.Text), A("resource", mark.ResourceId),
            mark.FontFamily == defaults.FontFamily ? null : A("fontFamily", mark.FontFamily),
            mark.FontSizePt == defaults.FontSizePt ? null : A("fontSizePt", mark.FontSizePt),
            mark.Bold == defaults.Bold ? null : A("bold", mark.Bold),
            mark.Color == defaults.Color ? null : A("color", mark.Color),
            mark.ImageWidth == defaults.ImageWidth ? null : A("imageWidth", mark.ImageWidth),
            mark.Opacity == defaults.Opacity ? null : A("opacity", mark.Opacity),
            mark.Angle == defaults.Angle ? null : A("angle", mark.Angle),
            mark.Position == defaults.Position ? null : A("position", Token(mark.Position)),
            mark.Layer == defaults.Layer ? null : A("layer", Token(mark.Layer)));
    }
}
