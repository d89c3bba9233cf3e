/*
 * Checks a whole ReportDefinition and rejects it by throwing InvalidDataException with a Turkish
 * user-facing message. It never returns a corrected definition. Validate walks the definition in
 * an order where each step reads lookup tables filled by earlier steps: data sources and columns,
 * parameters, links, groups, running fields, shared conditions, sort, Excel profiles, image
 * resources and chart themes, then every design page through ValidatePage, and last relations,
 * bookmarks, sections and output profiles. A single HashSet passed along the walk keeps the ids of
 * sources, groups, running fields, conditions, resources, chart themes, pages, bands and objects
 * unique in one shared space. Small predicates such as ValidId, ValidName, Color and Column are
 * reused throughout, and several are internal so other validators apply the same rules.
 */
using System.Buffers.Binary;
using System.Xml;

namespace WebRaporMotoru;

static partial class ReportDefinitionValidation
{
    /// <summary>
    /// Per-resource cap of 2,097,152 bytes, that is 2 × 1024 × 1024 or 2 MiB. A resource of zero
    /// bytes is rejected as well. The constant is internal so other code can apply the same limit.
    /// </summary>
    internal const int MaxResourceBytes = 2097152;
    /// <summary>
    /// Budget for all resources together: four times the per-resource cap, 8 MiB. It is compared
    /// against a running total, so the check fails at the first resource that pushes the sum over.
    /// </summary>
    const int MaxResourcesBytes = 4 * MaxResourceBytes;
    /// <summary>
    /// Shared upper bound for page width and height, band minimum height and the far edges of
    /// objects (X + Width and Y + Height).
    /// </summary>
    readonly static System.Decimal MaxPageSize = new decimal(2000);
    /// <summary>
    /// Pixel budget that ImageSize compares against width × height. For example 4000 × 4000 is
    /// exactly 16,000,000 and passes, while 4001 × 4000 fails.
    /// </summary>
    const long MaxImagePixels = 16000000;
    /// <summary>
    /// The most parameter bindings one object action may carry. The same value is interpolated into
    /// the action error message, so both stay in step.
    /// </summary>
    internal const int MaxActionBindings = 8;

