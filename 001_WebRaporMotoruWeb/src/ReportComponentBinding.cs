/*
 * Places a versioned, reusable component into a report and returns a new, validated report
 * together with a placement record for each slice of the component. Apply cuts the component
 * packet into slices, checks that the chosen target bands fit those slices, and works out query
 * mappings that the slices must share. It then hands the report to ApplySlice once per slice, so
 * each slice sees the changes made by the slices before it. ApplySlice binds the packet's data
 * sources, fields, parameters and shared assets to the report and rewrites every reference inside
 * the packet's objects and subreport pages. Rewrite is the formula rewriter that these bindings
 * use.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace WebRaporMotoru.Web;

// Applies a version-pinned reusable component to a report, slice by slice, and records its placements. Identifiers are regenerated together with every reference.
internal static class ReportComponentBinding
{
    /// <summary>
    /// When previous holds the placement records of an earlier application, the new objects and
    /// subreport pages reuse their ids and keep their current position. When previous is null, x
    /// and y place the first slice.
    /// </summary>
    public static ReportDefinition Apply(ReportDefinition report, Guid componentId, ComponentVersion version, string[] bandIds, ReportComponentMapping mapping,
        decimal x, decimal y, ReportComponentPlacement[]? previous = null)
    {
        var slices = ReportComponentLibrary.Slices(version.Packet);
        // Sorting by Part lines prior[i] up with slices[i], so each slice is paired with the
        // placement it replaces.
        var prior = previous?.OrderBy(item => item.Part).ToArray();
        // A null bandIds array fails here because a null length never equals the slice count, so
        // Distinct is never reached. Each slice needs its own band, and no band may be chosen
        // twice.
        if (bandIds?.Length != slices.Length || bandIds.Distinct().Count() != bandIds.Length)
            throw new InvalidDataException("Bileşenin her bandı için ayrı bir hedef bant seçin.");
        // If the component now has a different number of slices than the stored placements, the
        // old placements cannot be matched part by part. This throws a conflict instead of
        // guessing.
        if (prior is not null && prior.Length != slices.Length)
            throw new ComponentConflict("Bileşenin bant yapısı değişti. Bileşeni raporda yeniden ekleyin.");
        var pages = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages).ToArray();
        // The first band id fixes the target page. SingleOrDefault throws if that band id occurs
        // on more than one page.
        var target = pages.SingleOrDefault(page => page.Bands.Any(band => band.Id == bandIds[0])) ?? throw new InvalidDataException("Bileşenin hedef bandı bulunamadı.");
        // Each of the other band ids must be found on that same page, or the call fails.
        var targetBands = bandIds.Select(id => target.Bands.SingleOrDefault(band => band.Id == id)
            ?? throw new InvalidDataException("Bileşenin bantları aynı sayfada olmalı.")).ToArray();
        for (var index = 0; index < slices.Length; index++)
        {
            var kind = slices[index].Item1;
            // A slice with a band kind requirement can only go into a band of that kind. A slice
            // whose kind is null can go into any band.
            if (kind is not null && targetBands[index].Kind != kind.Kind)
                throw new InvalidDataException($"Bileşenin {index + 1}. bandı için '{kind.Kind}' türünde hedef bant seçin.");
        }
        // With several slices, one packet query can act as the band context in more than one
        // slice. Its target is therefore settled once, here, so that every slice binds it the same
        // way.
        if (slices.Length > 1)
        {
            // The caller's source mapping is copied, so the caller's dictionary is never changed.
            // Explicit entries are kept as they are and are never overridden.
            var resolved = new Dictionary<string, string>(mapping?.Sources ?? new Dictionary<string, string>(), StringComparer.Ordinal);
            foreach (var source in version.Packet.Dependencies.Sources.Where(item => !resolved.ContainsKey(item.Id)))
            {
                // For each band whose slice uses this query as a context, this collects the band's
                // own data source or, failing that, the data source of its group. For example, two
                // bands that both resolve to "A" give one target, and "A" becomes the mapping. If
                // they resolve to "A" and "B", the call throws. If none resolves, the query stays
                // unmapped and ApplySlice uses its own fallbacks.
                var targets = slices.Select((slice, index) => (Slice: slice, Band: targetBands[index]))
                    .Where(item => item.Slice.Item2.Dependencies.Contexts.Contains(source.Id))
                    .Select(item => item.Band.DataSourceId ?? report.Groups.SingleOrDefault(group => group.Id == item.Band.GroupId)?.DataSourceId)
                    .OfType<string>().Distinct().ToArray();
                if (targets.Length > 1)
                    throw new InvalidDataException("'" + (source.Label ?? source.Id) + "' sorgusu bantlarda farklı hedef sorgulara denk geliyor. Eşlemeyi seçin.");
                if (targets.Length == 1) resolved[source.Id] = targets[0];
            }
            // A null mapping is replaced by a record with null members. ApplySlice reads Fields
            // and Parameters through null-conditional access, so this is allowed.
            mapping = (mapping ?? new ReportComponentMapping(null!, null!, null!)) with { Sources = resolved };
        }
        // All slices share one placement id. On reapply it is the id of the first stored
        // placement, so Components can drop every old part at once.
        var placementId = prior is not null ? prior[0].Id : Guid.NewGuid();
        var current = report;
        var placements = new List<ReportComponentPlacement>();
        for (var part = 0; part < slices.Length; part++)
        {
            var old = prior?[part];
            // Only the first slice uses the requested y. Later slices start at the top of their
            // own band, with the same x.
            var offset = (X: x, Y: part == 0 ? y : 0m);
            if (old is not null)
            {
                // On reapply, the old objects are read from current, which already holds the
                // earlier slices' changes. This keeps the objects where the user last moved them.
                var placed = current.AdditionalPages.Prepend(current.Page).Concat(current.SubreportPages).SelectMany(page => page.Bands)
                    .Single(band => band.Id == old.BandId).Objects.Where(item => old.ObjectIds.Contains(item.Id)).ToArray();
                var objects = slices[part].Item2.Objects;
                // The offset is the shift between the placed objects and the packet. For example,
                // if the placed minimum X is 30 and the packet minimum X is 10, the offset X is
                // 20. Min needs at least one placed object and one packet object.
                offset = (placed.Min(item => item.X) - objects.Min(item => item.X), placed.Min(item => item.Y) - objects.Min(item => item.Y));
            }
            // ApplySlice receives a copy of the version whose packet is just this slice, along
            // with the part index and the part count for its placement record.
            var (next, placement) = ApplySlice(current, componentId, version with { Packet = slices[part].Item2 }, bandIds[part], mapping,
                offset.X, offset.Y, old, placementId, part, slices.Length);
            current = next;
            placements.Add(placement);
        }
        // Placement records with this id are removed and the new parts are appended. Placements of
        // other components stay as they are.
        var result = current with { Components = report.Components.Where(item => item.Id != placementId).Concat(placements).ToArray() };
        ReportXml.Validate(result);
        return result;
    }

    /// <summary>
    /// Binds one slice into one band. It returns the updated report and the placement record for
    /// this part. All lookups and merges start from the report it is given.
    /// </summary>
    private static (ReportDefinition Report, ReportComponentPlacement Placement) ApplySlice(ReportDefinition report, Guid componentId,
        ComponentVersion version, string bandId, ReportComponentMapping mapping, decimal x, decimal y, ReportComponentPlacement? previous, Guid placementId, int part, int parts)
    {
        var page = report.SubreportPages.Prepend(report.Page).Concat(report.AdditionalPages).SingleOrDefault(page => page.Bands.Any(band => band.Id == bandId))
            ?? throw new InvalidDataException("Bileşenin hedef bandı bulunamadı.");
        var band = page.Bands.Single(band => band.Id == bandId);
        var packet = version.Packet;
        var refs = packet.Dependencies;
        // This is the band's context query: the band's own data source, or else its group's. It is
        // the default target for packet queries that are listed as contexts.
        var sourceId = band.DataSourceId ?? report.Groups.SingleOrDefault(group => group.Id == band.GroupId)?.DataSourceId;
        var priorIds = previous?.ObjectIds ?? Array.Empty<string>();
        // Each stored object id must still exist in the band, because Single throws otherwise.
        var old = priorIds.Select(id => band.Objects.Single(item => item.Id == id)).ToArray();
        // For label layouts the usable width is the label width. Otherwise it is the page width
        // minus the left and right margins.
        var pageWidth = page.Labels?.Width ?? page.Width - page.Margins.Left - page.Margins.Right;
        // For example, with a usable width of 190 and a packet right edge of 60, maximumX is 130.
        // A negative maximum means the packet cannot fit at all.
        var maximumX = pageWidth - packet.Objects.Max(item => item.X + item.Width);
        var maximumY = band.MinHeight - packet.Objects.Max(item => item.Y + item.Height);
        // A new placement is clamped into range, so an x of 150 becomes 130. On reapply, a
        // position out of range throws instead, so the stored layout is never moved silently.
        if (maximumX < 0 || maximumY < 0 || (previous is not null && (x > maximumX || y > maximumY)))
            throw new InvalidDataException("Bileşen seçilen bant konumuna sığmıyor.");
        x = Math.Clamp(x, 0, maximumX); y = Math.Clamp(y, 0, maximumY);
        // bound collects the final source, field and parameter mappings. The placement stores it,
        // and every later reference rewrite reads from it.
        var bound = new ReportComponentMapping(new(), new(), new());
        foreach (var source in refs.Sources)
        {
            // The target is chosen in this order: the explicit mapping; the band context, if this
            // query is a context; a report query with the same id or label; and the only query, if
            // the report has exactly one. The chosen id must match exactly one report query.
            var dataId = mapping?.Sources?.GetValueOrDefault(source.Id) ?? (refs.Contexts.Contains(source.Id) ? sourceId : null)
                ?? report.DataSources.FirstOrDefault(item => item.Id == source.Id || source.Label is not null && item.Label == source.Label)?.Id
                ?? (report.DataSources.Length == 1 ? report.DataSources[0].Id : null);
            if (report.DataSources.SingleOrDefault(item => item.Id == dataId) is not { } dataSource)
                throw new InvalidDataException("Hedef sorgu eşleşmedi. " + (source.Label ?? source.Id));
            bound.Sources.Add(source.Id, dataSource.Id);
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in source.Fields)
            {
                // A field may be renamed through the mapping. The target column must still agree
                // in name, type and binary flag.
                var name = mapping?.Fields?.GetValueOrDefault(source.Id)?.GetValueOrDefault(field.Name) ?? field.Name;
                var column = dataSource.Columns.Any(column => column.Name == name && column.Type == field.Type && column.Binary == field.Binary);
                if (!column) throw new InvalidDataException("'" + field.Name + "' için aynı türde hedef alan seçin.");
                fields.Add(field.Name, name);
            }
            bound.Fields.Add(source.Id, fields);
        }
        foreach (var parameter in refs.Parameters)
        {
            // A parameter may be renamed through the mapping. The target parameter must have the
            // same type and input type.
            var name = mapping?.Parameters?.GetValueOrDefault(parameter.Name) ?? parameter.Name;
            if (!report.Parameters.Any(item => item.Name == name && item.Type == parameter.Type && item.InputType == parameter.InputType))
                throw new InvalidDataException("'" + parameter.Name + "' için aynı türde parametre seçin.");
            bound.Parameters.Add(parameter.Name, name);
        }
        var resources = report.Resources.ToList(); var resourceIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var resource in packet.Resources)
        {
            // Images are deduplicated by media type and byte content. An identical image already
            // in the report is reused under its existing id.
            var existing = resources.FirstOrDefault(item => item.MediaType == resource.MediaType && item.Data.AsSpan().SequenceEqual(resource.Data));
            var id = existing?.Id ?? NewId("image");
            if (existing is null) resources.Add(resource with { Id = id });
            // If two packet resources share an id, the second one would overwrite the first one's
            // mapping, so this throws instead.
            if (!resourceIds.TryAdd(resource.Id, id)) throw new InvalidDataException("Bileşen resim kimliği tekrarlanıyor.");
        }
        var styles = report.Styles.ToList(); var styleIds = new Dictionary<Guid, Guid>();
        foreach (var style in refs.Styles)
        {
            // A report style with the same id and the same version but different content is a
            // conflict. With a different version, the packet style is added under a new id.
            var current = styles.SingleOrDefault(item => item.Id == style.Id);
            if (current?.Version == style.Version && current != style) throw new ComponentConflict($"'{style.Name}' v{style.Version} stil içeriği çakışıyor.");
            // Equality ignoring the id finds a report style whose content matches. The first such
            // style is reused instead of adding a duplicate.
            var matching = styles.FirstOrDefault(item => item with { Id = style.Id } == style);
            // The packet style keeps its own id when that id is free in the report. If the id is
            // taken by a different style, a new Guid is used.
            var id = matching?.Id ?? (current is null ? style.Id : Guid.NewGuid());
            if (matching is null) styles.Add(style with { Id = id });
            if (!styleIds.TryAdd(style.Id, id)) throw new InvalidDataException("Bileşen stil kimliği tekrarlanıyor.");
        }
        var fonts = report.Fonts.ToList(); var fontNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var family in refs.Fonts.GroupBy(item => item.Family, StringComparer.Ordinal))
        {
            // A report family counts as the same only if every face of the packet family exists in
            // it with the same bold flag, the same italic flag and the same bytes.
            bool Same(string name) => family.All(face => fonts.Any(item => item.Family == name && item.Bold == face.Bold && item.Italic == face.Italic
                && item.Data.AsSpan().SequenceEqual(face.Data)));
            // Names with a space suffix are also checked, so a family added earlier as "Name 2" by
            // Unique is found again on a later apply.
            var matching = fonts.Select(item => item.Family).Distinct().FirstOrDefault(name => (name == family.Key || name.StartsWith(family.Key + " ", StringComparison.Ordinal)) && Same(name));
            // Otherwise, all faces are added under a family name that is unique within 48
            // characters. fontNames then redirects text styles to that name.
            var target = matching ?? Unique(family.Key, fonts.Select(item => item.Family), 48, true);
            if (matching is null) fonts.AddRange(family.Select(face => face with { Family = target }));
            fontNames.Add(family.Key, target);
        }
        var themes = report.ChartThemes.ToList(); var themeIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var theme in packet.ChartThemes ?? Array.Empty<ReportChartThemeDefinition>())
        {
            // A theme is reused only when its library theme id, library version and colour
            // sequence all match.
            var matching = themes.FirstOrDefault(item => item.LibraryThemeId == theme.LibraryThemeId && item.LibraryVersion == theme.LibraryVersion && item.Colors.AsSpan().SequenceEqual(theme.Colors));
            var id = matching?.Id ?? NewId("theme");
            // A new theme gets a fresh id and a display name that is unique within 80 characters.
            if (matching is null) themes.Add(theme with { Id = id, Name = Unique(theme.Name, themes.Select(item => item.Name), 80) });
            if (!themeIds.TryAdd(theme.Id, id)) throw new InvalidDataException("Bileşen grafik teması tekrarlanıyor.");
        }
        var conditions = report.Conditions.ToList(); var conditionIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // The local functions below read pageIds. It is assigned further down, before the first
        // call to BoundPage or ObjectFor, because C# requires that before such a call.
        Dictionary<string, string> pageIds;
        // Only queries the packet declares can be mapped. Any other id throws through Required.
        string? DataId(string? id)
            => id is null ? null : Required(bound.Sources, id, "veri kaynağı");
        // A column is resolved against the query that holds it. A column that is named but has no
        // mapped query or field throws, while a null column stays null.
        string? Column(string? source, string? name)
            => name is null ? null
                : source is not null && bound.Fields.GetValueOrDefault(source)?.GetValueOrDefault(name) is { } field
                    ? field : throw new InvalidDataException("Bileşen alanı eşlenmedi. " + name);
        string? ConditionId(string? id)
            => id is null ? null : Required(conditionIds, id, "ortak koşul");
        var groupIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps a packet group to an existing report group and memoizes the result. The empty
        // string marks a group that is still being resolved. For example, if g1's parent is g2 and
        // g2's parent is g1, the second visit to g1 sees "" and reports a cycle.
        string? GroupId(string? id)
        {
            if (id is null) return null;
            if (groupIds.TryGetValue(id, out var mapped)) return mapped.Length == 0
                ? throw new InvalidDataException("Bileşen grubu döngü içeriyor.") : mapped;
            var requested = refs.Groups.SingleOrDefault(item => item.Id == id);
            if (requested is null || !groupIds.TryAdd(id, "")) throw new InvalidDataException("Bileşen grubu geçersiz.");
            var parent = requested.ParentId is null ? null : GroupId(requested.ParentId);
            // The report group must have the mapped query, the mapped column and the mapped
            // parent. Parents are resolved first, so nested groups match level by level.
            var group = report.Groups.SingleOrDefault(item => item.DataSourceId == DataId(requested.DataSourceId)
                && item.Column == Column(requested.DataSourceId, requested.Column) && item.ParentId == parent)
                ?? throw new InvalidDataException("Hedef grup bulunamadı. " + requested.Column);
            return groupIds[id] = group.Id;
        }
        // Variables are not created. A variable with the same name must already exist in the
        // report with an equal scope, query, group and rewritten formula. "Hücre" is passed
        // through without any check.
        string FormulaVariable(string name)
        {
            if (name == "Hücre") return name;
            var requested = refs.Variables.SingleOrDefault(item => item.Name == name);
            if (requested is null || !report.Variables.Any(item => item.Name == name && item.Scope == requested.Scope
                && item.DataSourceId == DataId(requested.DataSourceId) && item.GroupId == (requested.GroupId is null ? null : GroupId(requested.GroupId))
                && item.Formula == Formula(requested.Formula, requested.DataSourceId, variables: false))) throw new InvalidDataException("Hedef değişken bulunamadı. " + name);
            return name;
        }
        string? FormulaRunningField(string? id)
        {
            if (id is null) return null;
            var requested = refs.RunningFields.SingleOrDefault(item => item.Id == id);
            // A running field maps to the report's field with the same name and function and with
            // mapped query, column and reset group. The report's id is returned, not the packet's.
            var target = requested is null ? null : report.RunningFields.SingleOrDefault(item => item.Name == requested.Name && item.Function == requested.Function
                && item.DataSourceId == DataId(requested.DataSourceId) && item.Column == Column(requested.DataSourceId, requested.Column)
                && item.ResetGroupId == (requested.ResetGroupId is null ? null : GroupId(requested.ResetGroupId)));
            return target?.Id ?? throw new InvalidDataException("Hedef birikimli alan bulunamadı. " + (requested?.Name ?? id));
        }
        // Null text stays null. "@x" is rewritten as a parameter and "$x" as a variable. A plain
        // name becomes the mapped field of the context query when there is one, and otherwise the
        // mapped parameter with an "@" prefix. For example, "[Price]" with a field mapping Price
        // to Amount becomes "[Amount]".
        string Formula(string? text, string? source, bool template = false, bool variables = true)
            => text is null ? null! : Rewrite(text, template, name => name.StartsWith('@')
                ? "@" + Required(bound.Parameters, name[1..], "parametre")
                : name.StartsWith('$')
                    ? (variables ? "$" + FormulaVariable(name[1..]) : throw new InvalidDataException("Değişken formülü kapsamı geçersiz."))
                    : source is not null && bound.Fields.GetValueOrDefault(source)?.GetValueOrDefault(name) is { } field
                        ? field : "@" + Required(bound.Parameters, name, "parametre"));
        // Every reference in a value binding goes through the same maps. Text is rewritten as a
        // template only for expression values, and other kinds keep their text unchanged.
        ReportValueBinding ValueBinding(ReportValueBinding value)
            => value with { DataSourceId = DataId(value.DataSourceId), Column = Column(value.DataSourceId, value.Column),
                ParameterName = value.ParameterName is null ? null : Required(bound.Parameters, value.ParameterName, "parametre"),
                RunningFieldId = FormulaRunningField(value.RunningFieldId),
                GroupId = value.GroupId is null ? null : GroupId(value.GroupId),
                Text = value.Kind == ReportValueKind.Expression ? Formula(value.Text, value.DataSourceId, true) : value.Text };
        ReportConditionalFormat? Conditional(ReportConditionalFormat? rule, string? source) => rule is null ? null
            : rule with { Condition = Formula(rule.Condition, source), ConditionId = ConditionId(rule.ConditionId) };
        // Only the font family changes, and only for families that the packet supplied. Other
        // fonts are kept unchanged.
        ReportTextStyle Text(ReportTextStyle style) => style with
        {
            FontFamily = fontNames.GetValueOrDefault(style.FontFamily, style.FontFamily)
        };
        Guid? StyleId(Guid? id) => id is null ? null : Required(styleIds, id.Value, "stil");
        ReportPage BoundPage(ReportPage entry, ReportPage? prior)
        {
            // Bands of a stored subreport page are reused by position when their kind still
            // matches. This keeps their ids stable across reapplies.
            var kept = entry.Bands.Select((item, index) => prior?.Bands.ElementAtOrDefault(index) is { } value && value.Kind == item.Kind ? value : null).ToArray();
            // Band ids are mapped first, so ParentBandId can point to a band that appears later on
            // the same page.
            var bandIds = entry.Bands.Select((item, index) => new { item.Id, Replacement = kept[index]?.Id ?? NewId("band") }).ToDictionary(item => item.Id, item => item.Replacement, StringComparer.Ordinal);
            return entry with
            {
                Id = pageIds[entry.Id], SkipWhenEmptySourceId = DataId(entry.SkipWhenEmptySourceId),
                VisibleWhen = Formula(entry.VisibleWhen, null), VisibleConditionId = ConditionId(entry.VisibleConditionId),
                Bands = entry.Bands.Select((item, index) => item with
                {
                    Id = bandIds[item.Id], DataSourceId = DataId(item.DataSourceId),
                    GroupId = item.GroupId is null ? null : GroupId(item.GroupId),
                    ParentBandId = item.ParentBandId is null ? null : Required(bandIds, item.ParentBandId, "ek bant"),
                    VisibleWhen = Formula(item.VisibleWhen, item.DataSourceId), VisibleConditionId = ConditionId(item.VisibleConditionId),
                    Objects = RelinkContainers(item.Objects, item.Objects.Select((child, order) =>
                    {
                    var bound = ObjectFor(child, item.DataSourceId);
                    return bound with
                    {
                        Id = kept[index]?.Objects.ElementAtOrDefault(order) is { } value && value.GetType() == child.GetType() ? value.Id : NewId("object")
                    };
                }).ToArray())
                }).ToArray()
            };
        }
        // Every object gets its rules, conditions and style id rebound before the type-specific
        // rewriting. Types not listed here keep only those changes.
        ReportObject ObjectFor(ReportObject item, string? context)
        {
            var rule = Conditional(item.Rule, context);
            item = item with { Rule = rule, Rules = item.Rules?.Select(rule => Conditional(rule, context)!).ToArray(), StyleId = StyleId(item.StyleId) };
            return item switch
            {
                ReportTextObject text => text with { Value = ValueBinding(text.Value), Style = Text(text.Style), Runs = text.Runs.Select(Run).ToArray(),
                    Paragraphs = text.Paragraphs?.Select(p => p with { Runs = p.Runs.Select(Run).ToArray() }).ToArray() },
                ReportCodeObject code => code with { Value = ValueBinding(code.Value) },
                ReportCheckBoxObject checkbox => checkbox with { Value = ValueBinding(checkbox.Value) },
                ReportSparklineObject sparkline => sparkline with { Sparkline = sparkline.Sparkline with
                {
                    DataSourceId = DataId(sparkline.Sparkline.DataSourceId), ValueColumn = Column(sparkline.Sparkline.DataSourceId, sparkline.Sparkline.ValueColumn),
                    KeyColumn = Column(sparkline.Sparkline.DataSourceId, sparkline.Sparkline.KeyColumn), MatchColumn = Column(context, sparkline.Sparkline.MatchColumn)
                } },
                ReportImageObject image => image with { ResourceId = image.ResourceId.Length == 0 ? "" : Required(resourceIds, image.ResourceId, "resim"),
                    ImageColumn = Column(context, image.ImageColumn) },
                ReportProgressObject progress => progress with { Value = ValueBinding(progress.Value), Target = progress.Target is null ? null : ValueBinding(progress.Target) },
                ReportChartObject chart => chart with
                {
                    DataSourceId = DataId(chart.DataSourceId), CategoryColumn = Column(chart.DataSourceId, chart.CategoryColumn),
                    ValueColumn = Column(chart.DataSourceId, chart.ValueColumn), AdditionalSeries = chart.AdditionalSeries.Select(series => series with
                    { ValueColumn = Column(chart.DataSourceId, series.ValueColumn) }).ToArray(),
                    Gantt = chart.Gantt is { } gantt ? gantt with
                    {
                        StartColumn = Column(chart.DataSourceId, gantt.StartColumn), EndColumn = Column(chart.DataSourceId, gantt.EndColumn),
                        ProgressColumn = Column(chart.DataSourceId, gantt.ProgressColumn), KeyColumn = Column(chart.DataSourceId, gantt.KeyColumn),
                        PredecessorsColumn = Column(chart.DataSourceId, gantt.PredecessorsColumn)
                    } : null,
                    CustomThemeId = chart.CustomThemeId is null ? null : Required(themeIds, chart.CustomThemeId, "grafik teması")
                },
                ReportMatrixObject matrix => matrix with
                {
                    DataSourceId = DataId(matrix.DataSourceId), RowColumn = Column(matrix.DataSourceId, matrix.RowColumn), ColumnColumn = Column(matrix.DataSourceId, matrix.ColumnColumn),
                    ValueColumn = Column(matrix.DataSourceId, matrix.ValueColumn), Layout = matrix.Layout is { } layout ? layout with
                    {
                        Rows = layout.Rows.Select(axis => axis with { Column = Column(matrix.DataSourceId, axis.Column) }).ToArray(),
                        Columns = layout.Columns.Select(axis => axis with { Column = Column(matrix.DataSourceId, axis.Column) }).ToArray(),
                        Measures = layout.Measures.Select(measure => measure with { Column = Column(matrix.DataSourceId, measure.Column) }).ToArray(),
                        OrderColumn = Column(matrix.DataSourceId, layout.OrderColumn)
                    } : null
                },
                ReportTableObject table => Table(table),
                ReportSubreportObject subreport => subreport with { PageId = Required(pageIds, subreport.PageId, "alt rapor sayfası") },
                _ => item
            };
        }
        ReportTextParagraph Paragraph(ReportTextParagraph p) => p with { Runs = p.Runs.Select(Run).ToArray() };
        ReportTextRun Run(ReportTextRun entry) => entry with { Value = ValueBinding(entry.Value) };
        // Every column reference inside a table, its grid cells and its dynamic columns is
        // resolved against the table's own query, not the band's.
        ReportTableObject Table(ReportTableObject table)
        {
            string? source = table.DataSourceId;
            ReportTableObject result = table with
            {
                DataSourceId = DataId(source),
                Columns = table.Columns.Select(column => column with { Name = Column(source, column.Name), Rule = Conditional(column.Rule, source) }).ToArray(),
                Headings = table.Headings.Select(header => header with { Columns = header.Columns.Select(column => Column(source, column)).ToArray() }).ToArray(),
                Grid = table.Grid is { } grid ? grid with
                {
                    Header = grid.Header.Select(Row).ToArray(), Detail = Row(grid.Detail), Footer = grid.Footer.Select(Row).ToArray()
                } : null,
                DynamicColumns = table.DynamicColumns is { } dynamic ? dynamic with
                {
                    Column = Column(source, dynamic.Column), GrandTotalColumn = Column(source, dynamic.GrandTotalColumn),
                    Measures = dynamic.Measures.Select(measure => measure with { Column = Column(source, measure.Column) }).ToArray()
                } : null
            };
            ReportGridRow Row(ReportGridRow row) => row with { Cells = row.Cells.Select(Cell).ToArray() };
            // Each cell's value, formula, style, resource and rules go through the same mappings
            // as the object-level properties.
            ReportGridCell Cell(ReportGridCell cell)
            {
                var next = cell with
                {
                    Value = cell.Value is null ? null : ValueBinding(cell.Value),
                    Formula = Formula(cell.Formula, source), Style = cell.Style is null ? null : Text(cell.Style),
                    StyleId = StyleId(cell.StyleId), ResourceId = cell.ResourceId is null ? null : Required(resourceIds, cell.ResourceId, "resim"),
                    Rules = cell.Rules?.Select(rule => rule with
                    {
                        Condition = Formula(rule.Condition, source), ConditionId = ConditionId(rule.ConditionId), StyleId = StyleId(rule.StyleId)
                    }).ToArray()
                };
                return next;
            }
            return result;
        }
        // Conditions are bound here, before any page or object is rewritten, so ConditionId finds
        // every shared condition. An existing condition is reused when its name, query and
        // rewritten expression all match.
        foreach (var condition in refs.Conditions)
        {
            var conditionSource = DataId(condition.DataSourceId);
            var expression = Formula(condition.Expression, condition.DataSourceId);
            var matching = conditions.FirstOrDefault(item => item.Name == condition.Name && item.DataSourceId == conditionSource && item.Expression == expression);
            var id = matching?.Id ?? NewId("condition");
            if (matching is null) conditions.Add(condition with
            {
                Id = id, Name = Unique(condition.Name, conditions.Select(item => item.Name), 80), DataSourceId = conditionSource, Expression = expression
            });
            if (!conditionIds.TryAdd(condition.Id, id)) throw new InvalidDataException("Bileşen koşul kimliği tekrarlanıyor.");
        }
        // These are the subreport pages the old objects reached. They will be replaced, so another
        // component placed on any of them blocks the reapply.
        var priorPages = ReportComponentLibrary.ReachablePages(old, report.SubreportPages);
        if (report.Components.Any(item => item.Id != placementId && priorPages.Any(entry => entry.Bands.Any(inner => inner.Id == item.BandId))))
            throw new ComponentConflict("Bileşenin alt rapor sayfasında başka bir bileşen var. Önce o bileşeni kaldırın.");
        var packetPages = ReportComponentLibrary.ReachablePages(packet.Objects, refs.Pages);
        // Packet subreport pages take over the ids of the stored pages by position. Extra pages
        // get new ids, so subreport objects relink through Required(pageIds).
        pageIds = packetPages.Select((entry, index) => (entry.Id, Replacement: index < priorPages.Length ? priorPages[index].Id : NewId("subreport")))
            .ToDictionary(item => item.Id, item => item.Replacement, StringComparer.Ordinal);
        var boundPages = packetPages.Select((entry, index) => BoundPage(entry, priorPages.ElementAtOrDefault(index))).ToArray();
        // These are the band objects that do not belong to the stored placement.
        var replaced = band.Objects.Where(item => !priorIds.Contains(item.Id)).ToArray();
        // On reapply, the stacking order starts at the lowest old z-order. Otherwise it starts one
        // above the highest remaining object, or at 0 in an empty band. For example, remaining
        // z-orders of 0 and 3 give a top of 4.
        var top = old.Length > 0 ? old.Min(item => item.ZOrder) : (replaced.Select(item => item.ZOrder).DefaultIfEmpty(-1).Max() + 1);
        // Each object is bound with its own context from refs.Contexts at the same index. It keeps
        // its stored id when the type matches, is shifted by x and y, and is unlocked.
        var linked = RelinkContainers(packet.Objects, packet.Objects.Select((item, index) => ObjectFor(item, refs.Contexts[index]) with
        {
            Id = index < old.Length && old[index].GetType() == item.GetType() ? old[index].Id : NewId("object"),
            X = item.X + x, Y = item.Y + y, ZOrder = top + index, Locked = false
        }).ToArray());
        // A new placement goes on top. A reapply puts the objects back where the old ones first
        // stood in the band.
        var replacement = previous is null ? replaced.Concat(linked).ToArray() : ReplaceAtOriginalSlot(band.Objects, priorIds, linked);
        var targetPage = page with { Bands = page.Bands.Select(item => item.Id == bandId ? item with { Objects = replacement } : item).ToArray() };
        var placement = new ReportComponentPlacement(placementId, componentId, version.Number, version.Digest, bandId, linked.Select(item => item.Id).ToArray(), bound, part, parts);
        // The changed page is swapped into whichever list holds it. The stored subreport pages are
        // dropped and the newly bound ones are appended. The merged assets replace the report's
        // lists.
        var next = report with
        {
            Page = report.Page.Id == targetPage.Id ? targetPage : report.Page,
            AdditionalPages = report.AdditionalPages.Select(item => item.Id == page.Id ? targetPage : item).ToArray(),
            SubreportPages = report.SubreportPages.Where(item => priorPages.All(entry => entry.Id != item.Id)).Select(item => item.Id == page.Id ? targetPage : item)
                .Concat(boundPages).ToArray(), Resources = resources.ToArray(), Styles = styles.ToArray(), Fonts = fonts.ToArray(), ChartThemes = themes.ToArray(), Conditions = conditions.ToArray()
        };
        return (next, placement);
    }

    /// <summary>
    /// For example, originals [a,o1,b,o2,c] with stored ids {o1,o2} and replacement [n1,n2] give
    /// [a,n1,n2,b,c]. If no stored id is found, the index is -1, so the replacement goes first.
    /// </summary>
    private static ReportObject[] ReplaceAtOriginalSlot(ReportObject[] originals, string[] priorIds, ReportObject[] replacement)
    {
        var index = Array.FindIndex(originals, item => priorIds.Contains(item.Id));
        var result = new List<ReportObject>();
        result.AddRange(originals.Take(index));
        result.AddRange(replacement);
        result.AddRange(originals.Skip(index).Where(item => !priorIds.Contains(item.Id)));
        return result.ToArray();
    }
    /// <summary>
    /// The comparison ignores case. For example, if "Sales" is taken, the result is "Sales (2)",
    /// then "Sales (3)". Fonts get " 2" instead. The label is cut so that the label plus its marker
    /// fits within maximum.
    /// </summary>
    private static string Unique(string label, IEnumerable<string> existing, int maximum, bool font = false)
    {
        var values = existing.ToHashSet(StringComparer.OrdinalIgnoreCase); var result = label; var sequence = 2;
        while (values.Contains(result)) { var marker = font ? $" {sequence}" : $" ({sequence})"; result = label[..Math.Min(label.Length, maximum - marker.Length)] + marker; sequence++; }
        return result;
    }
    // Container links must follow the new siblings because containers may precede their child.
    private static ReportObject[] RelinkContainers(ReportObject[] original, ReportObject[] bound)
    {
        // Each container is found by its position in the original array. Its new id is then read
        // at that same position in the bound array.
        var owners = bound.Select((item, index) =>
        {
            var owner = original[index].ContainerId;
            return owner is null ? -1 : Array.FindIndex(original, value => value.Id == owner);
        }).ToArray();
        // A container that is not in the array is cleared. A child is raised above its container,
        // so a container with z-order 5 lifts a child with z-order 3 to 6.
        return bound.Select((item, index) => original[index].ContainerId is null ? item
            : owners[index] < 0 ? item with { ContainerId = null }
            : item with { ContainerId = bound[owners[index]].Id, ZOrder = Math.Max(item.ZOrder, bound[owners[index]].ZOrder + 1) }).ToArray();
    }
    /// <summary>
    /// Throws the error message with the missing key and a label for its kind, instead of a
    /// KeyNotFoundException.
    /// </summary>
    private static V Required<K, V>(Dictionary<K, V> values, K key, string label) where K : notnull
        => values.TryGetValue(key, out var value) ? value : throw new InvalidDataException($"Bileşende '{key}' {label} eşlenmedi.");
    /// <summary>
    /// The "N" format gives 32 hexadecimal digits with no hyphens after the prefix.
    /// </summary>
    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Matches a catalog function name followed by an opening parenthesis, ignoring case. A
    /// template uses it to tell an embedded function call from a field reference.
    /// </summary>
    private static readonly Regex TemplateFunction = new("^(?:" + string.Join('|', ReportExpressionCatalog.Functions) + @")\s*\(",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    // Rewrites bracketed references through the map. Quoted literals and, in templates, embedded function calls are copied around them.
    internal static string Rewrite(string text, bool template, Func<string, string> map)
    {
        // output and index are shared by the nested local functions, so each one continues where
        // the previous one stopped.
        var output = new StringBuilder(); var index = 0;
        // Copies formula text and rewrites every bracketed reference. In embedded mode it stops
        // before the first ']' found outside a reference or a literal, which closes the embedded
        // call.
        void Formula(bool embedded)
        {
            while (index < text.Length && (!embedded || text[index] != ']'))
            {
                if (text[index] == '[') Reference();
                else if (text[index] == '\'')
                {
                    output.Append(text[index++]);
                    while (index < text.Length)
                    {
                        char current = text[index++];
                        output.Append(current);
                        // Inside a quoted literal, two quotes in a row are an escaped quote and
                        // the literal goes on, so 'it''s [x]' is copied unchanged.
                        if (current == '\'')
                        {
                            if (index == text.Length || text[index] != '\'') break;
                            output.Append(text[index++]);
                        }
                    }
                }
                else output.Append(text[index++]);
            }
        }
        // Reads a reference name up to a single ']'. A doubled ']]' inside it stands for one ']',
        // so "[a]]b]" yields "a]b". The mapped name is escaped again when it is written.
        void Reference()
        {
            index++; var result = new StringBuilder();
            while (index < text.Length)
            {
                var current = text[index++];
                if (current == ']' && (index == text.Length || text[index] != ']'))
                {
                    output.Append('[').Append(map(result.ToString()).Replace("]", "]]", StringComparison.Ordinal)).Append(']');
                    return;
                }
                if (current == ']') index++;
                result.Append(current);
            }
            throw new InvalidDataException("Bileşen formülünde kapanmayan alan başvurusu var.");
        }
        // A template is mostly literal text. Doubled brackets are copied as literal brackets. A
        // '[' that starts a catalog function call is rewritten as an embedded formula, and any
        // other '[' starts a reference.
        if (!template) Formula(false);
        else while (index < text.Length)
        {
            var current = text[index];
            if ((current is '[' or ']') && index + 1 < text.Length && text[index + 1] == current)
            {
                output.Append(current, 2);
                index += 2;
            }
            else if (current != '[') output.Append(text[index++]);
            else if (TemplateFunction.IsMatch(text.AsSpan(index + 1).TrimStart()))
            {
                output.Append(text[index++]);
                Formula(true);
                if (index < text.Length && text[index] == ']') output.Append(text[index++]);
            }
            else Reference();
        }
        return output.ToString();
    }
}
