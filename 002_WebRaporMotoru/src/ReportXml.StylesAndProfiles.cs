/*
 * Converts report definition pieces between model objects and XML elements: chart themes, styles,
 * conditional-format rules, output profiles, column layouts, pages and bands. Each reader first
 * calls Shape with the attribute and child-element names it accepts, then pulls values with
 * helpers such as Required, Optional, Integer and Boolean, throwing InvalidDataException on bad
 * input. Writers build XElements from A attributes and child elements, passing null for parts that
 * are absent. LINQ to XML skips null content, so those parts never appear in the output. The
 * nested readers are reached from their parent readers: a page or profile hands each child element
 * to its own reader.
 */
using System.Linq;

namespace WebRaporMotoru;

public static partial class ReportXml
{
    private static ReportChartThemeDefinition ReadChartThemeElement(
        System.Xml.Linq.XElement element,
        bool standalone = false)
    {
        // A standalone theme may also carry schemaVersion. Shape accepts it, but this method never
        // reads its value.
        Shape(element, standalone
            ? new[] { "schemaVersion", "id", "name", "libraryTheme", "libraryVersion" }
            : new[] { "id", "name", "libraryTheme", "libraryVersion" }, new[] { "Color" }, false);
        var libraryTheme = Optional(element, "libraryTheme");
        var libraryVersion = Optional(element, "libraryVersion");
        // Both library attributes are checked before anything else is read, so a bad value fails
        // with this specific message. NumberStyles.None accepts digits only, so "12" passes while
        // "-1", "+3" or " 4" are rejected.
        if ((libraryTheme != null && !System.Guid.TryParse(libraryTheme, out _)) ||
            (libraryVersion != null && !int.TryParse(
                libraryVersion,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out _)))
            throw new System.IO.InvalidDataException(
                "Grafik temasının kitaplık kimliği veya sürümü geçersiz.");
        var id = Required(element, "id");
        var name = Required(element, "name");
        // Colors keep their document order. With no Color children the palette is an empty array,
        // not null.
        var palette = element.Elements("Color").Select(color =>
        {
            Shape(color, new[] { "value" }, System.Array.Empty<string>(), false);
            return Required(color, "value");
        }).ToArray();
        // Guid.Parse and int.Parse here cannot throw, because the same strings already passed
        // TryParse above with the same culture.
        return new ReportChartThemeDefinition(
            id,
            name,
            palette,
            libraryTheme == null ? null : System.Guid.Parse(libraryTheme),
            libraryVersion == null
                ? null
                : int.Parse(libraryVersion, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// When the attribute is missing the axis is Primary. When it is present, EnumAttribute parses
    /// it.
    /// </summary>
    private static ReportChartValueAxis ReadChartValueAxis(
        System.Xml.Linq.XElement element,
        string attribute) =>
        element.Attribute(attribute) == null
            ? ReportChartValueAxis.Primary
            : EnumAttribute<ReportChartValueAxis>(element, attribute);
    /// <summary>
    /// These attribute names are the ones ReadReportStyle accepts, so a written style can be read
    /// back.
    /// </summary>
    private static System.Xml.Linq.XElement WriteReportStyle(ReportStyleVersion style) =>
        new("Style", A("id", style.Id), A("version", style.Version), A("name", style.Name),
            A("textColor", style.TextColor), A("fillColor", style.FillColor),
            A("borderColor", style.BorderColor), A("borderWidth", style.BorderWidth),
            A("bold", style.Bold), A("italic", style.Italic));

    private static ReportStyleVersion ReadReportStyle(System.Xml.Linq.XElement element)
    {
        Shape(element, new[] {
            "id", "version", "name", "textColor", "fillColor", "borderColor",
            "borderWidth", "bold", "italic" }, System.Array.Empty<string>(), false);
        // ReadStyleId returns null only when the attribute is absent, so this throw makes id
        // mandatory for a style.
        var id = ReadStyleId(element, "id") ?? throw new System.IO.InvalidDataException(
            "Stil kimliği gerekli.");
        var version = Integer(element, "version");
        var name = Required(element, "name");
        var textColor = Optional(element, "textColor");
        var fillColor = Optional(element, "fillColor");
        var borderColor = Optional(element, "borderColor");
        // Optional serves only as a presence test. A present borderWidth is then parsed by Number,
        // while an absent one stays null rather than defaulting.
        decimal? borderWidth = Optional(element, "borderWidth") == null
            ? null : Number(element, "borderWidth");
        bool? bold = Optional(element, "bold") == null
            ? null : Boolean(element, "bold", false);
        bool? italic = Optional(element, "italic") == null
            ? null : Boolean(element, "italic", false);
        return new ReportStyleVersion(id, version, name, textColor, fillColor, borderColor,
            borderWidth, bold, italic);
    }

    /// <summary>
    /// Format "D" requires the hyphenated 8-4-4-4-12 form, so braced or unhyphenated GUIDs throw.
    /// The empty Guid is rejected as well, and an absent attribute returns null.
    /// </summary>
    private static System.Guid? ReadStyleId(
        System.Xml.Linq.XElement element, string name)
    {
        var raw = Optional(element, name);
        if (raw == null) return null;
        if (!System.Guid.TryParseExact(raw, "D", out var id) || id == System.Guid.Empty)
            throw new System.IO.InvalidDataException("Stil kimliği geçersiz.");
        return id;
    }

    /// <summary>
    /// A null rule yields a null element, which drops out when passed as content to a parent
    /// element.
    /// </summary>
    private static System.Xml.Linq.XElement? WriteRule(
        ReportConditionalFormat? rule) => rule == null ? null : new("Rule",
        A("condition", rule.Condition), A("conditionId", rule.ConditionId),
        A("hide", rule.Hide),
        A("textColor", rule.TextColor), A("fillColor", rule.FillColor));

    /// <summary>
    /// When Single finds no Rule child it returns null, and so does this method.
    /// </summary>
    private static ReportConditionalFormat? ReadRule(
        System.Xml.Linq.XElement parent)
    {
        var rule = Single(parent, "Rule", false);
        return rule == null ? null : ReadRuleElement(rule);
    }

    private static ReportConditionalFormat ReadRuleElement(
        System.Xml.Linq.XElement rule)
    {
        Shape(rule, new[] {
            "condition", "conditionId", "hide", "textColor", "fillColor" },
            System.Array.Empty<string>(), false);
        // The constructor takes conditionId last, not in the order of the attribute list.
        return new ReportConditionalFormat(Optional(rule, "condition"),
            Boolean(rule, "hide", false), Optional(rule, "textColor"),
            Optional(rule, "fillColor"), Optional(rule, "conditionId"));
    }

    private static ReportOutputProfile ReadOutputProfile(
        System.Xml.Linq.XElement profile)
    {
        // Column, Include and Exclude may repeat, while PdfSheet is read through Single as at most
        // one element.
        Shape(profile, new[] {
            "id", "name", "excelVisibleDetailsOnly", "excelVisibleTotalsOnly",
            "zplDpi", "archivePdf", "pptxEditable" }, new[] {
            "Exclude", "Include", "Column", "PdfSheet" }, false);
        var columns = profile.Elements("Column").Select(column =>
            {
                Shape(column, new[] { "name" }, System.Array.Empty<string>(), false);
                return Required(column, "name");
            })
            .ToArray();
        // This static helper is shared by Include and Exclude, which both hold only a required
        // page attribute.
        static string PageId(System.Xml.Linq.XElement element)
        {
            Shape(element, new[] { "page" }, System.Array.Empty<string>(), false);
            return Required(element, "page");
        }
        var pages = profile.Elements("Include").Select(PageId).ToArray();
        var id = Required(profile, "id");
        var name = Required(profile, "name");
        // Excluded pages stay an empty array when there are none, unlike columns and included
        // pages below.
        var hidden = profile.Elements("Exclude").Select(PageId).ToArray();
        // The attribute is tested for presence directly, so an absent flag stays null instead of
        // becoming false.
        bool? detailsOnly = profile.Attribute("excelVisibleDetailsOnly") == null
            ? null : Boolean(profile, "excelVisibleDetailsOnly", false);
        bool? totalsOnly = profile.Attribute("excelVisibleTotalsOnly") == null
            ? null : Boolean(profile, "excelVisibleTotalsOnly", false);
        // An empty Column or Include list becomes null. A profile with no such children therefore
        // passes null rather than an empty array.
        var profileColumns = columns.Length == 0 ? null : columns;
        var profilePages = pages.Length == 0 ? null : pages;
        int? dpi = profile.Attribute("zplDpi") == null
            ? null : Integer(profile, "zplDpi");
        ReportArchivePdfPolicy? archivePdf =
            profile.Attribute("archivePdf") == null
            ? null : EnumAttribute<ReportArchivePdfPolicy>(
                profile, "archivePdf");
        // pptxEditable is read straight through Boolean with no presence check, so it is a plain
        // bool, not a nullable one.
        return new ReportOutputProfile(id,
            name, hidden, detailsOnly, totalsOnly, profileColumns, profilePages, dpi,
            archivePdf,
            ReadPdfSheet(Single(profile, "PdfSheet", false)),
            Boolean(profile, "pptxEditable", false));
    }
    private static ReportOutputColumnLayout ReadOutputColumnLayout(
        System.Xml.Linq.XElement layout)
    {
        // headerBand and detailBand are both required. Column children are optional and may
        // repeat.
        Shape(layout, new[] {
            "headerBand", "detailBand" },
            new[] { "Column" }, false);
        return new ReportOutputColumnLayout(
            Required(layout, "headerBand"), Required(layout, "detailBand"),
            layout.Elements("Column").Select(column =>
            {
                Shape(column, new[] { "name", "header", "detail" },
                    System.Array.Empty<string>(), false);
                // Each column needs all three attributes: name, header and detail.
                return new ReportOutputColumn(Required(column, "name"),
                    Required(column, "header"), Required(column, "detail"));
            }).ToArray());
    }
    /// <summary>
    /// Margins are flattened into four attributes. Labels, Columns and Watermark are written only
    /// when set on the page. Guides and bands are added as sequences in their current order.
    /// </summary>
    private static System.Xml.Linq.XElement WritePage(ReportPage page) =>
        new("Page", A("id", page.Id), A("name", page.Name),
            A("skipWhenEmpty", page.SkipWhenEmptySourceId),
            A("pageNumberStart", page.PageNumberStart),
            A("visibleWhen", page.VisibleWhen), A("visibleConditionId", page.VisibleConditionId),
            A("width", page.Width), A("height", page.Height),
            A("marginLeft", page.Margins.Left), A("marginTop", page.Margins.Top),
            A("marginRight", page.Margins.Right), A("marginBottom", page.Margins.Bottom),
            page.Labels is { } sticker ? new System.Xml.Linq.XElement("Labels", A("width", sticker.Width), A("height", sticker.Height),
                A("columns", sticker.Columns), A("rows", sticker.Rows),
                A("gapX", sticker.GapX), A("gapY", sticker.GapY),
                A("firstSlot", sticker.FirstSlot)) : null,
            page.Columns is { } flow ? new System.Xml.Linq.XElement("Columns", A("count", flow.Count), A("gap", flow.Gap)) : null,
            page.Watermark is { } watermark ? WriteWatermark(watermark) : null,
            page.Guides.Select(guide => new System.Xml.Linq.XElement("Guide",
                A("axis", guide.Axis), A("value", guide.Value))),
            page.Bands.Select(WriteBand));

    /// <summary>
    /// The band kind is written through Token. printAtBottom is emitted only when true, so a false
    /// value leaves no attribute.
    /// </summary>
    private static System.Xml.Linq.XElement WriteBand(ReportBand band) => new("Band",
        A("id", band.Id), A("type", Token(band.Kind)), A("minHeight", band.MinHeight),
        A("source", band.DataSourceId), A("group", band.GroupId), A("canGrow", band.CanGrow),
        A("canBreak", band.CanBreak), A("keepTogether", band.KeepTogether),
        A("newPageBefore", band.NewPageBefore), A("repeatOnEveryPage", band.RepeatOnEveryPage),
        A("visibleWhen", band.VisibleWhen), A("visibleConditionId", band.VisibleConditionId),
        A("parentBand", band.ParentBandId), A("fill", band.Fill),
        A("alternateFill", band.AlternateFill), WriteBandTransform(band),
        band.PrintAtBottom ? A("printAtBottom", true) : null,
        band.Objects.Select(WriteObject));
}