    /// <summary>
    /// Returns normally only when every check passes and throws on the first problem found. Step
    /// order matters: later steps index dictionaries such as sources, parameters and groups
    /// directly, and they rely on those ids having been registered by earlier steps.
    /// </summary>
    public static void Validate(ReportDefinition report)
    {
        // Every collection must be non-null here so the loops below can enumerate them without
        // guards. Individual entries may still be null; each loop rejects those itself.
        if (report == null || !ValidName(report.Title, 100) || report.Page == null
            || report.DataSources == null || report.Parameters == null
            || report.FilterProfiles == null || report.Groups == null
            || report.Sort == null || report.Resources == null
            || report.Relations == null || report.AdditionalExcel == null
            || report.Conditions == null || report.Variables == null || report.RunningFields == null
            || report.AdditionalPages == null || report.SubreportPages == null || report.OutputProfiles == null
            || report.ChartThemes == null)
            Fail("Rapor başlığı, sayfası ve koleksiyonları geçerli olmalı.");

        // The culture name must be one ReportCulture accepts, and the error lists
        // ReportCulture.SupportedNames so the user sees the allowed values.
        if (!ReportCulture.IsSupported(report.Culture))
            Fail($"Rapor kültürü {ReportCulture.SupportedNames} değerlerinden biri olmalı.");
        // This is the report-wide id space. AddId puts source, group, running field, condition,
        // resource, chart theme, page, band and object ids into it, so two kinds of item cannot
        // share an id.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Placements are checked before any page or band has been validated. That is why
        // ValidateComponentPlacements tolerates null pages and bands and looks bands up without
        // assuming their ids are unique yet.
        ValidateComponentPlacements(report);
        var sources = new Dictionary<string, ReportDataSource>(StringComparer.Ordinal);
        // The count is checked before the loop, so a report with 17 sources fails even if each
        // source is valid.
        if (report.DataSources.Length > 16) Fail("Bir raporda en fazla 16 kayıtlı sorgu kullanın.");
        foreach (var source in report.DataSources)
        {
            // A source needs a non-empty saved query id and a column list. The label is optional,
            // but when present it must be a valid name of at most 100 characters.
            if (source == null || source.SavedQueryId == Guid.Empty || source.Columns == null
                || source.Label != null && !ValidName(source.Label, 100))
                Fail("Veri kaynağında kayıtlı sorgu ve kolonlar zorunlu.");
            // AddId rejects a repeated source id, so the sources.Add at the end of this iteration
            // cannot hit a duplicate key.
            AddId(ids, source.Id);
            // Column names must be unique ignoring case within one source, so "Total" and "total"
            // cannot coexist. Column lookups elsewhere compare names exactly, and this set keeps
            // that exact match unambiguous.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in source.Columns)
            {
                // A column is either mapped from the query (QueryColumn or XrmColumn, both
                // optional) or computed from an Expression, never both.
                if (column == null || !ValidName(column.Name, 128) || !Enum.IsDefined(column.Type) || !names.Add(column.Name)
                    || column.QueryColumn != null && !ValidName(column.QueryColumn, 128)
                    || column.XrmColumn != null && !ValidName(column.XrmColumn, 128)
                    || column.Expression != null && (column.QueryColumn != null || column.XrmColumn != null))
                    Fail("Veri kaynağı kolonları geçerli ve benzersiz olmalı.");
                // The enum check runs first so ValidateFormat only ever sees a defined format
                // value.
                if (!Enum.IsDefined(column.DefaultFormat)) Fail("Alan varsayılan biçimi geçersiz.");
                // The default format must suit the column type. For example, Number2 on a Text
                // column fails, and Date on a Number column fails.
                ValidateFormat(column.DefaultFormat, column.Type);
            }
            // A shared dataset binding needs a non-empty id, version 1 or higher, and at least one
            // field. Each key in Fields must name a non-expression column of this source, and each
            // value must be a valid name of at most 64 characters.
            var binding = source.SharedDataset;
            if (binding != null && (binding.Id == Guid.Empty || binding.Version < 1
                || binding.Fields is not { Count: > 0 }
                || binding.Fields.Any(field => !ValidName(field.Value, 64)
                    || !source.Columns.Any(column => column.Name == field.Key && column.Expression == null))))
                Fail("Paylaşılan veri setinin sürümü ve rapor alanı eşlemesi geçerli olmalı.");
            // Calculated columns are capped at 32 per source. Query-mapped columns are not counted
            // against this cap.
            if (source.Columns.Count(column => column.Expression != null) > 32)
                Fail("Her veri kaynağına en fazla 32 hesaplanan alan ekleyin.");
            // The source is registered only after all its checks pass, so later steps can index
            // sources by id without a null guard.
            sources.Add(source.Id, source);
        }
        var parameters = new Dictionary<string, ReportParameterDefinition>(StringComparer.Ordinal);
        // This count runs before the loop, so it uses ?. to skip null entries; those entries are
        // rejected inside the loop.
        if (report.Parameters.Count(parameter => parameter?.Lookup != null) > 24)
            Fail("Bir raporda en fazla 24 seçenek sorgusu tanımlayın.");
        foreach (var parameter in report.Parameters)
        {
            // Names must be valid ids and unique by exact case, because the dictionary is ordinal.
            // A set InputType must agree with the value type: integer and decimal need Number,
            // date needs Date, and text and integer-list need Text.
            if (parameter == null || !ValidId(parameter.Name) || !Enum.IsDefined(parameter.Type)
                || parameter.Label != null && !ValidName(parameter.Label, 100)
                || parameter.Group != null && !ValidName(parameter.Group, 64)
                || parameter.Help != null && !ValidName(parameter.Help, 200)
                || parameter.InputType != null && (parameter.InputType, parameter.Type) is not (("integer", ReportValueType.Number)
                    or ("decimal", ReportValueType.Number) or ("date", ReportValueType.Date)
                    or ("text", ReportValueType.Text) or ("integer-list", ReportValueType.Text))
                || !parameters.TryAdd(parameter.Name, parameter))
                Fail("Parametre adları ve türleri geçerli ve benzersiz olmalı.");
            // Numeric limits of the parameter are checked by ReportParameterNumbers after its name
            // and type are known to be valid.
            ReportParameterNumbers.Validate(parameter);
            var lookup = parameter.Lookup;
            // A lookup needs a saved query, a value column and a label column, and it only works
            // with the integer or integer-list input types. A lookup on a date parameter therefore
            // fails.
            if (lookup != null && (lookup.SavedQueryId == Guid.Empty || !ValidName(lookup.ValueColumn, 128)
                || !ValidName(lookup.LabelColumn, 128)
                || parameter.InputType is not ("integer" or "integer-list")))
                Fail($"{parameter.Name} için kayıtlı sorgu, değer ve etiket alanları ile tamsayı türü seçin.");
        }
        // Calculated columns are compiled only after every parameter has passed the loop above,
        // because the expressions are checked against report.Parameters. Sources with no
        // expression column are skipped.
        foreach (var source in report.DataSources.Where(source =>
            source.Columns.Any(column => column.Expression != null)))
            ReportExpressions.Calculations(source, report.Parameters);
        // This runs as a second pass so a condition may name a controller parameter declared later
        // in the list.
        foreach (var parameter in report.Parameters)
        {
            var policy = parameter.Condition;
            // A conditional parameter must be optional and have no default. Its controller must
            // exist under the exact name, must itself be unconditional, and must be a Text
            // parameter with no input type or "text". This limits conditions to one level.
            if (policy != null && (parameter.Required || parameter.DefaultValue != null
                || !ValidName(policy.EqualsValue, 100)
                || !ValidId(policy.Controller)
                || !parameters.TryGetValue(policy.Controller, out var owner) || owner.Name != policy.Controller
                || owner.Condition != null || owner.Type != ReportValueType.Text
                || owner.InputType is not (null or "text")))
                Fail($"{parameter.Name} için koşulsuz bir metin parametresi ve geçerli eşleşme değeri seçin. Koşullu alan sorguda isteğe bağlı olmalı.");
        }
        // The invoice link reads a query-mapped Number column of the named source. A calculated
        // column is not accepted.
        var link = report.InvoiceLink;
        if (link != null && !report.DataSources.Any(source => source.Id == link.SourceId
            && source.Columns.Any(column => column.Name == link.Column && column.Type == ReportValueType.Number
                && column.Expression == null)))
            Fail("Rapor bağlantısı için sayısal bir sorgu alanı seçin.");
        // TargetCode and TargetParameter must be set together or both left null. A code is 1–64
        // characters of lowercase letters and digits in hyphen-separated parts: "sales-q1" passes,
        // while "sales--q1" (empty part) and "Sales" (uppercase) fail.
        if (link != null && ((link.TargetCode == null) != (link.TargetParameter == null)
            || link.TargetCode is { } targetCode
                && (targetCode.Length < 1 || targetCode.Length > 64
                    || Array.Exists(targetCode.Split('-'), part => part.Length == 0
                        || part.Any(c => !((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'))))
                    || !ValidId(link.TargetParameter))))
            Fail("Geçerli bir hedef rapor kodu ve hedef parametre seçin.");
        // Row links need a target code. The check above has already ensured that TargetParameter
        // is set along with it.
        if (report.InvoiceLink is { RowLinks: true, TargetCode: null })
            Fail("Tablo satırından geçiş için yayımlanmış bir hedef rapor seçin.");
        // A group link needs all of the following: a known group; a query-mapped Number column in
        // that group's source; a group footer band for the group on the main or additional pages;
        // a target parameter other than "Baslangic" and "Bitis"; a non-blank target code that
        // differs from the invoice link's; and Date parameters named "Baslangic" and "Bitis".
        if (report.GroupLink is { } groupLink)
        {
            var subtotalGroup = report.Groups.FirstOrDefault(group => group.Id == groupLink.GroupId);
            if (subtotalGroup == null || !report.DataSources.Any(source => source.Id == subtotalGroup.DataSourceId
                && source.Columns.Any(column => column.Name == groupLink.Column && column.Type == ReportValueType.Number && column.Expression == null))
                || !new[] { report.Page }.Concat(report.AdditionalPages).Any(page => page.Bands.Any(band =>
                    band.Kind == ReportBandKind.GroupFooter && band.GroupId == groupLink.GroupId))
                || !ValidId(groupLink.TargetParameter) || groupLink.TargetParameter is "Baslangic" or "Bitis"
                || groupLink.TargetCode == report.InvoiceLink?.TargetCode || string.IsNullOrWhiteSpace(groupLink.TargetCode)
                || new[] { "Baslangic", "Bitis" }.Any(name => !parameters.TryGetValue(name, out var date) || date.Type != ReportValueType.Date))
                Fail("Ara toplam bağlantısı için grup bandı, sayısal kimlik, farklı hedef ve tarih aralığı seçin.");
        }
        // Extra mappings are checked only when the invoice link has at least one mapping entry.
        if (report.InvoiceLink is { Mappings: { Length: > 0 } } navigationLink)
        {
            // The set starts with the link's main target parameter, so no mapping can reuse it,
            // ignoring case. An absent target parameter is seeded as an empty string, which
            // ValidId never accepts.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { navigationLink.TargetParameter ?? "" };
            // Single cannot miss here. The invoice link check above already failed unless a source
            // with SourceId exists, and AddId made source ids unique.
            var source = report.DataSources.Single(item => item.Id == navigationLink.SourceId);
            // Mappings need a target code, and there may be at most 12 of them. Each one maps a
            // distinct target parameter to a query-mapped Number, Text or Date column of the
            // link's own source.
            if (navigationLink.TargetCode == null || navigationLink.Mappings.Length > 12
                || navigationLink.Mappings.Any(mapping => mapping == null || !ValidId(mapping.TargetParameter)
                    || !names.Add(mapping.TargetParameter)
                    || !source.Columns.Any(column => column.Name == mapping.Column
                        && column.Expression == null && column.Type is ReportValueType.Number or ReportValueType.Text or ReportValueType.Date)))
                Fail("Her hedef parametreyi aynı veri kaynağındaki sayısal, metin veya tarih alanına bir kez eşleyin.");
        }
        // Filter profiles are checked here because each profile value must name a parameter
        // registered above.
        ValidateFilterProfiles(report, parameters);
        foreach (var source in report.DataSources.Where(source => source.ParameterBindings != null))
        {
            var bindings = source.ParameterBindings!;
            // A source passes when its binding keys are distinct ignoring case, every key and
            // value is a valid id, and every value names a report parameter ignoring case. Any
            // other outcome falls through to Fail.
            if (bindings.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == bindings.Count
                && !bindings.Any(binding => !ValidId(binding.Key) || !ValidId(binding.Value)
                    || !report.Parameters.Any(parameter =>
                        parameter.Name.Equals(binding.Value, StringComparison.OrdinalIgnoreCase))))
                continue;
            Fail("Sorgu parametre bağları geçerli ve tanımlı rapor parametrelerine bağlı olmalı.");
        }
        // Groups are registered in a first pass so the parent walk below can find parents declared
        // after their children.
        var groups = new Dictionary<string, ReportGroupDefinition>(StringComparer.Ordinal);
        foreach (var group in report.Groups)
        {
            if (group == null) Fail("Grup tanımı eksik.");
            // Column throws when the group's source or column does not exist, so a registered
            // group always points at a real column.
            AddId(ids, group.Id); Column(sources, group.DataSourceId, group.Column);
            groups.Add(group.Id, group);
        }
        foreach (var group in report.Groups)
        {
            // The walk starts with the group itself in the set. Reaching it again means a cycle,
            // and so does reaching any ancestor twice.
            var seen = new HashSet<string>(StringComparer.Ordinal) { group.Id };
            // A parent must exist and share the group's source. Fail throws before the loop step
            // indexes groups[parent], so that indexer never sees an unknown id. The set counts the
            // group itself, so up to seven ancestors pass: eight levels in all.
            for (var parent = group.ParentId; parent != null; parent = groups[parent].ParentId)
                if (!groups.TryGetValue(parent, out var owner) || owner.DataSourceId != group.DataSourceId || !seen.Add(parent) || seen.Count > 8)
                    Fail("Grup üst ilişkisi geçersiz, döngülü veya sekiz düzeyden derin.");
        }
        var running = new Dictionary<string, ReportRunningField>(StringComparer.Ordinal);
        foreach (var field in report.RunningFields)
        {
            // A running field needs a name of up to 80 characters, a registered source and a
            // defined function. Sum needs a column, and every other function must have none. A
            // reset group must belong to the same source.
            if (field == null || !ValidName(field.Name, 80) || field.DataSourceId == null
                || !sources.ContainsKey(field.DataSourceId) || !Enum.IsDefined(field.Function)
                || (field.Function == ReportRunningFunction.Sum) != (field.Column != null)
                || field.ResetGroupId is { } resetId && (!groups.TryGetValue(resetId, out var resetGroup)
                    || resetGroup.DataSourceId != field.DataSourceId))
                Fail("Birikimli alanın adı, işlemi, veri kaynağı ve sıfırlama grubu geçerli olmalı.");
            AddId(ids, field.Id);
            // The column exists only for Sum, and it must be numeric.
            if (field.Column is { } runningColumn && Column(sources, field.DataSourceId, runningColumn).Type != ReportValueType.Number)
                Fail("Birikimli toplam için sayısal alan seçin.");
            // AddId above already rejected a repeated id, so this Add cannot collide.
            running.Add(field.Id, field);
        }
        // ReportVariables receives a lookup that indexes sources directly. That indexer throws
        // KeyNotFoundException for an unknown id, so the lookup relies on every source id being
        // registered above.
        var variables = new ReportVariables(report, source => sources[source].Columns);

        var conditions = new Dictionary<string, ReportConditionDefinition>(StringComparer.Ordinal);
        var conditionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var condition in report.Conditions)
        {
            // Names are compared trimmed and ignoring case, so " Late " and "late" clash.
            if (condition == null || !ValidName(condition.Name, 80) || !conditionNames.Add(condition.Name.Trim()))
                Fail("Ortak koşul adları 1–80 karakter ve benzersiz olmalı.");
            AddId(ids, condition.Id);
            // A condition with a DataSourceId is compiled against that source's columns, and one
            // without against no columns. An unknown source id throws before compiling.
            var columns = condition.DataSourceId is { } owner
                ? (sources.GetValueOrDefault(owner) ?? throw new InvalidDataException($"'{condition.Name}' ortak koşulunun veri kaynağı bulunamadı.")).Columns
                : [];
            // Compile errors are rethrown with the condition's name in front, keeping the original
            // as the inner exception.
            try
            {
                ReportExpressions.Condition(condition.Expression, columns, parameters.Values,
                    variables.Types(condition.DataSourceId));
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException($"'{condition.Name}' ortak koşulu · {ex.Message}", ex);
            }
            // A condition is stored only after it compiles, so rules and visibility checks later
            // see only valid shared conditions.
            conditions.Add(condition.Id, condition);
        }
        // Sort entries are keyed by the (source, column) pair with ordinal string equality.
        // Sorting twice on the same column fails, but one column name may appear once per source.
        var sorted = new HashSet<(string, string)>();
        foreach (var part in report.Sort)
        {
            if (part == null || !sorted.Add((part.DataSourceId, part.Column)))
                Fail("Sıralama alanları benzersiz olmalı.");
            // Column throws if the sorted column does not exist in its source.
            Column(sources, part.DataSourceId, part.Column);
        }
        // Extra sheets need the main Excel profile. With at most 15 extra sheets, the workbook
        // holds at most 16.
        if (report.Excel == null && report.AdditionalExcel.Length != 0)
            Fail("Ek çalışma sayfaları için ana Excel profilini açın.");
        if (report.AdditionalExcel.Length > 15)
            Fail("Excel en fazla 16 çalışma sayfası içerebilir.");
        var workbookSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var workbookTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Profiles are validated in their effective form, after UseLinkedColumns has applied any
        // linked columns. A null profile stays null so the loop below rejects it.
        var allExcel = report.Excel is { } mainExcel
            ? new[] { mainExcel }.Concat(report.AdditionalExcel).ToArray() : [];
        var effectiveExcel = allExcel.Select(profile => profile == null
            ? null : ReportExcel.UseLinkedColumns(report, profile)).ToArray();
        foreach (var profile in effectiveExcel)
        {
            // A profile needs a registered source, 1–256 columns, a group id list and a summary
            // list. Group ids must be distinct, and column names must be distinct by exact case.
            if (profile == null || profile.DataSourceId == null || !sources.ContainsKey(profile.DataSourceId)
                || profile.Columns == null || profile.Columns.Length is 0 or > 256
                || profile.GroupIds == null || profile.Summaries == null || profile.GroupIds.Distinct().Count() != profile.GroupIds.Length
                || profile.Columns.Any(column => column == null)
                || profile.Columns.Select(column => column.Name).Distinct().Count() != profile.Columns.Length)
                Fail("Excel profili geçerli bir kaynak ve benzersiz sütunlar içermeli.");
            // A sheet without a name is treated as "Rapor", so two unnamed profiles collide in the
            // workbook set.
            var sheetName = profile.SheetName ?? "Rapor";
            // These are Excel's sheet-name rules: 1–31 characters, none of [ ] : * ? / \, no
            // leading or trailing apostrophe, and not the reserved name "History". Names must also
            // be unique across the workbook, ignoring case.
            if (!ValidName(sheetName, 31) || sheetName.IndexOfAny(['[', ']', ':', '*', '?', '/', '\\']) >= 0 || sheetName.StartsWith('\'') || sheetName.EndsWith('\'') || sheetName.Equals("History", StringComparison.OrdinalIgnoreCase) || !workbookSheets.Add(sheetName))
                Fail("Excel sayfa adları 1–31 karakter, özel karakterlerden arınmış ve benzersiz olmalı.");
            // Print settings need a defined paper size, 0–256 repeated columns and margins between
            // 0 and 60. Header and footer text may have at most 120 characters, with no control
            // characters and nothing XML cannot hold.
            if (profile.Print is { } print && (!Enum.IsDefined(print.Paper)
                || print.RepeatColumns is < 0 or > 256
                || print.Margins is { } margins && new[] { margins.Left, margins.Top, margins.Right, margins.Bottom }
                    .Any(value => value is < 0 or > 60)
                || new[] { print.Header, print.Footer }.Any(text => text != null
                    && (text.Length > 120 || !ValidXmlText(text) || text.Any(char.IsControl)))))
                Fail("Excel baskı kâğıdı, kenar boşluğu, tekrarlanacak sütun sayısı veya üst/altbilgi geçersiz.");
            // Table names are unique across the whole workbook, not just within one sheet, because
            // workbookTables spans every profile.
            if (profile.StructuredTable is { } table)
            {
                if (!ReportExcel.ValidTableName(table.Name) || !workbookTables.Add(table.Name)
                    || !Enum.IsDefined(table.Theme))
                    Fail("Excel tablo adı benzersiz ve geçerli olmalı. Hücre adresi yerine harfle başlayan bir tablo adı girin.");
                // A structured table needs a plain sheet: no group ids, no linked cell grid, and
                // column headings that stay distinct after trimming, ignoring case.
                if (profile.GroupIds.Length != 0 || ReportExcel.LinkedTable(report, profile)?.Grid != null
                    || profile.Columns.Select(column => column.Heading?.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != profile.Columns.Length)
                    Fail("Yapılandırılmış Excel tablosu benzersiz sütun başlıkları olan, grup başlıksız standart bir sayfa gerektirir.");
            }
            foreach (var column in profile.Columns)
            {
                // A column reads from at most one source: a text expression, a running field, or
                // the named data column by default.
                if (column.TextExpressionId != null && column.RunningFieldId != null)
                    Fail("Excel sütunu için tek bir değer kaynağı seçin.");
                // The column type decides which formats are allowed. A text expression counts as
                // Text, a running field as Number after RunningFieldType checks it, and any other
                // column takes the source column's type, failing if the column is missing.
                var columnType = column.TextExpressionId != null ? ReportValueType.Text
                    : column.RunningFieldId is { } fieldId ? RunningFieldType(running, fieldId, profile.DataSourceId)
                    : Column(sources, profile.DataSourceId, column.Name).Type;
                // This repeats ValidateFormat's pairing rules with an Excel-specific message. For
                // example, Percent2 on a Date column fails.
                if (!ValidName(column.Name, 128) || !ValidName(column.Heading, 128)
                    || !Enum.IsDefined(column.Format)
                        || ((column.Format is ReportTextFormat.Number0 or ReportTextFormat.Number2 or ReportTextFormat.Number4
                                or ReportTextFormat.Percent2 or ReportTextFormat.CurrencyTry)
                            && columnType != ReportValueType.Number)
                        || (column.Format is ReportTextFormat.Date or ReportTextFormat.DateTime)
                            && columnType is not (ReportValueType.Date or ReportValueType.DateTime))
                    Fail("Excel sütun başlığı veya biçimi geçersiz.");
                if (column.DataBar is { } dataBar)
                {
                    // Data bars need a Number column on a sheet without a linked cell grid.
                    if (columnType != ReportValueType.Number || ReportExcel.LinkedTable(report, profile)?.Grid != null)
                        Fail("Excel veri çubuğu için standart sayfada sayısal bir sütun seçin.");
                    // Both bounds are optional. Each one that is set must lie within ±10^15, and
                    // when both are set the minimum must be strictly below the maximum: 0 and 100
                    // pass, 5 and 5 fail.
                    if (dataBar.Minimum is < -1000000000000000m or > 1000000000000000m
                        || dataBar.Maximum is < -1000000000000000m or > 1000000000000000m
                        || dataBar.Minimum is { } dataBarMinimum && dataBar.Maximum is { } dataBarMaximum
                            && dataBarMinimum >= dataBarMaximum)
                        Fail("Excel veri çubuğu sınırları artan sırada ve ±1.000.000.000.000.000 aralığında olmalı.");
                    // The bar colour is required; a null colour fails here.
                    Color(dataBar.Color, true);
                }
                // Excel column rules may change both text and fill colour, so both flags are true.
                if (column.Rule is { } columnRule)
                    ValidateRule(columnRule, sources[profile.DataSourceId], parameters.Values, conditions, variables, true, true);
            }
            // Each listed group must belong to the profile's source, and its parent must be listed
            // too. Listing a child without its parent fails.
            foreach (var groupId in profile.GroupIds)
                if (groupId == null || !groups.TryGetValue(groupId, out var groupDefinition)
                    || groupDefinition.DataSourceId != profile.DataSourceId
                    || groupDefinition.ParentId != null && !Array.Exists(profile.GroupIds, value => value == groupDefinition.ParentId))
                    Fail("Excel grupları aynı kaynağın üst gruplarını da içermeli.");
            // Splitting into sheets needs a group of the profile's source and no linked grid.
            // OmitCombinedSheet only makes sense with a split, so setting it alone fails.
            if (profile.SplitByGroup is { } splitGroupId && (!groups.TryGetValue(splitGroupId, out var splitGroup)
                || splitGroup.DataSourceId != profile.DataSourceId || ReportExcel.LinkedTable(report, profile)?.Grid != null)
                || profile.OmitCombinedSheet && profile.SplitByGroup == null)
                Fail("Excel sekmelerini ayırmak için çalışma sayfasının veri kaynağına ait bir grup ve standart sütun düzeni seçin.");
            foreach (var summary in profile.Summaries)
            {
                // A summary scoped to a group needs that group in the profile's GroupIds.
                if (summary == null || !ValidName(summary.Heading, 128)
                    || !Enum.IsDefined(summary.Function)
                    || summary.GroupId != null && !Array.Exists(profile.GroupIds, id => id == summary.GroupId))
                    Fail("Excel özet başlığı, işlemi veya kapsamı geçersiz.");
                // CountRows needs no column type. Count and DistinctCount accept any column type.
                // Every other function needs a Number column. Column is called for all but
                // CountRows, so a missing column throws here.
                if (summary.Function != ReportAggregateFunction.CountRows
                    && Column(sources, profile.DataSourceId, summary.Column).Type != ReportValueType.Number
                    && summary.Function is not (ReportAggregateFunction.Count or ReportAggregateFunction.DistinctCount))
                    Fail("Excel sayısal özeti için sayısal bir alan seçin.");
                // PercentileProblem returns a message when the percentile value does not suit the
                // function, and null otherwise.
                var percentileProblem = ReportAggregation.PercentileProblem(summary.Function, summary.Percentile);
                if (percentileProblem != null)
                    Fail(percentileProblem);
            }
        }
        var resources = new HashSet<string>(StringComparer.Ordinal);
        long resourceBytes = 0;
        foreach (var resource in report.Resources)
        {
            // The upper bound is inclusive: exactly 2,097,152 bytes passes.
            if (resource == null || resource.Data == null || resource.Data.Length is > MaxResourceBytes or 0)
                Fail("Her resim kaynağı 1 bayt ile 2 MiB arasında olmalı.");
            // The ids go into both the report-wide set and a resource-only set, which image
            // objects, grid cells and watermarks check against.
            AddId(ids, resource.Id); resources.Add(resource.Id);
            // The total is a long, and it is compared after each addition, so the failure names
            // the first resource that crosses 8 MiB.
            resourceBytes += resource.Data.Length;
            if (resourceBytes > MaxResourcesBytes)
                Fail("Rapor resim kaynaklarının toplamı 8 MiB sınırını aşıyor.");
            // The bytes must carry a readable PNG or JPEG header whose pixel size is within the
            // budget. The returned size is not needed here.
            ValidateImage(resource);
        }
        if (report.ChartThemes.Length > 32)
            Fail("Bir raporda en fazla 32 özel grafik teması kullanılabilir.");
        var chartThemeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var theme in report.ChartThemes)
        {
            // ValidateChartTheme runs first, so a null theme fails there before its Name is
            // trimmed below.
            ValidateChartTheme(theme, ids);
            if (!chartThemeNames.Add(theme.Name.Trim()))
                Fail("Özel grafik temalarının adları benzersiz olmalı.");
        }
        // Page order is the main page, then additional pages, then subreport pages. Skip(1) in
        // ValidateOutputProfiles relies on the main page coming first.
        var pages = new[] { report.Page }
            .Concat(report.AdditionalPages).Concat(report.SubreportPages).ToArray();
        if (pages.Length > 32 || pages.Any(page => page == null))
            Fail("En fazla 32 geçerli tasarım sayfası kullanılabilir.");
        // The first page cannot be conditional in any of its three ways: skipped when a source is
        // empty, an inline condition, or a shared condition.
        if (report.Page is { SkipWhenEmptySourceId: not null } or { VisibleWhen: not null } or { VisibleConditionId: not null })
            Fail("İlk tasarım sayfası her çıktıda yer almalı.");
        // This runs after the null check above, so page is never null here.
        if (report.SubreportPages.Any(page => page.Watermark != null))
            Fail("Filigran yalnızca basılan sayfalara eklenebilir, alt rapor sayfalarına eklenemez.");
        var fonts = new ReportFontSet(report.Fonts);
        var embeddedFontBytes = 0;
        // All pages share the id set and the same lookup tables. An id used on two pages fails on
        // the second one.
        foreach (var page in pages)
            ValidatePage(page, ids, sources, groups, parameters, conditions, variables, running, resources, report.Relations, fonts, ref embeddedFontBytes);
        // Data transforms and visual events are checked only after all pages pass, since they read
        // bands and objects from those pages.
        ReportDataTransform.Validate(pages, sources, parameters.Values);
        ReportVisualEvents.Compile(report, variables, source => sources[source].Columns);
        var chartThemeIds = report.ChartThemes.Select(theme => theme.Id).ToHashSet(StringComparer.Ordinal);
        // A chart's custom theme must be one declared in this report. Charts without a custom
        // theme are skipped.
        foreach (var chart in pages.SelectMany(page => page.Bands).SelectMany(band => band.Objects).OfType<ReportChartObject>())
            if (chart.CustomThemeId is { } customThemeId && !chartThemeIds.Contains(customThemeId))
                Fail("Grafiğe bağlı özel tema bu raporda bulunamadı.");
        // Only profiles that use text-expression columns are revisited. Their expression ids must
        // name a detail text formula of the profile's own source.
        foreach (var profile in effectiveExcel.OfType<ReportExcelProfile>().Where(profile =>
            profile.Columns.Any(column => column.TextExpressionId != null)))
        {
            var expressions = ReportExcel.DetailExpressions(report, profile.DataSourceId!);
            foreach (var column in profile.Columns)
                if (column.TextExpressionId is { } expressionId && !expressions.ContainsKey(expressionId))
                    Fail($"'{column.Heading}' Excel sütunu için aynı veri kaynağındaki bir detay metin formülü seçin.");
        }
        // Relations, bookmarks, sections and output profiles come last because they scan bands and
        // objects that ValidatePage has already checked.
        ValidateRelations(report.Relations, pages, sources);
        ValidateBookmarks(pages);
        ReportSections.Validate(report, pages);
        ValidateOutputProfiles(report, pages);
    }
    /// <summary>
    /// Checks one design page: its size, margins, conditions, label sheet, columns and watermark,
    /// then every band and object on it. Page, band and object ids join the report's id space.
    /// Data, header, footer and empty-data bands need a source of their own; group bands need their
    /// group, and a child band names another band of the same page.
    /// </summary>
    static void ValidatePage(ReportPage page, HashSet<string> ids, Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportGroupDefinition> groups, Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportConditionDefinition> conditions, ReportVariables variables,
        IReadOnlyDictionary<string, ReportRunningField> running, HashSet<string> resources, ReportRelation[] relations,
        ReportFontSet fonts, ref int embeddedFontBytes)
    {
        // The page id joins the report-wide set, so it cannot equal any band, object or source id.
        AddId(ids, page.Id);
        // An empty or null page name is allowed. Width and height must lie in (0, MaxPageSize],
        // the guides must not include a null, and there may be at most 64 bands.
        if (page.Name is { Length: > 0 } && !ValidName(page.Name, 100)
            || page.Width <= 0 || page.Width > MaxPageSize || page.Height <= 0 || page.Height > MaxPageSize
            || page.Guides == null || page.Guides.Any(guide => guide == null) || page.Bands == null || page.Bands.Length > 64)
            Fail("Tasarım sayfasının adı, boyutu ve bantları geçerli olmalı.");
        // Insets fails on null margins or any side outside 0–2000.
        Insets(page.Margins);
        // The content size must stay positive once margins are taken off. For example, a 210-wide
        // page with 105 on each side leaves nothing to write on and fails.
        if (page.ContentWidth <= 0 || page.ContentHeight <= 0)
            Fail("Sayfa kenar boşlukları yazılabilir bir alan bırakmalı.");
        // A skip-when-empty source must be a registered source. PageNumberStart must be null or
        // between 0 and 1,000,000.
        if (page.SkipWhenEmptySourceId != null && !sources.ContainsKey(page.SkipWhenEmptySourceId)
            || page.PageNumberStart is < 0 or > 1000000)
            Fail("Sayfanın boş kaynak koşulu veya başlangıç sayfa numarası geçersiz.");
        // Page conditions have no source, as in PageVisible.
        Visibility(page.VisibleWhen, page.VisibleConditionId, null);
        // Labels fill a grid of equal slots that must fit the writable area; FirstSlot is 1-based.
        if (page.Labels is { } labels && (labels.Columns < 1 || labels.Rows < 1 || labels.Width <= 0 || labels.Height <= 0
            || labels.GapX < 0 || labels.GapY < 0 || labels.FirstSlot < 1 || labels.FirstSlot > labels.Columns * labels.Rows
            || labels.Columns * labels.Width + (labels.Columns - 1) * labels.GapX > page.ContentWidth
            || labels.Rows * labels.Height + (labels.Rows - 1) * labels.GapY > page.ContentHeight))
            Fail("Etiket yerleşimi sayfanın yazılabilir alanına sığmalı.");
        // Column count is 1–12 with a non-negative gap, and the resulting ColumnWidth must stay
        // positive. Many columns with a wide gap can push it to zero.
        if (page.Columns is { } columns && (columns.Count is < 1 or > 12 || columns.Gap < 0 || page.ColumnWidth <= 0))
            Fail("Sayfa sütunları 1–12 adet olmalı ve sütun genişliği pozitif kalmalı.");
        // The watermark is validated against this report's resources and fonts.
        if (page.Watermark is { } mark) ValidateWatermark(mark, resources, fonts);
        foreach (var band in page.Bands)
        {
            // Each band needs an object list, a defined kind and a minimum height in
            // 0–MaxPageSize.
            if (band == null || band.Objects == null || !Enum.IsDefined(band.Kind) || band.MinHeight < 0 || band.MinHeight > MaxPageSize)
                Fail("Bant türü, yüksekliği ve nesneleri geçerli olmalı.");
            AddId(ids, band.Id);
            // An unknown group id yields null here and is rejected by the check below.
            var group = band.GroupId == null ? null : groups.GetValueOrDefault(band.GroupId);
            // Rules checked here: a named source must exist; data, header, footer and no-data
            // bands must name a source; only group header and footer bands carry a group id, and
            // both of them must; and a band naming both a source and a group must match the
            // group's source.
            if (band.DataSourceId != null && !sources.ContainsKey(band.DataSourceId)
                || band.DataSourceId == null && band.Kind is ReportBandKind.Data or ReportBandKind.DataHeader or ReportBandKind.DataFooter or ReportBandKind.NoData
                || (band.Kind is ReportBandKind.GroupHeader or ReportBandKind.GroupFooter) != (band.GroupId != null)
                || band.GroupId != null && (group == null || band.DataSourceId != null && band.DataSourceId != group.DataSourceId))
                Fail($"'{band.Id}' bandının veri kaynağı veya grubu geçersiz.");
            // Child bands, and only child bands, carry ParentBandId, which must name a different
            // band on this page. The ?. copes with later bands that have not been null-checked
            // yet.
            if ((band.Kind == ReportBandKind.Child) != (band.ParentBandId != null)
                || band.ParentBandId != null && !page.Bands.Any(item => item != band && item?.Id == band.ParentBandId))
                Fail($"'{band.Id}' alt bandı aynı sayfadaki başka bir banda bağlanmalı.");
            // Both fills are optional; when set, they must be #RRGGBB colours.
            Color(band.Fill); Color(band.AlternateFill);
            // A group band without its own source uses the group's source, so its visibility
            // condition can read that source's columns.
            var sourceId = band.DataSourceId ?? group?.DataSourceId;
            Visibility(band.VisibleWhen, band.VisibleConditionId, sourceId);
            foreach (var item in band.Objects)
            {
                // Objects start at or after zero, have positive size, and end within MaxPageSize
                // on both axes. Every PrintOn flag must be defined.
                if (item == null || item.X < 0 || item.Y < 0 || item.Width <= 0 || item.Height <= 0
                    || item.X + item.Width > MaxPageSize || item.Y + item.Height > MaxPageSize
                    || item.PrintOn != null && item.PrintOn.Any(condition => !Enum.IsDefined(condition)))
                    Fail("Nesnenin konumu, boyutu veya basım koşulu geçersiz.");
                // Object ids join the report-wide set, so they must also differ from band and page
                // ids.
                AddId(ids, item.Id);
                Color(item.Fill);
                if (item.Stroke is { } stroke)
                {
                    // A stroke's colour is required, and its width must be in (0, 20].
                    Color(stroke.Color, true);
                    if (stroke.Width is <= 0 or > 20) Fail("Çizgi kalınlığı 0 ile 20 mm arasında olmalı.");
                }
                // Row rules are matched on the band's own data rows, so they need a sourced band.
                if (item.ConditionalRules.Any())
                {
                    // A sourced band is guaranteed here, so sources[band.DataSourceId] below
                    // cannot miss.
                    if (band.DataSourceId == null) Fail($"'{item.Id}' koşullu biçimi için veri kaynağına bağlı bir bant gerekli.");
                    // Text and line objects may change text colour; every object may change its
                    // fill.
                    foreach (var rule in item.ConditionalRules)
                        ValidateRule(rule ?? throw new InvalidDataException("Koşullu biçim eksik."), sources[band.DataSourceId], parameters.Values,
                            conditions, variables, item is ReportTextObject or ReportLineObject, true);
                }
                // The grid case must come before the plain table case, because a table with a Grid
                // matches both. Object types not listed only get the common checks above.
                switch (item)
                {
                    case ReportTextObject text:
                        ValidateText(text, band, sources, parameters, groups, variables, running, fonts);
                        break;
                    case ReportTableObject table when table.Grid is { } grid:
                        // Grid tables skip ValidateTable, so the data-band and source match is
                        // checked here instead.
                        if (band.Kind != ReportBandKind.Data || table.DataSourceId != band.DataSourceId)
                            Fail("Tablo kendi sorgusunun detay bandında kullanılmalı.");
                        Color(table.AlternateFill);
                        ValidateGrid(table, grid, band, sources, parameters, groups, variables, running, resources, fonts, conditions);
                        // Dynamic columns are validated after the grid, since they size against
                        // the grid's fixed weights.
                        if (table.DynamicColumns != null) ValidateDynamicColumns(table, page, band, sources, relations);
                        break;
                    case ReportTableObject table:
                        // A gridless table with DynamicColumns fails here, because
                        // ValidateDynamicColumns requires a grid with a header.
                        if (table.DynamicColumns != null) ValidateDynamicColumns(table, page, band, sources, relations);
                        ValidateTable(table, band, sources);
                        break;
                    case ReportMatrixObject matrix:
                        // Both axis columns must exist in the matrix's own source, which may
                        // differ from the band's.
                        Column(sources, matrix.DataSourceId, matrix.RowColumn);
                        Column(sources, matrix.DataSourceId, matrix.ColumnColumn);
                        // Count works on any value column. Every other aggregation needs a Number
                        // value column.
                        if (!Enum.IsDefined(matrix.Aggregation) || matrix.Aggregation != ReportChartAggregation.Count
                            && Column(sources, matrix.DataSourceId, matrix.ValueColumn).Type != ReportValueType.Number)
                            Fail("Çapraz tablo toplamı ve ortalaması için sayısal bir değer alanı seçin.");
                        // The optional multi-level layout gets its own checks.
                        if (matrix.Layout is { } layout) ValidateMatrix(matrix, layout, sources);
                        break;
                    case ReportChartObject chart:
                        // Chart columns are checked against the chart's own source.
                        ValidateChart(chart, sources);
                        break;
                    case ReportCodeObject code:
                        // The code value is bound with General format, so any value type is
                        // accepted; only the binding itself is checked.
                        if (!Enum.IsDefined(code.CodeType)) Fail("Barkod türü geçersiz.");
                        ValidateTextBinding(code.Value, ReportTextFormat.General, band, sources, parameters, groups, variables, running);
                        break;
                    case ReportImageObject image:
                        // A column image falls back to the resource, so at least one must be given.
                        if (!Enum.IsDefined(image.Sizing) || image.ResourceId == null
                            || image.ResourceId.Length > 0 && !resources.Contains(image.ResourceId)
                            || image.ResourceId.Length == 0 && image.ImageColumn == null)
                            Fail($"'{item.Id}' resmi raporun resim kaynaklarında bulunamadı.");
                        // An image column is resolved against the band's source. On an unsourced
                        // band Column throws.
                        if (image.ImageColumn != null) Column(sources, band.DataSourceId, image.ImageColumn);
                        break;
                    case ReportSubreportObject:
                        // Only report-summary bands link subreport pages (ReportSections).
                        if (band.Kind != ReportBandKind.ReportSummary) Fail("Alt rapor yalnız rapor özeti bandına eklenebilir.");
                        break;
                    case ReportLineObject line:
                        // Line and rectangle objects only need their direction or shape to be a
                        // defined enum value.
                        if (!Enum.IsDefined(line.Direction)) Fail("Çizgi yönü geçersiz.");
                        break;
                    case ReportRectangleObject rectangle:
                        if (!Enum.IsDefined(rectangle.Shape)) Fail("Kutu şekli geçersiz.");
                        break;
                    case ReportShapeObject shape:
                        ValidateShape(shape);
                        break;
                    case ReportCheckBoxObject box:
                        // Check boxes, sparklines, progress bars and shapes each get their own
                        // validator.
                        ValidateCheckBox(box, band, sources, parameters, groups, variables, running);
                        break;
                    case ReportSparklineObject sparkline:
                        ValidateSparkline(sparkline, band, sources);
                        break;
                    case ReportProgressObject bar:
                        ValidateProgress(bar, band, sources, parameters, groups, variables, running);
                        break;
                    case ReportContainerObject container:
                        ValidateContainer(container);
                        break;
                }
                // Actions are checked after the type checks, because the allowed binding kinds
                // depend on the band the object sits in.
                if (item.Action != null) ValidateAction(item, band, sources, parameters, groups, variables, running);
            }
            // Container membership is checked once all objects of the band are known, since a
            // member may come before its container in the list.
            ValidateContainerMembers(band);
        }

        // A condition is written inline or shared, and compiles against its source's columns.
        void Visibility(string? inline, string? reference, string? sourceId)
        {
            // ResolveCondition returns null when neither an inline nor a shared condition is set,
            // and then nothing is compiled.
            if (ReportExpressions.ResolveCondition(conditions, inline, reference, sourceId) is { } resolved)
                ReportExpressions.Condition(resolved.Condition, resolved.Source is { } owner ? sources[owner].Columns : [],
                    parameters.Values, variables.Types(resolved.Source));
        }
    }
    static void ValidateOutputProfiles(ReportDefinition report, ReportPage[] pages)
    {
        // At most 24 profiles are allowed, checked before any profile is read.
        if (report.OutputProfiles.Length > 24) Fail("En fazla 24 çıktı profili kullanılabilir.");
        // Only pages after the first can be excluded. The main page is never optional, while
        // subreport pages are included in this set.
        var optional = pages.Skip(1).Select(page => page.Id).ToHashSet(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The layout is validated once before the loop. Its column names are what ColumnOrder may
        // refer to.
        var columns = ValidateOutputColumnLayout(report, pages);
        foreach (var profile in report.OutputProfiles)
        {
            // Profile names are unique ignoring case, and profile ids are unique within profiles
            // only, not in the report-wide id set.
            if (profile == null || !ValidName(profile.Name, 80) || !names.Add(profile.Name)
                || profile.ExcludedPageIds == null)
                Fail("Çıktı profillerinin adları geçerli ve benzersiz olmalı.");
            AddId(ids, profile.Id);
            // Excluded page ids must be distinct and optional, so excluding the main page fails.
            if (profile.ExcludedPageIds.Length != profile.ExcludedPageIds.Distinct(StringComparer.Ordinal).Count()
                || profile.ExcludedPageIds.Any(pageId => !optional.Contains(pageId)))
                Fail("Çıktı profili geçerli ek sayfaları birer kez belirtebilir.");
            // OnlyPageIds cannot be combined with exclusions. It must list distinct ids drawn from
            // the main and additional pages only; subreport pages are not allowed.
            if (profile.OnlyPageIds is { } selected
                && (selected.Length == 0 || profile.ExcludedPageIds.Length != 0
                    || selected.Distinct(StringComparer.Ordinal).Count() != selected.Length
                    || selected.Any(id => id != report.Page.Id
                        && !report.AdditionalPages.Any(page => page.Id == id))))
                Fail("Yalnız belirtilen sayfaları içeren profil geçerli rapor sayfalarını birer kez seçmeli.");
            // With no OutputColumnLayout the column set is empty, so any non-empty ColumnOrder
            // fails.
            if (profile.ColumnOrder is { } order && (order.Length == 0 || order.Length != order.Distinct(StringComparer.Ordinal).Count()
                    || order.Any(name => !columns.Contains(name))))
                Fail($"'{profile.Name}' çıktı profilinde ortak PDF ve Excel sütunlarını birer kez seçin.");
            if (profile.ArchivePdf is { } archive && !Enum.IsDefined(archive))
                Fail("PDF arşiv profili geçersiz.");
            // ZPL and PDF imposition settings are checked by their own validators, only when
            // present.
            if (profile.ZplDpi.HasValue) ReportZpl.ValidateProfile(report, profile);
            if (profile.PdfSheet is { } layout) ReportPdfImposition.Validate(layout);
        }
        // The default profile id must be one of the ids collected above.
        if (report.DefaultOutputProfileId is { } defaultId && !ids.Contains(defaultId))
            Fail("Varsayılan çıktı profili şablonda bulunamadı.");
    }
    static HashSet<string> ValidateOutputColumnLayout(ReportDefinition report, ReportPage[] pages)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Without a layout an empty set is returned, and ValidateOutputProfiles then rejects every
        // ColumnOrder.
        if (report.OutputColumnLayout is not { } layout) return names;
        // Band ids are unique report-wide by now, so SingleOrDefault finds at most one page and
        // cannot throw on duplicates.
        var page = pages.SingleOrDefault(item => item.Bands.Any(band => band.Id == layout.DetailBandId));
        // The header and detail bands are searched on the page that holds the detail band, so both
        // must sit on that same page.
        var detail = page?.Bands.SingleOrDefault(band => band.Id == layout.DetailBandId && band.Kind == ReportBandKind.Data);
        var header = page?.Bands.SingleOrDefault(band => band.Id == layout.HeaderBandId && band.Kind == ReportBandKind.DataHeader);
        var excel = report.Excel is { } excelProfile ? ReportExcel.UseLinkedColumns(report, excelProfile) : null;
        // The layout needs the main Excel profile, a DataHeader and a Data band on the Excel
        // profile's source, exactly one Data band of that source on the page, and at least one
        // column.
        if (excel == null
            || header == null || detail == null || header.DataSourceId != excel.DataSourceId
            || detail.DataSourceId != excel.DataSourceId
            || page!.Bands.Count(band => band.Kind == ReportBandKind.Data && band.DataSourceId == excel.DataSourceId) != 1
            || layout.Columns is not { Length: > 0 })
            Fail("Sütun düzeni için ana Excel sayfası ve aynı kaynağın PDF başlık ve detay bantları gerekli.");
        var headerIds = new HashSet<string>(StringComparer.Ordinal);
        var detailIds = new HashSet<string>(StringComparer.Ordinal);
        var detailObjects = new List<ReportObject>();
        foreach (var column in layout.Columns)
        {
            // Each shared column has a unique name, names an existing Excel column, and uses a
            // header text object and a detail text object that no other shared column uses.
            if (column == null || !ValidName(column.Name, 128) || !names.Add(column.Name)
                || !excel.Columns.Any(item => item.Name == column.Name)
                || !headerIds.Add(column.HeaderObjectId)
                || !detailIds.Add(column.DetailObjectId)
                || !header.Objects.OfType<ReportTextObject>().Any(item => item.Id == column.HeaderObjectId))
                Fail("Her ortak sütun mevcut bir Excel sütununu, PDF başlığını ve PDF detay metnini birer kez kullanmalı.");
            // A missing detail text object throws at once with its own message.
            var body = detail.Objects.OfType<ReportTextObject>().SingleOrDefault(item => item.Id == column.DetailObjectId)
                ?? throw new InvalidDataException("Ortak sütunun PDF detay metni bulunamadı.");
            detailObjects.Add(body);
        }
        // Detail texts are sorted by X and each neighbour pair is compared. For example, X 10 with
        // width 30 ends at 40, so a next column at X 35 overlaps and fails, while X 40 passes.
        var ordered = detailObjects.OrderBy(item => item.X).ToArray();
        if (ordered.Zip(ordered.Skip(1), (left, right) => right.X < left.X + left.Width).Any(overlap => overlap))
            Fail("Ortak PDF sütunlarının detay alanları yatayda üst üste binemez.");
        return names;
    }
    static void ValidateMatrix(ReportMatrixObject matrix, ReportMatrixLayout layout, Dictionary<string, ReportDataSource> sources)
    {
        // Rows and columns hold 1–2 distinct levels, and there are 1–4 measures with labels of up
        // to 40 characters that are distinct ignoring case. A percent display is not allowed on an
        // Average measure.
        if (layout.Rows is not { Length: >= 1 and <= 2 } || layout.Columns is not { Length: >= 1 and <= 2 }
            || layout.Measures is not { Length: >= 1 and <= 4 }
            || layout.Rows.Distinct().Count() != layout.Rows.Length
            || layout.Columns.Distinct().Count() != layout.Columns.Length
            || layout.Measures.Any(item => item == null || !ValidName(item.Label, 40)
                || !Enum.IsDefined(item.Aggregation) || !Enum.IsDefined(item.Percent)
                || item.Percent != ReportMatrixPercent.None && item.Aggregation == ReportChartAggregation.Average)
            || layout.Measures.Select(item => item.Label).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != layout.Measures.Length)
            Fail("Çapraz tablo için 1–2 satır/sütun seviyesi ve farklı adlarla 1–4 ölçü seçin.");
        // A non-date axis column must use the Value grouping. Month or day grouping is accepted
        // only on Date and DateTime columns.
        foreach (var axis in layout.Rows.Concat(layout.Columns))
            if (axis == null || !Enum.IsDefined(axis.Group)
                || Column(sources, matrix.DataSourceId, axis.Column).Type is not (ReportValueType.Date or ReportValueType.DateTime)
                    && axis.Group != ReportMatrixDateGroup.Value)
                Fail("Ay ve gün gruplaması yalnız tarih alanlarında kullanılabilir.");
        foreach (var measure in layout.Measures)
        {
            // Count measures need no column. Other measures need a Number column.
            if (measure.Aggregation != ReportChartAggregation.Count
                && (measure.Column == null || Column(sources, matrix.DataSourceId, measure.Column).Type != ReportValueType.Number))
                Fail("Toplam ve ortalama için sayısal ölçü seçin.");
            if (measure.ColorScale is { } scale)
            {
                // A colour scale needs all three colours.
                Color(scale.Low, true); Color(scale.Middle, true); Color(scale.High, true);
            }
        }
        var sort = layout.SortMeasure;
        // The sort measure is matched against labels by exact case, although labels are only
        // unique ignoring case.
        if (sort != null && !layout.Measures.Any(measure => measure.Label == sort))
            Fail("Çapraz tablo sıralaması için geçerli bir ölçü seçin.");
        var orderColumn = layout.OrderColumn;
        // An order column, when set, must be a Number column of the matrix source.
        if (orderColumn != null && Column(sources, matrix.DataSourceId, orderColumn).Type != ReportValueType.Number)
            Fail("Sipariş detay alanı sayısal bir sipariş kimliği olmalı.");
    }
    static void ValidateRelations(ReportRelation[] relations, ReportPage[] pages, Dictionary<string, ReportDataSource> sources)
    {
        // The dictionary maps each detail source to its master. TryAdd fails when a detail is
        // given a second master.
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var relation in relations)
        {
            // Both ends must be registered sources and must differ from each other.
            if (relation == null || relation.MasterSourceId == null || relation.DetailSourceId == null
                || relation.MasterSourceId == relation.DetailSourceId
                || !sources.ContainsKey(relation.MasterSourceId) || !sources.ContainsKey(relation.DetailSourceId)
                || !parents.TryAdd(relation.DetailSourceId, relation.MasterSourceId))
                Fail("Bir detay kaynağı en fazla bir farklı ana kaynağa bağlanabilir.");
            var left = Column(sources, relation.MasterSourceId, relation.MasterColumn);
            var right = Column(sources, relation.DetailSourceId, relation.DetailColumn);
            // The key columns must have the same type, either Number or Text. For example, Number
            // against Text fails, and Date against Date fails.
            if (left.Type != right.Type || left.Type is not (ReportValueType.Number or ReportValueType.Text))
                Fail("İlişki anahtarları aynı türde sayı veya metin alanları olmalı.");
        }
        foreach (var (child, parent) in parents)
        {
            // The walk starts at the child. For X → Y and Y → X, starting at X it adds Y and then
            // meets X again, so it fails.
            var seen = new HashSet<string>(StringComparer.Ordinal) { child };
            var current = parent;
            while (current != null)
            {
                if (!seen.Add(current)) Fail("Ana-detay ilişkileri döngü oluşturamaz.");
                current = parents.GetValueOrDefault(current);
            }
        }
        // Every source taking part in a relation must have a Data band on at least one page, and
        // no page may hold two Data bands for it. A source with no Data band anywhere fails here
        // too.
        foreach (var source in parents.Keys.Concat(parents.Values).Distinct())
        {
            var counts = pages.Select(page => page.Bands.Count(band => band.Kind == ReportBandKind.Data && band.DataSourceId == source)).ToArray();
            if (!counts.All(count => count == 0) && !counts.Any(count => count > 1))
                continue;
            Fail("İlişkiye katılan kaynak için bir tasarım sayfasında en fazla bir detay bandı kullanılmalı.");
        }
    }
    static void ValidateTable(ReportTableObject table, ReportBand band, Dictionary<string, ReportDataSource> sources)
    {
        // A plain table lives on a Data band of its own source.
        if (band.Kind != ReportBandKind.Data || table.DataSourceId != band.DataSourceId)
            Fail("Tablo kendi sorgusunun detay bandında kullanılmalı.");
        // There must be 1–12 columns, a font size of 5–40 pt, and column weights in (0, 1000].
        // Formats must be defined, and alignments, when given, must be defined too.
        if (table.Columns is not { Length: >= 1 and <= 12 } || table.FontSizePt is < 5 or > 40
            || table.Columns.Any(column => column == null || !ValidName(column.Heading, 100)
                || column.Weight is <= 0 or > 1000 || !Enum.IsDefined(column.Format)
                || column.Alignment is { } alignment && !Enum.IsDefined(alignment)))
            Fail("Tablo 1–12 geçerli sütun içermeli ve yazı boyutu 5–40 punto olmalı.");
        if (table.Columns.Select(column => column.Name).Distinct(StringComparer.Ordinal).Count() != table.Columns.Length)
            Fail("Tabloda aynı alan bir kez kullanılabilir.");
        Color(table.AlternateFill);
        // There can be at most as many headings as there are columns.
        if (table.Headings == null || table.Headings.Length > table.Columns.Length)
            Fail("Üst başlık sayısı geçersiz.");
        var columnNames = table.Columns.Select(column => column.Name).ToArray();
        var usedHeadingColumns = new HashSet<string>(StringComparer.Ordinal);
        foreach (var heading in table.Headings)
        {
            if (heading == null || !ValidName(heading.Text, 100) || heading.Columns is not { Length: > 0 })
                Fail("Tablo üst başlığını ve sütunlarını belirtin.");
            // A heading must cover consecutive table columns starting where its first column sits,
            // and no column may belong to two headings. For columns A, B, C, D: a heading over B,
            // C passes, a heading over B, D fails, and a later heading over C, D fails because C
            // is taken.
            var firstColumnIndex = Array.IndexOf(columnNames, heading.Columns[0]);
            if (firstColumnIndex < 0
                || !columnNames.Skip(firstColumnIndex).Take(heading.Columns.Length).SequenceEqual(heading.Columns, StringComparer.Ordinal)
                || !heading.Columns.All(usedHeadingColumns.Add))
                Fail("Tablo üst başlığı yalnızca birbirini izleyen ve henüz birleştirilmemiş sütunları kapsayabilir.");
        }
        // Each column's share of the table width must exceed 2. For a width of 100 with weights 1,
        // 1 and 48, the total is 50 and a weight of 1 gets 100 × 1 / 50 = 2, which fails.
        var totalWeight = table.Columns.Sum(column => column.Weight);
        foreach (var column in table.Columns)
        {
            // Table cell rules may recolour cells but cannot hide them.
            if (column.Rule?.Hide == true)
                Fail("Tablo hücresi koşulu yalnızca yazı veya zemin rengini değiştirebilir.");
            if (table.Width * column.Weight / totalWeight <= 2)
                Fail("Tablonun sütunları metin iç boşluklarına sığmıyor. Tabloyu genişletin veya sütun oranını artırın.");
            ValidateFormat(column.Format, Column(sources, table.DataSourceId, column.Name).Type);
        }
    }
    static void ValidateGrid(ReportTableObject table, ReportCellGrid grid, ReportBand band,
        Dictionary<string, ReportDataSource> sources, Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportGroupDefinition> groups, ReportVariables variables,
        IReadOnlyDictionary<string, ReportRunningField> running, HashSet<string> resources, ReportFontSet fonts,
        IReadOnlyDictionary<string, ReportConditionDefinition> conditions)
    {
        // A grid has 1–12 column weights in (0, 1000], at most eight header rows, at most eight
        // footer rows, and one detail row.
        if (grid.Weights is not { Length: >= 1 and <= 12 } || grid.Weights.Any(weight => weight <= 0 || weight > 1000)
            || grid.Header is not { Length: <= 8 } || grid.Footer is not { Length: <= 8 } || grid.Detail == null)
            Fail("Hücre tablosunda 1–12 sütun, bir detay satırı ve en fazla sekiz başlık veya altlık satırı kullanılabilir.");
        void Check(ReportGridRow[] rows, ReportBand context)
        {
            var columns = grid.Weights.Length;
            // Row heights must be 2–120 and each row may have at most 12 cells.
            if (rows.Any(row => row == null || row.Height is < 2 or > 120 || row.Cells is not { Length: <= 12 }))
                Fail("Hücre tablosunun satır yüksekliği ve hücreleri geçersiz.");
            // This grid of booleans marks which row and column slots are taken. It is used to find
            // overlaps and, at the end, empty slots.
            var used = new bool[rows.Length, columns];
            for (var row = 0; row < rows.Length; row++)
                foreach (var cell in rows[row].Cells)
                {
                    // A cell must start inside the grid and its spans must stay inside it. With 3
                    // columns, a cell at column 1 may span 2 but not 3. A cell holds at most one
                    // of a value, an image resource or a formula.
                    if (cell == null || cell.Column < 0 || cell.Column >= columns || cell.ColumnSpan < 1
                        || cell.ColumnSpan > columns - cell.Column || cell.RowSpan < 1
                        || cell.RowSpan > rows.Length - row
                        || (cell.Value != null ? 1 : 0) + (cell.ResourceId != null ? 1 : 0)
                            + (cell.Formula != null ? 1 : 0) > 1
                        || cell.ResourceId != null && !resources.Contains(cell.ResourceId) || !Enum.IsDefined(cell.Format))
                        Fail("Hücre aralığı, değeri veya resmi geçersiz.");
                    // Every slot the cell covers is marked. A slot already marked means two merged
                    // ranges overlap.
                    for (var covered = row; covered < row + cell.RowSpan; covered++)
                        for (var item = cell.Column; item < cell.Column + cell.ColumnSpan; item++)
                        {
                            if (used[covered, item]) Fail("Birleştirilmiş hücre aralıkları çakışıyor.");
                            used[covered, item] = true;
                        }
                    Color(cell.Fill);
                    // Cells without their own style get the table default, which differs for
                    // header rows.
                    var cellStyle = cell.Style ?? ReportGridLayout.DefaultStyle(table, context.Kind == ReportBandKind.DataHeader);
                    var part = grid.Weights.AsSpan(cell.Column, cell.ColumnSpan);
                    var partWidth = part.ToArray().Sum();
                    // Without dynamic columns a cell gets its share of the table width. For
                    // example, width 120 with weights 1, 2, 3 gives a cell over the last two
                    // columns 120 × 5 / 6 = 100. With dynamic columns the weights are widths.
                    var width = table.DynamicColumns == null ? table.Width * partWidth / grid.Weights.Sum() : partWidth;
                    var height = rows.Skip(row).Take(cell.RowSpan).Sum(item => item.Height);
                    // A throwaway text object lets ValidateText check the cell's style, padding
                    // and value. An empty literal stands in when the cell has no value.
                    var cellText = new ReportTextObject { Id = "gridCell", Width = width, Height = height, Style = cellStyle, Value = cell.Value ?? new ReportValueBinding { Kind = ReportValueKind.Literal, Text = "" }, Format = cell.Value == null ? ReportTextFormat.General : cell.Format };
                    ValidateText(cellText, context, sources, parameters, groups, variables, running, fonts);
                    // The cell type feeds the "Hücre" variable of the cell rules. Field and First
                    // take the column type, Parameter the parameter type, and numeric aggregates
                    // Number; everything else counts as Text.
                    var type = cell.Value is { Kind: ReportValueKind.Field or ReportValueKind.First, DataSourceId: { } source, Column: { } column }
                        ? Column(sources, source, column).Type
                        : cell.Value is { Kind: ReportValueKind.Parameter, ParameterName: { } parameter }
                            ? parameters[parameter].Type
                            : cell.Value is { Kind: ReportValueKind.Aggregate, Function: { } aggregate }
                                    && ReportAggregation.Numeric(aggregate) ? ReportValueType.Number
                                : ReportValueType.Text;
                    // The caller ensured the table's source is registered and equals the band's,
                    // so this lookup cannot miss.
                    var owner = sources[table.DataSourceId];
                    if (cell.Formula is { } formula)
                    {
                        // Formulas in the detail row are checked at row scope; header and footer
                        // formulas at report scope. The formula's result type replaces the type
                        // inferred above.
                        var scope = context.Kind == ReportBandKind.Data ? ReportVariableScope.Row : ReportVariableScope.Report;
                        type = ReportExpressions.VariableFormula(formula, owner.Columns,
                            [.. parameters.Values], scope, new ReportLookupCatalog(sources, [.. parameters.Values])).Type;
                        ValidateFormat(cell.Format, type);
                    }
                    if (cell.Rules is { Length: > 0 } gridRules)
                    {
                        // There may be at most 16 rules per cell and none may be null.
                        if (gridRules.Length > 16 || gridRules.Any(rule => rule == null))
                            Fail("Bir tabloda hücre başına en fazla 16 koşul kullanılabilir.");
                        // Rule conditions see the source's variables plus "Hücre", typed as the
                        // cell's value.
                        var ruleVariables = new Dictionary<string, ReportValueType>(variables.Types(owner.Id), StringComparer.Ordinal)
                        {
                            ["Hücre"] = type
                        };
                        foreach (var rule in gridRules)
                        {
                            Color(rule.TextColor); Color(rule.FillColor);
                            // A rule must do something: hide, recolour, set bold or italic, or
                            // apply a shared style.
                            if (!rule.Hide && rule.TextColor == null && rule.FillColor == null
                                && rule.Bold == null && rule.Italic == null && rule.StyleId == null)
                                Fail("Hücre koşulunda bir biçim, ortak stil veya gizleme seçin.");
                            if (ReportExpressions.ResolveCondition(conditions, rule.Condition, rule.ConditionId, owner.Id) == null)
                                Fail("Hücre biçimlendirmesi için bir ifade veya ortak koşul seçin.");
                            if (rule.Condition is { } guard)
                                ReportExpressions.Condition(guard, owner.Columns, parameters.Values, ruleVariables);
                        }
                    }
                }
            // Any slot left unmarked means a gap in the grid, which fails.
            if (used.Cast<bool>().Any(slot => !slot))
                Fail("Her tablo hücresi bir değer yuvası veya birleştirme aralığı içermeli.");
        }
        // Header and footer rows are checked as if they sat in DataHeader and DataFooter bands, so
        // style defaults, formula scope and band-kind rules follow the row's role.
        Check(grid.Header, band with { Kind = ReportBandKind.DataHeader });
        Check([grid.Detail], band);
        Check(grid.Footer, band with { Kind = ReportBandKind.DataFooter });
    }
    static void ValidateDynamicColumns(ReportTableObject table, ReportPage page, ReportBand band,
        Dictionary<string, ReportDataSource> sources, ReportRelation[] relations)
    {
        // A dynamic table must be a grid with a header row, shown with its header, alone on a Data
        // band, on a page with no labels, no columns and no other Data band.
        if (table.Grid is not { Header.Length: > 0 } grid || !table.ShowHeader || band.Kind != ReportBandKind.Data
            || page.Labels != null || page.Columns != null || band.Objects.Length != 1
            || page.Bands.Count(item => item.Kind == ReportBandKind.Data) != 1)
            throw new InvalidDataException("Dinamik sütunlar için başlığı açık hücreli tabloyu tek başına bir detay bandına yerleştirin.");
        // The table's source cannot be either end of a master-detail relation.
        if (relations.Any(relation => relation.DetailSourceId == table.DataSourceId
            || relation.MasterSourceId == table.DataSourceId))
            Fail("Dinamik tablo için bağımsız bir detay veri kaynağı seçin.");
        var dynamic = table.DynamicColumns!;
        var dimension = Column(sources, table.DataSourceId, dynamic.Column);
        // A Month axis needs a Date or DateTime column. Any other axis needs a Text column.
        if (!Enum.IsDefined(dynamic.Axis) || dynamic.Axis == ReportDynamicAxis.Month
            && dimension.Type is not (ReportValueType.Date or ReportValueType.DateTime)
            || dynamic.Axis != ReportDynamicAxis.Month && dimension.Type != ReportValueType.Text)
            Fail("Dinamik sütun alanı için metin kategorisi veya yıl/ay tarih alanı seçin.");
        // There are 1–4 measures, each with a heading of up to 60 characters, a width of 12–180, a
        // non-date format and a distinct Number column. One measure must be the grand total
        // column.
        if (dynamic.Measures is not { Length: >= 1 and <= 4 } || dynamic.Measures.Any(item => item == null
                || !ValidName(item.Heading, 60) || item.Width is < 12 or > 180 || !Enum.IsDefined(item.Format)
                || item.Format is ReportTextFormat.Date or ReportTextFormat.DateTime
                || Column(sources, table.DataSourceId, item.Column).Type != ReportValueType.Number)
            || dynamic.Measures.Select(item => item.Column).Distinct(StringComparer.Ordinal).Count() != dynamic.Measures.Length
            || !dynamic.Measures.Any(item => item.Column == dynamic.GrandTotalColumn))
            Fail("Dinamik ölçülerde 1–4 farklı sayısal alan, başlık, geçerli genişlik ve genel toplam alanı seçin.");
        // Fixed columns are at least 12 wide, and they plus one group of measures must fit. For
        // example, weights 30 and 40 with measure widths 20 and 25 sum to 115, which fits a width
        // of 120.
        if (grid.Weights.Any(width => width < 12)
            || grid.Weights.Sum() + dynamic.Measures.Sum(item => item.Width) > table.Width)
            Fail("Sabit sütunlar ve bir ölçü grubu tabloya sığmıyor. Tabloyu genişletin veya sütun ölçülerini küçültün.");
    }
    static void ValidateText(ReportTextObject text, ReportBand band,
        Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportGroupDefinition> groups,
        ReportVariables variables, IReadOnlyDictionary<string, ReportRunningField> running, ReportFontSet fonts)
    {
        var style = text.Style;
        // Font size must be in (0, 300] and line height in 0.5–5. Both alignments and the text
        // format must be defined.
        if (style == null || !ValidName(style.FontFamily, 100) || style.FontSizePt is <= 0 or > 300
            || style.LineHeight is < 0.5m or > 5 || !Enum.IsDefined(style.Alignment) || !Enum.IsDefined(style.VerticalAlignment) || !Enum.IsDefined(text.Format))
            Fail("Metin stili veya biçimi geçersiz.");
        Color(style.Color, true);
        Insets(style.Padding);
        // Padding must leave room on both axes. A width of 10 with 5 + 5 horizontal padding fails.
        if (style.Padding.Left + style.Padding.Right >= text.Width || style.Padding.Top + style.Padding.Bottom >= text.Height)
            Fail("Metin iç boşlukları nesnenin tamamını kaplayamaz.");
        if (text.Runs == null || text.Runs.Length > 64) Fail("Bir metin kutusu en fazla 64 biçimli parça içerebilir.");
        // Once runs or paragraphs are used, the main value must be an empty literal with General
        // format, so content is not defined twice.
        if ((text.Runs.Length != 0 || text.Paragraphs != null)
            && (text.Value == null || text.Value.Kind != ReportValueKind.Literal || text.Value.Text != "" || text.Format != ReportTextFormat.General))
            Fail("Biçimli metin içeriğini yalnızca metin parçalarında tanımlayın.");
        // For any family other than "ReportSans", the style and literal text are passed to the
        // font set to check.
        if (style.FontFamily != "ReportSans")
            fonts.Validate(style, text.Value.Text ?? "");
        ValidateTextBinding(text.Value, text.Format, band, sources, parameters, groups, variables, running);
        // A checkbox text needs a Boolean Field column of its source with General format.
        if (text.Checkbox && (text.Value.Kind != ReportValueKind.Field || text.Format != ReportTextFormat.General
            || !sources[text.Value.DataSourceId!].Columns.Any(column => column.Name == text.Value.Column && column.Type == ReportValueType.Boolean)))
            Fail("Onay kutusunda detay bandına ait mantıksal bir alan seçin.");
        // Hiding repeated values needs a plain Field text on a Data band that is not a checkbox.
        if (text.HideRepeated && (text.Value.Kind != ReportValueKind.Field || band.Kind != ReportBandKind.Data || text.Checkbox))
            Fail("Tekrarlanan değerler yalnız detay bandındaki normal veri alanı metninde gizlenebilir.");
        var paragraphs = text.Paragraphs;
        // Paragraphs replace runs. There may be 1–160 paragraphs, each with 1–64 runs and at most
        // 512 runs in total. Any list paragraph needs at least 12 of width inside the padding.
        if (paragraphs != null && (text.Runs.Length != 0 || paragraphs.Length is < 1 or > 160
                || paragraphs.Any(paragraph => paragraph == null || !Enum.IsDefined(paragraph.Kind)
                    || !Enum.IsDefined(paragraph.Alignment)
                    || paragraph.Runs is not { Length: >= 1 and <= 64 })
                || paragraphs.Sum(paragraph => paragraph.Runs.Length) > 512
                || paragraphs.Any(paragraph => paragraph.Kind != ReportParagraphKind.Paragraph)
                    && text.Width - style.Padding.Left - style.Padding.Right < 12))
            Fail("Zengin metinde 160 paragraf ve toplam 512 parça kullanılabilir. Listeye yeterli genişlik bırakın.");
        foreach (var run in paragraphs != null ? paragraphs.SelectMany(paragraph => paragraph.Runs) : text.Runs)
        {
            // Runs cannot show system values. Each run's font size and format are checked like the
            // main style.
            if (run == null || run.FontSizePt is <= 0 or > 300 || !Enum.IsDefined(run.Format)
                || run.Value?.Kind == ReportValueKind.System) Fail("Biçimli metin parçasının stili veya içerik bağı geçersiz.");
            Color(run.Color);
            ValidateTextBinding(run.Value, run.Format, band, sources, parameters, groups, variables, running);
            // A run link must be an absolute HTTPS address of at most 1024 characters with a host
            // and no user info.
            if (run.Link != null && (run.Link.Length > 1024
                || !Uri.TryCreate(run.Link, UriKind.Absolute, out var linkUri)
                || linkUri.Scheme != Uri.UriSchemeHttps || linkUri.Host.Length == 0
                || linkUri.UserInfo.Length > 0))
                Fail("Metin bağlantısı geçerli bir HTTPS adresi olmalı.");
            // Only literal runs hand their text to the font check; other runs pass an empty
            // string.
            if (style.FontFamily != "ReportSans") fonts.Validate(run.Apply(style), run.Value.Kind == ReportValueKind.Literal ? run.Value.Text : "");
        }
        // HTML text is checked in its own method, which expands it and validates the result again.
        if (text.RichText) ValidateRichText(text, band, sources, parameters, groups, variables, running, fonts);
        ValidateTextLayout(text);
    }
    /// <summary>
    /// Checks what a text-like binding reads: the source, column, parameter, group, aggregate,
    /// system value or running field it names must exist, fit the band it sits in and match the
    /// format. Literal and expression content is text.
    /// </summary>
    static void ValidateTextBinding(ReportValueBinding value, ReportTextFormat format, ReportBand band,
        Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportGroupDefinition> groups,
        ReportVariables variables, IReadOnlyDictionary<string, ReportRunningField> running)
    {
        // The kind must be defined before the switch, so the default path never sees an unknown
        // kind.
        if (value == null || !Enum.IsDefined(value.Kind)) Fail("İçerik bağı geçersiz.");
        // A group-bound value must read the group's own source.
        if (value.GroupId != null && (!groups.TryGetValue(value.GroupId, out var group) || group.DataSourceId != value.DataSourceId))
            Fail("Grup alanı kendi veri kaynağının grubuna bağlanmalı.");
        // The type starts as Text, so Literal and Expression content accepts only General or
        // text-like formats.
        ReportValueType? type = ReportValueType.Text;
        switch (value.Kind)
        {
            case ReportValueKind.Literal:
                // Literal text may be at most 20,000 characters, all storable in XML.
                if (value.Text == null || value.Text.Length > 20000 || !ValidXmlText(value.Text))
                    Fail("Sabit metin en fazla 20.000 geçerli karakter içerebilir.");
                break;
            case ReportValueKind.Expression:
                if (string.IsNullOrWhiteSpace(value.Text) || value.Text.Length > 4096 || !ValidXmlText(value.Text))
                    Fail("Metin ifadesi boş olamaz ve en fazla 4.096 karakter içerebilir.");
                // A named source must exist or this throws. With no source the template compiles
                // against no columns.
                var source = value.DataSourceId == null ? null : sources.GetValueOrDefault(value.DataSourceId)
                    ?? throw new InvalidDataException("Metin ifadesinin veri kaynağı bulunamadı.");
                // Aggregates are allowed only when the expression reads a source, as at run time.
                ReportExpressions.TextTemplate(value.Text, source?.Columns ?? [], [.. parameters.Values], source != null,
                    variables.Types(source?.Id), new ReportLookupCatalog(sources, [.. parameters.Values]));
                break;
            case ReportValueKind.Parameter:
                // Parameter names are matched by exact case through the ordinal dictionary.
                if (value.ParameterName == null || !parameters.TryGetValue(value.ParameterName, out var parameter))
                    throw new InvalidDataException($"'{value.ParameterName}' parametresi raporda tanımlı değil.");
                type = parameter.Type;
                break;
            case ReportValueKind.System:
                // All system values are treated as numbers for format checks. RowNumber needs a
                // sourced band.
                if (value.SystemValue is not { } system || !Enum.IsDefined(system)
                    || system == ReportSystemValue.RowNumber && band.DataSourceId == null)
                    Fail("Sistem değeri geçersiz; satır numarası yalnız veri kaynağına bağlı bantta kullanılabilir.");
                type = ReportValueType.Number;
                break;
            case ReportValueKind.Field:
                // A field reads the current row, which only a band of the same source has.
                if (value.DataSourceId != band.DataSourceId)
                    Fail("Veri alanı kendi veri kaynağının detay bandında kullanılmalı.");
                // Column throws if the column is missing.
                type = Column(sources, value.DataSourceId, value.Column).Type;
                break;
            case ReportValueKind.First:
                // First reads any source, so unlike Field it works outside that source's band.
                type = Column(sources, value.DataSourceId, value.Column).Type;
                break;
            case ReportValueKind.Aggregate:
                if (value.Function is not { } function || !Enum.IsDefined(function))
                    throw new InvalidDataException("Özet işlemi geçersiz.");
                if (ReportAggregation.PercentileProblem(function, value.Percentile) is { } problem) Fail(problem);
                // CountRows without a column only needs a registered source. A null source id is
                // looked up as "", which no source id can equal.
                if (function == ReportAggregateFunction.CountRows && value.Column == null)
                {
                    if (!sources.ContainsKey(value.DataSourceId ?? "")) Fail("Özet için veri kaynağı bulunamadı.");
                    type = ReportValueType.Number;
                    break;
                }
                var column = Column(sources, value.DataSourceId, value.Column);
                // Count and DistinctCount accept any column; the other numeric functions need a
                // number, and the rest keep the column's type.
                if (ReportAggregation.Numeric(function) && function is not (ReportAggregateFunction.CountRows or ReportAggregateFunction.DistinctCount)
                    && column.Type != ReportValueType.Number)
                    Fail("Sayısal özet için sayısal bir alan seçin.");
                // Numeric functions and Count yield a number. Other functions, such as min or max,
                // keep the column's type.
                type = ReportAggregation.Numeric(function) || function == ReportAggregateFunction.Count ? ReportValueType.Number : column.Type;
                break;
            case ReportValueKind.RunningField:
                // Running field source ids are never empty, so on an unsourced band the "" here
                // makes RunningFieldType fail.
                type = RunningFieldType(running, value.RunningFieldId ?? "", band.DataSourceId ?? "");
                break;
        }
        // The chosen format is checked against the resolved type last, so a binding error is
        // reported before a format error.
        ValidateFormat(format, type);
    }
    static void ValidateAction(ReportObject item, ReportBand band, Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportGroupDefinition> groups, ReportVariables variables,
        IReadOnlyDictionary<string, ReportRunningField> running)
    {
        var action = item.Action;
        // Only text, image, rectangle and table objects can carry actions.
        if (item is not ReportTextObject and not ReportImageObject and not ReportRectangleObject and not ReportTableObject)
            Fail($"'{item.Id}' için eylem yalnız metin, resim, kutu veya tabloya eklenebilir.");
        // Bindings must be non-null and at most MaxActionBindings, with distinct valid parameter
        // names (ignoring case) and a valid target for the action kind. The error message shown
        // depends on the kind.
        if (action.Bindings == null || action.Bindings.Length > MaxActionBindings || action.Bindings.Any(binding => binding == null)
            || !Enum.IsDefined(action.Kind) || !ValidActionTarget(action)
            || action.Bindings.Select(binding => binding.Parameter).Distinct(StringComparer.OrdinalIgnoreCase).Count() != action.Bindings.Length
            || action.Bindings.Any(binding => !ValidId(binding.Parameter)))
            Fail(action.Kind switch
            {
                ReportActionKind.Url => $"'{item.Id}' eylemi için http veya https ile başlayan bir adres girin; adreste yer tutucular yalnız yol veya sorgu bölümünde {{ad}} biçiminde olabilir ve her biri bir parametre bağına karşılık gelmelidir.",
                ReportActionKind.Bookmark => $"'{item.Id}' eylemi için geçerli bir yer imi adı girin; yer imi eylemi parametre bağı almaz.",
                _ => $"'{item.Id}' eylemi için geçerli bir hedef rapor kodu ve en fazla {MaxActionBindings} benzersiz hedef parametre girin."
            });
        foreach (var binding in action.Bindings)
        {
            try
            {
                // Action values may be a literal, a parameter, a Field or a First binding;
                // expressions and aggregates are not allowed.
                if (binding.Value is not { Kind: ReportValueKind.Literal or ReportValueKind.Parameter
                    or ReportValueKind.Field or ReportValueKind.First })
                    throw new InvalidDataException("Eylem değeri sabit, rapor parametresi veya veri alanı olmalı.");
                ValidateTextBinding(binding.Value, ReportTextFormat.General, band, sources, parameters, groups,
                    variables, running);
                // A literal value must have 1–512 characters.
                if (binding.Value.Kind == ReportValueKind.Literal
                    && binding.Value.Text is not { Length: > 0 and <= 512 })
                    throw new InvalidDataException("Sabit eylem değeri 1 ile 512 karakter arasında olmalı.");
                // Parameters and columns must be Text, Date or Number, and columns must be
                // query-mapped rather than calculated.
                if (binding.Value.Kind == ReportValueKind.Parameter
                    && parameters[binding.Value.ParameterName!].Type is not (ReportValueType.Text or ReportValueType.Date or ReportValueType.Number)
                    || binding.Value.Kind is ReportValueKind.Field or ReportValueKind.First
                        && Column(sources, binding.Value.DataSourceId, binding.Value.Column) is
                            not { Expression: null, Type: ReportValueType.Text or ReportValueType.Date or ReportValueType.Number })
                    throw new InvalidDataException("Eylem değeri yalnız metin, sayı veya tarih türünde olabilir; hesaplı alan kullanılamaz.");
            }
            catch (InvalidDataException ex)
            {
                // Every failure, including those from ValidateTextBinding, is rethrown with the
                // object id and parameter name in front.
                throw new InvalidDataException($"'{item.Id}' eylemi · {binding.Parameter} · {ex.Message}", ex);
            }
        }
    }
    /// <summary>
    /// Report actions need a valid report code. Bookmark actions take no bindings and need a valid
    /// id as target. URL actions need a template whose placeholders match the binding names
    /// exactly. Any other kind is invalid.
    /// </summary>
    internal static bool ValidActionTarget(ReportObjectAction action) => action.Kind switch
    {
        ReportActionKind.Report => ValidReportCode(action.TargetCode),
        ReportActionKind.Bookmark => action.Bindings.Length == 0 && ValidId(action.TargetCode),
        ReportActionKind.Url => ValidUrlTemplate(action.TargetCode,
            action.Bindings.Select(binding => binding.Parameter)),
        _ => false
    };
    static ReportValueType RunningFieldType(IReadOnlyDictionary<string, ReportRunningField> fields, string fieldId, string sourceId)
    {
        // The field must exist and belong to the given source. Its result always counts as Number.
        if (!fields.TryGetValue(fieldId, out var field) || field.DataSourceId != sourceId)
            Fail("Birikimli alan bulunamadı veya başka bir veri kaynağına ait.");
        return ReportValueType.Number;
    }
    internal static void ValidateFormat(ReportTextFormat format, ReportValueType? type)
    {
        // A numeric format needs Number content. A null type fails here, while General passes with
        // any type.
        if ((format is ReportTextFormat.Number0 or ReportTextFormat.Number2 or ReportTextFormat.Number4
            or ReportTextFormat.Percent2 or ReportTextFormat.CurrencyTry) && type != ReportValueType.Number)
            Fail("Sayı biçimi sayısal içerik gerektirir.");
        if ((format is ReportTextFormat.Date or ReportTextFormat.DateTime)
            && type is not (ReportValueType.Date or ReportValueType.DateTime))
            Fail("Tarih biçimi tarih türünde içerik gerektirir.");
    }
    static ReportColumnDefinition Column(Dictionary<string, ReportDataSource> sources, string? sourceId, string? column)
    {
        // Names match exactly. Column names are unique ignoring case, so SingleOrDefault finds at
        // most one. A null source or column name ends in the throw below.
        if (sourceId != null && sources.TryGetValue(sourceId, out var source)
            && source.Columns.SingleOrDefault(item => item.Name == column) is { } found)
            return found;
        throw new InvalidDataException($"'{column}' alanı veri kaynağında bulunamadı.");
    }
    internal static bool ValidReportCode(string? code) =>
        code is { Length: > 0 and <= 64 } && code.Split('-').All(part => part.Length > 0
            && part.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9'));
    static void ValidateBookmarks(ReportPage[] pages)
    {
        // Bookmarks are collected over all pages first, so an action may point at a bookmark on a
        // later page.
        var objects = pages.SelectMany(page => page.Bands).SelectMany(band => band.Objects).ToArray();
        var marks = new HashSet<string>(StringComparer.Ordinal);
        // Bookmark names must be valid ids, unique by exact case.
        foreach (var item in objects)
            if (item.Bookmark is { } bookmark && (!ValidId(bookmark) || !marks.Add(bookmark)))
                Fail($"'{item.Id}' yer imi adı geçersiz veya başka bir nesnede de kullanılıyor.");
        foreach (var item in objects)
            if (item.Action is { Kind: ReportActionKind.Bookmark } action && !marks.Contains(action.TargetCode))
                Fail($"'{item.Id}' eylemi var olmayan '{action.TargetCode}' yer imine gidiyor.");
    }
    static void ValidateWatermark(ReportWatermark mark, HashSet<string> resources, ReportFontSet fonts)
    {
        // Exactly one of text or image: both null or both set fails.
        if (mark.Text == null == (mark.ResourceId == null))
            Fail("Filigran için metin veya resimden yalnızca biri seçilmeli.");
        // Opacity must be in (0, 1] and the angle in −360 to 360.
        if (!Enum.IsDefined(mark.Position) || !Enum.IsDefined(mark.Layer)
            || mark.Opacity is <= 0 or > 1 || mark.Angle is < -360 or > 360)
            Fail("Filigran konumu, katmanı, saydamlığı veya açısı geçersiz.");
        Color(mark.Color, true);
        // An image watermark needs a known resource and a width in (0, 2000]. It returns early,
        // skipping the text and font checks.
        if (mark.ResourceId != null)
        {
            if (!resources.Contains(mark.ResourceId)) Fail("Filigran resmi raporun resim kaynaklarında bulunamadı.");
            if (mark.ImageWidth is <= 0 or > 2000) Fail("Filigran resim genişliği 0 ile 2000 mm arasında olmalı.");
            return;
        }
        // A text watermark needs text of up to 80 characters, a font family and a size in (0,
        // 600]. Its style is then checked against the font set.
        if (!ValidName(mark.Text, 80) || !ValidName(mark.FontFamily, 100) || mark.FontSizePt is <= 0 or > 600)
            Fail($"Filigran metni 1 ile {80} karakter arasında tek satır olmalı; yazı boyutu 0 ile {(decimal)600} pt arasında olmalı.");
        fonts.Validate(new ReportTextStyle { FontFamily = mark.FontFamily, Bold = mark.Bold, FontSizePt = mark.FontSizePt }, mark.Text);
    }
    static void ValidateCheckBox(ReportCheckBoxObject box, ReportBand band, Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportGroupDefinition> groups, ReportVariables variables,
        IReadOnlyDictionary<string, ReportRunningField> running)
    {
        // The mark may not exceed the smaller side. A 10 × 6 box allows a size of at most 6.
        if (!Enum.IsDefined(box.Mark) || box.Size < 0 || box.Size > Math.Min(box.Width, box.Height))
            Fail("Onay işareti türü geçersiz veya işaret kutusu nesne sınırlarından büyük.");
        Color(box.MarkColor, true);
        var value = box.Value;
        // Only these five kinds are accepted. A null value fails too, since its kind is null.
        if (value?.Kind is not (ReportValueKind.Literal or ReportValueKind.Parameter or ReportValueKind.Field
            or ReportValueKind.First or ReportValueKind.Expression))
            Fail("Onay işareti değeri sabit, sorgu alanı, rapor parametresi veya koşul ifadesi olmalı.");
        // An expression is compiled as a condition against its optional source. It may not carry
        // any other binding member, and it skips the Boolean check below.
        if (value!.Kind == ReportValueKind.Expression)
        {
            var source = value.DataSourceId == null ? null : sources.GetValueOrDefault(value.DataSourceId);
            if (value.DataSourceId != null && source == null)
                Fail("Onay işareti ifadesinin veri kaynağı bulunamadı.");
            if (string.IsNullOrWhiteSpace(value.Text) || value.Text.Length > 1000 || value.Column != null
                || value.ParameterName != null || value.GroupId != null || value.Function != null
                || value.SystemValue != null || value.RunningFieldId != null)
                Fail("Onay işareti ifadesi boş olamaz ve en fazla 1000 karakter içerebilir.");
            ReportExpressions.Condition(value.Text, source?.Columns ?? [], parameters.Values.ToArray(), variables.Types(source?.Id));
            return;
        }
        ValidateTextBinding(value, ReportTextFormat.General, band, sources, parameters, groups, variables, running);
        // A literal must parse as a flag, a parameter must be Boolean, and a Field or First column
        // must be Boolean.
        var boolean = value.Kind switch
        {
            ReportValueKind.Literal => ReportCheckBoxObject.TryParseFlag(value.Text, out _),
            ReportValueKind.Parameter => parameters[value.ParameterName!].Type == ReportValueType.Boolean,
            _ => Column(sources, value.DataSourceId, value.Column).Type == ReportValueType.Boolean
        };
        if (!boolean)
            Fail("Onay işareti için true/false sabiti, mantıksal bir sorgu alanı veya mantıksal bir parametre seçin.");
    }
    static void ValidateContainer(ReportContainerObject container)
    {
        // Containers cannot move or stretch, since their members stay in place.
        if (container.ShiftDown || container.AnchorBottom)
            Fail($"'{container.Id}' kapsayıcısı aşağı kayamaz ve alt kenara bağlanamaz; bağlı nesneler kapsayıcıyla birlikte kaymaz.");
    }
    static void ValidateContainerMembers(ReportBand band)
    {
        // Object ids are unique by now, so ToDictionary cannot hit a duplicate key.
        var containers = band.Objects.OfType<ReportContainerObject>().ToDictionary(item => item.Id);
        foreach (var item in band.Objects.Where(item => item.ContainerId != null))
        {
            // An invalid or unknown container id resolves to null and fails.
            var owner = ValidId(item.ContainerId) ? containers.GetValueOrDefault(item.ContainerId!) : null;
            if (owner == null) Fail($"'{item.Id}' nesnesinin kapsayıcısı aynı bantta bulunamadı.");
            if (item is ReportContainerObject) Fail($"'{item.Id}' kapsayıcısı başka bir kapsayıcının içine konamaz.");
            // Members cannot be containers, subreports, tables or matrices, and they cannot move,
            // anchor or grow.
            if (item is ReportSubreportObject or ReportTableObject or ReportMatrixObject)
                Fail($"'{item.Id}' alt rapor, tablo veya çapraz tablo olduğu için kapsayıcıya konamaz.");
            if (item.ShiftDown || item.AnchorBottom || item is ReportTextObject { CanGrow: true })
                Fail($"Kapsayıcıdaki '{item.Id}' nesnesi aşağı kayamaz, alta bağlanamaz ve büyüyen metin olamaz.");
            // The member's top-left corner must lie inside the container, with the far edges
            // excluded. For a container at X 10 with width 50, a member at X 59.9 passes and one
            // at X 60 fails.
            if (item.X < owner.X || item.Y < owner.Y || item.X >= owner.X + owner.Width || item.Y >= owner.Y + owner.Height)
                Fail($"'{item.Id}' nesnesinin sol üst köşesi '{owner.Id}' kapsayıcısının içinde olmalı.");
            // Members must draw above their container, with a strictly higher ZOrder.
            if (item.ZOrder <= owner.ZOrder)
                Fail($"'{item.Id}' nesnesinin katman sırası '{owner.Id}' kapsayıcısından büyük olmalı.");
        }
    }
    static void ValidateRule(ReportConditionalFormat rule, ReportDataSource source,
        IEnumerable<ReportParameterDefinition> parameters,
        IReadOnlyDictionary<string, ReportConditionDefinition> conditions, ReportVariables variables,
        bool textColor, bool fillColor)
    {
        // A rule must hide or set a colour. The flags say which colours the object accepts, so a
        // text colour on an object that disallows it fails.
        if ((!rule.Hide && rule.TextColor == null && rule.FillColor == null)
            || (!textColor && rule.TextColor != null) || (!fillColor && rule.FillColor != null))
            Fail("Koşul için nesneye uygun bir renk veya gizleme seçin.");
        Color(rule.TextColor); Color(rule.FillColor);
        // Either an inline or a shared condition must exist. Only inline ones are compiled here.
        if (ReportExpressions.ResolveCondition(conditions, rule.Condition, rule.ConditionId, source.Id) == null)
            Fail("Biçimlendirme için bir ifade veya ortak koşul seçin.");
        if (rule.Condition is { } guard)
            ReportExpressions.Condition(guard, source.Columns, parameters, variables.Types(source.Id));
    }
    internal static void ValidateChartTheme(ReportChartThemeDefinition? theme, HashSet<string> ids)
    {
        // A theme needs a name of up to 80 characters and 2–12 colours, each required.
        if (theme == null || !ValidName(theme.Name, 80) || theme.Colors is not { Length: >= 2 and <= 12 })
            Fail("Grafik teması 1–80 karakterlik bir ad ve 2–12 renk içermeli.");
        // Library id and version come together or not at all. The id must be a non-empty Guid and
        // the version positive.
        if ((theme.LibraryThemeId != null) != (theme.LibraryVersion != null)
            || theme.LibraryThemeId == Guid.Empty || theme.LibraryVersion <= 0)
            Fail("Grafik temasının kitaplık kimliği ve sürümü birlikte geçerli olmalı.");
        // The id goes into whatever set the caller passes. Validate passes the report-wide one.
        AddId(ids, theme.Id);
        foreach (var color in theme.Colors) Color(color, true);
    }
    /// <summary>
    /// A chart reads its own source: the category column always, each series' value column unless
    /// the series counts rows, and the size column of a bubble chart. Histograms bin the numeric
    /// category, and Gantt charts follow their own column rules.
    /// </summary>
    static void ValidateChart(ReportChartObject chart, Dictionary<string, ReportDataSource> sources)
    {
        if (!Enum.IsDefined(chart.ChartType) || !Enum.IsDefined(chart.Axis) || !Enum.IsDefined(chart.Legend)
            || !Enum.IsDefined(chart.Grouping) || !Enum.IsDefined(chart.Theme) || !Enum.IsDefined(chart.PrimaryNumberFormat)
            || !Enum.IsDefined(chart.SecondaryNumberFormat) || chart.AdditionalSeries == null || chart.Title != null && !ValidName(chart.Title, 200))
            Fail("Grafik türü, başlığı veya görünüm seçenekleri geçersiz.");
        // The category column must exist for every chart type, Gantt included.
        var category = Column(sources, chart.DataSourceId, chart.CategoryColumn);
        // Gantt charts follow ReportGantt's rules and skip the category and series checks below.
        if (chart.ChartType == ReportChartType.Gantt)
            ReportGantt.Validate(chart, sources[chart.DataSourceId].Columns);
        else if (chart.Axis == ReportChartAxis.Date && category.Type is not (ReportValueType.Date or ReportValueType.DateTime)
            || chart.ChartType is ReportChartType.Scatter or ReportChartType.Bubble or ReportChartType.Histogram && category.Type != ReportValueType.Number)
            Fail("Tarih ekseni için tarih; dağılım, kabarcık ve histogram için sayısal kategori alanı seçin.");
        else if (chart.ChartType != ReportChartType.Histogram)
            foreach (var series in chart.Series)
            {
                if (series == null || !Enum.IsDefined(series.Aggregation) || !Enum.IsDefined(series.Axis) || !Enum.IsDefined(series.Form)
                    || series.Aggregation != ReportChartAggregation.Count && Column(sources, chart.DataSourceId, series.ValueColumn).Type != ReportValueType.Number)
                    Fail("Grafik serisi için sayısal bir değer alanı seçin.");
                Color(series.Color);
            }
        // Bubble charts need a numeric size column.
        if (chart.ChartType == ReportChartType.Bubble && Column(sources, chart.DataSourceId, chart.SizeColumn).Type != ReportValueType.Number)
            Fail("Kabarcık boyutu için sayısal bir alan seçin.");
        ValidateChartOptions(chart);
    }
    static void ValidateChartOptions(ReportChartObject chart)
    {
        // Circular here means pie or doughnut, as ReportChartAppearance decides.
        var circular = ReportChartAppearance.Circular(chart);
        if (!Enum.IsDefined(chart.LabelContent) || chart.LabelContent == ReportChartLabelContent.Percent && !circular)
            Fail("Yüzde etiketi yalnızca pasta ve halka grafiğinde kullanılabilir.");
        if (chart.LabelDecimals is < 0 or > 4) Fail("Etiket ondalık basamağı 0 ile 4 arasında olmalı.");
        // Explosion must be 0–50, and it must be 0 unless the chart is circular.
        if (chart.Explosion is < 0 or > 50 || chart.Explosion != 0 && !circular)
            Fail("Dilim ayrıştırma yalnızca pasta ve halka grafiğinde, yüzde 0 ile 50 arasında kullanılabilir.");
        // Pie, doughnut, funnel and gauge charts have no gridlines to hide.
        if (chart.HideGridlines && (circular || chart.ChartType is ReportChartType.Funnel or ReportChartType.Gauge))
            Fail("Izgara çizgileri pasta, halka, huni ve gösterge grafiğinde bulunmadığı için gizlenemez.");
        ValidateGauge(chart);
        // The primary and secondary axes are checked in one loop over their bounds and log flags.
        foreach (var (axis, min, max, log) in new[]
        {
            (ReportChartValueAxis.Primary, chart.PrimaryAxisMin, chart.PrimaryAxisMax, chart.PrimaryLogarithmic),
            (ReportChartValueAxis.Secondary, chart.SecondaryAxisMin, chart.SecondaryAxisMax, chart.SecondaryLogarithmic)
        })
        {
            // An axis is checked only when it has a bound or a log flag.
            if (min != null || max != null || log)
            {
                if (chart.ChartType is not (ReportChartType.Column or ReportChartType.Line or ReportChartType.Bar
                        or ReportChartType.Area or ReportChartType.Scatter or ReportChartType.Bubble or ReportChartType.Histogram or ReportChartType.Candlestick or ReportChartType.Gauge) || chart.Grouping == ReportChartGrouping.PercentStacked)
                    Fail("Eksen sınırları ve logaritmik ölçek yalnızca sütun, çubuk, çizgi, alan, dağılım, kabarcık, histogram, mum ve gösterge grafiğinde (%100 yığılmış hariç) kullanılabilir.");
                // Secondary bounds need at least one series on the secondary axis.
                if (axis == ReportChartValueAxis.Secondary && !chart.Series.Any(series => series.Axis == ReportChartValueAxis.Secondary))
                    Fail("İkincil eksen sınırları için en az bir seriyi sağ eksene bağlayın.");
                // Bounds lie within ±10^12. The min ≥ max test only fires when both bounds are
                // set.
                if (min is > 1000000000000m or < -1000000000000m || max is > 1000000000000m or < -1000000000000m
                    || min >= max)
                    Fail("Eksen sınırları en çok 1.000.000.000.000 olabilir ve alt sınır üst sınırdan küçük olmalı.");
                // A log scale needs clustered grouping and excludes histogram, candlestick and
                // gauge charts. A bound that is set must be positive; a missing bound is allowed.
                if (log && (chart.ChartType == ReportChartType.Histogram
                        || chart.ChartType is ReportChartType.Candlestick or ReportChartType.Gauge
                        || chart.Grouping != ReportChartGrouping.Clustered || min <= 0 || max <= 0))
                    Fail("Logaritmik ölçek histogram, mum, gösterge ve yığılmış düzende kullanılamaz; eksen sınırları sıfırdan büyük olmalı.");
            }
        }
        // Trendlines need a clustered column, line or scatter chart with no date axis and no log
        // scale on the series' axis.
        if (chart.Series.Any(series => series.Trendline)
            && (chart.ChartType is not (ReportChartType.Column or ReportChartType.Line or ReportChartType.Scatter)
                || chart.Grouping != ReportChartGrouping.Clustered
                || chart.Axis == ReportChartAxis.Date
                || chart.Series.Any(series => series.Trendline
                    && (series.Axis == ReportChartValueAxis.Primary ? chart.PrimaryLogarithmic : chart.SecondaryLogarithmic))))
            Fail("Eğilim çizgisi yalnızca kümelenmiş sütun, çizgi ve dağılım grafiğinde, tarih ekseni ve logaritmik ölçek olmadan kullanılabilir.");
        // Average lines need a clustered column, line or area chart.
        if (chart.Series.Any(series => series.AverageLine)
            && (chart.ChartType is not (ReportChartType.Column or ReportChartType.Line or ReportChartType.Area)
                || chart.Grouping != ReportChartGrouping.Clustered))
            Fail("Ortalama çizgisi yalnızca kümelenmiş sütun, çizgi ve alan grafiğinde kullanılabilir.");
    }
    static void ValidateGauge(ReportChartObject chart)
    {
        if (chart.ChartType != ReportChartType.Gauge)
        {
            // Non-gauge charts need GaugeFull off and an empty band array. A null array fails too.
            if (chart.GaugeFull || chart.GaugeBands is not { Length: 0 })
                Fail("Yarım/tam kadran ve renk bölgeleri yalnızca gösterge grafiğinde kullanılabilir.");
            return;
        }
        // A gauge needs both primary bounds, which serve as its scale.
        if (chart.PrimaryAxisMin is not { } lower || chart.PrimaryAxisMax is not { } upper)
        {
            Fail("Gösterge grafiğinde skalanın alt ve üst sınırını girin.");
            return;
        }
        // At most six bands are allowed, and all axis titles must be empty.
        if (chart.GaugeBands is not { Length: <= 6 }
            || new[] { chart.CategoryAxisTitle, chart.PrimaryAxisTitle, chart.SecondaryAxisTitle }.Any(heading => !string.IsNullOrEmpty(heading)))
        {
            Fail("Gösterge grafiğinde en fazla altı renk bölgesi olabilir; eksen başlığı kullanılamaz.");
            return;
        }
        // Band upper bounds must rise strictly from the lower scale bound and not pass the upper
        // one. With a scale of 0–100, bands at 40, 70 and 100 pass, while 40 and 40 fail.
        decimal previous = lower;
        foreach (var band in chart.GaugeBands!)
        {
            if (band == null || band.Upper <= previous || band.Upper > upper)
                Fail("Renk bölgelerinin üst sınırı artan sırada, skalanın alt sınırından büyük ve üst sınırından küçük veya eşit olmalı.");
            Color(band.Color, true);
            previous = band.Upper;
        }
    }
    static bool ValidXmlText(string value)
    {
        // XmlConvert.VerifyXmlChars throws XmlException on characters XML cannot hold; that is
        // turned into false.
        try { XmlConvert.VerifyXmlChars(value); return true; }
        catch (XmlException) { return false; }
    }
    static void Color(string? color, bool required = false)
    {
        // A null colour passes unless required. Otherwise it must be "#" plus exactly six hex
        // digits in either case: "#1A2b3C" passes, "#FFF" fails.
        if (color == null ? required : color.Length != 7 || color[0] != '#'
            || color.AsSpan(1).ContainsAnyExcept("0123456789abcdefABCDEF"))
            Fail("Renk #RRGGBB biçiminde olmalı.");
    }
    internal static (uint Width, uint Height) ValidateImage(ReportResource resource)
    {
        var data = resource.Data.AsSpan();
        // For PNG, the data must be at least 33 bytes: an 8-byte signature, a 4-byte length, a
        // 4-byte type, the 13-byte header body and a 4-byte CRC. The first chunk must be IHDR with
        // length 13, and width and height are the two big-endian values after its type.
        if (resource.MediaType == "image/png" && data.Length >= 33 && data[..8].SequenceEqual(
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
            && BinaryPrimitives.ReadUInt32BigEndian(data[8..]) == 13 && data[12..16].SequenceEqual("IHDR"u8))
            return ImageSize(BinaryPrimitives.ReadUInt32BigEndian(data[16..]), BinaryPrimitives.ReadUInt32BigEndian(data[20..]));
        // For JPEG, the data must start with the start-of-image marker and end with the
        // end-of-image marker. The segments between them are then scanned for a frame header.
        if (resource.MediaType == "image/jpeg" && data.Length >= 4 && data[..2].SequenceEqual(new byte[] { 255, 216 })
            && data[^2..].SequenceEqual(new byte[] { 255, 217 }))
        {
            var offset = 2;
            while (offset + 4 <= data.Length)
            {
                // Each segment starts with a 255 byte. Extra 255 fill bytes are skipped before the
                // marker byte.
                if (data[offset++] != 255) break;
                while (offset < data.Length && data[offset] == 255) offset++;
                if (offset >= data.Length) break;
                var marker = data[offset++];
                // Scanning stops at end of image or start of scan, or when no length is left to
                // read.
                if (marker is 217 or 218 || offset + 2 > data.Length) break;
                var length = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
                // The length covers its own two bytes and must fit in the remaining data.
                // Otherwise scanning stops and the method throws below.
                if (length < 2 || length > data.Length - offset) break;
                // These are start-of-frame markers, excluding 196, 200 and 204. In a frame
                // segment, height sits 3 bytes and width 5 bytes past the length field.
                var frame = marker is >= 192 and <= 207 and not (196 or 200 or 204);
                if (frame && length >= 8)
                    return ImageSize(BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 5)..]),
                        BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 3)..]));
                offset += length;
            }
        }
        throw new InvalidDataException("Kaynak desteklenen PNG/JPEG başlığı ve boyut bilgisi içermeli.");
    }
    static (uint Width, uint Height) ImageSize(uint width, uint height)
    {
        // The product is taken as long, since two large uint dimensions overflow uint. For
        // example, 100000 × 100000 is 10^10.
        if (width == 0 || height == 0 || (long)width * height > MaxImagePixels)
            Fail("Resim boyutları pozitif olmalı ve 16 milyon piksel sınırını aşmamalı.");
        return (width, height);
    }
    static void AddId(HashSet<string> ids, string id)
    {
        // Ids must be valid and not seen before anywhere in the report.
        if (!ValidId(id) || !ids.Add(id)) Fail("Sayfa, bant, nesne, kaynak ve grup kimlikleri geçerli ve rapor içinde benzersiz olmalı.");
    }

    static void ValidateFilterProfiles(ReportDefinition report, Dictionary<string, ReportParameterDefinition> parameters)
    {
        // At most 20 profiles are allowed. Ids are unique by exact case; names are unique after
        // trimming, ignoring case.
        if (report.FilterProfiles.Length > 20) Fail("En fazla 20 filtre profili kaydedin.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in report.FilterProfiles)
        {
            if (profile == null || !ValidId(profile.Id) || !ids.Add(profile.Id)
                || !ValidName(profile.Name, 80) || !names.Add(profile.Name.Trim()) || profile.Values == null)
                Fail("Filtre profili adları ve kimlikleri geçerli ve benzersiz olmalı.");
            foreach (var (name, filter) in profile.Values)
            {
                // Each key must name a parameter with exact case.
                if (!parameters.TryGetValue(name, out var parameter) || filter == null)
                    throw new InvalidDataException($"'{profile.Name}' profilinde tanımsız filtre var: {name}.");
                if (filter.Value != null && !ValidXmlText(filter.Value))
                    Fail($"{name} filtresi XML'de saklanamayan karakter içeriyor.");
                // Each value is resolved against its parameter, so a value the parameter cannot
                // use fails here.
                ReportFilters.ResolveValue(parameter, filter, DateOnly.MaxValue);
            }
        }
        // The default profile must be one of the profile ids collected above.
        if (report.DefaultFilterProfileId is { } defaultId && !ids.Contains(defaultId))
            Fail("Varsayılan filtre profili bulunamadı.");
    }
    static void ValidateComponentPlacements(ReportDefinition report)
    {
        // Components must be non-null and number at most 100. An empty list skips the rest.
        if (report.Components == null || report.Components.Length > 100)
            Fail("Raporda en fazla 100 bağlı bileşen kullanılabilir.");
        if (report.Components.Length == 0) return;
        // Bands are looked up by id with a lookup rather than a dictionary, since band ids are not
        // yet known to be unique at this point.
        var bandLookup = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .SelectMany(page => page?.Bands ?? []).Where(band => band != null).ToLookup(
                band => band.Id, StringComparer.Ordinal);
        var objects = new HashSet<string>(StringComparer.Ordinal);
        foreach (var placement in report.Components)
        {
            // A placement needs non-empty ids, version 1 or higher, a 64-character hex digest,
            // 1–16 parts with Part in 0 to Parts − 1, 1–200 object ids and a mapping.
            if (placement == null || placement.Id == Guid.Empty || placement.ComponentId == Guid.Empty
                || placement.Version < 1 || placement.Digest?.Length != 64 || !placement.Digest.All(char.IsAsciiHexDigit)
                || placement.Parts is < 1 or > 16 || placement.Part < 0 || placement.Part >= placement.Parts
                || placement.ObjectIds is not { Length: >= 1 and <= 200 } || placement.Mapping == null)
                Fail("Bağlı bileşenin sürümü, yerleşimi veya eşlemeleri geçersiz.");
            var band = bandLookup[placement.BandId].FirstOrDefault();
            // Every object id must exist in the placement's band and may be claimed by only one
            // placement. Mappings need valid pairs, and there may be at most 16 field sources.
            if (band?.Objects is not { } members
                || placement.ObjectIds.Any(id => !ValidId(id) || !objects.Add(id) || !members.Any(item => item?.Id == id))
                || !ValidMappingPairs(placement.Mapping.Sources) || !ValidMappingPairs(placement.Mapping.Parameters)
                || placement.Mapping.Fields is { } fieldMappings && (fieldMappings.Count > 16
                    || fieldMappings.Any(pair => !ValidId(pair.Key) || !ValidMappingPairs(pair.Value))))
                Fail("Bağlı bileşenin sürümü, yerleşimi veya eşlemeleri geçersiz.");
        }
        var pages = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .Where(page => page != null).SelectMany(page => (page.Bands ?? []).Where(band => band != null).Select(band => (band.Id, PageId: page.Id)))
            .ToLookup(item => item.Id, item => item.PageId, StringComparer.Ordinal);
        // Placements sharing an Id form one multi-band component. With Parts = 2 there must be
        // exactly two placements, numbered 0 and 1, on two different bands of the same page, with
        // identical metadata and mapping.
        foreach (var group in report.Components.GroupBy(item => item.Id))
        {
            var first = group.First();
            if (group.Count() != first.Parts || group.Select(item => item.Part).Distinct().Count() != first.Parts
                || group.Select(item => item.BandId).Distinct().Count() != first.Parts
                || group.Select(item => pages[item.BandId].First()).Distinct().Count() != 1
                || group.Any(item => item.ComponentId != first.ComponentId || item.Version != first.Version || item.Digest != first.Digest
                    || item.Parts != first.Parts || MappingText(item.Mapping!) != MappingText(first.Mapping!)))
                Fail("Çok bantlı bileşenin parçaları tutarsız.");
        }
    }
    internal static string MappingText(ReportComponentMapping mapping) => string.Join('\n',
        (mapping.Sources ?? []).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => $"s\u001F{pair.Key}\u001F{pair.Value}")
        .Concat((mapping.Fields ?? []).OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .SelectMany(source => source.Value.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"f\u001F{source.Key}\u001F{pair.Key}\u001F{pair.Value}")))
        .Concat((mapping.Parameters ?? []).OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => $"p\u001F{pair.Key}\u001F{pair.Value}")));
    internal static bool ValidMappingPairs(Dictionary<string, string>? values) =>
        values == null || values.Count <= 500 && values.All(pair => ValidName(pair.Key, 128) && ValidName(pair.Value, 128));
    internal static bool ValidId(string? id)
    {
        // An id is 1–64 characters, starts with an ASCII letter or underscore, and continues with
        // letters, digits, "_", "-" or ".". For example, "band_1.a" passes and "1band" fails.
        if (id is not { Length: > 0 and <= 64 } || (!char.IsAsciiLetter(id[0]) && id[0] != '_')) return false;
        return id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.');
    }
    /// <summary>
    /// A name must be non-blank, no longer than the limit, free of control characters and storable
    /// in XML.
    /// </summary>
    internal static bool ValidName(string? value, int limit) => !string.IsNullOrWhiteSpace(value) && value.Length <= limit
        && !value.Any(char.IsControl) && ValidXmlText(value);
    static void Insets(ReportInsets? insets)
    {
        // All four sides must be in 0–2000. Null insets fail.
        if (insets == null || insets.Left is < 0 or > 2000 || insets.Top is < 0 or > 2000
            || insets.Right is < 0 or > 2000 || insets.Bottom is < 0 or > 2000)
            Fail("Kenar ve iç boşluklar negatif olamaz ve 2000 mm sınırını aşamaz.");
    }
    /// <summary>
    /// DoesNotReturn lets nullable analysis treat values checked before a Fail as non-null
    /// afterwards.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    static void Fail(string message) => throw new InvalidDataException(message);
    internal static bool ValidUrlTemplate(string? template, IEnumerable<string> bindingNames)
    {
        // A template has 1–1024 characters with no control or whitespace characters.
        if (template is not { Length: > 0 and <= 1024 } || template.Any(character => char.IsControl(character)
            || char.IsWhiteSpace(character)))
            return false;
        var scheme = template.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 8
            : template.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? 7 : 0;
        if (scheme == 0) return false;
        var names = new HashSet<string>(StringComparer.Ordinal);
        var address = new System.Text.StringBuilder();
        var firstPlaceholder = -1;
        for (var index = 0; index < template.Length; index++)
        {
            var character = template[index];
            // A "}" outside a placeholder makes the template invalid.
            if (character == '}') return false;
            if (character != '{') { address.Append(character); continue; }
            var end = template.IndexOf('}', index);
            // Each {name} must be closed and hold a valid id. It is replaced by "x" in the address
            // that Uri parses.
            if (end < 0 || !ValidId(template[(index + 1)..end])) return false;
            if (firstPlaceholder < 0) firstPlaceholder = index;
            names.Add(template[(index + 1)..end]);
            address.Append('x');
            index = end;
        }
        // The first "/", "?" or "#" after the scheme marks where the path begins. A placeholder
        // before it would sit in the host, so that fails.
        var pathStart = template.IndexOfAny(['/', '?', '#'], scheme);
        if (firstPlaceholder >= 0 && (pathStart < 0 || firstPlaceholder < pathStart)) return false;
        // The placeholder names must equal the binding names as sets, so a repeated placeholder is
        // fine. The address must parse as absolute http or https with a host and no user info.
        return names.SetEquals(bindingNames) && Uri.TryCreate(address.ToString(), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
    }
    static void ValidateProgress(ReportProgressObject bar, ReportBand band, Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportParameterDefinition> parameters, Dictionary<string, ReportGroupDefinition> groups,
        ReportVariables variables, IReadOnlyDictionary<string, ReportRunningField> running)
    {
        void Binding(ReportValueBinding? value)
        {
            // Progress values may be a literal, a Field, a Parameter, an Aggregate or a First
            // binding.
            if (value?.Kind is not (ReportValueKind.Literal or ReportValueKind.Field or ReportValueKind.Parameter or ReportValueKind.Aggregate or ReportValueKind.First))
                Fail("İlerleme çubuğu sayısal sabit, veri alanı, parametre veya özet değeri kullanmalı.");
            // Non-literal values are checked with Number2 format, which makes ValidateFormat
            // demand a Number type.
            ValidateTextBinding(value!, value!.Kind == ReportValueKind.Literal ? ReportTextFormat.General : ReportTextFormat.Number2, band, sources, parameters, groups, variables, running);
            // Literals must parse as numbers through ReportNumber.
            if (value.Kind == ReportValueKind.Literal && (ReportNumber.Parse(value.Text) == null))
                Fail("İlerleme çubuğu sabiti geçerli bir sayı olmalı.");
        }
        // The minimum must be below the maximum, and both must lie within ±10^15.
        if (bar.Minimum >= bar.Maximum || bar.Minimum < -1000000000000000m || bar.Maximum > 1000000000000000m)
            Fail("İlerleme çubuğunun alt ve üst sınırları artan sırada ve ±1.000.000.000.000.000 aralığında olmalı.");
        Color(bar.ProgressColor, true);
        Color(bar.BelowTargetColor, true);
        Color(bar.TargetColor, true);
        Binding(bar.Value);
        // The target is optional and follows the same rules as the value.
        if (bar.Target != null) Binding(bar.Target);
    }
    static void ValidateRichText(ReportTextObject text, ReportBand band, Dictionary<string, ReportDataSource> sources,
        Dictionary<string, ReportParameterDefinition> parameters,
        Dictionary<string, ReportGroupDefinition> groups, ReportVariables variables, IReadOnlyDictionary<string, ReportRunningField> running,
        ReportFontSet fonts)
    {
        // HTML applies only to literal or expression content with General format, no runs, no
        // paragraphs and no checkbox.
        var staticContent = text.Runs.Length != 0 || text.Paragraphs != null || text.Format != ReportTextFormat.General || text.Checkbox
            || text.Value.Kind is not (ReportValueKind.Literal or ReportValueKind.Expression);
        // Text is non-null here, because ValidateText already passed the binding before calling
        // this method.
        if (staticContent || text.Value.Text.Length > 20000)
            Fail($"HTML metni sabit veya ifadeli içerikte, en fazla {20000:N0} karakterle ve biçimli parça ya da onay kutusu olmadan kullanılabilir.");
        // The expanded text is checked again through ValidateText.
        ValidateText(ReportHtmlText.Expand(text), band, sources, parameters, groups, variables, running, fonts);
    }
    static void ValidateShape(ReportShapeObject shape)
    {
        if (!Enum.IsDefined(shape.Form) || !Enum.IsDefined(shape.StrokeStyle) || shape.Points == null || shape.Points.Any(point => point == null))
            Fail("Şekil türü veya çizgi stili geçersiz.");
        var points = shape.Points;
        // Point counts depend on the form: polygons need 3–64 points, lines need 0 or 2, and other
        // forms need none.
        var validPoints = shape.Form switch
        {
            ReportShapeForm.Polygon => points.Length is >= 3 and <= 64,
            ReportShapeForm.Line => points.Length == 0 || points.Length == 2,
            _ => points.Length == 0
        };
        if (!validPoints) Fail(shape.Form == ReportShapeForm.Polygon
            ? $"Çokgen için {3} ile {64} arasında köşe noktası gerekir."
            : shape.Form == ReportShapeForm.Line ? "Çizgi şekli iki uç nokta içermeli."
            : "Köşe noktaları yalnız çokgen ve çizgi şekillerinde kullanılabilir.");
        // Points are percentages of the shape's box, 0–100 on each axis.
        if (points.Any(point => point.X is < 0 or > 100 || point.Y is < 0 or > 100))
            Fail($"'{shape.Id}' şeklinin köşe noktaları yüzde {0} ile {100} arasında olmalı.");
        // A line shape needs a stroke and cannot have a fill or gradient.
        if (shape.Form == ReportShapeForm.Line && (shape.Stroke == null || shape.Gradient != null || shape.Fill != null))
            Fail("Çizgi şeklinde yalnız çizgi stili tanımlanabilir; dolgu ve renk geçişi kullanılamaz.");
        if (shape.StrokeStyle != ReportStrokeStyle.Solid && shape.Stroke == null)
            Fail("Kesikli veya noktalı çizgi için çizgi kalınlığı ve rengi seçin.");
        // The radius may not exceed half the shorter side and is allowed only on rounded
        // rectangles. A 40 × 20 shape allows at most 10.
        if (shape.CornerRadius is < 0 || shape.CornerRadius > Math.Min(shape.Width, shape.Height) / 2
            || shape.CornerRadius != 0 && shape.Form != ReportShapeForm.RoundedRectangle)
            Fail("Köşe yarıçapı yalnız yuvarlatılmış dikdörtgende ve yarı kısa kenarı aşmayacak şekilde verilebilir.");
        if (shape.Gradient is { } gradient)
        {
            // The gradient angle must be in 0 to under 360, and both colours are required.
            if (!Enum.IsDefined(gradient.Kind) || gradient.Angle is < 0 or >= 360)
                Fail("Renk geçişi türü veya açısı geçersiz.");
            Color(gradient.From, true); Color(gradient.To, true);
        }
        if (shape.Shadow is { } shadow)
        {
            Color(shadow.Color, true);
            // Shadow opacity must be in (0, 1], and each offset is at most 20 either way.
            if (shadow.Opacity is <= 0 or > 1 || Math.Abs(shadow.OffsetX) > 20 || Math.Abs(shadow.OffsetY) > 20)
                Fail("Gölge saydamlığı 0 ile 1 arasında, kayması en fazla 20 mm olmalı.");
        }
    }
    static void ValidateSparkline(ReportSparklineObject item, ReportBand band, Dictionary<string, ReportDataSource> sources)
    {
        var sparkline = item.Sparkline;
        // The sparkline settings must be present, and the object must be at least 3 wide and 3
        // high.
        if (sparkline == null || !Enum.IsDefined(sparkline.Kind) || item.Width < 3 || item.Height < 3)
            Fail($"Mini grafik türü geçersiz veya nesne {3} mm'den küçük.");
        Color(sparkline.Color, true); Color(sparkline.NegativeColor, true);
        if (sparkline.LineWidth is <= 0 or > 2) Fail("Mini grafik çizgi kalınlığı 0 ile 2 mm arasında olmalı.");
        if (!ValidName(sparkline.DataSourceId, 80) || !ValidName(sparkline.ValueColumn, 200))
            Fail("Mini grafik için veri kaynağı ve değer alanı seçin.");
        // The value column must be a Number column of the sparkline's own source, which may differ
        // from the band's.
        if (Column(sources, sparkline.DataSourceId, sparkline.ValueColumn).Type != ReportValueType.Number)
            Fail($"'{sparkline.ValueColumn}' mini grafik değer alanı sayısal olmalı.");
        // The key and match columns are set together or not at all. With both set, the key column
        // is read from the sparkline's source and the match column from the band's.
        if ((sparkline.KeyColumn == null) != (sparkline.MatchColumn == null))
            Fail("Mini grafik eşleştirmesi için anahtar alanı ve bant alanı birlikte seçilmeli.");
        if (sparkline.KeyColumn == null) return;
        if (band.DataSourceId == null) Fail("Mini grafik eşleştirmesi için nesne bir veri kaynağına bağlı bantta olmalı.");
        Column(sources, sparkline.DataSourceId, sparkline.KeyColumn); Column(sources, band.DataSourceId, sparkline.MatchColumn);
    }
    static void ValidateTextLayout(ReportTextObject text)
    {
        var layout = text.LayoutOptions;
        if (layout == null) return;
        // Rotation must be one of ReportTextOptions.Rotations.
        if (!ReportTextOptions.Rotations.Contains(layout.Rotation))
            Fail("Metin döndürmesi 0, 90, 180 veya 270 derece olmalı.");
        if (layout.MinFontSizePt is < 1 or > 300 || !Enum.IsDefined(layout.Wrap))
            Fail($"Metin sığdırma alt sınırı {1}-{300} punto arasında, sarma modu geçerli olmalı.");
        if (layout.LetterSpacingPt is < -5 or > 50) Fail("Harf aralığı -5 ile 50 punto arasında olmalı.");
        // The indent is measured against the frame width minus its side insets and must stay below
        // that width.
        var (width, _, inset) = ReportTextOptions.Frame(text);
        if (layout.FirstLineIndent < 0 || layout.FirstLineIndent >= width - inset.Left - inset.Right)
            Fail("İlk satır girintisi sıfır veya daha büyük olmalı ve metin alanının genişliğinden küçük kalmalı.");
        // Text turned sideways cannot grow or shrink with its content.
        if (ReportTextOptions.Turned(text) && (text.CanGrow || text.CanShrink))
            Fail("90 veya 270 derece döndürülmüş metin kutusu içeriğe göre büyüyüp küçülemez.");
    }
}
