/*
 * Converts report model records to and from XElement trees for the report's XML form. Each Write
 * method builds an element from a record, and the matching Read method rebuilds the record from
 * that element, so the two sides must agree on element names, attribute names and defaults. Every
 * reader first hands Shape the attribute and child names it expects, then pulls values with
 * Required, Optional, Integer, Number, Boolean and EnumAttribute. Bad content is reported as
 * InvalidDataException. Mapping dictionaries are written in ordinal key order, so equal data
 * produces the same XML text.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportXml
{
    /// <summary>
    /// SchemaVersion is 1; MaxXmlCharacters is 16 * 1024 * 1024 = 16,777,216 characters.
    /// </summary>
    public const int SchemaVersion = 1, MaxXmlCharacters = 16 * 1024 * 1024;
    private const int MaxChartThemeXmlCharacters = 4096;

    /// <summary>
    /// The part and parts attributes are written only when Parts &gt; 1. ReadComponentPlacement
    /// reads a missing part as 0 and a missing parts as 1. Null mapping dictionaries are written as
    /// nothing, and Fields, a source-to-(from→to) nested dictionary, is flattened into one Field
    /// element per inner pair, tagged with its source key.
    /// </summary>
    private static XElement WriteComponentPlacement(ReportComponentPlacement placement) => new("Placement",
        A("id", placement.Id), A("component", placement.ComponentId), A("version", placement.Version),
        A("digest", placement.Digest), A("band", placement.BandId),
        placement.Parts > 1 ? A("part", placement.Part) : null, placement.Parts > 1 ? A("parts", placement.Parts) : null,
        placement.ObjectIds.Select(id => new XElement("Object", A("id", id))),
        (placement.Mapping.Sources ?? new()).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
            new XElement("Source", A("from", pair.Key), A("to", pair.Value))),
        (placement.Mapping.Fields ?? new()).OrderBy(pair => pair.Key, StringComparer.Ordinal).SelectMany(source =>
            source.Value.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                new XElement("Field", A("source", source.Key), A("from", pair.Key), A("to", pair.Value)))),
        (placement.Mapping.Parameters ?? new()).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
            new XElement("Parameter", A("from", pair.Key), A("to", pair.Value))));

    /// <summary>
    /// Rebuilds a placement written by WriteComponentPlacement, regrouping the flat Field elements
    /// into the nested per-source dictionary.
    /// </summary>
    private static ReportComponentPlacement ReadComponentPlacement(XElement placement)
    {
        Shape(placement, ["id", "component", "version", "digest", "band", "part", "parts"],
            ["Object", "Source", "Field", "Parameter"], false);
        var objects = placement.Elements("Object").Select(item =>
        {
            Shape(item, ["id"]);
            return Required(item, "id");
        }).ToArray();
        Dictionary<string, Dictionary<string, string>> fields;
        // Every Field is passed to Shape before grouping, because grouping already calls Required
        // on its source attribute.
        foreach (var field in placement.Elements("Field")) Shape(field, ["source", "from", "to"]);
        var groupedFields = placement.Elements("Field").GroupBy(field => Required(field, "source"), StringComparer.Ordinal);
        // ReadMapping gets "source" as the scope so that attribute is allowed on each entry. A
        // from repeated inside one source throws, while the same from under two different sources
        // is kept in each group.
        fields = groupedFields.ToDictionary(group => group.Key, group => ReadMapping(group, "source"), StringComparer.Ordinal);
        // A missing or unusable id or component value stops the read here rather than producing a
        // placement without identity.
        var id = ReadStyleId(placement, "id") ?? throw new InvalidDataException("Bileşen yerleşimi kimliği eksik.");
        var componentId = ReadStyleId(placement, "component") ?? throw new InvalidDataException("Bileşen kimliği eksik.");
        // The constructor order is id, component, version, digest, band, objects, mapping, part,
        // parts. Omitted part and parts fall back to 0 and 1, matching what the writer leaves out
        // for single-part placements.
        return new(id, componentId, Integer(placement, "version"), Required(placement, "digest"), Required(placement, "band"), objects,
            new(ReadMapping(placement.Elements("Source")), fields, ReadMapping(placement.Elements("Parameter"))),
            Optional(placement, "part") is null ? 0 : Integer(placement, "part"), Optional(placement, "parts") is null ? 1 : Integer(placement, "parts"));
    }

    /// <summary>
    /// Builds an ordinal, case-sensitive from→to dictionary. Without a scope, only from and to are
    /// listed for Shape; with a scope, that attribute name is added. No entries gives an empty
    /// dictionary, and a second entry with the same from throws.
    /// </summary>
    private static Dictionary<string, string> ReadMapping(IEnumerable<XElement> entries, string? scope = null)
    {
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            Shape(entry, scope == null ? ["from", "to"] : [scope, "from", "to"]);
            if (!mapping.TryAdd(Required(entry, "from"), Required(entry, "to"))) throw new InvalidDataException("Bileşen içinde tekrarlanan eşleme var.");
        }
        return mapping;
    }

    /// <summary>
    /// distinctBy is stored as a JSON array inside one attribute, so a list of "a" and "b" becomes
    /// ["a","b"]. It is left out when DistinctBy is null.
    /// </summary>
    private static IEnumerable<XAttribute?> WriteBandTransform(ReportBand band) => [
        A("filter", band.Filter),
        A("maxRows", band.MaxRows),
        A("skipRows", band.SkipRows),
        band.DistinctBy is { } distinct ? A("distinctBy", JsonSerializer.Serialize(distinct)) : null
    ];

    /// <summary>
    /// Returns null when distinctBy is absent. Otherwise the value must deserialize to a string
    /// array.
    /// </summary>
    private static string[]? ReadDistinctBy(XElement band)
    {
        var value = Optional(band, "distinctBy");
        if (value is null) return null;
        try
        {
            // The JSON text null deserializes to null and is turned into a JsonException, so it
            // fails like a non-array value such as "abc".
            return JsonSerializer.Deserialize<string[]>(value) ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("'distinctBy' değeri alan adlarından oluşan bir liste olmalı.", exception);
        }
    }
    /// <summary>
    /// An absent attribute gives null, and a present one must parse as a Number.
    /// </summary>
    private static decimal? OptionalNumber(XElement element, string name) => Optional(element, name) is null ? null : Number(element, name);
    /// <summary>
    /// Absent gives null. NumberStyles.None allows only digits, so "12" gives 12, while "-1", "
    /// 12", "1,000" and values above int.MaxValue fail and throw.
    /// </summary>
    private static int? OptionalInteger(XElement element, string name)
    {
        var value = Optional(element, name);
        if (value is null) return null;
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : throw new InvalidDataException($"'{name}' tam sayı olmalı.");
    }

    /// <summary>
    /// underline and strike are written only when true. The remaining attributes and the run's
    /// value are always passed in.
    /// </summary>
    private static XElement WriteRun(ReportTextRun run) => new("Run",
        A("format", Token(run.Format)), A("fontSizePt", run.FontSizePt), A("bold", run.Bold), A("italic", run.Italic),
        A("color", run.Color), run.Underline ? A("underline", true) : null, run.Strike ? A("strike", true) : null,
        A("link", run.Link), WriteValue(run.Value));
    private static ReportTextRun ReadRun(XElement run)
    {
        Shape(run, ["format", "fontSizePt", "bold", "italic", "color", "underline", "strike", "link"], ["Value"]);
        // The constructor takes link before strike, unlike the attribute order. fontSizePt, bold
        // and italic stay null when absent instead of taking a value, and format falls back to
        // General.
        return new(ReadValue(Single(run, "Value", true)!), EnumAttribute(run, "format", ReportTextFormat.General),
            Optional(run, "fontSizePt") is null ? null : Number(run, "fontSizePt"), Optional(run, "bold") is null ? null : Boolean(run, "bold"),
            Optional(run, "italic") is null ? null : Boolean(run, "italic"), Optional(run, "color"), Boolean(run, "underline"),
            Optional(run, "link"), Boolean(run, "strike"));
    }
    /// <summary>
    /// Kind and alignment are enum tokens, and the runs are read in document order.
    /// </summary>
    private static ReportTextParagraph ReadParagraph(XElement paragraph)
    {
        Shape(paragraph, ["kind", "alignment"], ["Run"]);
        return new(EnumAttribute<ReportParagraphKind>(paragraph, "kind"), EnumAttribute<ReportHorizontalAlignment>(paragraph, "alignment"),
            paragraph.Elements("Run").Select(ReadRun).ToArray());
    }

    /// <summary>
    /// Compares the token with Token of every ReportPrintCondition value. No match yields null from
    /// SingleOrDefault and throws InvalidDataException; two values sharing a token would make
    /// SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private static ReportPrintCondition ReadPrintCondition(string token) =>
        Enum.GetValues<ReportPrintCondition>().Where(rule => Token(rule) == token).Select(rule => (ReportPrintCondition?)rule)
            .SingleOrDefault() ?? throw new InvalidDataException("Nesnenin sayfa baskı kuralı geçersiz.");

    /// <summary>
    /// The font bytes are stored as Base64 text in the element body, with family and style flags as
    /// attributes.
    /// </summary>
    private static XElement WriteFont(ReportFontFace face) => new("Face", A("family", face.Family), A("bold", face.Bold), A("italic", face.Italic), Convert.ToBase64String(face.Data));
    private static ReportFontFace ReadFont(XElement face)
    {
        // Shape is told the element carries text content, since the Base64 data is read from
        // face.Value. Malformed Base64 makes Convert.FromBase64String throw FormatException.
        Shape(face, ["family", "bold", "italic"], [], true);
        return new(Required(face, "family"), Boolean(face, "bold"), Boolean(face, "italic"), Convert.FromBase64String(face.Value));
    }

    /// <summary>
    /// Padding is written as a child element with its four sides, not as attributes of Style.
    /// </summary>
    private static XElement WriteStyle(ReportTextStyle style) => new("Style", A("fontFamily", style.FontFamily), A("fontSizePt", style.FontSizePt),
        A("bold", style.Bold), A("italic", style.Italic), A("color", style.Color), A("lineHeight", style.LineHeight),
        A("alignment", Token(style.Alignment)), A("verticalAlignment", Token(style.VerticalAlignment)),
        new XElement("Padding", A("left", style.Padding.Left), A("top", style.Padding.Top), A("right", style.Padding.Right), A("bottom", style.Padding.Bottom)));
    /// <summary>
    /// One Width element per column weight, then a Header section, a Detail element holding exactly
    /// one row, and a Footer section.
    /// </summary>
    private static XElement WriteGrid(ReportCellGrid grid) => new("Grid",
        grid.Weights.Select(weight => new XElement("Width", A("weight", weight))),
        Section("Header", grid.Header.Select(WriteGridRow)),
        new XElement("Detail", WriteGridRow(grid.Detail)),
        Section("Footer", grid.Footer.Select(WriteGridRow)));
    /// <summary>
    /// compactHeaders is written only when true. Each measure becomes a Measure element carrying
    /// its column, heading, width and format token.
    /// </summary>
    private static XElement WriteDynamicColumns(ReportDynamicColumns columns) => new("DynamicColumns",
        A("column", columns.Column), A("axis", Token(columns.Axis)), A("grandTotalColumn", columns.GrandTotalColumn),
        A("descending", columns.Descending),
        columns.CompactHeaders ? A("compactHeaders", true) : null,
        columns.Measures.Select(measure => new XElement("Measure", A("column", measure.Column), A("heading", measure.Heading), A("width", measure.Width), A("format", Token(measure.Format)))));
    /// <summary>
    /// The constructor order is column, axis, measures, grandTotalColumn, descending,
    /// compactHeaders. A measure without format gets Number2, not General.
    /// </summary>
    private static ReportDynamicColumns ReadDynamicColumns(XElement element)
    {
        Shape(element, ["column", "axis", "grandTotalColumn", "descending", "compactHeaders"], ["Measure"]);
        return new(Required(element, "column"), EnumAttribute<ReportDynamicAxis>(element, "axis"),
            element.Elements("Measure").Select(measure =>
            {
                Shape(measure, ["column", "heading", "width", "format"]);
                return new ReportDynamicMeasure(Required(measure, "column"), Required(measure, "heading"),
                    Number(measure, "width"), EnumAttribute(measure, "format", ReportTextFormat.Number2));
            }).ToArray(), Required(element, "grandTotalColumn"), Boolean(element, "descending"),
            Boolean(element, "compactHeaders"));
    }
    /// <summary>
    /// Cells are written sorted by Column, so output order does not depend on the order held in the
    /// record. Value and Style are added only when present, and null Rules are treated as an empty
    /// list.
    /// </summary>
    private static XElement WriteGridRow(ReportGridRow row) => new("Row", A("height", row.Height),
        row.Cells.OrderBy(cell => cell.Column).Select(cell => new XElement("Cell", A("column", cell.Column),
            A("columns", cell.ColumnSpan), A("rows", cell.RowSpan), A("format", Token(cell.Format)), A("resource", cell.ResourceId),
            A("fill", cell.Fill), A("styleId", cell.StyleId), A("formula", cell.Formula), cell.Value is { } value ? WriteValue(value) : null,
            cell.Style is { } style ? WriteStyle(style) : null, Section("Rules", (cell.Rules ?? []).Select(rule => new XElement("Rule",
                A("condition", rule.Condition), A("conditionId", rule.ConditionId), A("hide", rule.Hide), A("textColor", rule.TextColor),
                A("fillColor", rule.FillColor), A("bold", rule.Bold), A("italic", rule.Italic), A("styleId", rule.StyleId)))))));
    /// <summary>
    /// Detail must be present and holds the single detail row, while Header and Footer go through
    /// ReadSection.
    /// </summary>
    private static ReportCellGrid ReadGrid(XElement element)
    {
        Shape(element, [], ["Width", "Header", "Detail", "Footer"]);
        var detail = Single(element, "Detail", true)!;
        Shape(detail, [], ["Row"]);
        return new(element.Elements("Width").Select(width =>
        {
            Shape(width, ["weight"]);
            return Number(width, "weight");
        }).ToArray(), ReadSection(element, "Header", "Row", ReadGridRow), ReadGridRow(Single(detail, "Row", true)!),
            ReadSection(element, "Footer", "Row", ReadGridRow));
    }
    /// <summary>
    /// Cells are returned in document order. columns and rows are read with Integer, and format
    /// defaults to General.
    /// </summary>
    private static ReportGridRow ReadGridRow(XElement row)
    {
        Shape(row, ["height"], ["Cell"]);
        return new(Number(row, "height"), row.Elements("Cell").Select(cell =>
        {
            Shape(cell, ["column", "columns", "rows", "format", "resource", "fill", "formula", "styleId"], ["Value", "Style", "Rules"]);
            var column = Integer(cell, "column");
            var valueElement = Single(cell, "Value", false);
            var value = valueElement is null ? null : ReadValue(valueElement);
            var resourceId = Optional(cell, "resource");
            var columns = Integer(cell, "columns");
            var rows = Integer(cell, "rows");
            var format = EnumAttribute(cell, "format", ReportTextFormat.General);
            var styleElement = Single(cell, "Style", false);
            var style = styleElement is null ? null : ReadStyle(styleElement);
            return new ReportGridCell(column, value, resourceId, columns, rows, format, style, Optional(cell, "fill"),
                Optional(cell, "formula"), ReadStyleId(cell, "styleId"), Single(cell, "Rules", false) is null ? null :
                    ReadSection(cell, "Rules", "Rule", ReadGridCellRule));
        }).ToArray());
    }
    /// <summary>
    /// bold and italic are tri-state: absent gives null, and present gives true or false.
    /// </summary>
    private static ReportGridCellRule ReadGridCellRule(XElement rule)
    {
        Shape(rule, ["condition", "conditionId", "hide", "textColor", "fillColor", "bold", "italic", "styleId"]);
        var condition = Optional(rule, "condition");
        var conditionId = Optional(rule, "conditionId");
        var hide = Boolean(rule, "hide");
        var textColor = Optional(rule, "textColor");
        var fillColor = Optional(rule, "fillColor");
        var bold = Optional(rule, "bold") is null ? null : (bool?)Boolean(rule, "bold");
        var italic = Optional(rule, "italic") is null ? null : (bool?)Boolean(rule, "italic");
        return new ReportGridCellRule(condition, conditionId, hide, textColor, fillColor, bold, italic, ReadStyleId(rule, "styleId"));
    }

    private static XElement WriteEvent(ReportVisualEvent entry) => new("Event", A("trigger", Token(entry.Trigger)),
        A("band", entry.BandId), A("condition", entry.Condition), A("action", Token(entry.Action)),
        A("target", entry.Target), A("value", entry.Value));
    /// <summary>
    /// trigger and action are enum tokens and target is required. band, condition and value may be
    /// missing.
    /// </summary>
    private static ReportVisualEvent ReadEvent(XElement entry)
    {
        Shape(entry, ["trigger", "band", "condition", "action", "target", "value"]);
        return new(EnumAttribute<ReportEventTrigger>(entry, "trigger"), Optional(entry, "band"), Optional(entry, "condition"),
            EnumAttribute<ReportEventAction>(entry, "action"), Required(entry, "target"), Optional(entry, "value"));
    }

    /// <summary>
    /// Resources carry their data as Base64 text. Slot elements list object ids only, and Override
    /// elements pair an object id with optional text and resource.
    /// </summary>
    private static XElement WriteTemplate(ReportBaseTemplate template) => new("BaseTemplate", A("id", template.Id), A("version", template.Version), A("name", template.Name),
        template.Bands.Select(WriteBand), Section("Resources", template.Resources.Select(resource => new XElement("Resource",
            A("id", resource.Id), A("mediaType", resource.MediaType), Convert.ToBase64String(resource.Data)))),
        template.Slots.Select(slot => new XElement("Slot", A("object", slot))),
        template.Overrides.Select(slot => new XElement("Override", A("object", slot.ObjectId), A("text", slot.Text), A("resource", slot.ResourceId))));
    /// <summary>
    /// The id must parse as a Guid, or InvalidDataException is thrown. Bands, slots and overrides
    /// are read in document order.
    /// </summary>
    private static ReportBaseTemplate ReadTemplate(XElement element)
    {
        Shape(element, ["id", "version", "name"], ["Band", "Resources", "Slot", "Override"]);
        return new(Guid.TryParse(Required(element, "id"), out var id) ? id : throw new InvalidDataException("Ortak şablon kimliği geçersiz."),
            Integer(element, "version"), Required(element, "name"), element.Elements("Band").Select(ReadBand).ToArray(),
            ReadSection(element, "Resources", "Resource", ReadResource),
            element.Elements("Slot").Select(slot =>
            {
                Shape(slot, ["object"]);
                return Required(slot, "object");
            }).ToArray(),
            element.Elements("Override").Select(slot =>
            {
                Shape(slot, ["object", "text", "resource"]);
                return new ReportTemplateSlot(Required(slot, "object"), Optional(slot, "text"), Optional(slot, "resource"));
            }).ToArray());
    }

    /// <summary>
    /// Values equal to Check, size 0 or color #000000 are left out. A round trip keeps them only if
    /// the reading side treats a missing attribute as these same values.
    /// </summary>
    private static IEnumerable<object?> WriteCheckBox(ReportCheckBoxObject box) => [
        box.Mark == ReportCheckMark.Check ? null : A("mark", Token(box.Mark)),
        box.Size == 0 ? null : A("size", box.Size),
        box.MarkColor == "#000000" ? null : A("markColor", box.MarkColor),
        WriteValue(box.Value)];
}
