/*
 * Turns report-definition XML text into a ReportDefinition object graph, and turns parts of such a
 * graph back into XElements. Read loads the text through a restricted XmlReader and checks the
 * root's name, schema version and unit. It then builds each section with small per-element
 * readers: each reader calls Shape on the element and pulls values through the Required, Optional,
 * Boolean and EnumAttribute helpers, and the finished object is passed to Validate. Chart themes
 * have their own standalone read/write pair with a separate size limit. WriteSource and WriteExcel
 * leave out attributes that equal the defaults the readers fall back to.
 */
using System.Xml;
using System.Xml.Linq;
using System.Globalization;

namespace WebRaporMotoru;

public static partial class ReportXml
{
    public static ReportDefinition Read(string xml)
    {
        // The empty and size checks run before any parsing, so whitespace-only or oversized text
        // never reaches the XML reader.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > MaxXmlCharacters)
            throw new InvalidDataException("Rapor XML'i boş olamaz ve 16 MiB karakter sınırını aşamaz.");
        try
        {
            // A leading U+FEFF is stripped because the string is already decoded and the mark
            // would otherwise be a stray character ahead of the document. Prohibiting DTDs and
            // leaving no resolver means no entity or external resource is ever expanded, and the
            // reader repeats the character limit.
            using var reader = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF')), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxXmlCharacters
            });
            // PreserveWhitespace keeps whitespace-only text nodes, so text content is read back
            // exactly as written.
            var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
            // The checks short-circuit, so the attributes are read only after the root exists and
            // has the right name. The comparisons are exact string matches, so "1.0" or "MM" is
            // rejected.
            if (root?.Name != "ReportDefinition" || Required(root, "schemaVersion") != "1" || Required(root, "unit") != "mm")
                throw new InvalidDataException("Yalnız mm ölçülü ReportDefinition sürüm 1 desteklenir; eski rapor XML'i taşınmaz.");
            // The two lists passed to Shape are the root attributes and child section names this
            // format recognises. With requireAllChildren false, every section is optional at this
            // level.
            Shape(
                root,
                ["schemaVersion", "unit", "title", "visibleTotalsOnly", "excelVisibleDetailsOnly", "culture"],
                ["DataSources", "Relations", "Parameters", "InvoiceLink", "GroupLink", "Conditions", "Events", "Fonts",
                 "BaseTemplate", "Variables", "RunningFields", "FilterProfiles", "OutputProfiles", "OutputColumnLayout",
                 "Groups", "Sort", "Resources", "ChartThemes", "Styles", "Components", "Excel", "AdditionalExcel", "Page", "AdditionalPages", "SubreportPages"],
                requireAllChildren: false);
            // The profile containers are fetched once before the initializer because each is used
            // by two properties, the default id and the profile list.
            var filterProfiles = Single(root, "FilterProfiles");
            if (filterProfiles is not null) Shape(filterProfiles, ["default"], ["Profile"], requireAllChildren: false);
            var outputProfiles = Single(root, "OutputProfiles");
            if (outputProfiles is not null) Shape(outputProfiles, ["default"], ["Profile"], requireAllChildren: false);
            // Object initializer members are evaluated in source order, so a bad section only
            // raises its exception once every section written above it has been read.
            var report = new ReportDefinition
            {
                Title = Required(root, "title"),
                VisibleTotalsOnly = Boolean(root, "visibleTotalsOnly", false),
                ExcelVisibleDetailsOnly = Boolean(root, "excelVisibleDetailsOnly", false),
                Culture = Optional(root, "culture") ?? "tr-TR",
                BaseTemplate = Single(root, "BaseTemplate") is { } baseTemplate ? ReadTemplate(baseTemplate) : null,
                Events = ReadSection(root, "Events", "Event", ReadEvent),
                Fonts = ReadSection(root, "Fonts", "Face", ReadFont),
                Page = ReadPage(Single(root, "Page", true)!),
                AdditionalPages = ReadSection(root, "AdditionalPages", "Page", ReadPage),
                SubreportPages = ReadSection(root, "SubreportPages", "Page", ReadPage),
                Styles = ReadSection(root, "Styles", "Style", ReadReportStyle),
                Components = ReadSection(root, "Components", "Placement", ReadComponentPlacement),
                ChartThemes = ReadSection(root, "ChartThemes", "ChartTheme", theme => ReadChartThemeElement(theme)),
                DataSources = ReadSection(root, "DataSources", "Query", source =>
                {
                    // A Query may hold Column, Parameter binding and SharedDataset children, and
                    // its label is optional.
                    Shape(source, ["id", "savedQueryId", "label"],
                        ["Column", "Parameter", "SharedDataset"],
                        requireAllChildren: false);
                    // Guid.TryParse accepts any of the standard Guid text layouts, and anything
                    // else stops the whole read.
                    if (!Guid.TryParse(Required(source, "savedQueryId"), out var savedQueryId))
                        throw new InvalidDataException("Kayıtlı sorgu kimliği geçersiz.");
                    return new ReportDataSource(Required(source, "id"),
                        savedQueryId, source.Elements("Column").Select(column =>
                        {
                            // The empty child list means a Column carries attributes only.
                            Shape(column, ["name", "type", "queryColumn", "expression", "defaultFormat", "xrmColumn", "binary"], [],
                                requireAllChildren: false);
                            // Missing defaultFormat becomes General and missing binary becomes
                            // false. These are the same values WriteSource omits, so a write
                            // followed by a read gives the same column back.
                            return new ReportColumnDefinition(Required(column, "name"),
                                EnumAttribute<ReportValueType>(column, "type"),
                                Optional(column, "queryColumn"), Optional(column, "expression"))
                            { DefaultFormat = EnumAttribute(column, "defaultFormat", ReportTextFormat.General),
                              XrmColumn = Optional(column, "xrmColumn"),
                              Binary = Boolean(column, "binary", false) };
                        }).ToArray(), ReadParameterBindings(source), Optional(source, "label"),
                          ReadSharedDataset(Single(source, "SharedDataset")));
                }),
                Relations = ReadSection(root, "Relations", "Relation", relation =>
                {
                    // A relation links one column of a master source to one column of a detail
                    // source, and all four names are mandatory.
                    Shape(relation, ["master", "masterColumn", "detail", "detailColumn"], [], requireAllChildren: false);
                    return new ReportRelation(Required(relation, "master"), Required(relation, "masterColumn"),
                        Required(relation, "detail"), Required(relation, "detailColumn"));
                }),
                Parameters = ReadSection(root, "Parameters", "Parameter", parameter =>
                {
                    Shape(parameter, ["name", "type", "required", "inputType", "label", "defaultValue",
                        "minimum", "maximum", "group", "help", "delimiter"], ["Lookup", "When"], requireAllChildren: false);
                    ReportParameterLookup? lookup = null;
                    // Lookup is optional. When present, its options come from another saved query,
                    // naming which column supplies the value and which supplies the label.
                    if (Single(parameter, "Lookup") is { } options)
                    {
                        Shape(options, ["query", "valueColumn", "labelColumn"],
                            requireAllChildren: false);
                        // The option query id must parse as a Guid, just like a data source's
                        // savedQueryId.
                        if (!Guid.TryParse(Required(options, "query"), out var optionQueryId))
                            throw new InvalidDataException("Seçenek sorgusu kimliği geçersiz.");
                        lookup = new ReportParameterLookup(optionQueryId, Required(options, "valueColumn"),
                            Required(options, "labelColumn"));
                    }
                    ReportParameterCondition? condition = null;
                    // When holds a parameter name, the value to compare against and a required
                    // flag that defaults to false.
                    if (Single(parameter, "When") is { } requirement)
                    {
                        Shape(requirement, ["parameter", "equals", "required"], requireAllChildren: false);
                        condition = new ReportParameterCondition(Required(requirement, "parameter"),
                            Required(requirement, "equals"), Boolean(requirement, "required", false));
                    }
                    // The constructor receives the values positionally. Only name and type are
                    // mandatory, and every other text attribute stays null when absent.
                    return new ReportParameterDefinition(Required(parameter, "name"),
                        EnumAttribute<ReportValueType>(parameter, "type"),
                        Boolean(parameter, "required", false), Optional(parameter, "inputType"),
                        Optional(parameter, "label"), Optional(parameter, "defaultValue"),
                        Optional(parameter, "minimum"), Optional(parameter, "maximum"), lookup, condition,
                        Optional(parameter, "group"), Optional(parameter, "help"));
                }),
                InvoiceLink = Single(root, "InvoiceLink") is { } invoiceLink ? ReadInvoiceLink(invoiceLink) : null,
                GroupLink = Single(root, "GroupLink") is { } groupLink ? ReadGroupLink(groupLink) : null,
                Conditions = ReadSection(root, "Conditions", "Condition", condition =>
                {
                    // The constructor takes expression before source, which differs from the
                    // attribute order here, so the argument order matters when editing.
                    Shape(condition, ["id", "name", "source", "expression"], requireAllChildren: false);
                    return new ReportConditionDefinition(Required(condition, "id"), Required(condition, "name"),
                        Required(condition, "expression"), Optional(condition, "source"));
                }),
                Variables = ReadSection(root, "Variables", "Variable", variable =>
                {
                    Shape(variable, ["name", "scope", "source", "group", "formula"], requireAllChildren: false);
                    // The scope uses the two-argument EnumAttribute form, so unlike defaultFormat
                    // it gets no fallback value.
                    return new ReportVariableDefinition(Required(variable, "name"),
                        EnumAttribute<ReportVariableScope>(variable, "scope"), Required(variable, "formula"),
                        Optional(variable, "source"), Optional(variable, "group"));
                }),
                RunningFields = ReadSection(root, "RunningFields", "RunningField", element =>
                {
                    Shape(element, ["id", "name", "source", "function", "column", "resetGroup"], requireAllChildren: false);
                    // column and resetGroup are optional, while id, name, source and function must
                    // be present.
                    return new ReportRunningField(Required(element, "id"), Required(element, "name"),
                        Required(element, "source"), EnumAttribute<ReportRunningFunction>(element, "function"),
                        Optional(element, "column"), Optional(element, "resetGroup"));
                }),
                DefaultFilterProfileId = filterProfiles is null ? null : Optional(filterProfiles, "default"),
                FilterProfiles = filterProfiles is null ? [] : filterProfiles.Elements("Profile").Select(ReadFilterProfile).ToArray(),
                DefaultOutputProfileId = outputProfiles is null ? null : Optional(outputProfiles, "default"),
                OutputProfiles = outputProfiles is null ? [] : outputProfiles.Elements("Profile").Select(ReadOutputProfile).ToArray(),
                OutputColumnLayout = Single(root, "OutputColumnLayout") is { } outputColumns ? ReadOutputColumnLayout(outputColumns) : null,
                Groups = ReadSection(root, "Groups", "Group", group =>
                {
                    // parent is optional, so a group without it sits at the top level of the group
                    // tree.
                    Shape(group, ["id", "source", "column", "parent"], requireAllChildren: false);
                    return new ReportGroupDefinition(Required(group, "id"), Required(group, "source"),
                        Required(group, "column"), Optional(group, "parent"));
                }),
                Sort = ReadSection(root, "Sort", "Field", sort =>
                {
                    // Sort entries are Field elements kept in document order, and descending
                    // defaults to false.
                    Shape(sort, ["source", "column", "descending"], requireAllChildren: false);
                    return new ReportSortDefinition(Required(sort, "source"), Required(sort, "column"),
                        Boolean(sort, "descending", false));
                }),
                Resources = ReadSection(root, "Resources", "Resource", ReadResource),
                Excel = Single(root, "Excel") is { } excel ? ReadExcel(excel) : null,
                AdditionalExcel = ReadSection(root, "AdditionalExcel", "Excel", ReadExcel)
            };
            // Validate runs only once every section exists, so checks that span several sections
            // see the complete definition.
            Validate(report);
            return report;
        }
        catch (XmlException error)
        {
            // Only XmlException is wrapped here. InvalidDataException thrown by the helpers passes
            // through unchanged, so callers always catch a single exception type.
            throw new InvalidDataException("Rapor XML'i iyi biçimli değil veya yasak XML içeriği barındırıyor.", error);
        }
    }

    /// <summary>
    /// All four link attributes are mandatory.
    /// </summary>
    private static ReportGroupLink ReadGroupLink(XElement element)
    {
        Shape(element, ["group", "column", "targetCode", "targetParameter"], requireAllChildren: false);
        return new ReportGroupLink(Required(element, "group"), Required(element, "column"),
            Required(element, "targetCode"), Required(element, "targetParameter"));
    }

    /// <summary>
    /// Filter values are keyed by parameter name with ordinal comparison, so "Year" and "year" are
    /// separate entries here. Parameter bindings, by contrast, ignore case.
    /// </summary>
    private static ReportFilterProfile ReadFilterProfile(XElement profile)
    {
        Shape(profile, ["id", "name"], ["Filter"], requireAllChildren: false);
        var values = new Dictionary<string, ReportFilterValue>(StringComparer.Ordinal);
        foreach (var filter in profile.Elements("Filter"))
        {
            Shape(filter, ["parameter", "value", "dateRule"], requireAllChildren: false);
            // dateRule stays null when the attribute is absent. When it is present, its value must
            // still parse through EnumAttribute.
            var dateRule = filter.Attribute("dateRule") is null ? (ReportDateRule?)null
                : EnumAttribute<ReportDateRule>(filter, "dateRule");
            // value is optional, so a filter can carry only a dateRule. A second filter for the
            // same parameter makes TryAdd fail and the read stop.
            if (!values.TryAdd(Required(filter, "parameter"), new ReportFilterValue(Optional(filter, "value"), dateRule)))
                throw new InvalidDataException("Bir filtre profilinde aynı parametre tekrarlanamaz.");
        }
        return new ReportFilterProfile(Required(profile, "id"), Required(profile, "name"), values);
    }

    /// <summary>
    /// LINQ to XML ignores null content, so the conditional branches that yield null simply leave
    /// out the attribute or element. binary is written only when true and defaultFormat only when
    /// it is not General.
    /// </summary>
    private static XElement WriteSource(ReportDataSource source) => new("Query",
        A("id", source.Id), A("savedQueryId", source.SavedQueryId), A("label", source.Label),
        source.Columns.Select(column => new XElement("Column", A("name", column.Name), A("type", Token(column.Type)),
            A("queryColumn", column.QueryColumn), A("expression", column.Expression), A("xrmColumn", column.XrmColumn),
            column.Binary ? A("binary", true) : null,
            column.DefaultFormat == ReportTextFormat.General ? null : A("defaultFormat", Token(column.DefaultFormat)))),
        source.ParameterBindings?.Select(binding => new XElement("Parameter", A("name", binding.Key),
            A("parameter", binding.Value))),
        source.SharedDataset is { } sharedDataset
            ? new XElement("SharedDataset", A("id", sharedDataset.Id), A("version", sharedDataset.Version),
                sharedDataset.Fields.OrderBy(field => field.Key, StringComparer.Ordinal).Select(field =>
                    new XElement("Field", A("name", field.Key), A("key", field.Value))))
            : null);

    private static SharedDatasetBinding? ReadSharedDataset(XElement? dataset)
    {
        // A null input returns null, so callers can pass a possibly absent Single result straight
        // in.
        if (dataset is null) return null;
        Shape(dataset, ["id", "version"], ["Field"], requireAllChildren: false);
        // NumberStyles.None allows digits only. For example, "3" parses, but "+3", " 3" and "-1"
        // fail, and so does any value above int.MaxValue.
        if (!Guid.TryParse(Required(dataset, "id"), out var id)
            || !int.TryParse(Required(dataset, "version"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var version))
            throw new InvalidDataException("Paylaşılan veri seti kimliği veya sürümü geçersiz.");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in dataset.Elements("Field"))
        {
            Shape(field, ["name", "key"], requireAllChildren: false);
            // Field names are compared ordinally, and a repeated name stops the read.
            if (!fields.TryAdd(Required(field, "name"), Required(field, "key")))
                throw new InvalidDataException("Paylaşılan alan eşlemesi tekrarlanıyor.");
        }
        return new SharedDatasetBinding(id, version, fields);
    }

    private static Dictionary<string, string>? ReadParameterBindings(XElement source)
    {
        // The binding names ignore case, so "Start" and "start" collide and the read fails.
        var bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in source.Elements("Parameter"))
        {
            Shape(binding, ["name", "parameter"], requireAllChildren: false);
            if (!bindings.TryAdd(Required(binding, "name"), Required(binding, "parameter")))
                throw new InvalidDataException("Sorgu parametresi eşleştirmeleri tekrarlanamaz.");
        }
        // An element with no bindings yields null rather than an empty dictionary.
        return bindings.Count == 0 ? null : bindings;
    }

    /// <summary>
    /// omitCombinedSheet is written only when true, and showValue only when false. These are the
    /// inverses of the defaults ReadExcel falls back to.
    /// </summary>
    private static XElement WriteExcel(ReportExcelProfile excel) => new("Excel",
        A("source", excel.DataSourceId), A("sheet", excel.SheetName), A("table", excel.TableObjectId),
        A("splitByGroup", excel.SplitByGroup),
        excel.OmitCombinedSheet ? A("omitCombinedSheet", true) : null,
        excel.Columns.Select(column => new XElement("Column", A("name", column.Name), A("heading", column.Heading),
            A("format", Token(column.Format)), A("runningField", column.RunningFieldId),
            A("textExpression", column.TextExpressionId), WriteRule(column.Rule),
            column.DataBar is null ? null : new XElement("DataBar", A("color", column.DataBar.Color),
                A("minimum", column.DataBar.Minimum), A("maximum", column.DataBar.Maximum),
                !column.DataBar.ShowValue ? A("showValue", false) : null))),
        excel.GroupIds.Select(id => new XElement("Group", A("id", id))),
        excel.Summaries.Select(summary => new XElement("Summary", A("heading", summary.Heading),
            A("column", summary.Column), A("function", Token(summary.Function)),
            A("group", summary.GroupId), A("percentile", summary.Percentile))),
        excel.Print is { } print ? WriteExcelPrint(print) : null,
        excel.StructuredTable is { } table ? WriteExcelTable(table) : null);

    private static ReportExcelProfile ReadExcel(XElement element)
    {
        Shape(element, ["source", "sheet", "table", "splitByGroup", "omitCombinedSheet"], ["Column", "Group", "Summary", "Print", "StructuredTable"],
            requireAllChildren: false);
        // source is mandatory and is read before any child element is examined.
        var sourceId = Required(element, "source");
        var columns = element.Elements("Column").Select(column =>
        {
            Shape(column, ["name", "heading", "format", "runningField", "textExpression"], ["Rule", "DataBar"], requireAllChildren: false);
            // DataBar is fetched once so the same element can be both shaped and read.
            var dataBar = Single(column, "DataBar");
            if (dataBar is not null)
                Shape(dataBar, ["color", "minimum", "maximum", "showValue"], requireAllChildren: false);
            // format uses the two-argument EnumAttribute form with no fallback, and the column's
            // Rule is read by ReadRule from the column element.
            return new ReportExcelColumn(Required(column, "name"), Required(column, "heading"),
                EnumAttribute<ReportTextFormat>(column, "format"), ReadRule(column),
                Optional(column, "runningField"), Optional(column, "textExpression"),
                dataBar is null ? null : new ReportExcelDataBar(Required(dataBar, "color"),
                    OptionalNumber(dataBar, "minimum"), OptionalNumber(dataBar, "maximum"),
                    Boolean(dataBar, "showValue", true)));
        }).ToArray();
        // Group children carry only an id, which is collected as plain text in document order.
        var groups = element.Elements("Group").Select(group =>
        {
            Shape(group, ["id"], requireAllChildren: false);
            return Required(group, "id");
        }).ToArray();
        var summaries = element.Elements("Summary").Select(summary =>
        {
            Shape(summary, ["heading", "column", "function", "group", "percentile"], requireAllChildren: false);
            // column and group are optional, and percentile is read as an optional number.
            return new ReportExcelSummary(Required(summary, "heading"), Optional(summary, "column"),
                EnumAttribute<ReportAggregateFunction>(summary, "function"), Optional(summary, "group"),
                OptionalNumber(summary, "percentile"));
        }).ToArray();
        // ReadExcelPrint receives the possibly null Print element directly. splitByGroup is kept
        // as raw text and omitCombinedSheet defaults to false.
        return new ReportExcelProfile(sourceId, columns, groups, summaries, Optional(element, "sheet"),
            Optional(element, "table"), ReadExcelPrint(Single(element, "Print")), Optional(element, "splitByGroup"),
            Boolean(element, "omitCombinedSheet", false),
            Single(element, "StructuredTable") is { } table ? ReadExcelTable(table) : null);
    }

    public static string WriteChartTheme(ReportChartThemeDefinition theme)
    {
        // The theme is validated before serializing, so an invalid theme never becomes text. Each
        // call gets a fresh empty set.
        ReportDefinitionValidation.ValidateChartTheme(theme, new HashSet<string>(StringComparer.Ordinal));
        return ChartThemeElement(theme, true).ToString();
    }

    public static ReportChartThemeDefinition ReadChartTheme(string xml)
    {
        // Themes have their own smaller limit, checked before parsing just as in Read.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > MaxChartThemeXmlCharacters)
            throw new InvalidDataException("Grafik teması XML'i boş olamaz ve 4.096 karakteri aşamaz.");
        try
        {
            // The reader uses the same settings as Read, except that the character cap is the
            // theme limit.
            using var reader = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF')), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxChartThemeXmlCharacters
            });
            // Unlike Read, whitespace is not preserved here.
            var root = XDocument.Load(reader).Root;
            // A missing schemaVersion yields null from Optional, which fails the equality test and
            // is rejected like a wrong version.
            if (root?.Name != "ChartTheme" || Optional(root, "schemaVersion") != "1")
                throw new InvalidDataException("ChartTheme sürüm 1 biçiminde bir tema dosyası seçin.");
            // The true flag marks a standalone theme document, matching the schemaVersion that
            // WriteChartTheme adds.
            var theme = ReadChartThemeElement(root, true);
            ReportDefinitionValidation.ValidateChartTheme(theme, new HashSet<string>(StringComparer.Ordinal));
            return theme;
        }
        catch (XmlException error)
        {
            throw new InvalidDataException("Grafik teması XML'i geçersiz.", error);
        }
    }

    /// <summary>
    /// schemaVersion is added only in standalone form. Themes embedded in a report inherit the
    /// report's version and are read through ReadChartThemeElement without the flag.
    /// </summary>
    private static XElement ChartThemeElement(ReportChartThemeDefinition theme, bool standalone = false) => new("ChartTheme",
        standalone ? A("schemaVersion", 1) : null,
        A("id", theme.Id), A("name", theme.Name), A("libraryTheme", theme.LibraryThemeId),
        A("libraryVersion", theme.LibraryVersion),
        theme.Colors.Select(color => new XElement("Color", A("value", color))));
}
