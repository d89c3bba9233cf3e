/*
 * Converts report definitions between object form and XML. The readers pass each element to Shape
 * along with the attribute and child names it may carry, then build a report object from attribute
 * helpers that supply defaults for absent values. Write validates the definition with template
 * inheritance resolved, then builds the whole XDocument in one expression. It omits optional parts
 * by yielding null, serializes with fixed formatting and enforces a size limit. For clipChildren
 * and rowLinks, the value omitted on writing is the default the reader assumes.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
#pragma warning disable CA1310

namespace WebRaporMotoru;

public static partial class ReportXml
{
    /// <summary>
    /// Extends the caller's attribute list with the three checkbox attributes. When absent, mark
    /// falls back to Check, markColor to "#000000" and size to 0, so Number only parses a size that
    /// is actually present.
    /// </summary>
    private static ReportCheckBoxObject ReadCheckBox(XElement element, string[] attributes)
    {
        Shape(element,
            [.. attributes, "mark", "size", "markColor"],
            ["Stroke", "Rule", "Rules", "Value"],
            false);
        return new ReportCheckBoxObject
        {
            Id = Required(element, "id"),
            Width = Number(element, "width"),
            Height = Number(element, "height"),
            Mark = EnumAttribute<ReportCheckMark>(element, "mark", ReportCheckMark.Check),
            Size = Optional(element, "size") is null ? 0m : Number(element, "size"),
            MarkColor = Optional(element, "markColor") ?? "#000000",
            Value = ReadValue(Single(element, "Value", true))
        };
    }

    /// <summary>
    /// Returns content for a container element. When ClipChildren is true it yields a null entry,
    /// which XElement skips, so clipChildren="false" is written only in the non-default case, which
    /// ReadContainer's default of true would otherwise lose.
    /// </summary>
    private static IEnumerable<object?> WriteContainer(ReportContainerObject container) =>
    [
        container.ClipChildren ? null : A("clipChildren", false)
    ];

    private static ReportContainerObject ReadContainer(XElement element, string[] attributes)
    {
        Shape(element,
            [.. attributes, "clipChildren"],
            ["Stroke", "Rule", "Rules"],
            false);
        // The default of true pairs with WriteContainer, which omits the attribute in exactly that
        // case.
        return new ReportContainerObject
        {
            Id = Required(element, "id"),
            Width = Number(element, "width"),
            Height = Number(element, "height"),
            ClipChildren = Boolean(element, "clipChildren", true)
        };
    }

    /// <summary>
    /// Builds the invoice link from its attributes and Map children; source and column are read
    /// with Required, while targetCode and targetParameter may come back null.
    /// </summary>
    private static ReportInvoiceLink ReadInvoiceLink(XElement element)
    {
        Shape(element, ["source", "column", "targetCode", "targetParameter", "rowLinks"], ["Map"], false);
        var mappings = element.Elements("Map").Select(mapping =>
        {
            Shape(mapping, ["column", "parameter"], [], false);
            return new ReportLinkMapping(Required(mapping, "column"), Required(mapping, "parameter"));
        }).ToArray();
        // With no Map children, mappings are stored as null rather than an empty array. Write
        // emits Map elements through a null-conditional, so null writes nothing.
        return new ReportInvoiceLink(Required(element, "source"), Required(element, "column"),
            Optional(element, "targetCode"), Optional(element, "targetParameter"),
            mappings.Length == 0 ? null : mappings, Boolean(element, "rowLinks", false));
    }
    /// <summary>
    /// Validation runs on the result of ReportTemplateInheritance.Resolve, not on the definition as
    /// passed; a null report skips Resolve and reaches the validator as null.
    /// </summary>
    public static void Validate(ReportDefinition report) => ReportDefinitionValidation.Validate(report is null ? report! : ReportTemplateInheritance.Resolve(report));
    public static string Write(ReportDefinition report)
    {
        // Validation runs before any XML is built, so if it throws nothing is produced. The
        // document below is built from the report as passed, with BaseTemplate written as its own
        // element, not from the resolved form.
        Validate(report);
        // Each conditional yields null when a part is unset or at its default, and XElement
        // ignores null content, so that attribute or element is absent: visibleTotalsOnly appears
        // only when true and culture only when it differs from "tr-TR". Fonts are ordered by
        // family (ordinal), then Bold, then Italic; styles by Id; filter values by key, so those
        // parts do not depend on collection order. Excel profiles go through
        // ReportExcel.UseLinkedColumns with the report before writing, and resource bytes become
        // Base64 text.
        var document = new XDocument(new XElement("ReportDefinition",
            new XAttribute("schemaVersion", 1),
            new XAttribute("unit", "mm"), new XAttribute("title", report.Title),
            report.VisibleTotalsOnly ? A("visibleTotalsOnly", true) : null,
            report.ExcelVisibleDetailsOnly ? A("excelVisibleDetailsOnly", true) : null,
            report.Culture != "tr-TR" ? A("culture", report.Culture) : null,
            Section("DataSources", report.DataSources.Select(WriteSource)),
            Section("Relations", report.Relations.Select(relation => new XElement("Relation",
                A("master", relation.MasterSourceId), A("masterColumn", relation.MasterColumn),
                A("detail", relation.DetailSourceId), A("detailColumn", relation.DetailColumn)))),
            Section("Parameters", report.Parameters.Select(parameter => new XElement("Parameter",
                A("name", parameter.Name), A("type", Token(parameter.Type)), A("required", parameter.Required),
                A("inputType", parameter.InputType), A("label", parameter.Label), A("defaultValue", parameter.DefaultValue),
                A("minimum", parameter.Minimum), A("maximum", parameter.Maximum), A("group", parameter.Group),
                A("help", parameter.Help),
                parameter.Lookup is { } lookup ? new XElement("Lookup", A("query", lookup.SavedQueryId),
                    A("valueColumn", lookup.ValueColumn), A("labelColumn", lookup.LabelColumn)) : null,
                parameter.Condition is { } condition ? new XElement("When", A("parameter", condition.Controller),
                    A("equals", condition.EqualsValue), A("required", condition.Required)) : null))),
            report.InvoiceLink is { } link ? new XElement("InvoiceLink", A("source", link.SourceId),
                A("column", link.Column), A("targetCode", link.TargetCode), A("targetParameter", link.TargetParameter),
                link.RowLinks ? A("rowLinks", true) : null,
                link.Mappings?.Select(mapping => new XElement("Map", A("column", mapping.Column),
                    A("parameter", mapping.TargetParameter)))) : null,
            report.GroupLink is { } groupLink ? new XElement("GroupLink", A("group", groupLink.GroupId),
                A("column", groupLink.Column), A("targetCode", groupLink.TargetCode), A("targetParameter", groupLink.TargetParameter)) : null,
            Section("Conditions", report.Conditions.Select(condition => new XElement("Condition",
                A("id", condition.Id), A("name", condition.Name), A("source", condition.DataSourceId), A("expression", condition.Expression)))),
            Section("Events", report.Events.Select(WriteEvent)),
            Section("Fonts", report.Fonts.OrderBy(face => face.Family, StringComparer.Ordinal).ThenBy(face => face.Bold)
                .ThenBy(face => face.Italic).Select(WriteFont)),
            report.BaseTemplate is { } baseTemplate ? WriteTemplate(baseTemplate) : null,
            Section("Variables", report.Variables.Select(variable => new XElement("Variable",
                A("name", variable.Name), A("scope", Token(variable.Scope)), A("source", variable.DataSourceId),
                A("group", variable.GroupId), A("formula", variable.Formula)))),
            Section("RunningFields", report.RunningFields.Select(field => new XElement("RunningField",
                A("id", field.Id), A("name", field.Name), A("source", field.DataSourceId),
                A("function", Token(field.Function)), A("column", field.Column), A("resetGroup", field.ResetGroupId)))),
            report.FilterProfiles.Length == 0 ? null : new XElement("FilterProfiles",
                A("default", report.DefaultFilterProfileId), report.FilterProfiles.Select(profile => new XElement("Profile",
                    A("id", profile.Id), A("name", profile.Name),
                    profile.Values.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new XElement("Filter",
                        A("parameter", pair.Key), A("value", pair.Value.Value),
                        A("dateRule", pair.Value.DateRule is { } rule ? Token(rule) : null)))))),
            report.OutputProfiles.Length == 0 ? null : new XElement("OutputProfiles",
                A("default", report.DefaultOutputProfileId), report.OutputProfiles.Select(profile => new XElement("Profile",
                    A("id", profile.Id), A("name", profile.Name), A("excelVisibleDetailsOnly", profile.ExcelVisibleDetailsOnly),
                    A("excelVisibleTotalsOnly", profile.ExcelVisibleTotalsOnly), A("zplDpi", profile.ZplDpi),
                    A("archivePdf", profile.ArchivePdf is { } policy ? Token(policy) : null),
                    profile.PptxEditable ? A("pptxEditable", true) : null,
                    profile.PdfSheet is { } pdfSheet ? WritePdfSheet(pdfSheet) : null,
                    profile.ExcludedPageIds.Select(pageId => new XElement("Exclude", A("page", pageId))),
                    profile.OnlyPageIds?.Select(pageId => new XElement("Include", A("page", pageId))),
                    profile.ColumnOrder?.Select(name => new XElement("Column", A("name", name)))))),
            report.OutputColumnLayout is { } outputLayout ? new XElement("OutputColumnLayout", A("headerBand", outputLayout.HeaderBandId),
                A("detailBand", outputLayout.DetailBandId), outputLayout.Columns.Select(column => new XElement("Column",
                    A("name", column.Name), A("header", column.HeaderObjectId), A("detail", column.DetailObjectId)))) : null,
            Section("Groups", report.Groups.Select(group => new XElement("Group", A("id", group.Id), A("source", group.DataSourceId),
                A("column", group.Column), A("parent", group.ParentId)))),
            Section("Sort", report.Sort.Select(sort => new XElement("Field", A("source", sort.DataSourceId),
                A("column", sort.Column), A("descending", sort.Descending)))),
            Section("Resources", report.Resources.Select(resource => new XElement("Resource", A("id", resource.Id),
                A("mediaType", resource.MediaType), Convert.ToBase64String(resource.Data)))),
            Section("ChartThemes", report.ChartThemes.Select(theme => ChartThemeElement(theme, false))),
            Section("Styles", report.Styles.OrderBy(style => style.Id).Select(WriteReportStyle)),
            Section("Components", report.Components.Select(WriteComponentPlacement)),
            report.Excel is { } excel ? WriteExcel(ReportExcel.UseLinkedColumns(report, excel)) : null,
            Section("AdditionalExcel", report.AdditionalExcel.Select(profile => WriteExcel(ReportExcel.UseLinkedColumns(report, profile)))),
            WritePage(report.Page),
            Section("AdditionalPages", report.AdditionalPages.Select(WritePage)),
            Section("SubreportPages", report.SubreportPages.Select(WritePage))));
        // Writes to a StringBuilder, indented, with "\n" line breaks and no XML declaration.
        // Entitize writes line breaks as character references, so a normalizing reader gets them
        // back unchanged. Disposing the writer at the end of the using statement flushes it into
        // builder before builder is read.
        var builder = new StringBuilder();
        using (XmlWriter writer = XmlWriter.Create(builder, new XmlWriterSettings
        {
            Indent = true,
            OmitXmlDeclaration = true,
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Entitize
        })) document.Save(writer);
        // The limit is checked against the finished string's character count, so an oversized
        // report throws InvalidDataException after serialization and no string is returned.
        if (builder.Length > MaxXmlCharacters) throw new InvalidDataException("Rapor XML'i 16 MiB karakter sınırını aşıyor.");
        return builder.ToString();
    }
}
