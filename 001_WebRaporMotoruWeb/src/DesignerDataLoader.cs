/*
 * Turns a report definition and a designer request into checked parameter values and loaded data
 * sets. Query references are resolved to published queries, either live from the dataset and
 * saved-query stores or from a fixed snapshot. They are then checked against the report's
 * parameters through CheckSourceBindings and DescribeInputs. ResolveParameters merges request
 * values, SiparisId, filter-profile values and conditional rules into one case-insensitive map.
 * ReadSnapshotAsync and ReadOptionsAsync build on that map: they pin the connection to the
 * snapshot's file revision, compile each query with the routed values, and either read rows mapped
 * onto report columns or read a lookup's options.
 */
using System.Globalization;
using System.Text.Json;

namespace WebRaporMotoru.Web;

// Compiles and executes every named query, then lets QueryCompiler bind typed
// @parameters to report inputs.
sealed class DesignerDataLoader(ConnectionStore connections, SavedQueryStore queries,
    SourceRuntime runtime, TimeProvider clock, SharedDatasetStore datasets)
{
    /// <summary>
    /// Validates the report, loads every referenced query live, compiles each against the source
    /// schema without input values, and runs DescribeInputs so that any binding conflict throws
    /// before the queries are returned.
    /// </summary>
    public async Task<Dictionary<string, PublishedQuery>> CaptureAsync(Guid connectionId, ReportDefinition report,
        CancellationToken cancellation)
    {
        Validate(report);
        var connection = await connections.ReadSourceAsync(connectionId, cancellation)
            ?? throw new InvalidDataException("Kayıtlı bağlantı bulunamadı.");
        var captured = await ResolveQueriesAsync(connectionId, report, null, connection.FileRevision, cancellation);
        // With no query references the schema is never fetched, so a report without data sources
        // needs only an existing connection.
        if (captured.Count == 0) return captured;
        var catalog = await runtime.SchemaAsync(connection, cancellation);
        foreach (var query in captured.Values)
            QueryCompiler.Compile(query.Design, null, catalog, provider: connection.Provider,
                postgresSchemas: connection.PostgreSqlSchemas);
        // The returned field list is ignored; the call is made for the exceptions it raises on
        // mismatched or missing parameters.
        DescribeInputs(report, captured);
        return captured;
    }

    /// <summary>
    /// Unlike CaptureAsync, this does no validation or compilation, and a missing connection passes
    /// a null file revision instead of throwing.
    /// </summary>
    internal async Task<Dictionary<string, PublishedQuery>> CaptureQuerySnapshotAsync(Guid connectionId,
        ReportDefinition report, CancellationToken cancellation)
    {
        var connection = await connections.ReadSourceAsync(connectionId, cancellation);
        return await ResolveQueriesAsync(connectionId, report, null, connection?.FileRevision, cancellation);
    }

    /// <summary>
    /// Yields one entry per key from QueryReferences. With a snapshot, entries come only from the
    /// snapshot by key. Without one, keys naming a shared-dataset source resolve through the
    /// dataset store and other keys through the saved-query store, stamped with the given file
    /// revision. A missing query throws, and a key yielded twice makes Add throw.
    /// </summary>
    private async Task<Dictionary<string, PublishedQuery>> ResolveQueriesAsync(Guid connectionId,
        ReportDefinition report, IReadOnlyDictionary<string, PublishedQuery>? snapshot, Guid? fileRevision,
        CancellationToken cancellation)
    {
        var result = new Dictionary<string, PublishedQuery>(StringComparer.Ordinal);
        // Indexed by source Id, so a reference key finds its shared binding only when it equals a
        // source Id exactly.
        var shared = report.DataSources.Where(source => source.SharedDataset is not null)
            .ToDictionary(source => source.Id, StringComparer.Ordinal);
        foreach (var (key, savedQueryId) in ReportParameterLookups.QueryReferences(report))
        {
            var query = snapshot is null
                ? shared.TryGetValue(key, out var source)
                    ? await datasets.ResolveAsync(connectionId, savedQueryId, source.SharedDataset!, fileRevision, cancellation)
                    : await queries.ReadAsync(connectionId, savedQueryId, cancellation) is { } saved
                        ? new PublishedQuery(saved.Design, saved.Columns, fileRevision, saved.Revision)
                        : null
                : snapshot.GetValueOrDefault(key);
            result.Add(key, query ?? throw new InvalidDataException($"'{key}' sorgusu seçili bağlantıda bulunamadı."));
        }
        return result;
    }

    // Fills the specific designed parameter's input kind when compatible sources
    // consistently require the same scalar in generated draft metadata.
    public async Task<ReportDefinition> ResolveParameterTypesAsync(Guid? connectionId, ReportDefinition report,
        CancellationToken cancellation)
    {
        Validate(report);
        var inferred = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no connection nothing is inferred, so every parameter without an InputType falls
        // back to DefaultInputType of its value type.
        if (connectionId is { } id)
            foreach (var source in report.DataSources)
            {
                IReadOnlyList<QueryInputDefinition>? inputs;
                if (source.SharedDataset is { } binding)
                {
                    // Shared datasets expose inputs through the resolved design; saved queries
                    // carry stored Inputs, and an unknown saved query yields null and is skipped.
                    var query = await datasets.ResolveAsync(id, source.SavedQueryId, binding, null, cancellation);
                    inputs = QueryCompiler.DescribeInputs(query.Design);
                }
                else inputs = (await queries.ReadAsync(id, source.SavedQueryId, cancellation))?.Inputs;
                foreach (var input in inputs ?? [])
                {
                    var name = ParameterName(source, input.Name);
                    var parameter = report.Parameters.SingleOrDefault(parameter =>
                        parameter.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    // Skips inputs routed to no parameter, to a parameter that already has an
                    // InputType, or to one whose value type differs; for example, a Number
                    // parameter fed by a "date" input is left alone.
                    if (parameter is null || parameter.InputType is not null ||
                        parameter.Type != InputValueType(input.Type)) continue;
                    // Two sources must agree: a Text parameter bound to a "text" input in one
                    // source and an "integer-list" input in another throws, since both map to Text
                    // yet differ as strings.
                    if (inferred.TryGetValue(name, out var existing) && existing != input.Type)
                        throw new InvalidDataException($"{name} için sorgu parametrelerinin türleri çelişiyor.");
                    inferred[name] = input.Type;
                }
            }
        // Explicit InputType wins, then the inferred one, then the default; DefaultInputType gives
        // null for Boolean or DateTime, so those stay untyped.
        return report with
        {
            Parameters = [.. report.Parameters.Select(parameter => parameter with
            {
                InputType = parameter.InputType ??
                    (inferred.TryGetValue(parameter.Name, out var type) ? type : DefaultInputType(parameter.Type))
            })]
        };
    }

    // Matching source/report parameters collapse into one field; contradictory shapes
    // fail rather than rendering a report with unclear input meaning.
    public static IReadOnlyList<ReportInputDefinition> DescribeInputs(ReportDefinition report,
        IReadOnlyDictionary<string, PublishedQuery> queries)
    {
        Validate(report);
        // Keyed by report parameter name, ignoring case, so inputs from different sources routed
        // to the same parameter meet here.
        var inputs = new Dictionary<string, QueryInputDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in report.DataSources)
        {
            // Every data source must have a resolved query under its own Id.
            if (!queries.TryGetValue(source.Id, out var query)) throw new InvalidDataException("Rapor sorgusu bulunamadı.");
            foreach (var (parameter, input) in CheckSourceBindings(report, source, query))
            {
                // A parameter fed by several sources must see the same input type and optionality
                // from each; the first source's entry is then replaced by each later matching one.
                if (inputs.TryGetValue(parameter.Name, out var existing) &&
                    (existing.Type != input.Type || existing.Optional != input.Optional))
                    throw new InvalidDataException($"{parameter.Name} için sorgu parametrelerinin türleri çelişiyor.");
                // The query's label is kept only when the input name equals the parameter name; a
                // rebound input is labelled with the parameter name instead.
                inputs[parameter.Name] = new QueryInputDefinition(parameter.Name, input.Type,
                    input.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase) ? input.Label : parameter.Name,
                    input.Optional);
            }
        }
        // For each controller, the distinct values its dependants wait for. Parameters shown when
        // Mode is "A" and when Mode is "B" give Mode the Choices A and B; grouping and the later
        // lookup by name are case-sensitive.
        var choices = report.Parameters.Where(parameter => parameter.Condition is not null)
            .Select(parameter => parameter.Condition!).GroupBy(rule => rule.Controller)
            .ToDictionary(group => group.Key, group => group.Select(rule => rule.EqualsValue).Distinct().ToArray());
        // Every report parameter becomes a field, including ones no query reads, which get
        // QueryInput false.
        var fields = report.Parameters.Select(parameter => DefineInput(parameter, inputs.GetValueOrDefault(parameter.Name)) with
        {
            Choices = choices.GetValueOrDefault(parameter.Name)
        }).ToArray();
        // An untyped parameter whose field came out as "integer-list" from a query may not carry a
        // filter-profile value until its list type is set explicitly.
        foreach (var parameter in report.Parameters.Where(parameter => parameter.InputType is null))
        {
            if (fields.Any(input => input.Name == parameter.Name && input.Type == "integer-list") &&
                report.FilterProfiles.Any(profile => profile.Values.ContainsKey(parameter.Name)))
                throw new InvalidDataException($"{parameter.Name} filtresinin tamsayı listesi türünü tanımlayın.");
        }
        // Lookup dependencies are rewritten to the matching field's own spelling; Single throws
        // when no field matches, and Validate already rules out two matches.
        var lookups = ReportParameterLookups.Describe(report, queries);
        return [.. fields.Select(field => !lookups.TryGetValue(field.Name, out var binding) ? field : field with
        {
            LookupDependencies = [.. binding.Inputs.Select(dependency => fields.Single(input =>
                input.Name.Equals(dependency.Name, StringComparison.OrdinalIgnoreCase)).Name)]
        })];
    }

    /// <summary>
    /// Column mapping is checked first, with shared fields resolved and the indexes discarded. Then
    /// every binding key must name a real query input. Each input, after routing, must reach
    /// exactly one report parameter whose type, explicit InputType and Required flag agree with it.
    /// </summary>
    internal static (ReportParameterDefinition Parameter, QueryInputDefinition Input)[] CheckSourceBindings(
        ReportDefinition report, ReportDataSource source, PublishedQuery query)
    {
        MapColumns(ResolveSharedFields(report.Title, source, query), query.Columns);
        var inputs = QueryCompiler.DescribeInputs(query.Design);
        if (source.ParameterBindings?.Keys
            .FirstOrDefault(name => !inputs.Any(input => input.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) is { } unknown)
            throw new InvalidDataException($"'{source.Id}' sorgusunda @{unknown} parametresi bulunamadı.");
        return [.. inputs.Select(input =>
        {
            var routed = ParameterName(source, input.Name);
            var parameter = report.Parameters.SingleOrDefault(parameter => parameter.Name.Equals(routed, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"@{input.Name} için bir rapor parametresi seçin.");
            // For example, a non-optional "integer" input needs a Number parameter with Required
            // true and an InputType that is null or "integer"; Required equal to Optional means
            // the flags disagree.
            if (parameter.Type != InputValueType(input.Type) || parameter.InputType is { } explicitType && explicitType != input.Type ||
                parameter.Required == input.Optional)
                throw new InvalidDataException($"{parameter.Name} ile @{input.Name} parametresinin türü veya zorunluluğu uyuşmuyor.");
            return (parameter, input);
        })];
    }

    /// <summary>
    /// Type comes from the query input, then the explicit InputType, then the default, then "text";
    /// the label prefers the parameter's own label. A required parameter with a DefaultValue is
    /// still reported as optional.
    /// </summary>
    internal static ReportInputDefinition DefineInput(ReportParameterDefinition parameter, QueryInputDefinition? input = null) =>
        new(parameter.Name, input?.Type ?? parameter.InputType ?? DefaultInputType(parameter.Type) ?? "text",
            parameter.Label ?? input?.Label ?? parameter.Name, !parameter.Required || parameter.DefaultValue is not null,
            parameter.DefaultValue, parameter.Minimum, parameter.Maximum, input is not null, Condition: parameter.Condition,
            Group: parameter.Group, Help: parameter.Help);

    public ResolvedFilterProfile[] DescribeFilterProfiles(ReportDefinition report)
    {
        // Profiles are resolved against the clock's local date, so the same profile can give
        // different values on different days.
        var today = DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
        return [.. report.FilterProfiles.Select(profile => new ResolvedFilterProfile(profile.Id, profile.Name,
            ReportFilters.Resolve(report, profile, today)))];
    }

    public Dictionary<string, JsonElement> ResolveParameters(ReportDefinition report, DesignerDocumentRequest request,
        DateOnly? profileDate = null, bool forOptions = false)
    {
        Validate(report);
        var values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Request keys must be declared parameters; two keys differing only in case collide in the
        // case-insensitive map and throw.
        foreach (var pair in request.Parameters ?? [])
            if (!report.Parameters.Any(parameter => parameter.Name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)) ||
                !values.TryAdd(pair.Key, pair.Value)) throw new InvalidDataException("Rapor parametresi tanımsız veya tekrarlanıyor.");
        if (request.SiparisId is { } siparisId)
        {
            if (siparisId <= 0) throw new QueryInputException("SiparisId için pozitif bir sipariş numarası girin.");
            // A SiparisId also sent among the parameters must be the same integer; a string "42"
            // beside a field value of 42 throws because its kind is String.
            if (values.TryGetValue("SiparisId", out var existing) &&
                (existing.ValueKind != JsonValueKind.Number || !existing.TryGetInt32(out var current) || current != siparisId))
                throw new InvalidDataException("SiparisId değerleri birbiriyle çelişiyor.");
            if (!report.Parameters.Any(parameter => parameter.Name.Equals("SiparisId", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("SiparisId raporda tanımlı değil.");
            // The field value overwrites any parameter entry, stored as a JSON number.
            values["SiparisId"] = JsonSerializer.SerializeToElement(siparisId);
        }
        // Named profiles fill only omitted keys, so a manual value entered before choosing
        // one survives the selection rather than being silently overwritten.
        var profileId = request.FilterProfileId ?? report.DefaultFilterProfileId;
        // A profile chosen in the request takes precedence over the report's default profile; an
        // empty id applies none.
        if (!string.IsNullOrEmpty(profileId))
        {
            var profile = report.FilterProfiles.SingleOrDefault(profile => profile.Id == profileId) ??
                throw new InvalidDataException("Seçilen filtre profili bulunamadı.");
            // Callers may pin the profile date; otherwise today's local date is used.
            foreach (var (name, value) in ReportFilters.Resolve(report, profile, profileDate ?? DateOnly.FromDateTime(clock.GetLocalNow().DateTime)))
                values.TryAdd(name, value);
        }
        // A controller that no longer resolves to a choice invalidates dependents; required
        // ones fail closed rather than deriving a query from a stale selection.
        foreach (var group in report.Parameters.Where(parameter => parameter.Condition is not null)
            .Select(parameter => parameter.Condition!).GroupBy(rule => rule.Controller))
        {
            // A controller that is set and not null must be a string equal to one of its
            // dependants' values; with rules for "A" and "B", a value "C" throws. A missing or
            // null controller passes here.
            if (values.TryGetValue(group.Key, out var selection) && selection.ValueKind != JsonValueKind.Null &&
                (selection.ValueKind != JsonValueKind.String || !group.Any(rule => rule.EqualsValue == selection.GetString())))
                throw new QueryInputException($"{group.Key} için geçerli bir seçenek seçin.");
        }
        foreach (var parameter in report.Parameters)
        {
            var rule = parameter.Condition;
            if (rule is null) continue;
            var controlledSelection = values.GetValueOrDefault(rule.Controller);
            // A missing controller reads as a default element of kind Undefined, so its dependants
            // are removed as well.
            if (controlledSelection.ValueKind != JsonValueKind.String || controlledSelection.GetString() != rule.EqualsValue)
                values.Remove(parameter.Name);
            else if (rule.Required && !forOptions)
                if (!values.TryGetValue(parameter.Name, out var requiredValue) ||
                    string.IsNullOrWhiteSpace(Parameter(requiredValue, parameter)) ||
                    requiredValue.ValueKind == JsonValueKind.Array && requiredValue.GetArrayLength() == 0)
                    throw new QueryInputException($"{parameter.Label ?? parameter.Name} için bir değer girin.");
        }
        // Undefined and Null fall back to DefaultValue. Numbers are taken as raw JSON text, and
        // strings only for decimal parameters. When no text results, the entry is left as it was.
        foreach (var parameter in report.Parameters.Where(ReportParameterNumbers.UsesRules))
        {
            var raw = values.GetValueOrDefault(parameter.Name);
            var decimalParameter = parameter.InputType == "decimal";
            string? text = raw.ValueKind switch
            {
                JsonValueKind.Undefined => parameter.DefaultValue,
                JsonValueKind.Number => raw.GetRawText(),
                JsonValueKind.String when decimalParameter => raw.GetString(),
                JsonValueKind.Null => parameter.DefaultValue,
                _ => throw new InvalidDataException($"{parameter.Label ?? parameter.Name} için geçerli bir sayı girin.")
            };
            if (text is null) continue;
            var normalized = ReportParameterNumbers.Normalize(parameter, text);
            // Decimal values are stored back as normalized strings and other values as JSON
            // integers.
            values[parameter.Name] = decimalParameter
                ? JsonSerializer.SerializeToElement(normalized)
                : JsonSerializer.SerializeToElement(int.Parse(normalized, CultureInfo.InvariantCulture));
        }
        // Checked after profiles and normalization, since either may have supplied SiparisId.
        if (values.TryGetValue("SiparisId", out var siparis) && siparis.ValueKind != JsonValueKind.Null &&
            (siparis.ValueKind != JsonValueKind.Number || !siparis.TryGetInt32(out var order) || order <= 0))
            throw new QueryInputException("SiparisId için pozitif bir sipariş numarası girin.");
        // CariId must be a positive integer and CariIds an array of positive integers; an array
        // containing 0 fails, while an empty array passes.
        if (values.TryGetValue("CariId", out var cari) && cari.ValueKind != JsonValueKind.Null &&
            (cari.ValueKind != JsonValueKind.Number || !cari.TryGetInt32(out var customer) || customer <= 0) ||
            values.TryGetValue("CariIds", out var cariGroup) && cariGroup.ValueKind != JsonValueKind.Null &&
                (cariGroup.ValueKind != JsonValueKind.Array || cariGroup.EnumerateArray().Any(item =>
                    item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var id) || id <= 0)))
            throw new QueryInputException("Pozitif cari numaraları seçin.");
        // Ordinal comparison orders yyyy-MM-dd strings chronologically; the check runs only when
        // both values are strings.
        if (values.TryGetValue("Baslangic", out var from) && from.ValueKind == JsonValueKind.String &&
            values.TryGetValue("Bitis", out var to) && to.ValueKind == JsonValueKind.String &&
            string.CompareOrdinal(from.GetString(), to.GetString()) > 0)
            throw new QueryInputException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        return values;
    }

    /// <summary>
    /// Reads the data and binds it to the request's own document.
    /// </summary>
    public async Task<ReportDataContext> ReadAsync(DesignerDocumentRequest request, CancellationToken cancellation,
        IReadOnlyDictionary<string, PublishedQuery>? snapshot = null)
    {
        var sample = await ReadSnapshotAsync(request, cancellation, snapshot);
        return sample.For(request.Document);
    }

    /// <summary>
    /// The comparison document, when given, only widens the set of image columns and resource ids.
    /// Rows, parameters and queries all come from the request document.
    /// </summary>
    internal async Task<Sample> ReadSnapshotAsync(DesignerDocumentRequest request, CancellationToken cancellation,
        IReadOnlyDictionary<string, PublishedQuery>? snapshot = null, ReportDefinition? comparison = null)
    {
        var report = request.Document;
        var values = ResolveParameters(report, request);
        var parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Each parameter's value as text, or null when absent; Parameter throws when a value's
        // kind does not suit the parameter's type.
        foreach (var parameter in report.Parameters)
            parameters.Add(parameter.Name, values.TryGetValue(parameter.Name, out var supplied) ? Parameter(supplied, parameter) : null);
        foreach (var parameter in report.Parameters.Where(parameter => parameter.Required))
            if (parameters[parameter.Name] is null) throw new InvalidDataException($"{parameter.Name} için bir değer girin.");
        // A report with no query references returns no data sets, and needs no connection.
        if (!ReportParameterLookups.QueryReferences(report).Any())
            return new Sample(null!, parameters);
        if (request.ConnectionId is not { } connectionId)
            throw new InvalidDataException("Rapor için kayıtlı bir bağlantı seçin.");
        // Pinned to the snapshot's file revision when a snapshot is given.
        var connection = await ReadConnectionAsync(connectionId, snapshot, cancellation);
        var pending = new List<(ReportDataSource Source, PreparedQuery Query)>();
        var documents = comparison is null ? [report] : new[] { report, comparison };
        // Maps each data source id to the image columns used by data bands on every page,
        // additional page and subreport page of both documents.
        var imageFields = documents
            .SelectMany(document => document.AdditionalPages.Prepend(document.Page)
                .Concat(document.SubreportPages))
            .SelectMany(page => page.Bands)
            .Where(band => band.Kind == ReportBandKind.Data)
            .SelectMany(band => band.Objects.OfType<ReportImageObject>().Where(image => image.ImageColumn is not null)
                .Select(image => (Source: band.DataSourceId, Column: image.ImageColumn!)))
            .ToLookup(field => field.Source, field => field.Column, StringComparer.Ordinal);
        var databaseImages = new ReportDatabaseImages(documents.SelectMany(document =>
            ReportTemplateInheritance.Resolve(document).Resources.Select(resource => resource.Id)));
        var schema = await runtime.SchemaAsync(connection, cancellation);
        var resolved = await ResolveQueriesAsync(connectionId, report, snapshot, connection.FileRevision, cancellation);
        // Called only for its binding checks, before any query runs.
        DescribeInputs(report, resolved);
        // Each lookup selection must be among the options its lookup query returns for the current
        // values; an empty selection is not checked.
        foreach (var lookup in ReportParameterLookups.Describe(report, resolved).Values)
        {
            var selected = ReportParameterLookups.Selected(lookup.Parameter, values.GetValueOrDefault(lookup.Parameter.Name));
            if (selected.Length == 0) continue;
            var allowed = (await ReportParameterLookups.ReadSelectedAsync(lookup, values, selected, connection,
                schema, runtime, cancellation)).Select(option => option.Value).ToHashSet();
            if (selected.Any(value => !allowed.Contains(value)))
                throw new QueryInputException($"{lookup.Parameter.Label ?? lookup.Parameter.Name} seçimi geçersiz. Geçerli filtrelerle listeden yeniden seçin.");
        }
        foreach (var source in report.DataSources)
        {
            var query = resolved[source.Id];
            var sqlInputs = QueryCompiler.DescribeInputs(query.Design);
            var sqlValues = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            // Values are looked up under the routed report parameter name but handed to the
            // compiler under the query's own input name.
            foreach (var input in sqlInputs)
                if (values.TryGetValue(ParameterName(source, input.Name), out var value)) sqlValues.Add(input.Name, value);
            var prepared = QueryCompiler.Compile(query.Design, new QueryInputValues(default, sqlValues), schema,
                provider: connection.Provider, postgresSchemas: connection.PostgreSqlSchemas);
            // Compiled values are written back as text under the routed name, so the report shows
            // what the query actually received. Positional parameters are matched by input order
            // and named ones by "@name". DBNull becomes null, dates use yyyy-MM-dd, and integer
            // lists are left as supplied.
            for (var index = 0; index < sqlInputs.Count; index++)
            {
                var input = sqlInputs[index];
                if (input.Type == "integer-list") continue;
                var value = prepared.Positional
                    ? prepared.Parameters[index].Value
                    : prepared.Parameters.Single(parameter => parameter.Name.Equals($"@{input.Name}", StringComparison.OrdinalIgnoreCase)).Value;
                parameters[ParameterName(source, input.Name)] = value is DBNull
                    ? null
                    : value is DateOnly date
                        ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Shared fields are resolved again so image columns and the later MapColumns use each
            // field's published query column.
            var imageSource = ResolveSharedFields(report.Title, source, query);
            if (imageFields.Contains(imageSource.Id))
            {
                var imageFieldSet = imageFields[imageSource.Id].ToHashSet(StringComparer.Ordinal);
                var imageColumns = imageSource.Columns.Where(column => imageFieldSet.Contains(column.Name))
                    .Select(column => column.QueryColumn ?? column.Name).ToHashSet(StringComparer.Ordinal);
                prepared = prepared with { Images = new QueryImageSelection(imageColumns, databaseImages) };
            }
            pending.Add((imageSource, prepared));
        }
        var sources = new Dictionary<string, ReportDataSet>(StringComparer.Ordinal);
        // All queries are compiled before any is read, so a bad value in a later source fails
        // before the database is queried.
        foreach (var (source, prepared) in pending)
        {
            var result = await runtime.ReadAsync(connection, prepared, cancellation, forReport: true);
            // A truncated result fails the run instead of rendering partial data.
            if (result.Truncated)
                throw new InvalidDataException("Rapor sorgusu kayıt sınırını aştı. Filtreyi daraltın; eksik veriyle PDF üretilmedi.");
            var indexes = MapColumns(source, result.Columns);
            if (result.Rows.Any(row => row.Length != result.Columns.Count))
                throw new InvalidDataException("Sorgu satırının alan sayısı şemayla uyuşmuyor.");
            var columns = source.Columns.Where(column => column.Expression is null).ToArray();
            // Rows are projected into report column order; a query column used by two fields is
            // copied into both positions.
            var rows = result.Rows.Select(row => indexes.Select(index => row[index]).ToArray()).ToArray();
            // Keyed by the row array itself, which works because the same rows[rowIndex] instance
            // is used for every lookup.
            Dictionary<string[], Dictionary<string, string>>? images = null;
            if (result.ImageCells is { Count: > 0 })
            {
                images = new Dictionary<string[], Dictionary<string, string>>();
                // Maps a query column index to every field position that reads it, so one image
                // cell can mark several fields.
                var selected = indexes.Select((column, index) => (Column: column, Index: index)).ToLookup(item => item.Column, item => item.Index);
                foreach (var ((rowIndex, column), marker) in result.ImageCells)
                {
                    if (!images.TryGetValue(rows[rowIndex], out var markers)) images.Add(rows[rowIndex], markers = new());
                    foreach (var field in selected[column]) markers.Add(columns[field].Name, marker);
                }
            }
            sources.Add(source.Id, new ReportDataSet(columns, rows) { Images = images });
        }
        return new Sample(sources, parameters, databaseImages.Assets);
    }

    /// <summary>
    /// Uses forOptions, so required dependants need not be filled yet. A parameter whose condition
    /// is unmet gets an empty option list without touching the connection; note the name match here
    /// is case-sensitive.
    /// </summary>
    public async Task<ReportParameterOptions> ReadOptionsAsync(string? name, DesignerDocumentRequest request,
        ReportOptionWindow? window, CancellationToken cancellation,
        IReadOnlyDictionary<string, PublishedQuery>? snapshot = null)
    {
        var report = request.Document ?? throw new InvalidDataException("Bir rapor tasarımı gönderin.");
        var values = ResolveParameters(report, request, forOptions: true);
        if (report.Parameters.FirstOrDefault(parameter => parameter.Name == name)?.Condition is { } controlled &&
            (!values.TryGetValue(controlled.Controller, out var controller) || controller.ValueKind != JsonValueKind.String || controller.GetString() != controlled.EqualsValue))
            return new ReportParameterOptions([], true, false, null);
        if (request.ConnectionId is not { } connectionId)
            throw new InvalidDataException("Rapor için kayıtlı bir bağlantı seçin.");
        var connection = await ReadConnectionAsync(connectionId, snapshot, cancellation);
        var resolved = await ResolveQueriesAsync(connectionId, report, snapshot, connection.FileRevision, cancellation);
        // Only a parameter with a lookup binding has options; the schema is fetched after that is
        // known.
        if (name is null || !ReportParameterLookups.Describe(report, resolved).TryGetValue(name, out var lookup))
            throw new InvalidDataException("Parametrenin seçenek sorgusu bulunamadı.");
        var schema = await runtime.SchemaAsync(connection, cancellation);
        return await ReportParameterLookups.ReadAsync(lookup, values, window, connection, schema, runtime, cancellation);
    }

    /// <summary>
    /// The revision comes from the first snapshot entry, and the connection and every entry must
    /// share it. With no snapshot the current connection is read; with an empty one only a
    /// connection whose FileRevision is null passes.
    /// </summary>
    private async Task<SourceConnection> ReadConnectionAsync(Guid connectionId,
        IReadOnlyDictionary<string, PublishedQuery>? snapshot, CancellationToken cancellation)
    {
        var revision = snapshot?.Values.FirstOrDefault()?.FileRevision;
        var connection = await connections.ReadSourceAsync(connectionId, cancellation, revision) ??
            throw new InvalidDataException("Kayıtlı bağlantı bulunamadı.");
        if (snapshot is not null && (connection.FileRevision != revision ||
            snapshot.Values.Any(query => query.FileRevision != revision)))
            throw new InvalidDataException("Yayının sabit dosya sürümü bulunamadı.");
        return connection;
    }

    /// <summary>
    /// Besides ReportXml checks, parameter names must be unique ignoring case, so "Code" and "code"
    /// together throw.
    /// </summary>
    private static void Validate(ReportDefinition report)
    {
        ReportXml.Validate(report);
        if (report.Parameters.Select(parameter => parameter.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != report.Parameters.Length)
            throw new InvalidDataException("Rapor parametreleri büyük/küçük harf farkıyla tekrarlanamaz.");
    }

    /// <summary>
    /// Bindings map a query input name, matched ignoring case, to a report parameter name; an
    /// unbound input keeps its own name, since the default pair's Value is null.
    /// </summary>
    private static string ParameterName(ReportDataSource source, string name) =>
        source.ParameterBindings?.FirstOrDefault(binding => binding.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value ?? name;

    /// <summary>
    /// Only "integer" and "date" map to non-text types; every other input type, including "decimal"
    /// and "integer-list", maps to Text.
    /// </summary>
    private static ReportValueType InputValueType(string type) =>
        type switch { "integer" => ReportValueType.Number, "date" => ReportValueType.Date, _ => ReportValueType.Text };

    /// <summary>
    /// Returns null for Boolean, DateTime or any other type, which leaves InputType unset.
    /// </summary>
    private static string? DefaultInputType(ReportValueType type) => type switch
    {
        ReportValueType.Number => "integer",
        ReportValueType.Date => "date",
        ReportValueType.Text => "text",
        _ => null
    };

    // Shared columns resolve to their published query column, keep designed order and
    // adopt the shared format flag; unmentioned dataset fields do not appear.
    internal static ReportDataSource ResolveSharedFields(string title, ReportDataSource source, PublishedQuery query)
    {
        var binding = source.SharedDataset;
        if (binding is null) return source;
        var snapshot = query.Dataset;
        // The query's dataset snapshot must carry the same dataset id and version the report was
        // bound to.
        if (snapshot is null || snapshot.Id != binding.Id || snapshot.Version != binding.Version)
            throw new InvalidDataException($"'{title}' raporunun paylaşılan veri seti sürümü bulunamadı.");
        var mapped = snapshot.Fields.ToDictionary(item => item.Field.Key, StringComparer.Ordinal);
        return source with
        {
            Columns = [.. source.Columns.Select(column =>
            {
                // Columns not named in the binding pass through unchanged.
                if (!binding.Fields.TryGetValue(column.Name, out var fieldKey)) return column;
                // The mapped dictionary field must exist and have the column's type exactly.
                if (!mapped.TryGetValue(fieldKey, out var shared) || shared.Field.Type != column.Type)
                    throw new InvalidDataException($"'{title}' raporunun '{column.Name}' alanı için '{fieldKey}' sözlük alanı eksik veya türü farklı.");
                return column with { QueryColumn = shared.Column, DefaultFormat = shared.Field.Format };
            })]
        };
    }

    /// <summary>
    /// Returns, for each non-expression column in order, its index in the query result. With result
    /// columns [A, B] and report columns B, an expression and A, the result is [1, 0]. Duplicate
    /// result names throw.
    /// </summary>
    internal static int[] MapColumns(ReportDataSource source, IReadOnlyList<QueryResultColumn> columns)
    {
        var lookup = new Dictionary<string, (int Index, ReportValueType Type)>(StringComparer.Ordinal);
        for (var index = 0; index < columns.Count; index++)
            if (!lookup.TryAdd(columns[index].Name, (index, ColumnType(columns[index].Type))))
                throw new InvalidDataException($"'{source.Id}' sorgusunda '{columns[index].Name}' kolonu tekrarlanıyor.");
        return [.. source.Columns.Where(column => column.Expression is null).Select(column =>
        {
            var name = column.QueryColumn ?? column.Name;
            if (!lookup.TryGetValue(name, out var actual))
                throw new InvalidDataException($"'{column.Name}' alanı için '{name}' sorgu kolonu bulunamadı. Alan eşleştirmesini düzeltin.");
            // A typed field over a differently typed query column would otherwise render
            // empty while exit status stays clean, so the mismatch fails the run.
            if (column.Type != actual.Type)
                throw new InvalidDataException($"'{column.Name}' alanının türü {TypeName(column.Type)}; '{name}' sorgu kolonunun türü {TypeName(actual.Type)}. Alan türleri değişmiş; eşleştirmeyi düzeltin.");
            return actual.Index;
        })];
    }

    private static string TypeName(ReportValueType type) => type switch
    {
        ReportValueType.Number => "Sayı",
        ReportValueType.Date => "Tarih",
        ReportValueType.DateTime => "Tarih/saat",
        ReportValueType.Boolean => "Mantıksal",
        _ => "Metin"
    };

    /// <summary>
    /// Drops any length suffix and case before matching, so "DECIMAL(18,2)" becomes "decimal" and
    /// maps to Number, while "varchar(50)" falls through to Text.
    /// </summary>
    internal static ReportValueType ColumnType(string sqlType) =>
        sqlType.Split('(', 2)[0].Trim().ToLowerInvariant() switch
        {
            "tinyint" or "integer" or "decimal" or "numeric" or "smallint" or "int" or "bigint" or "money" or
            "float" or "smallmoney" or "real" or "double precision" => ReportValueType.Number,
            "date" => ReportValueType.Date,
            "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" or
            "timestamp without time zone" or "timestamp with time zone" => ReportValueType.DateTime,
            "boolean" or "bit" => ReportValueType.Boolean,
            _ => ReportValueType.Text
        };

    /// <summary>
    /// Converts a JSON value to the text form a parameter of its type accepts. Arrays are kept as
    /// raw JSON, and only for Text parameters. Strings reach Number parameters only when they are
    /// decimal. Any other kind, including Undefined, throws.
    /// </summary>
    internal static string? Parameter(JsonElement value, ReportParameterDefinition parameter) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.Array when parameter.Type == ReportValueType.Text => value.GetRawText(),
        JsonValueKind.Number when parameter.Type == ReportValueType.Number => value.GetRawText(),
        JsonValueKind.String when parameter.Type == ReportValueType.Number && parameter.InputType == "decimal" => value.GetString(),
        JsonValueKind.String when parameter.Type is ReportValueType.Text or ReportValueType.Date or ReportValueType.DateTime => value.GetString(),
        JsonValueKind.True or JsonValueKind.False when parameter.Type == ReportValueType.Boolean => value.GetRawText(),
        _ => throw new InvalidDataException("Rapor parametresinin türü geçersiz.")
    };

    /// <summary>
    /// Sources is null when the report references no queries; For binds these data to whichever
    /// report definition is passed.
    /// </summary>
    internal sealed record Sample(IReadOnlyDictionary<string, ReportDataSet> Sources,
        IReadOnlyDictionary<string, string?> Parameters, ReportResource[]? Images = null)
    {
        public ReportDataContext For(ReportDefinition report) =>
            new(report, Sources, Parameters, Images);
    }
}

/// <summary>
/// One field of a report's parameter form. QueryInput tells that a saved query's input carries it;
/// Choices lists the values other fields are conditioned on, LookupDependencies the fields its
/// option list reads.
/// </summary>
internal sealed record ReportInputDefinition(
    string Name,
    string Type,
    string Label,
    bool Optional,
    string? DefaultValue,
    string? Minimum,
    string? Maximum,
    bool QueryInput,
    ReportParameterCondition? Condition = null,
    string? Group = null,
    string? Help = null)
{
    /// <summary>
    /// Both stay null unless DescribeInputs fills them, and Choices is null for a field that
    /// controls no condition.
    /// </summary>
    public string[]? Choices { get; init; }
    public string[]? LookupDependencies { get; init; }
}
