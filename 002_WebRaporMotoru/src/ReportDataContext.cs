/*
 * Prepares and serves the data behind a report. The constructor validates the definition, the
 * parameters, the supplied data sets and any database images. It then computes calculated columns,
 * filters, sorts and limits each source, and regroups detail sources under their master rows
 * wherever relations exist. Rendering callers then ask for formatted text, aggregates, group runs,
 * chart series, progress, sparkline and grid cell values, and condition results, all read from
 * those final row arrays under the report culture. Compiled expressions, aggregates, variable
 * values, group ranges, running totals and event results are memoized in the dictionaries below,
 * so their keys assume the sources do not change after construction. Preview and trace methods
 * follow the same paths for a designer, picking a sample row or group and recording formula steps.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace WebRaporMotoru;

/// <summary>Hafif raporun veri diline yerel hesaplanmış alanlar ve özetler ekler.</summary>
public sealed class ReportDataContext
{
    /// <summary>
    /// Holds the definition after template inheritance has been resolved in the constructor, not
    /// the instance the caller passed in. Every later lookup of groups, sorts, parameters and
    /// events reads this resolved copy.
    /// </summary>
    private readonly ReportDefinition _report;
    /// <summary>
    /// Final rows per source id, after calculation, filtering, sorting, limits and relation
    /// regrouping. Every row index handed to or returned by this class refers to these arrays.
    /// </summary>
    private readonly Dictionary<string, ReportDataSet> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys ignore case, so "Tarih" and "tarih" are the same parameter. After BindParameters it
    /// holds the normalized value of every parameter that has a supplied or default value.
    /// </summary>
    private readonly Dictionary<string, string> _parameters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The mask array is part of the key, and tuple equality compares arrays by reference. A cached
    /// result is therefore reused only when the very same bool[] instance is passed again, for
    /// example the arrays held in one visibility dictionary. An equal but separately built mask
    /// computes a new entry.
    /// </summary>
    private readonly Dictionary<(string Source, string Column, ReportAggregateFunction Function, decimal? Percentile, int Start,
        int Count, bool[] Visibility), ReportAggregate> _aggregates = [];
    /// <summary>
    /// Compiled condition delegates keyed by source id and condition text. A null source id covers
    /// page-level conditions, which are compiled without columns.
    /// </summary>
    private readonly Dictionary<(string Source, string Condition), Func<ReportExpressions.Evaluation, bool>> _conditions = [];
    /// <summary>
    /// Compiled text templates, keyed by the binding object that carries the template text and its
    /// source.
    /// </summary>
    private readonly Dictionary<ReportValueBinding, Func<ReportExpressions.Evaluation, string>> _textExpressions = [];
    /// <summary>
    /// Filled on the first Resolve that needs visible-only totals, then reused for every later
    /// call.
    /// </summary>
    private IReadOnlyDictionary<string, bool[]>? _defaultSummaryVisibility;
    /// <summary>Detay satırından ana satır aralığına çözülen bağlantılı tablo dizini.</summary>
    private readonly Dictionary<string, (string Master, int Start, int Count)[]> _related = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared conditions by id. ToDictionary throws on a repeated id, so ids are unique once
    /// construction succeeds.
    /// </summary>
    private readonly Dictionary<string, ReportConditionDefinition> _sharedConditions;
    private readonly ReportVariables _variables;
    private readonly ReportLookupCatalog _lookupCatalog;
    private readonly ReportLookupSet _lookups;
    /// <summary>
    /// Images supplied with the data. Their ids were checked against the report's own resources, so
    /// the list from Resources never holds a repeated id.
    /// </summary>
    private readonly ReportResource[] _databaseImages;
    /// <summary>
    /// Only database image ids listed here may replace a static image in ResolveImage. A row naming
    /// any other id falls back to the designed resource.
    /// </summary>
    private readonly HashSet<string> _databaseImageIds;
    /// <summary>
    /// Variable results keyed by variable name and the row range they were computed over. Calls
    /// that trace bypass this cache, so a trace always re-runs the formula.
    /// </summary>
    private readonly Dictionary<(string Source, int Start, int Count), object?> _variableValues = [];
    /// <summary>
    /// Keyed by group id alone. The array maps every row of the group's source to the start and
    /// count of the group run containing that row.
    /// </summary>
    private readonly Dictionary<string, (int Start, int Count)[]> _groupRanges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ReportRunningField> _runningFields;
    /// <summary>
    /// Running totals keyed by field id and mask instance. RunningVisibility hands back one cached
    /// array per band, so repeated calls for the same band hit this cache.
    /// </summary>
    private readonly Dictionary<(string Field, bool[]? Visibility), string[]> _runningValues = [];
    /// <summary>
    /// One visibility array per band that has a visibility condition. Reusing the same instance is
    /// what lets the running total cache above match.
    /// </summary>
    private readonly Dictionary<ReportBand, bool[]> _runningBandVisibility = [];
    private readonly ReportVisualEvents.Rule[] _events;
    /// <summary>
    /// Applies tells whether the rule's condition held for the range; Value is computed only when
    /// it did.
    /// </summary>
    private sealed record EventResult(bool Applies, object? Value);
    /// <summary>
    /// Event outcomes keyed by the rule instance and the row range it was evaluated for. A
    /// preparation trigger uses the range (0, 0).
    /// </summary>
    private readonly Dictionary<(ReportVisualEvents.Rule Rule, int Start, int Count), EventResult> _eventResults = [];
    /// <summary>
    /// Compiled grid cell formulas. Scope is Report when there is no row (header or footer cells)
    /// and Row for detail cells, so one formula may be compiled twice.
    /// </summary>
    private readonly Dictionary<(string Source, string Formula, ReportVariableScope Scope),
        (ReportValueType Type, Func<ReportExpressions.Evaluation, object?> Evaluator)> _gridFormulas = [];
    /// <summary>
    /// The cell's value type is part of the key because the compiled condition types the "Hücre"
    /// variable with it. The same condition text over a number cell and a text cell compiles
    /// separately.
    /// </summary>
    private readonly Dictionary<(string Source, string Condition, ReportValueType ValueType),
        Func<ReportExpressions.Evaluation, bool>> _gridConditions = [];

    /// <summary>
    /// Sums the final row counts. A relation detail keeps only rows whose key matched a master row,
    /// so its count can be lower than the rows supplied.
    /// </summary>
    public int RowCount => _sources.Values.Sum(source => source.Rows.Count);
    public bool ExternalLinks { get; set; } = true;
    internal ReportCulture Culture { get; }
    internal ReportFontSet Fonts { get; }
    /// <summary>
    /// Database images come after the report's own resources. Their ids are unique across both
    /// lists.
    /// </summary>
    internal ReportResource[] Resources(ReportDefinition report) => [.. report.Resources, .. _databaseImages];
    /// <summary>
    /// Rules are tried in declaration order and the first whose condition holds for this row wins.
    /// Later rules are not evaluated once one matches.
    /// </summary>
    internal ReportConditionalFormat? MatchingRule(ReportObject item, string sourceId, int row)
        => item.ConditionalRules.FirstOrDefault(rule => Matches(sourceId, row, rule));
    /// <summary>
    /// The static ResourceId is returned when the image has no image column or no row context. It
    /// is also returned when the row has no image entry or names an id that was not supplied as a
    /// database image.
    /// </summary>
    internal string? ResolveImage(ReportImageObject image, string? sourceId, int? row)
    {
        if (image.ImageColumn is { } column && sourceId is not null && row is { } index)
        {
            var source = Source(sourceId);
            // Image maps are keyed by row array instance, so this lookup succeeds only because
            // Calculate and Sort re-key the maps to the row arrays they produce.
            var id = source.Images?.GetValueOrDefault(source.Rows[index])?.GetValueOrDefault(column);
            if (id is not null && _databaseImageIds.Contains(id))
                return id;
        }
        return image.ResourceId;
    }
    /// <summary>
    /// The order of steps matters. Parameters are bound before data is read because calculations
    /// and filters take parameter values. Sources must be final before relations are bound.
    /// Lookups, variables and events are built last because they read the final column lists
    /// through Columns.
    /// </summary>
    public ReportDataContext(ReportDefinition report, IReadOnlyDictionary<string, ReportDataSet>? sources = null,
        IReadOnlyDictionary<string, string>? parameters = null, IReadOnlyList<ReportResource>? databaseImages = null)
    {
        // Validation runs on the definition as supplied; inheritance is resolved only after it
        // passes.
        ReportXml.Validate(report);
        report = ReportTemplateInheritance.Resolve(report);
        _report = report;
        Culture = ReportCulture.Get(report.Culture);
        // Parsing and comparisons during construction, such as sorting text columns, use the
        // report's culture. The scope is released when the constructor returns.
        using var reportCulture = ReportCulture.Use(Culture);
        var assets = databaseImages?.ToArray();
        _databaseImages = assets ?? [];
        // The set starts with the report's own resource ids, so a database image that reuses one
        // of them fails the duplicate check below.
        var ids = report.Resources.Select(asset => asset.Id).ToHashSet(StringComparer.Ordinal);
        _databaseImageIds = new(StringComparer.Ordinal);
        // The whole batch may hold at most 256 images and at most 16,777,216 bytes (16 MiB) in
        // total. These limits are checked before any single image is examined.
        if (_databaseImages.Sum(asset => asset.Data.LongLength) > 16_777_216 || _databaseImages.Length > 256)
            throw new InvalidDataException("Raporun veritabanı resimleri boyut sınırını aşıyor.");
        foreach (var asset in _databaseImages)
        {
            // Each image is capped at 2,097,152 bytes (2 MiB). HashSet.Add returns false for an id
            // already taken by a resource or an earlier image, and that rejects the image.
            if (asset.Data.Length > 2_097_152 || !ids.Add(asset.Id))
                throw new InvalidDataException("Veritabanı resmi tekrarlanıyor veya boyut sınırını aşıyor.");
            ReportDefinitionValidation.ValidateImage(asset);
            _databaseImageIds.Add(asset.Id);
        }
        Fonts = new(report.Fonts);
        // Both dictionaries are built with ToDictionary, which throws on a repeated id.
        _sharedConditions = report.Conditions.ToDictionary(condition => condition.Id, StringComparer.Ordinal);
        _runningFields = report.RunningFields.ToDictionary(field => field.Id, StringComparer.Ordinal);
        // Names must be distinct ignoring case, matching the comparer of _parameters. Two
        // definitions such as "Yil" and "yil" are rejected here.
        if (report.Parameters.Select(parameter => parameter.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != report.Parameters.Length)
            throw new InvalidDataException("Rapor parametreleri büyük/küçük harf farkıyla tekrarlanamaz.");
        BindParameters(parameters);
        // Values follow the declaration order of report.Parameters. Calculations, filters and
        // lookups read a parameter by its position in this array.
        var parameterValues = report.Parameters.Select(parameter
            => _parameters.GetValueOrDefault(parameter.Name)).ToArray();
        // Transforms are collected from every page, extra page and subreport page, keyed by data
        // source id.
        var transforms = ReportDataTransform.Collect([report.Page, .. report.AdditionalPages, .. report.SubreportPages]);
        // Keeps each source after its calculated columns but before filter, sort and limits. The
        // lookup set is built from these rows.
        var unfiltered = new Dictionary<string, ReportDataSet>(StringComparer.Ordinal);
        foreach (var definition in report.DataSources)
        {
            // Stored fields are the definition columns without an expression; only these must
            // arrive in the supplied data.
            var fields = definition.Columns.Where(column => column.Expression is null).ToArray();
            // The supplied set must exist, with non-null columns and rows and column names unique
            // ignoring case. It must have exactly as many columns as stored fields, each with the
            // same name and type. For example, stored A (Number) and B (Text) plus a calculated C
            // require exactly the columns A and B, in any order.
            if (sources is null || !sources.TryGetValue(definition.Id, out var data) || data is null
                || data.Columns is null || data.Rows is null || data.Columns.Any(column => column is null)
                || data.Columns.Select(column => column.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != data.Columns.Length
                || fields.Length != data.Columns.Length
                || fields.Any(column => data.Columns.Any(actual => actual.Name == column.Name
                    && actual.Type == column.Type) is false))
                throw new InvalidDataException("'" + definition.Id
                    + "' sorgusunun alanları veya türleri değişmiş. Sorguyu tasarıma yeniden bağlayın.");
            // Every row must be present and as wide as the column list. Every non-null value must
            // pass the XML character check.
            foreach (var row in data.Rows)
            {
                if (row is null || row.Length != data.Columns.Length)
                    throw new InvalidDataException("Sorgu satırının alan sayısı şemayla uyuşmuyor.");
                foreach (var value in row)
                    if (value is not null)
                        VerifyText(value);
            }
            // Only sources with calculated columns are rebuilt; the others keep the supplied rows
            // as they are.
            if (fields.Length != definition.Columns.Length)
                data = Calculate(definition, data, report.Parameters, parameterValues);
            unfiltered.Add(definition.Id, data);
            // A source with no transform on any page is neither filtered nor limited.
            transforms.TryGetValue(definition.Id, out var transform);
            if (transform is not null)
                data = transform.ApplyFilter(data, report.Parameters, parameterValues);
            // Sorting runs after filtering, and limits run on the sorted rows, so a limit keeps
            // rows in the final sort order.
            data = Sort(definition.Id, data);
            _sources.Add(definition.Id, transform?.ApplyLimits(data) ?? data);
        }
        // A supplied id that has no data source definition is an error rather than silently
        // ignored.
        if (sources?.Keys.Any(id => !_sources.ContainsKey(id)) is true)
            throw new InvalidDataException("Tanımlanmamış rapor veri kaynağı gönderildi.");
        // Binding starts only from sources that are not the detail side of any relation.
        // BindRelations then recurses downward, so a chain such as order → line → sub-line is
        // regrouped from the top.
        if (report.Relations.Length > 0)
            foreach (var source in report.DataSources.Where(source
                => report.Relations.All(relation => relation.DetailSourceId != source.Id)))
                BindRelations(source.Id);
        // The catalog and lookups come from the resolved report. Lookups receive the unfiltered
        // rows and the parameter values.
        _lookupCatalog = ReportLookupCatalog.From(report);
        _lookups = new(report, unfiltered, parameterValues);
        // Variables and events are compiled against the final columns of each source, including
        // calculated ones.
        _variables = new(report, Columns);
        _events = ReportVisualEvents.Compile(report, _variables, Columns);
    }

    /// <summary>Parametre seçimlerini boş değer ve tür denetimleriyle birlikte uygular.</summary>
    private void BindParameters(IReadOnlyDictionary<string, string>? parameters)
    {
        // A null map is treated as no supplied values, so defaults and required checks still run.
        var supplied = parameters ?? new Dictionary<string, string>();
        foreach (var parameter in supplied)
        {
            // A name not declared in the report is rejected. A second name equal ignoring case
            // fails TryAdd and is rejected too, so "Ay" and "AY" cannot both be supplied.
            if (_report.Parameters.Any(definition => definition.Name.Equals(parameter.Key, StringComparison.OrdinalIgnoreCase))
                is false || _parameters.TryAdd(parameter.Key, parameter.Value) is false)
                throw new InvalidDataException("Rapor parametresi tanımsız veya tekrarlanıyor.");
            if (parameter.Value is not null)
                VerifyText(parameter.Value);
        }
        // Second pass over the declared parameters. It applies defaults, enforces required values
        // and normalizes typed values.
        foreach (var parameter in _report.Parameters)
        {
            // A supplied value wins over the default. A supplied null falls back to the default
            // through the ?? operator.
            var value = _parameters.GetValueOrDefault(parameter.Name) ?? parameter.DefaultValue;
            if (parameter.Required && value is null)
                throw new InvalidDataException(parameter.Name + " için bir değer girin.");
            if (value is null)
                continue;
            // When the parameter has number rules, the value is normalized and that result is
            // stored. Otherwise the compare result is discarded, and the call serves only for what
            // ReportNumber.Compare does while reading the value.
            if (parameter.Type == ReportValueType.Number)
            {
                if (ReportParameterNumbers.UsesRules(parameter))
                    value = ReportParameterNumbers.Normalize(parameter, value);
                else
                    ReportNumber.Compare(value, value);
            }
            // Date and date-time values must be readable by ReportDates.Date. Booleans must be
            // exactly "true", "false", "0" or "1"; "True" is rejected because the match is
            // case-sensitive.
            if ((parameter.Type is ReportValueType.Date or ReportValueType.DateTime && ReportDates.Date(value) is null)
                || (parameter.Type == ReportValueType.Boolean && value is not ("true" or "false" or "0" or "1")))
                throw new InvalidDataException(parameter.Name + " parametresinin değeri türüyle uyuşmuyor.");
            // The possibly normalized or default value replaces what was supplied. Expressions and
            // formatting see this final value.
            _parameters[parameter.Name] = value;
        }
    }

    public IReadOnlyList<string?[]> Rows(string sourceId) => Source(sourceId).Rows;
    /// <summary>
    /// Reads the link column of the given row and returns it only when it is a plain positive
    /// integer; otherwise it returns null.
    /// </summary>
    public int? NavigationId(ReportInvoiceLink link, int rowIndex)
    {
        var source = Source(link.SourceId);
        return RowId(source.Rows[rowIndex][ColumnIndex(source, link.Column)]);
    }
    /// <summary>Tüm kayıtları aynı kimliği taşıyan bir grupta gezinme hedefini döndürür.</summary>
    public int? GroupNavigationId(string sourceId, string column, int start, int count)
    {
        // The id is taken from the first row of the range. The range must therefore hold at least
        // one row, or the start index reads past the group.
        var source = Source(sourceId);
        var index = ColumnIndex(source, column);
        var id = RowId(source.Rows[start][index]);
        // Each row in the range must carry the same positive id. For example, ids 7, 7, 7 give 7,
        // while 7, 7, 8 give null.
        return id.HasValue && Enumerable.Range(start, count)
            .All(row => RowId(source.Rows[row][index]) == id) ? id : null;
    }
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, spaces or separators, and zero is
    /// refused. So "12" gives 12, while " 12", "-3", "0" and values beyond int range give null.
    /// </summary>
    private static int? RowId(string? value) => int.TryParse(value, System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;
    /// <summary>Sayısal kimliği geçerli satırları belgelendirilmiş bağlantı eşlemesiyle döndürür.</summary>
    public IEnumerable<(int Id, string?[] Values)> NavigationRows(ReportInvoiceLink link)
    {
        // Rows whose key column is not a positive integer are skipped entirely.
        var source = Source(link.SourceId);
        var key = ColumnIndex(source, link.Column);
        // A link without mappings yields each valid id with an empty value array.
        var indexes = (link.Mappings ?? []).Select(mapping => ColumnIndex(source, mapping.Column)).ToArray();
        // Date columns are written as yyyy-MM-dd in the invariant culture, and an unreadable date
        // becomes null. Other column types are passed through unchanged.
        foreach (var row in source.Rows)
            if (RowId(row[key]) is int id)
                yield return (id, indexes.Select(index => source.Columns[index].Type != ReportValueType.Date ? row[index]
                    : ReportDates.Date(row[index]) is DateTime date ? date.ToString("yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture) : null).ToArray());
    }
    internal ReportColumnDefinition[] Columns(string sourceId) => Source(sourceId).Columns;
    /// <summary>Sunucu tarafı grafik serileri tümleşik raporla aynı filtre ve grup bağlamını paylaşır.</summary>
    internal ReportChartData ChartData(ReportChartObject chart, ReportGroupScope? scope)
    {
        // A chart inside a group band whose scope is on the same source covers only that group's
        // rows. Otherwise it covers the whole source.
        var source = Source(chart.DataSourceId);
        var category = ColumnIndex(source, chart.CategoryColumn);
        var rows = scope?.Definition.DataSourceId == chart.DataSourceId
            ? source.Rows.Skip(scope.Start).Take(scope.Count) : source.Rows;
        // Single throws when the custom theme id is missing from the report or appears more than
        // once.
        var themeColors = chart.CustomThemeId is { } customId
            ? _report.ChartThemes.Single(theme => theme.Id == customId).Colors : null;
        // Gantt, histogram and gauge charts build their own data and skip the category and series
        // checks below.
        if (chart.ChartType == ReportChartType.Gantt)
            return ReportGantt.Create(chart, source.Columns, rows, themeColors);
        if (chart.ChartType == ReportChartType.Histogram)
            return Histogram(chart, rows, category);
        if (chart.ChartType == ReportChartType.Gauge)
            return Gauge(chart, source, rows);
        // Count series have no value column, which is stored as null. The Aggregate helper reads a
        // null column as a row count.
        var series = chart.Series.Select(definition => (definition,
            Value: definition.Aggregation == ReportChartAggregation.Count
                ? null : (int?)ColumnIndex(source, definition.ValueColumn))).ToArray();
        // A row is kept when at least one series either has no value column or has a non-null
        // value in its column. A row whose every bound value is null creates no category.
        var present = rows.Where(row => series.Any(binding => binding.Value is not int day || row[day] is not null)).ToArray();
        var scatter = chart.ChartType is ReportChartType.Scatter or ReportChartType.Bubble;
        var temporal = chart.Axis == ReportChartAxis.Date || scatter;
        // Date and scatter/bubble axes allow 366 categories, and other axes allow 12. Taking one
        // group more than the limit is enough to detect overflow. Scatter X values and dates are
        // grouped and sorted ascending, with null keys dropped and unreadable values rejected.
        // Text categories keep first-appearance order, and a blank key is labelled "(Boş)".
        var capacity = temporal ? 366 : 12;
        (ReportChartCategory, string?[][])[] groups = scatter
            ? [.. present.Where(row => row[category] is not null)
                .GroupBy(row => ReportNumber.Parse(row[category])
                    ?? throw new InvalidDataException("Dağılım grafiğinin X alanında geçersiz bir sayı var."))
                .OrderBy(group => group.Key)
                .Take(capacity + 1)
                .Select(group => (new ReportChartCategory(group.Key.ToString("0.########",
                    ReportCulture.Current.Info), null, group.Key), group.ToArray()))]
            : chart.Axis == ReportChartAxis.Date
                ? [.. present.Where(row => row[category] is not null)
                    .GroupBy(row => ReportDates.Date(row[category])
                        is DateTime value ? DateOnly.FromDateTime(value)
                        : throw new InvalidDataException("Grafik tarih alanında geçersiz bir değer var."))
                    .OrderBy(group => group.Key)
                    .Take(capacity + 1)
                    .Select(group => (new ReportChartCategory(group.Key.ToString("dd.MM.yyyy",
                        System.Globalization.CultureInfo.InvariantCulture), group.Key), group.ToArray()))]
                : [.. present.GroupBy(row => row[category]).Take(capacity + 1)
                    .Select(group => (new ReportChartCategory(string.IsNullOrWhiteSpace(group.Key) ? "(Boş)" : group.Key),
                        group.ToArray()))];
        // With 13 distinct text categories the groups hold 13 entries, which exceeds 12 and raises
        // the category message. Dates or scatter values beyond 366 raise their own messages.
        if (groups.Length > capacity)
            throw new InvalidDataException(scatter
                ? "Dağılım grafiğinde en fazla 366 farklı X değeri gösterilebilir. Rapor filtresini daraltın."
                : temporal
                ? "Grafikte en fazla 366 farklı tarih gösterilebilir. Tarih aralığını daraltın."
                : "Grafikte en fazla 12 kategori gösterilebilir. Kategori alanını veya rapor filtresini değiştirin.");
        // Each series gets one aggregated value per category, in the same order as groups, so the
        // positions line up with the categories array.
        var values = series.Select(binding => new ReportChartValues(binding.definition.Label,
            binding.definition.Aggregation,
            [.. groups.Select(group => Aggregate(group.Item2, binding.Value, binding.definition.Aggregation))],
            binding.definition.Axis, binding.definition.Color, binding.definition.ShowValues,
            Trendline: binding.definition.Trendline, Form: binding.definition.Form)).ToArray();
        // A null value never fails the comparisons below, so only real zero or negative values on
        // a logarithmic axis are rejected.
        foreach (var axis in new[] { ReportChartValueAxis.Primary, ReportChartValueAxis.Secondary })
            if ((axis == ReportChartValueAxis.Secondary ? chart.SecondaryLogarithmic : chart.PrimaryLogarithmic)
                && values.Any(series => series.Axis == axis && series.Values.Any(value => value <= 0)))
                throw new InvalidDataException("Logaritmik eksende sıfır veya negatif değer gösterilemez. Doğrusal ekseni seçin veya filtreyi daraltın.");
        // Pie and doughnut charts check only the first series for negative totals.
        if (ReportChartAppearance.Circular(chart) && values[0].Values.Any(value => value < 0))
            throw new InvalidDataException("Pasta ve halka grafiğinde negatif kategori toplamı kullanılamaz. Sütun veya çizgi grafiği seçin.");
        // A percent-stacked layout rejects negative values on the primary axis only;
        // secondary-axis series are not checked.
        if (chart.Grouping == ReportChartGrouping.PercentStacked
            && values.Any(series => series.Axis == ReportChartValueAxis.Primary && series.Values.Any(value => value < 0)))
            throw new InvalidDataException("%100 yığılmış grafikte negatif değer kullanılamaz. Yığılmış veya kümelenmiş düzeni seçin.");
        if (chart.ChartType is ReportChartType.Radar or ReportChartType.Funnel
            && values.Any(series => series.Values.Any(value => value < 0)))
            throw new InvalidDataException("Radar ve huni grafiğinde negatif değer kullanılamaz. Sütun veya çizgi grafiği seçin.");
        // Labels are fixed here, before bubble and waterfall handling, so both use the same
        // category list.
        var categories = groups.Select(group => group.Item1).ToArray();
        if (chart.ChartType == ReportChartType.Candlestick)
            CheckCandles(categories, values);
        // Bubble sizes are the per-category sum of the size column, with an empty sum counted as
        // 0, and are attached to the first series. A waterfall instead returns early with only the
        // first series, skipping the trendline and average-line steps below.
        if (chart.ChartType == ReportChartType.Bubble)
        {
            var size = ColumnIndex(source, chart.SizeColumn);
            var magnitudes = groups.Select(group => (decimal?)(Aggregate(group.Item2, size, ReportChartAggregation.Sum) ?? 0)).ToArray();
            if (magnitudes.Any(value => value < 0))
                throw new InvalidDataException("Kabarcık boyutu negatif olamaz. Boyut alanında sıfır veya pozitif değerler kullanın.");
            values[0] = values[0] with { Sizes = magnitudes };
        }
        else if (chart.ChartType == ReportChartType.Waterfall)
            return Waterfall(categories, values[0], themeColors);
        var data = new ReportChartData(categories, values, themeColors);
        // A trendline flag is cleared on any series that ReportChartTrend.Fit cannot fit against
        // the chart's trend positions.
        if (values.Any(series => series.Trendline))
            data = data with
            {
                Series = values.Select(series => series.Trendline && ReportChartTrend.Fit(data.TrendPositions, series.Values) is null
                    ? series with { Trendline = false } : series).ToArray(),
            };
        // Each series flagged for an average line adds a series that repeats its average in every
        // category. The extra series is labelled "Ortalama (…)", coloured through the original
        // series index, and dropped when the average is null.
        var averages = chart.Series.Select((definition, index) => (definition, index))
            .Where(item => item.definition.AverageLine)
            .Select(item => (Values: values[item.index], item.index, Reference: ReportChartTrend.Average(values[item.index])))
            .Where(item => item.Reference is not null)
            .Select(item => new ReportChartValues("Ortalama (" + item.Values.Label + ")", item.Values.Aggregation,
                [.. Enumerable.Repeat(item.Reference, categories.Length)], item.Values.Axis,
                ReportChartAppearance.SeriesColor(chart, data, item.Values, item.index), false, null, false, false, item.index,
                ReportChartSeriesForm.Automatic))
            .ToArray();
        // Average series come after all data series, so the data series keep their original
        // indexes.
        return averages.Length == 0 ? data : data with { Series = [.. data.Series, .. averages] };
    }
    /// <summary>
    /// The helper is shared by category charts, gauges and bubble sizes.
    /// </summary>
    private static decimal? Aggregate(string?[][] rows, int? index, ReportChartAggregation aggregation)
    {
        // A null column means a Count series. It returns the number of rows in the group,
        // including rows whose other values are null.
        if (index is not { } column)
            return rows.Length;
        // Returns null when every value in the column is null. Average is passed as "average" and
        // any other aggregation as "sum".
        return !rows.Any(row => row[column] is not null) ? null
            : ReportAggregation.Calculate(rows, column, aggregation == ReportChartAggregation.Average ? "average" : "sum", null, ReportValueType.Number)?.Number;
    }
    /// <summary>Mum serileri açılış, yüksek, düşük, kapanış değerlerini zorunlu tutar.</summary>
    private static void CheckCandles(ReportChartCategory[] categories, ReportChartValues[] series)
    {
        // Series are read by position as open, high, low and close. Any other order trips the
        // range check.
        for (var index = 0; index < categories.Length; index++)
        {
            var value = series.Select(item => item.Values[index]).ToArray();
            if (value.Any(item => item is null))
                throw new InvalidDataException("Mum grafiğinde '" + categories[index].Label + "' için açılış, yüksek, düşük ve kapanış değerlerinin hepsi gerekir.");
            // High must be at least the larger of open and close, and low at most the smaller. For
            // example, open 10, high 11, close 12 fails because 11 < 12.
            if (value[1] < Math.Max(value[0]!.Value, value[3]!.Value)
                || value[2] > Math.Min(value[0]!.Value, value[3]!.Value))
                throw new InvalidDataException("Mum grafiğinde '" + categories[index].Label
                    + "' için yüksek değer açılış ve kapanıştan küçük, düşük değer ise büyük olamaz. Serilerin sırasını (açılış, yüksek, düşük, kapanış) kontrol edin.");
        }
    }
    /// <summary>Gösterge raporda başlık hattı oluşturmadan veri kaynağının tek özeti olarak çizilir.</summary>
    private ReportChartData Gauge(ReportChartObject chart, ReportDataSet source, IEnumerable<string?[]> rows)
    {
        // Only the first series is used, aggregated over every row in scope into one value under
        // one category named after the series.
        var series = chart.Series.First();
        var themeColors = chart.CustomThemeId is { } customId
            ? _report.ChartThemes.Single(theme => theme.Id == customId).Colors : null;
        // A Count gauge needs no value column and reports the number of rows.
        var column = series.Aggregation == ReportChartAggregation.Count ? null : (int?)ColumnIndex(source, series.ValueColumn);
        var value = Aggregate([.. rows], column, series.Aggregation);
        return new([new(series.Label)],
            [new(series.Label, series.Aggregation, [value], ReportChartValueAxis.Primary, series.Color)], themeColors);
    }
    /// <summary>Sıklık ölçeği başlangıca tamsayı bolenini yalnız 1-2-2,5-5-10 basamaklarından seçer.</summary>
    private ReportChartData Histogram(ReportChartObject chart, IEnumerable<string?[]> rows, int category)
    {
        // Null cells are skipped. A non-null cell that ReportNumber.Parse cannot read stops the
        // chart.
        var values = rows.Where(row => row[category] is not null)
            .Select(row => ReportNumber.Parse(row[category]) ?? throw new InvalidDataException("Histogram alanında geçersiz bir sayı var.")).ToArray();
        var series = chart.Series.First();
        var themeColors = chart.CustomThemeId is { } customId
            ? _report.ChartThemes.Single(theme => theme.Id == customId).Colors : null;
        // With no values there are no bins, and the series has an empty value list.
        if (values.Length == 0)
            return new([], [new(series.Label, series.Aggregation, [], ReportChartValueAxis.Primary, series.Color, series.ShowValues)], themeColors);
        var min = values.Min();
        var max = values.Max();
        // A bin width set on the chart wins over the computed one.
        var width = chart.BinWidth ?? HistogramWidth(min, max, values.Length);
        // The first bin starts at the nearest multiple of the width at or below the minimum. For
        // example, min 3.7 with width 2 starts at 2.
        var start = Math.Floor(min / width) * width;
        // The bin count is clamped to 1..51, where 51 only marks overflow. For example, max 9.1
        // with start 2 and width 2 gives ceiling(3.55) = 4 bins: 2–4, 4–6, 6–8 and 8–10.
        var count = Math.Max(1, (int)Math.Min(51, Math.Ceiling((max - start) / width)));
        if (count > 50)
            throw new InvalidDataException($"Histogramda en fazla {50} sınıf gösterilebilir. Sınıf aralığını büyütün.");
        var samples = new decimal?[count];
        Array.Fill(samples, 0);
        foreach (var value in values)
            samples[Math.Min(count - 1, (int)Math.Floor((value - start) / width))]++;
        // Etiket, gerçek ölçümlerin döktüğü ondalık isimleri ve sistem kültürüne bağlı bölgesel ayraçları taşımaz.
        var format = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        return new([.. Enumerable.Range(0, count).Select(index =>
        {
            var low = start + width * index;
            var high = low + width;
            return new ReportChartCategory(low.ToString("0.########", format) + " – " + high.ToString("0.########", format),
                null, low, high);
        })], [new(series.Label, series.Aggregation, samples, ReportChartValueAxis.Primary, series.Color, series.ShowValues)], themeColors);
    }
    /// <summary>
    /// Equal minimum and maximum give width 1. Otherwise the range is divided by ceiling(log2(n) +
    /// 1) bins and rounded up to the next 1, 2, 2.5, 5 or 10 step of its power of ten.
    /// </summary>
    private static decimal HistogramWidth(decimal min, decimal max, int count)
    {
        if (max == min)
            return 1;
        // For example, 20 values from 0 to 100 give ceiling(4.32 + 1) = 6 bins and a raw width of
        // 16.67.
        var raw = (max - min) / (decimal)Math.Ceiling(Math.Log2(count) + 1);
        // The magnitude is the power of ten at or below the raw width, 10 in the example above.
        var magnitude = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)raw)));
        // The first step not below the raw width is chosen. In the example, 10 is too small and 20
        // is returned.
        return new decimal[] { 1, 2, 2.5m, 5, 10 }.Select(step => step * magnitude).First(step => step >= raw);
    }
    /// <summary>Ara tutarlar negatif kümülatif değer üretemez; sona toplam kolonu eklenir.</summary>
    private static ReportChartData Waterfall(ReportChartCategory[] categories, ReportChartValues series, string[]? themeColors)
    {
        // Missing category values count as zero steps.
        var deltas = series.Values.Select(value => value ?? 0).ToArray();
        decimal total = 0;
        // The running total is checked after every step. For example, 100, −30, −80 reach −10 at
        // the third step and fail, while 100, −30, 20 pass.
        foreach (var delta in deltas)
        {
            total += delta;
            if (total < 0)
                throw new InvalidDataException("Şelale grafiğinde kümülatif toplam sıfırın altına inemez. Başlangıç değerini ilk sıraya koyun veya filtreyi daraltın.");
        }
        // A final "Toplam" category holds the end total, 90 in the passing example above.
        return new([.. categories, new("Toplam")], [series with { Values = [.. deltas.Select(delta => (decimal?)delta), total] }],
            themeColors);
    }
    /// <summary>Ana satırın detay kaynağındaki yerel satır aralığını döndürür.</summary>
    internal (string Master, int Start, int Count) RelatedRows(string detailSourceId, int masterRow)
        => _related[detailSourceId][masterRow];
    /// <summary>
    /// Returns null for a source that is not the detail side of any relation.
    /// </summary>
    internal IReadOnlyList<(string Master, int Start, int Count)>? RelatedSlices(string detailSourceId)
        => _related.GetValueOrDefault(detailSourceId);
    /// <summary>Belge ilişkisiyle görünür satırlara bağlı yerel ana satır aralığı üretir.</summary>
    private void BindRelations(string masterSourceId)
    {
        // For each relation where this source is the master, the detail's rows are regrouped in
        // master-row order.
        var master = Source(masterSourceId);
        foreach (var relation in _report.Relations.Where(relation => relation.MasterSourceId == masterSourceId))
        {
            var detail = Source(relation.DetailSourceId);
            var masterKey = ColumnIndex(master, relation.MasterColumn);
            var detailKey = ColumnIndex(detail, relation.DetailColumn);
            // Number-typed master keys are ordered and looked up with ReportNumber.Compare rather
            // than by text. The same comparer applies when detail keys are looked up.
            var numeric = master.Columns[masterKey].Type == ReportValueType.Number;
            var keys = new SortedDictionary<string, int>(numeric ? Comparer<string>.Create(ReportNumber.Compare)
                : StringComparer.Ordinal);
            for (var index = 0; index < master.Rows.Count; index++)
            {
                var key = master.Rows[index][masterKey];
                // Blank master keys are rejected. A key that compares equal to an earlier one
                // fails TryAdd and is rejected as a duplicate.
                if (string.IsNullOrWhiteSpace(key))
                    throw new InvalidDataException($"'{masterSourceId}' ana kaynağında '{relation.MasterColumn}' anahtarı boş.");
                if (numeric)
                    ReportNumber.Compare(key, key);
                if (!keys.TryAdd(key, index))
                    throw new InvalidDataException($"'{masterSourceId}' ana kaynağında '{relation.MasterColumn}' anahtarı tekrarlanıyor.");
            }
            // One bucket per master row index, created only when a detail row matches that master.
            var buckets = new List<string?[]>?[master.Rows.Count];
            foreach (var row in detail.Rows)
            {
                var key = row[detailKey];
                // Detail rows with a null key or a key that matches no master are dropped from the
                // detail source entirely.
                if (key is not null && keys.TryGetValue(key, out var index))
                    (buckets[index] ??= []).Add(row);
            }
            var ranges = new (string Master, int Start, int Count)[buckets.Length];
            var flattened = new List<string?[]>();
            // Buckets are concatenated in master order, and each master records its start and
            // count. For masters K1, K2, K3 and detail rows K2, K1, K2, the rows become [K1, K2,
            // K2] with ranges (K1,0,1), (K2,1,2) and (K3,3,0).
            for (var index = 0; index < ranges.Length; index++)
            {
                ranges[index] = (master.Rows[index][masterKey], flattened.Count, buckets[index]?.Count ?? 0);
                if (buckets[index] is not null)
                    flattened.AddRange(buckets[index]!);
            }
            // The detail source is replaced by the regrouped rows. From here on, detail row
            // indexes refer to this new order.
            _sources[relation.DetailSourceId] = detail with { Rows = flattened };
            // Dictionary.Add throws if a detail source is reached a second time.
            _related.Add(relation.DetailSourceId, ranges);
            // Recursing after the replacement lets the detail's own details be regrouped against
            // its new row order.
            BindRelations(relation.DetailSourceId);
        }
    }
    /// <summary>Paylaşılan koşul yalnız mevcut satırda değerlendirilir.</summary>
    internal bool Matches(string sourceId, int row, ReportConditionalFormat rule)
    {
        // ResolveCondition chooses between the rule's inline text and a shared condition, together
        // with the source to evaluate against. It throws when neither resolves.
        var resolved = ReportExpressions.ResolveCondition(_sharedConditions, rule.Condition, rule.ConditionId, sourceId)
            ?? throw new InvalidDataException("Biçimlendirme koşulu bulunamadı.");
        return EvaluateCondition(resolved.Source, row, resolved.Condition);
    }
    internal bool PageVisible(ReportPage page)
    {
        // Page conditions have no source, so they are evaluated against row 0 with no columns. A
        // page without a condition is always visible.
        var resolved = ReportExpressions.ResolveCondition(_sharedConditions, page.VisibleWhen, page.VisibleConditionId);
        return resolved is null || EvaluateCondition(null, 0, resolved.Value.Condition);
    }
    internal bool BandVisible(ReportBand band, int? row = null, ReportGroupScope? scope = null)
    {
        // A hide event for the band wins before its visible condition is consulted.
        if (VisualStyle(band, band.Id, row, scope)?.Hide == true)
            return false;
        // The condition's source is the band's own source, falling back to the source of the group
        // scope.
        var resolved = ReportExpressions.ResolveCondition(_sharedConditions, band.VisibleWhen, band.VisibleConditionId,
            band.DataSourceId ?? scope?.Definition.DataSourceId);
        return resolved is null || EvaluateCondition(resolved.Value.Source, row ?? scope?.Start ?? 0, resolved.Value.Condition);
    }
    /// <summary>Düzenleyici aktif kaynak, grup ve parametre bağlamını kaydetmeden önce gerçek bileşenin ifade denetiminde sınar.</summary>
    public static void ValidateCondition(ReportDefinition report, string? sourceId, string condition)
    {
        // Nothing is evaluated here. Compiling against the definition's columns, parameters and
        // variable types is the whole check, and any compile error surfaces to the caller.
        var sources = report.DataSources.ToDictionary(source => source.Id, StringComparer.Ordinal);
        var variables = new ReportVariables(report, id => sources[id].Columns);
        var columns = sourceId is null ? [] : sources[sourceId].Columns;
        ReportExpressions.Condition(condition, columns, report.Parameters, variables.Types(sourceId));
    }
    /// <summary>Kaydedilmemiş koşulu seçili kaynak/parametre örneğiyle değerlendirir; mevcut satır yalnız aynı kaynakta kullanılır.</summary>
    public bool? PreviewSharedCondition(string? sourceId, string condition)
    {
        // A source with no rows yields null rather than a result. Otherwise the condition is
        // evaluated against row 0, and a null source uses only parameters and variables.
        if (sourceId is not null && Rows(sourceId).Count <= 0)
            return null;
        return EvaluateCondition(sourceId, 0, condition);
    }
    private bool EvaluateCondition(string? sourceId, int row, string condition,
        Action<ReportFormulaStep>? trace = null)
    {
        // The culture scope applies to parsing and comparison inside the compiled condition.
        using var scope = ReportCulture.Use(Culture);
        var source = sourceId is null ? null : Source(sourceId);
        var key = (sourceId, condition);
        // The compiled delegate is cached per source and condition text, so later rows reuse it.
        if (!_conditions.TryGetValue(key, out var evaluator))
        {
            evaluator = ReportExpressions.Condition(condition, source?.Columns ?? [], _report.Parameters,
                _variables.Types(sourceId));
            _conditions.Add(key, evaluator);
        }
        // Conditions get no aggregate callback and no lookups, only row and parameter values,
        // variables and the optional trace.
        return evaluator(new(ExpressionValues(source, row), null, VariableResolver(row), trace, null));
    }

    /// <summary>Özet, satır bağlamlı detay rozeti ve detay bandı için aynı sayfa/bant/yolları kullanır.</summary>
    internal IReadOnlyDictionary<string, bool[]> DetailVisibility(ReportDefinition report,
        IEnumerable<ReportPage> sections)
    {
        // Only data bands on the given sections count, grouped by their source.
        var groups = sections.DistinctBy(page => page.Id).SelectMany(page => page.Bands)
            .Where(band => band.Kind == ReportBandKind.Data)
            .ToLookup(band => band.DataSourceId, StringComparer.Ordinal);
        var visibility = new Dictionary<string, bool[]>(StringComparer.Ordinal);
        // The loop walks the sources of data bands on every page of the report, which can include
        // sources whose bands are absent from the given sections.
        foreach (var sourceId in report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .SelectMany(page => page.Bands)
            .Where(band => band.Kind == ReportBandKind.Data).Select(band => band.DataSourceId).Distinct(StringComparer.Ordinal))
        {
            var bands = groups[sourceId];
            // A source gets a mask only when none of its bands lacks a visibility rule. With no
            // bands in these sections the mask is empty, which hides all rows. Otherwise a row is
            // visible when any band shows it. A source with at least one unconditional band is
            // left out, so its rows count as fully visible.
            if (!bands.Any(band => !HasVisibilityRule(band)))
                visibility.Add(sourceId!, !bands.Any() ? [] : Enumerable.Range(0, Rows(sourceId!).Count)
                    .Select(row => bands.Any(band => BandVisible(band, row))).ToArray());
        }
        return visibility;
    }
    internal IReadOnlyList<string?[]> RowsInScope(string sourceId, int start, int count, bool[]? visibility)
    {
        // An empty mask means the source has no band in the printed sections, so no rows are in
        // scope.
        if (visibility is { Length: 0 })
            return [];
        var source = Rows(sourceId);
        // An unmasked full range returns the stored list itself without copying.
        if (visibility is null && start == 0 && count == source.Count)
            return source;
        var range = source.Skip(start).Take(count);
        // The mask is indexed by absolute row, so the offset start + index is used inside the
        // range.
        return visibility is null ? [.. range] : [.. range.Where((_, index) => visibility[start + index])];
    }
    private static ReportDataSet Calculate(ReportDataSource definition, ReportDataSet data,
        ReportParameterDefinition[] parameters, string?[] parameterValues)
    {
        // Maps each supplied column position to its position in the definition, which also
        // includes calculated columns.
        var datasetIndexes = data.Columns.Select((column)
            => Array.FindIndex(definition.Columns, field => field.Name == column.Name)).ToArray();
        var calculations = ReportExpressions.Calculations(definition, parameters);
        var storedCount = definition.Columns.Length;
        var rows = new string?[data.Rows.Count][];
        // One buffer holds the definition's columns followed by the parameter values, the same
        // layout ExpressionValues builds.
        var buffer = new string?[storedCount + parameterValues.Length];
        parameterValues.CopyTo(buffer, storedCount);
        // The buffer is reused for every row. Supplied values are written first, then each
        // calculation fills its slot in list order, so a later calculation can read an earlier
        // result of the same row.
        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            for (var column = 0; column < datasetIndexes.Length; column++)
                buffer[datasetIndexes[column]] = data.Rows[rowIndex][column];
            foreach (var (index, expression) in calculations)
                try
                {
                    buffer[index] = expression(buffer);
                }
                catch (InvalidDataException exception)
                {
                    throw new InvalidDataException(
                        $"'{definition.Columns[index].Name}' hesaplanan alanı, satır {rowIndex + 1} · "
                            + exception.Message, exception);
                }
            // The range operator copies the first storedCount slots into a new array and leaves
            // the parameter tail behind.
            rows[rowIndex] = buffer[..storedCount];
        }
        // Column definitions start as the definition's and are replaced by the supplied ones at
        // the stored positions. Calculated columns keep their definition entries.
        var columns = (ReportColumnDefinition?[])definition.Columns.Clone();
        for (var column = 0; column < datasetIndexes.Length; column++)
            columns[datasetIndexes[column]] = data.Columns[column];
        // Image maps are keyed by row array instance, so they are re-keyed to the newly built
        // rows.
        var images = data.Images is null ? null : new Dictionary<string?[], Dictionary<string, string?>>();
        if (images is not null)
            for (var row = 0; row < rows.Length; row++)
                if (data.Images!.TryGetValue(data.Rows[row], out var values))
                    images.Add(rows[row], values);
        return new(columns!, rows) { Images = images };
    }
    /// <summary>
    /// Groups are built over the whole source. Group-scoped variables and running totals use
    /// GroupRanges instead, which builds within master slices.
    /// </summary>
    public ReportGroupScope[] Groups(string sourceId) => Groups(sourceId, 0, Rows(sourceId).Count);
    /// <summary>Zaten bağlı bir detay diliminin duran ağacını ilişkisiz alt kapsama indirmeden kurar.</summary>
    internal ReportGroupScope[] Groups(string sourceId, int start, int count)
        => GroupRuns(sourceId, null, start, count);
    private ReportGroupScope[] GroupRuns(string sourceId, string? parent, int start, int count)
    {
        // Only one group may hang from each parent on a source, so a source has a single nested
        // chain.
        var definitions = _report.Groups.Where(group => group.DataSourceId == sourceId && group.ParentId == parent).ToArray();
        if (definitions.Length > 1)
            throw new InvalidDataException("Her veri kaynağında tek bir iç içe grup zinciri tanımlayın.");
        if (definitions.Length == 0 || count == 0)
            return [];
        var definition = definitions[0];
        var source = Source(sourceId);
        var index = ColumnIndex(source, definition.Column);
        var scopes = new List<ReportGroupScope>();
        // A run is a sequence of consecutive rows with equal group values under Compare. Sort puts
        // the group columns first, which keeps equal values together; unsorted values A, A, B, A
        // would form three runs.
        for (var next = start; next < start + count;)
        {
            var end = next + 1;
            while (end < start + count && Compare(source.Rows[next][index], source.Rows[end][index],
                source.Columns[index].Type) == 0)
                end++;
            // Child groups are built only within the rows of this run.
            scopes.Add(new(definition, next, end - next, GroupRuns(sourceId, definition.Id, next, end - next)));
            next = end;
        }
        return [.. scopes];
    }
    /// <summary>
    /// When visible totals only is set, aggregate and expression texts share one default-profile
    /// visibility map, computed on first use.
    /// </summary>
    public string Resolve(ReportTextObject text, string? rowSourceId, int? rowIndex, ReportGroupScope? scope = null,
        int pageNumber = 1, int pageCount = 1, int sectionPageCount = 1)
        => ResolveText(text, rowSourceId, rowIndex, scope,
            _report.VisibleTotalsOnly && text.Value.Kind is ReportValueKind.Aggregate or ReportValueKind.Expression
                ? _defaultSummaryVisibility ??= DetailVisibility(_report,
                    ReportSections.PrintOrder(_report, this, ReportOutputProfiles.Resolve(_report, null), true))
                : null, pageNumber, pageCount, sectionPageCount: sectionPageCount);
    internal string ResolveText(ReportTextObject text, string? rowSourceId, int? rowIndex, ReportGroupScope? scope,
        IReadOnlyDictionary<string, bool[]>? visibility, int pageNumber = 1, int pageCount = 1, ReportBand? band = null,
        int sectionPageCount = 1)
    {
      using var _ = ReportCulture.Use(Culture);
        var value = text.Value;
        // Each kind has its own context requirement. Fields need a row of their own source, First
        // needs its group scope when bound to a group, and running fields need a detail row.
        switch (value.Kind)
        {
            case ReportValueKind.RunningField:
                // The running field must exist and belong to the row's own source.
                if (rowIndex is null
                    || !_runningFields.TryGetValue(value.RunningFieldId!, out var field) || field.DataSourceId != rowSourceId)
                    throw new InvalidDataException("Birikimli alan için kendi veri kaynağının detay satırı gerekli.");
                // With a band that has a visibility condition, the total counts only rows that
                // band shows. A hidden row's slot is null and formats as an empty string.
                return Format(RunningValues(field.Id, RunningVisibility(band))[rowIndex.Value], ReportValueType.Number, text.Format);
            case ReportValueKind.Literal:
                return value.Text!;
            case ReportValueKind.Expression:
                return ResolveExpression(value, rowSourceId, rowIndex, scope, visibility);
            case ReportValueKind.Parameter:
            {
                // Single throws when no declared parameter has this exact name.
                var parameter = _report.Parameters.Single(definition => definition.Name == value.ParameterName);
                return Format(_parameters.GetValueOrDefault(parameter.Name), parameter.Type, text.Format);
            }
            case ReportValueKind.System:
                return value.SystemValue switch
                {
                    ReportSystemValue.PageNumber => Format(pageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), ReportValueType.Number, text.Format),
                    ReportSystemValue.PageCount => Format(pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture), ReportValueType.Number, text.Format),
                    ReportSystemValue.SectionPageCount => Format(sectionPageCount.ToString(System.Globalization.CultureInfo.InvariantCulture), ReportValueType.Number, text.Format),
                    ReportSystemValue.RowNumber when rowIndex is not null => Format((rowIndex.Value + 1)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture), ReportValueType.Number, text.Format),
                    _ => throw new InvalidDataException("Satır numarası için detay satırı bağlamı gerekli."),
                };
            case ReportValueKind.Field:
                // A field outside a detail row of its own source is rejected rather than guessed.
                if (rowSourceId != value.DataSourceId || rowIndex is null)
                    throw new InvalidDataException("Veri alanı kendi detay satırında kullanılmalı.");
                return Cell(text, rowIndex.Value);
            case ReportValueKind.First:
            {
                var source = Source(value.DataSourceId!);
                // An empty source prints an empty string. Otherwise the first row of the source or
                // of the bound group is used.
                return source.Rows.Count == 0 ? "" : Cell(text, value.GroupId is null ? 0 : Scope(value.GroupId, scope).Start);
            }
            case ReportValueKind.Aggregate:
                return ResolveAggregate(text, scope, visibility);
            default:
                throw new InvalidDataException("İçerik bağı desteklenmiyor.");
        }
    }
    /// <summary>Yerleşim tasarımcısı etkin çıktı profilindeki ilk eşleşen örneği aynı hesap yolunda önizler.</summary>
    public string? PreviewExpression(ReportPage page, ReportBand band, ReportTextObject text,
        string? outputProfileId)
    {
      using var _ = ReportCulture.Use(Culture);
        // The page must appear in the print order of the chosen profile, or the preview returns
        // null.
        var sections = ReportSections.PrintOrder(_report, this, ReportOutputProfiles.Resolve(_report, outputProfileId), true).ToArray();
        // The sample honours the band's visibility, and it also skips rows where the text's own
        // conditional rule hides it.
        if (!sections.Any(section => section.Id == page.Id)
            || SampleBand(page, band, honorCondition: true, text, 0) is not { } sample)
            return null;
        return ResolveText(text, band.DataSourceId, sample.Row, sample.Scope,
            _report.VisibleTotalsOnly ? DetailVisibility(_report, sections) : null);
    }
    /// <summary>Düzenleyici etkin çıktıda ilk uygun sayfa, bant ve veri bağlamını kullanarak koşulu gerçek kuralla sınar.</summary>
    public bool? PreviewCondition(string? sourceId, string condition, ReportPage? page, ReportBand? band,
        bool bandVisibility, string? outputProfileId)
    {
      using var _ = ReportCulture.Use(Culture);
        var profile = ReportOutputProfiles.Resolve(_report, outputProfileId);
        var sections = ReportSections.PrintOrder(_report, this, profile, true).ToArray();
        if (page is not null && band is not null)
        {
            // When the condition under test is the band's own visibility condition, samples are
            // not filtered by it.
            if (!sections.Any(section => section.Id == page.Id)
                || SampleBand(page, band, honorCondition: !bandVisibility) is not { } sample)
                return null;
            return EvaluateCondition(sourceId, sample.Row ?? sample.Scope?.Start ?? 0, condition);
        }
        // Sources that Excel output skips get no preview.
        if (ReportExcel.SkippedSources(_report, this, profile).Contains(sourceId!))
            return null; // Alt rapor veya bant olmadan PDF adayı olmayan Excel sayfa kaynağı kuraldan bağımsız gizlenir.
        // Önizleme, gerçek hesaptaki aynı kendi bayrağıyla ilk görünür gerçek satırı kullanır.
        var visibilityMask = !(profile?.ExcelVisibleDetailsOnly ?? _report.ExcelVisibleDetailsOnly) ? null
            : DetailVisibility(_report, sections).GetValueOrDefault(sourceId!);
        // The first visible row is used. No visible row or an empty source returns null.
        var position = visibilityMask is null ? 0 : Array.IndexOf(visibilityMask, true);
        if (position < 0 || position >= Rows(sourceId!).Count)
            return null;
        return EvaluateCondition(sourceId, position, condition);
    }
    /// <summary>Başlık, satır, metin, özet ve grup zincirini aynı bandın önizleme/OpenXML üretim yollarıyla örnekler.</summary>
    private (int? Row, ReportGroupScope? Scope)? SampleBand(ReportPage page, ReportBand band, bool honorCondition,
        ReportTextObject? text = null, int sampleIndex = 0)
    {
        int? row = null;
        ReportGroupScope? parentGroup = null;
        // A group band samples a group run matching its group id, counting across every source
        // range.
        if (band.GroupId is { } groupId)
        {
            var group = _report.Groups.Single(definition => definition.Id == groupId);
            // Groups are built per source range so that runs never cross master rows. The runs are
            // flattened, and the sampleIndex-th match is taken.
            parentGroup = SourceRanges(group.DataSourceId)
                .SelectMany(range => Groups(group.DataSourceId, range.Start, range.Count))
                .SelectMany(FlattenGroups)
                .Where(candidate => candidate.Definition.Id == groupId
                    && (!honorCondition || BandVisible(band, scope: candidate)))
                .Skip(sampleIndex).FirstOrDefault();
            if (parentGroup is null)
                return null;
        }
        else if (band.Kind == ReportBandKind.Data || (band.Kind == ReportBandKind.Child && band.DataSourceId is not null))
        {
            // Data bands and child bands with a source sample the sampleIndex-th qualifying row.
            row = Enumerable.Range(0, Rows(band.DataSourceId!).Count).Where(index => (!honorCondition
                    || BandVisible(band, index))
                    && (text is null || MatchingRule(text, band.DataSourceId!, index) is not { Hide: true }))
                .Skip(sampleIndex).Cast<int?>().FirstOrDefault();
            if (row is null)
                return null;
        }
        else if (honorCondition && !BandVisible(band))
            return null;
        // Other bands, such as page headers, have no row or group and pass only their own
        // visibility check.
        return (row, parentGroup);

        // When this source is a relation detail whose master has a data band on the same page,
        // ranges are taken per master row, recursively up the chain. Otherwise the whole source is
        // one range.
        IEnumerable<(int Start, int Count)> SourceRanges(string sourceId)
        {
            // SingleOrDefault throws when more than one relation qualifies.
            var relation = _report.Relations.SingleOrDefault(candidate => candidate.DetailSourceId == sourceId
                && page.Bands.Any(item => item.Kind == ReportBandKind.Data && item.DataSourceId == candidate.MasterSourceId));
            if (relation is null)
            {
                yield return (0, Rows(sourceId).Count);
                yield break;
            }
            foreach (var (start, count) in SourceRanges(relation.MasterSourceId))
                for (var masterRow = start; masterRow < start + count; masterRow++)
                {
                    var related = RelatedRows(sourceId, masterRow);
                    yield return (related.Start, related.Count);
                }
        }
    }
    /// <summary>
    /// Pre-order traversal: a group comes before its children.
    /// </summary>
    private static IEnumerable<ReportGroupScope> FlattenGroups(ReportGroupScope group)
    {
        yield return group;
        foreach (var child in group.Children.SelectMany(FlattenGroups))
            yield return child;
    }
    private string ResolveExpression(ReportValueBinding binding, string? rowSourceId, int? rowIndex,
        ReportGroupScope? scope, IReadOnlyDictionary<string, bool[]>? visibility,
        Action<ReportFormulaStep>? trace = null)
    {
        // A binding without a source compiles with no columns and row-less evaluation.
        var source = binding.DataSourceId is { } sourceId ? Source(sourceId) : null;
        var columns = source?.Columns ?? [];
        if (!_textExpressions.TryGetValue(binding, out var compiled))
        {
            compiled = ReportExpressions.TextTemplate(binding.Text, columns, _report.Parameters, source is not null,
                _variables.Types(binding.DataSourceId), _lookupCatalog);
            _textExpressions.Add(binding, compiled);
        }
        // A group scope is used only when it belongs to the binding's own source.
        var group = scope?.Definition.DataSourceId == binding.DataSourceId ? scope : null;
        // The row is the detail row when the source matches, else the group's first row, else 0.
        var row = binding.DataSourceId == rowSourceId && rowIndex is not null ? rowIndex.Value : group?.Start ?? 0;
        // Aggregates cover the group range or the whole source and apply the mask for the
        // binding's source.
        return compiled(new(ExpressionValues(source, row),
            (function, column, percentile) => NumericAggregate(
                binding.DataSourceId!, column, function, percentile, group?.Start ?? 0, group?.Count ?? source!.Rows.Count,
                visibility?.GetValueOrDefault(binding.DataSourceId!)), VariableResolver(row), trace, _lookups));
    }

    public string? PreviewVariable(string name)
    {
        using var _ = ReportCulture.Use(Culture);
        var compiled = _variables[name];
        var definition = compiled.Definition;
        // Row- and group-scoped variables need at least one row. Without one the preview returns
        // null.
        if (definition.Scope != ReportVariableScope.Report && Rows(definition.DataSourceId!).Count == 0)
            return null;
        var value = VariableValue(compiled, 0, includeEvents: true);
        return Format(ReportExpressions.ValueText(value), compiled.Type, ReportTextFormat.General);
    }
    /// <summary>
    /// Returns null when the report defines no variables, so expressions then have no variable
    /// resolver.
    /// </summary>
    private Func<string, object?>? VariableResolver(int row) => _report.Variables.Length > 0
        ? name => VariableValue(_variables[name], row, includeEvents: true) : null;
    private object? VariableValue(ReportVariables.Compiled variable, int row, bool includeEvents = true,
        Action<ReportFormulaStep>? trace = null)
    {
        var definition = variable.Definition;
        var sourceId = definition.DataSourceId;
        var source = sourceId is null ? null : Source(sourceId);
        // A row past the end of the variable's source gives null. Report-scoped variables are not
        // bounded by rows.
        if (definition.Scope != ReportVariableScope.Report && row >= source!.Rows.Count)
            return null;
        // Row scope covers one row, group scope the run containing the row, and report scope the
        // whole source or (0, 0) without one.
        var (start, count) = definition.Scope switch
        {
            ReportVariableScope.Row => (row, 1),
            ReportVariableScope.Group => GroupRanges(sourceId!, definition.GroupId!)[row],
            _ => (0, source?.Rows.Count ?? 0),
        };
        // Row-scoped values cache per row, while group-scoped values share one entry for the whole
        // run.
        var cacheKey = (definition.Name, start, count);
        // The last applicable SetVariable event overrides the formula and is not stored in the
        // variable cache.
        if (includeEvents && EventVariable(definition, row, start, count) is { } published)
        {
            trace?.Invoke(new(definition.Name, ReportExpressions.ValueText(published.Value),
                variable.Type, "Olay ataması"));
            return published.Value;
        }
        // A trace always re-evaluates and never stores its result, so every step is reported.
        if (trace is not null || !_variableValues.TryGetValue(cacheKey, out var value))
        {
            try
            {
                // Values are read from the first row of the range. Aggregates cover the range
                // without a mask, and variables cannot be read from inside another variable here.
                value = variable.Evaluate(new(ExpressionValues(source, start), (function, column, percentile)
                    => NumericAggregate(sourceId!, column, function, percentile, start, count, null), null,
                    trace, _lookups));
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException("'" + definition.Name + "' değişkeni · " + exception.Message, exception);
            }
            if (trace is null)
                _variableValues.Add(cacheKey, value);
        }
        return value;
    }
    /// <summary>Detay satırına ilişkili ana aralıkları mevcut iç içe grup zincirinden bir kez çözer.</summary>
    private (int Start, int Count)[] GroupRanges(string sourceId, string groupId)
    {
        // The cache holds one entry per group id, shared by all later calls.
        if (_groupRanges.TryGetValue(groupId, out var ranges))
            return ranges;
        // Every row receives the range of its group run. A row outside any matching run keeps (0,
        // 0).
        ranges = new (int, int)[Rows(sourceId).Count];
        // For relation details, groups are built within each master slice. With slices (0,2) and
        // (2,3) and the same group value on all five rows, rows 0–1 get (0,2) and rows 2–4 get
        // (2,3), not (0,5).
        IEnumerable<ReportGroupScope> roots = RelatedSlices(sourceId) is { } slices
            ? slices.SelectMany(slice => Groups(sourceId, slice.Start, slice.Count)) : Groups(sourceId);
        foreach (var group in roots.SelectMany(FlattenGroups).Where(group => group.Definition.Id == groupId))
            Array.Fill(ranges, (group.Start, group.Count), group.Start, group.Count);
        _groupRanges.Add(groupId, ranges);
        return ranges;
    }
    /// <summary>
    /// Returns null when there is no band or it has no visibility condition, meaning all rows
    /// count. Otherwise it evaluates the band's condition once per row and caches the array for the
    /// band.
    /// </summary>
    private bool[]? RunningVisibility(ReportBand? band) => band is null || !band.HasVisibilityCondition
        ? null : _runningBandVisibility.TryGetValue(band, out var cached) ? cached
        : _runningBandVisibility[band] = Enumerable.Range(0, Rows(band.DataSourceId!).Count)
            .Select(row => BandVisible(band, row)).ToArray();
    /// <summary>Görünür alan kümesinde birikimli toplamı bir kez hesaplar; sıfır, boş ve eksik satırlar 0 artışı sayılır.</summary>
    internal string[] RunningValues(string fieldId, bool[]? visibility)
    {
        // The cache hits only for the same mask instance, which RunningVisibility supplies by
        // caching per band.
        var key = (fieldId, visibility);
        if (_runningValues.TryGetValue(key, out var cached))
            return cached;
        var field = _runningFields[fieldId];
        var source = Source(field.DataSourceId);
        // With a reset group, each row's group start identifies the container that the total
        // resets on.
        var groups = field.ResetGroupId is { } groupId ? GroupRanges(field.DataSourceId, groupId) : null;
        // Without a column the field is a running row count.
        var index = field.Column is null ? -1 : ColumnIndex(source, field.Column);
        var values = new string[source.Rows.Count];
        var resetId = -1;
        var count = 0;
        var scale = 0;
        var total = System.Numerics.BigInteger.Zero;
        foreach (var row in Enumerable.Range(0, values.Length))
        {
            // Hidden rows and any empty mask skip the row, leaving its slot null and leaving the
            // total unchanged.
            if (visibility is not null && (visibility.Length == 0 || !visibility[row]))
                continue;
            // Rows outside a reset group share container 0. With groups (0,2) and (2,3), the total
            // resets at row 2.
            var containerId = groups is null ? 0 : groups[row].Start;
            if (containerId != resetId) // Değer eşitliği yerine container kimliği kullanılır.
            {
                resetId = containerId;
                count = 0;
                scale = 0;
                total = 0;
            }
            if (index < 0)
            {
                values[row] = (++count).ToString(System.Globalization.CultureInfo.InvariantCulture);
                continue;
            }
            // A null cell adds nothing, but the row still shows the current total.
            if (source.Rows[row][index] is { } text)
            {
                // Values are summed exactly as integer digits with a decimal scale. For example,
                // 12.5 (125, scale 1) plus 0.25 (25, scale 2) aligns to scale 2 as 1250 + 25 =
                // 1275, which is 12.75.
                var (digits, digitScale) = ReportAggregation.Parts(ReportNumber.Parse(text)
                    ?? throw new InvalidDataException("'" + field.Name + "' alanı sayısal aralık dışında."));
                var common = Math.Max(scale, digitScale);
                total = total * System.Numerics.BigInteger.Pow(10, common - scale)
                    + digits * System.Numerics.BigInteger.Pow(10, common - digitScale);
                scale = common;
            }
            // The exact sum must fit back into a decimal; otherwise the field's name is reported
            // in the error.
            var sum = ReportAggregation.TryDecimal(total, scale)
                ?? throw new InvalidDataException("'" + field.Name + "' birikimli toplamı sayısal aralık veya hassasiyet dışında.");
            values[row] = sum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        _runningValues.Add(key, values);
        return values;
    }

    private string?[] ExpressionValues(ReportDataSet? source, int row)
    {
        var storedCount = source?.Columns.Length ?? 0;
        // Without parameters the stored row array is returned directly, not a copy.
        if (_report.Parameters.Length == 0 && source is not null && row < source.Rows.Count)
            return source.Rows[row];
        // Values use the layout of stored columns followed by parameters, matching the Calculate
        // buffer. A missing source or a row past the end leaves the column slots null.
        var values = new string?[storedCount + _report.Parameters.Length];
        if (source is not null && row < source.Rows.Count)
            source.Rows[row].CopyTo(values, 0);
        for (var index = 0; index < _report.Parameters.Length; index++)
            values[storedCount + index] = _parameters.GetValueOrDefault(_report.Parameters[index].Name);
        return values;
    }
    private string Cell(ReportTextObject text, int index)
    {
        var source = Source(text.Value.DataSourceId!);
        var columnIndex = ColumnIndex(source, text.Value.Column!);
        var column = source.Columns[columnIndex];
        var value = source.Rows[index][columnIndex];
        // Checkbox text compares lower-cased: true/1 gives ☑, false/0 gives ☐, null gives ▣, and
        // anything else throws.
        if (text.Checkbox)
            return value?.ToLowerInvariant() switch
            {
                "true" or "1" => "☑",
                "false" or "0" => "☐",
                null => "▣",
                _ => throw new InvalidDataException("'" + column.Name + "' onay kutusunun mantıksal değeri geçersiz."),
            };
        // The General format defers to the column's default format.
        return Format(value, column.Type, text.Format == ReportTextFormat.General ? column.DefaultFormat : text.Format);
    }
    internal string? CodeValue(ReportValueBinding binding, int? row, ReportGroupScope? scope)
    {
        // Literals and parameters return their raw text without any row context.
        if (binding.Kind == ReportValueKind.Literal)
            return binding.Text;
        if (binding.Kind == ReportValueKind.Parameter)
            return _parameters.GetValueOrDefault(binding.ParameterName!);
        var source = Source(binding.DataSourceId!);
        if (source.Rows.Count == 0)
            return null;
        // Field needs a row and throws when it is null. First uses row 0, or the group's start
        // when bound to a group.
        var index = binding.Kind == ReportValueKind.Field ? row!.Value : binding.GroupId is null ? 0
            : Scope(binding.GroupId, scope).Start;
        return source.Rows[index][ColumnIndex(source, binding.Column!)];
    }
    public string? ActionValue(ReportValueBinding binding, int? row, string? groupId, int? groupStart)
    {
        // Instead of throwing, a missing row or a group context that does not match gives null.
        if ((binding.Kind == ReportValueKind.Field && row is null)
            || (binding.Kind == ReportValueKind.First && binding.GroupId is { } valueGroupId
                && (valueGroupId != groupId || groupStart is null)))
            return null;
        // A zero-length scope is built only to pass the group check and supply the start row.
        var scope = binding.Kind == ReportValueKind.First && binding.GroupId is { } actionGroupId
            ? new ReportGroupScope(_report.Groups.Single(group => group.Id == actionGroupId), groupStart!.Value, 0, [])
            : null;
        var value = CodeValue(binding, row, scope);
        var type = binding.Kind switch
        {
            ReportValueKind.Parameter => _report.Parameters.Single(parameter => parameter.Name == binding.ParameterName).Type,
            ReportValueKind.Field or ReportValueKind.First => Source(binding.DataSourceId!)
                .Columns[ColumnIndex(Source(binding.DataSourceId!), binding.Column!)].Type,
            _ => ReportValueType.Text,
        };
        // Date values are written as yyyy-MM-dd in the invariant culture, and an unreadable date
        // becomes null. Other types are passed through unchanged.
        return type != ReportValueType.Date ? value
            : ReportDates.Date(value) is DateTime date ? date.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture) : null;
    }
    /// <summary>
    /// Throws unless the scope is exactly the requested group.
    /// </summary>
    private static ReportGroupScope Scope(string groupId, ReportGroupScope? scope)
        => scope?.Definition.Id == groupId ? scope : throw new InvalidDataException("Grup alanı için kendi grup bağlamı gerekli.");
    private string ResolveAggregate(ReportTextObject text, ReportGroupScope? scope,
        IReadOnlyDictionary<string, bool[]>? visibility)
    {
        var value = text.Value;
        var source = Source(value.DataSourceId!);
        var group = value.GroupId is null ? null : Scope(value.GroupId, scope);
        var start = group?.Start ?? 0;
        var count = group?.Count ?? source.Rows.Count;
        var mask = visibility?.GetValueOrDefault(value.DataSourceId!);
        // Numeric functions go through the cached aggregate and are formatted with
        // FormatAggregate.
        if (ReportAggregation.Numeric(value.Function!.Value))
            return FormatAggregate(NumericAggregate(value.DataSourceId!, value.Column!,
                value.Function.Value, value.Percentile, start, count, mask), text.Format);
        // The remaining functions work on the rows in range that the mask allows.
        var rows = RowsInScope(value.DataSourceId!, start, count, mask);
        var index = ColumnIndex(source, value.Column!);
        var type = source.Columns[index].Type;
        // Count includes only non-null cells.
        if (value.Function == ReportAggregateFunction.Count)
        {
            var present = rows.Count(row => row[index] is not null);
            return Format(present.ToString(System.Globalization.CultureInfo.InvariantCulture), ReportValueType.Number, text.Format);
        }
        // Median, average and mode are picked with the column's type and formatted as that type.
        if (value.Function is ReportAggregateFunction.Median or ReportAggregateFunction.Average or ReportAggregateFunction.Mode)
            return Format(ReportAggregation.Pick(rows, index, value.Function.ToString()!.ToLowerInvariant(), type), type, text.Format);
        // Minimum and maximum use the type-aware Compare. With no non-null values, Min and Max
        // return null here, which Format prints as an empty string.
        var present_values = rows.Select(row => row[index]).Where(value => value is not null).Select(value => value!);
        var comparer = Comparer<string>.Create((left, right) => Compare(left, right, type));
        return Format(value.Function == ReportAggregateFunction.Minimum
            ? present_values.Min(comparer) : present_values.Max(comparer), type, text.Format);
    }
    private ReportAggregate? NumericAggregate(string sourceId, string column, ReportAggregateFunction function,
        decimal? percentile, int start, int count, bool[]? mask)
    {
        // Results are cached per source, column, function, percentile, range and mask instance.
        var key = (sourceId, column, function, percentile, start, count, mask);
        if (!_aggregates.TryGetValue(key, out var value))
        {
            var rows = RowsInScope(sourceId, start, count, mask);
            var source = Source(sourceId);
            var columnIndex = function == ReportAggregateFunction.CountRows ? -1 : ColumnIndex(source, column);
            // CountRows ignores the column and counts the rows in scope after masking.
            value = columnIndex < 0 ? ReportAggregation.Scalar(rows.Count)
                : ReportAggregation.Calculate(rows, columnIndex, function.ToString().ToLowerInvariant(), percentile,
                    source.Columns[columnIndex].Type);
            _aggregates.Add(key, value);
        }
        return value;
    }
    internal static string FormatAggregate(ReportAggregate? aggregate, ReportTextFormat format)
    {
        // A null aggregate prints as an empty string.
        if (aggregate is null)
            return "";
        var culture = ReportCulture.Current;
        // General prints exact numbers in the culture's number format and inexact ones through
        // Display(false).
        if (format == ReportTextFormat.General)
            return aggregate.IsExact ? aggregate.Number.ToString(culture.Info) : aggregate.Display(false);
        if (format == ReportTextFormat.Percent2)
        {
            // Percentages round numerator × 100 ÷ denominator to two digits. For example, 1/3
            // gives 33.33.
            var percent = ReportAggregation.TryDecimal(ReportAggregation.Round(aggregate.Numerator * 100, aggregate.Denominator, 2), 2)
                ?? throw new InvalidDataException("Yüzde özeti sayısal aralık dışında.");
            return percent.ToString("N2", culture.Info) + culture.PercentSuffix;
        }
        // Any format other than the number and currency formats is rejected for aggregates.
        var digits = format switch
        {
            ReportTextFormat.Number0 => 0,
            ReportTextFormat.Number2 or ReportTextFormat.CurrencyTry => 2,
            ReportTextFormat.Number4 => 4,
            _ => throw new InvalidDataException("Sayısal özet biçimi geçersiz."),
        };
        var amount = aggregate.Rounded(digits) ?? throw new InvalidDataException("Özet sayısal aralık dışında.");
        return format != ReportTextFormat.CurrencyTry ? amount.ToString("N" + digits, culture.Info)
            : culture.Lira(amount);
    }

    private ReportDataSet Sort(string sourceId, ReportDataSet data)
    {
        // Group columns are sorted first, in chain order, followed by the other sort definitions
        // of the source.
        IOrderedEnumerable<string?[]>? ordered = null;
        var groups = new List<ReportSortDefinition>();
        string? parent = null;
        while (true)
        {
            var definitions = _report.Groups.Where(group => group.DataSourceId == sourceId && group.ParentId == parent).ToArray();
            if (definitions.Length > 1)
                throw new InvalidDataException("Her veri kaynağında tek bir iç içe grup zinciri tanımlayın.");
            if (definitions.Length == 0)
                break;
            var group = definitions[0];
            // A group column uses its explicit sort direction if one exists and ascending
            // otherwise. For groups Region → City with sorts City descending and Amount ascending,
            // the order is Region ascending, City descending, Amount ascending.
            groups.Add(_report.Sort.SingleOrDefault(sort => sort.DataSourceId == sourceId && sort.Column == group.Column)
                ?? new(sourceId, group.Column, false));
            parent = group.Id;
        }
        // Sort definitions already used for a group column are not applied twice.
        foreach (var sort in groups.Concat(_report.Sort.Where(sort => sort.DataSourceId == sourceId
            && groups.All(group => group.Column != sort.Column))))
        {
            var index = ColumnIndex(data, sort.Column);
            var comparer = Comparer<string>.Create((left, right) => Compare(left, right, data.Columns[index].Type));
            ordered = ordered is null ? (sort.Descending
                ? data.Rows.OrderByDescending(row => row[index], comparer)
                : data.Rows.OrderBy(row => row[index], comparer))
                : sort.Descending ? ordered.ThenByDescending(row => row[index], comparer) : ordered.ThenBy(row => row[index], comparer);
        }
        // Failures in the comparer surface here, and the catch unwraps an
        // InvalidOperationException that carries an InvalidDataException.
        try
        {
            var sorted = ordered?.ToArray();
            // Each row is copied to a new array. OrderBy is stable, so rows equal on every key
            // keep their supplied order, and with no sort definitions the supplied order stays as
            // it is.
            var rows = (sorted ?? data.Rows).Select(row => row.ToArray()).ToArray();
            var images = data.Images;
            if (images is null)
                return data with { Rows = rows };
            var mapped = new Dictionary<string?[], Dictionary<string, string?>>();
            // Image maps are re-keyed from the original row arrays to the copied ones by position.
            for (var index = 0; index < rows.Length; index++)
                if (images.TryGetValue((sorted ?? data.Rows)[index], out var values))
                    mapped.Add(rows[index], values);
            return data with { Rows = rows, Images = mapped };
        }
        catch (InvalidOperationException exception) when (exception.InnerException is InvalidDataException { } defect)
        {
            throw new InvalidDataException(defect.Message, exception);
        }
    }
    internal static int Compare(string? left, string? right, ReportValueType type)
    {
        // Nulls sort before any value, and two nulls compare equal.
        if (left is null || right is null)
            return left is not null ? 1 : right is not null ? -1 : 0;
        // Numbers use ReportNumber.Compare, dates use ticks, and text uses the current culture's
        // comparison.
        return type switch
        {
            ReportValueType.Number => ReportNumber.Compare(left, right),
            ReportValueType.Date or ReportValueType.DateTime => ReportDates.Ticks(left).CompareTo(ReportDates.Ticks(right)),
            _ => ReportCulture.Current.Info.CompareInfo.Compare(left, right, System.Globalization.CompareOptions.None),
        };
    }
    private ReportDataSet Source(string id)
        => _sources.GetValueOrDefault(id) ?? throw new InvalidDataException("'" + id + "' veri kaynağı çalıştırılmadı.");
    private static int ColumnIndex(ReportDataSet source, string name)
    {
        // Names match exactly and ordinally, and the first match wins.
        var index = Array.FindIndex(source.Columns, column => column.Name == name);
        if (index < 0)
            throw new InvalidDataException("'" + name + "' sorgu alanı bulunamadı.");
        return index;
    }
    internal static string Format(string? value, ReportValueType type, ReportTextFormat format)
    {
        // Null values format as an empty string for every format.
        if (value is null)
            return "";
        var culture = ReportCulture.Current;
        // General keeps text as it is and passes numbers through ReportNumber.Display, after the
        // same discarded compare call used elsewhere.
        if (format == ReportTextFormat.General)
        {
            if (type == ReportValueType.Number)
                ReportNumber.Compare(value, value);
            return type == ReportValueType.Number ? ReportNumber.Display(value) : value;
        }
        // Date formats use the culture's date or date-time pattern, and an unreadable date throws.
        if (format is ReportTextFormat.Date or ReportTextFormat.DateTime)
        {
            var parsed = ReportDates.Date(value);
            var date = parsed?.ToString(format == ReportTextFormat.Date ? culture.DatePattern : culture.DateTimePattern,
                culture.Info) ?? throw new InvalidDataException("Tarih değeri biçimlendirilemedi.");
            return date;
        }
        // Numeric formats need a value that ReportNumber.Parse can read.
        var amount = ReportNumber.Parse(value) ?? throw new InvalidDataException("Sayı biçimlendirilebilir aralık veya hassasiyet dışında.");
        try
        {
            return format switch
            {
                ReportTextFormat.Number0 => amount.ToString("N0", culture.Info),
                ReportTextFormat.Number2 => amount.ToString("N2", culture.Info),
                ReportTextFormat.Number4 => amount.ToString("N4", culture.Info),
                ReportTextFormat.Percent2 => (amount * 100).ToString("N2", culture.Info) + culture.PercentSuffix,
                ReportTextFormat.CurrencyTry => culture.Lira(amount),
                _ => throw new InvalidDataException("Alan biçimi geçersiz."),
            };
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("Yüzde değeri sayısal aralık dışında.", exception);
        }
    }
    /// <summary>Veri kaynağı aşamalı metinlerde XML'in kabul etmediği denetim karakteri gerçek bileşen üretmez.</summary>
    private static void VerifyText(string value)
    {
        try
        {
            // Any character that XML cannot hold makes the value invalid, and the error is
            // rethrown as an InvalidDataException.
            System.Xml.XmlConvert.VerifyXmlChars(value);
        }
        catch (System.Xml.XmlException exception)
        {
            throw new InvalidDataException("Rapor verisi geçersiz XML karakteri içeriyor.", exception);
        }
    }

    /// <summary>İlerleme çubuğunun ana izi ve hedef çizgisi aynı sayısal hazırlama kurallarından geçer.</summary>
    internal ReportProgressValues ProgressValues(ReportProgressObject bar, int? row, ReportGroupScope? scope,
        IReadOnlyDictionary<string, bool[]>? visibility)
    {
        // The value and the optional target are prepared by the same rules.
        var value = ProgressValue(bar.Value, row, scope, visibility);
        var target = bar.Target is null ? null : ProgressValue(bar.Target, row, scope, visibility);
        return new(value, target);
    }

    private decimal? ProgressValue(ReportValueBinding binding, int? row, ReportGroupScope? scope,
        IReadOnlyDictionary<string, bool[]>? visibility)
    {
        // Aggregates use the group range or the whole source, with the mask for their source.
        if (binding.Kind == ReportValueKind.Aggregate)
        {
            var group = binding.GroupId is null ? null : Scope(binding.GroupId, scope);
            var source = Source(binding.DataSourceId!);
            var aggregate = NumericAggregate(binding.DataSourceId!, binding.Column!, binding.Function!.Value,
                binding.Percentile, group?.Start ?? 0, group?.Count ?? source.Rows.Count,
                visibility?.GetValueOrDefault(binding.DataSourceId!));
            return aggregate?.Number;
        }
        // Other bindings read their raw code value. Blank gives null, and text that cannot be read
        // as a number throws.
        var text = CodeValue(binding, row, scope);
        return string.IsNullOrWhiteSpace(text) ? null
            : ReportNumber.Parse(text) ?? throw new InvalidDataException("İlerleme çubuğunun veri değeri sayısal aralık dışında veya geçersiz.");
    }

    /// <summary>Onay işareti yalnız kanonik mantıksal değeri okur.</summary>
    internal bool CheckBoxState(ReportCheckBoxObject box, string? rowSourceId, int? rowIndex, ReportGroupScope? scope)
    {
        var value = box.Value;
        // An expression checkbox is evaluated as a condition on its own source's row, or on the
        // group start or row 0.
        if (value.Kind == ReportValueKind.Expression)
        {
            var group = scope?.Definition.DataSourceId == value.DataSourceId ? scope : null;
            var row = value.DataSourceId == rowSourceId && rowIndex is not null ? rowIndex.Value : group?.Start ?? 0;
            return EvaluateCondition(value.DataSourceId, row, value.Text!);
        }
        // Other bindings must parse as a flag with TryParseFlag, or the error names the box.
        var text = CodeValue(value, rowIndex, scope);
        if (!ReportCheckBoxObject.TryParseFlag(text, out var flag))
            throw new InvalidDataException($"'{box.Id}' onay işaretinin mantıksal değeri geçersiz: '{text}'.");
        return flag;
    }

    internal decimal[] SparklineSeries(ReportSparkline sparkline, string? rowSourceId, int? rowIndex, ReportGroupScope? scope)
    {
        var source = Source(sparkline.DataSourceId);
        var valueColumn = ColumnIndex(source, sparkline.ValueColumn);
        // A scope on the same source narrows the rows to that group.
        IEnumerable<string?[]> rows = scope?.Definition.DataSourceId == sparkline.DataSourceId
            ? source.Rows.Skip(scope.Start).Take(scope.Count) : source.Rows;
        if (sparkline.KeyColumn is { } keyColumnName && sparkline.MatchColumn is { } matchColumnName)
        {
            // With key and match columns, the anchor is the current row, or the group start when
            // the scope is on the row's source. With no anchor the series is empty.
            var current = rowIndex ?? (scope is not null && scope.Definition.DataSourceId == rowSourceId
                ? scope.Start : null);
            if (rowSourceId is null || current is null)
                return [];
            var anchor = Source(rowSourceId);
            var wanted = anchor.Rows[current.Value][ColumnIndex(anchor, matchColumnName)];
            var keyIndex = ColumnIndex(source, keyColumnName);
            // Only rows whose key equals the anchor's match value ordinally are kept, and a null
            // match value keeps none.
            rows = wanted is null ? [] : rows.Where(row => string.Equals(row[keyIndex], wanted, StringComparison.Ordinal));
        }
        var values = new List<decimal>();
        foreach (var row in rows)
        {
            var text = row[valueColumn];
            // Null values are skipped without taking a slot.
            if (text is null)
                continue;
            var number = ReportNumber.Parse(text) ?? throw new InvalidDataException(
                $"'{sparkline.ValueColumn}' mini grafik alanında geçersiz bir sayı var: '{text}'.");
            // 500 values are allowed, and a 501st non-null value throws.
            if (values.Count == 500)
                throw new InvalidDataException(
                    "Mini grafikte en fazla 500 değer gösterilebilir. Rapor filtresini daraltın.");
            values.Add(number);
        }
        return [.. values];
    }

    /// <summary>Tasarımcı eski bant gizleme koşulunu ve yeni olayı aynı belirsizlik olmadan gösterir.</summary>
    internal bool HasVisibilityRule(ReportBand band)
        => band.HasVisibilityCondition || _events.Any(rule => rule.Definition.Action == ReportEventAction.Hide
            && rule.Definition.Target == band.Id);
    internal ReportConditionalFormat? VisualStyle(ReportBand band, string target, int? row = null,
        ReportGroupScope? scope = null)
    {
        var hide = false;
        string? text = null;
        string? fill = null;
        // Later rules overwrite earlier colours, while hide stays set once any rule sets it.
        foreach (var rule in _events)
        {
            var definition = rule.Definition;
            // A rule is skipped when it targets something else, sets a variable, or is tied to
            // another band. Detail triggers need a row and group-end triggers need a scope.
            if (definition.Target != target || definition.Action == ReportEventAction.SetVariable
                || rule.Band is not null && rule.Band.Id != band.Id
                || definition.Trigger == ReportEventTrigger.Detail && row is null
                || definition.Trigger == ReportEventTrigger.GroupEnd && scope is null)
                continue;
            // Preparation rules use the range (0, 0). Others start at the row or group start and
            // span the scope's count, or a single row without one.
            var start = definition.Trigger == ReportEventTrigger.Preparation ? 0 : row ?? scope?.Start ?? 0;
            var count = definition.Trigger == ReportEventTrigger.Preparation ? 0 : scope?.Count ?? 1;
            // A rule whose condition fails does not change the style.
            if (!EvaluateEvent(rule, start, count).Applies)
                continue;
            switch (definition.Action)
            {
                case ReportEventAction.Hide: hide = true; break;
                case ReportEventAction.TextColor: text = definition.Value; break;
                case ReportEventAction.FillColor: fill = definition.Value; break;
            }
        }
        // Returns null when no rule applied.
        return hide || text is not null || fill is not null ? new ReportConditionalFormat(null, hide, text, fill, null) : null;
    }
    private EventResult? EventVariable(ReportVariableDefinition variable, int row, int start, int count)
    {
        // Rules are scanned from last to first, so the last applicable SetVariable rule for the
        // variable wins.
        for (var index = _events.Length - 1; index >= 0; index--)
        {
            var rule = _events[index];
            if (rule.Definition.Action != ReportEventAction.SetVariable || rule.Definition.Target != variable.Name)
                continue;
            // Report-scoped variables evaluate their rules over (0, 0), regardless of the row.
            var result = variable.Scope == ReportVariableScope.Report ? EvaluateEvent(rule, 0, 0)
                : EvaluateEvent(rule, start, count);
            if (result.Applies)
                return result;
        }
        return null;
    }
    private EventResult EvaluateEvent(ReportVisualEvents.Rule rule, int start, int count)
    {
        // One cached result is kept per rule and range.
        var key = (rule, start, count);
        if (_eventResults.TryGetValue(key, out var cached))
            return cached;
        var source = rule.Source is null ? null : Source(rule.Source);
        // Variables read from inside events skip events, so an event cannot feed back into itself.
        var evaluation = new ReportExpressions.Evaluation(ExpressionValues(source, start),
            rule.Source is null ? null : (function, column, percentile)
                => NumericAggregate(rule.Source, column, function, percentile, start, count, null),
            _report.Variables.Length == 0 ? null : name => VariableValue(_variables[name], start, false), null, _lookups);
        // A rule without a condition always applies.
        var applies = rule.Condition?.Invoke(evaluation) ?? true;
        // The value is evaluated only when the rule applies.
        var result = new EventResult(applies, applies ? rule.Value?.Invoke(evaluation) : null);
        _eventResults.Add(key, result);
        return result;
    }

    internal GridValue CellValue(ReportTableObject table, ReportGridCell cell, int? row,
        IReadOnlyDictionary<string, bool[]>? visibility, Action<ReportFormulaStep>? trace = null)
    {
        var sourceId = table.DataSourceId;
        var source = Source(sourceId);
        if (cell.Formula is { } formula)
        {
            // Header and footer cells have no row and compile in report scope.
            var scope = row is null ? ReportVariableScope.Report : ReportVariableScope.Row;
            var key = (sourceId, formula, scope);
            if (!_gridFormulas.TryGetValue(key, out var compiled))
            {
                compiled = ReportExpressions.VariableFormula(formula, source.Columns, _report.Parameters,
                    scope, _lookupCatalog);
                _gridFormulas.Add(key, compiled);
            }
            // Formula aggregates always cover the whole source, with the mask applied.
            var value = ReportExpressions.ValueText(compiled.Evaluator(new(ExpressionValues(source, row ?? 0),
                (function, column, percentile) => NumericAggregate(sourceId, column, function,
                percentile, 0, source.Rows.Count, visibility?.GetValueOrDefault(sourceId)), null, trace, _lookups)));
            return new(value, compiled.Type, Format(value, compiled.Type, cell.Format), cell.Format);
        }
        // A cell without a binding is empty text.
        var binding = cell.Value;
        if (binding is null)
            return new(null, ReportValueType.Text, "", cell.Format);
        if (binding.Kind == ReportValueKind.Expression)
        {
            var value = ResolveExpression(binding, sourceId, row, null, visibility, trace);
            return new(value, ReportValueType.Text, value, cell.Format);
        }
        if (binding.Kind == ReportValueKind.Literal)
            return new(binding.Text, ReportValueType.Text, binding.Text, cell.Format);
        // The type comes from the bound column, or from the parameter when no column is bound. A
        // General cell format defers to the column's default.
        if (binding.Kind is ReportValueKind.Field or ReportValueKind.Parameter or ReportValueKind.First)
        {
            var column = binding.Column is { } name
                ? Source(binding.DataSourceId!).Columns.Single(item => item.Name == name) : null;
            var type = column?.Type ?? _report.Parameters.Single(item => item.Name == binding.ParameterName).Type;
            var format = cell.Format == ReportTextFormat.General && column is not null
                ? column.DefaultFormat : cell.Format;
            var raw = CodeValue(binding, row, null);
            return new(raw, type, Format(raw, type, format), format);
        }
        // Numeric aggregates cover the whole source and apply the mask.
        if (binding.Kind == ReportValueKind.Aggregate && ReportAggregation.Numeric(binding.Function!.Value))
        {
            var result = NumericAggregate(binding.DataSourceId!, binding.Column!,
                binding.Function!.Value, binding.Percentile, 0, Rows(binding.DataSourceId!).Count,
                visibility?.GetValueOrDefault(binding.DataSourceId!));
            // The raw value is exact when possible and otherwise rounded to 8 digits, written in
            // the invariant culture.
            var raw = result is null ? null : (result.IsExact ? result.Number : result.Rounded(8));
            return new(raw?.ToString(System.Globalization.CultureInfo.InvariantCulture), ReportValueType.Number,
                FormatAggregate(result, cell.Format), cell.Format);
        }
        // Any other binding is rendered through ResolveText with a throwaway text object and no
        // group scope.
        var text = ResolveText(new() { Id = "gridValue", Width = 10, Height = 10, Value = binding, Format = cell.Format }, sourceId, row, null, visibility);
        return new(text, ReportValueType.Text, text, cell.Format);
    }
    internal ReportGridCellRule? CellRule(ReportTableObject table, ReportGridCell cell, int? row, GridValue value,
        Action<ReportFormulaStep>? trace = null)
    {
        ReportGridCellRule? result = null;
        foreach (var rule in cell.Rules ?? [])
        {
            // Only the first matching rule is applied, and later rules are not evaluated.
            var matched = result is null && MatchesCellRule(table, rule, row ?? 0, value, trace);
            trace?.Invoke(new(rule.Condition ?? _sharedConditions[rule.ConditionId!].Name,
                result is not null ? null : matched ? "true" : "false", ReportValueType.Boolean,
                result is not null ? "Atlandı" : matched ? "Kural uygulandı" : "Kural sağlanmadı"));
            if (matched)
                result = rule;
            // Without a trace the loop stops at the first match. With one it continues and records
            // each later rule as skipped.
            if (result is not null && trace is null)
                break;
        }
        return result;
    }
    private bool MatchesCellRule(ReportTableObject table, ReportGridCellRule rule, int row, GridValue value,
        Action<ReportFormulaStep>? trace)
    {
        // Shared conditions run on their own source, using this row index.
        if (rule.ConditionId is { } shared)
        {
            var definition = _sharedConditions[shared];
            return EvaluateCondition(definition.DataSourceId, row, definition.Expression, trace);
        }
        var source = Source(table.DataSourceId);
        var key = (table.DataSourceId, rule.Condition!, value.Type);
        if (!_gridConditions.TryGetValue(key, out var evaluator))
        {
            // Inline conditions see the variable "Hücre", typed as the cell value.
            var types = new Dictionary<string, ReportValueType>(_variables.Types(table.DataSourceId), StringComparer.Ordinal)
                { ["Hücre"] = value.Type };
            evaluator = ReportExpressions.Condition(rule.Condition!, source.Columns, _report.Parameters, types);
            _gridConditions.Add(key, evaluator);
        }
        var resolveVariable = VariableResolver(row);
        // "Hücre" resolves to the cell's typed raw value, and every other name goes to the normal
        // variable resolver.
        return evaluator(new(ExpressionValues(source, row), null, name => name == "Hücre"
            ? ReportExpressions.TypedValue(value.Raw, value.Type) : resolveVariable?.Invoke(name), trace, null));
    }

    public ReportFormulaDebug TraceText(ReportPage page, ReportBand band, ReportTextObject text,
        string? outputProfileId, int index, CancellationToken cancellation)
    {
        using var _ = ReportCulture.Use(Culture);
        var sections = DebugSections(outputProfileId);
        // The index chooses which qualifying sample to trace, counted among rows or groups that
        // pass the band's visibility.
        var sample = sections.Any(section => section.Id == page.Id)
            ? SampleBand(page, band, true, text, index) : null;
        // The row shown is the sample row or the group start; the group row count is reported
        // alongside.
        return Debug(sample?.Row ?? sample?.Scope?.Start, sample?.Scope?.Count, cancellation, observe =>
        {
            if (sample is not { } found)
                return null;
            var result = ResolveExpression(text.Value, band.DataSourceId, found.Row, found.Scope,
                _report.VisibleTotalsOnly ? DetailVisibility(_report, sections) : null, observe);
            return (result, result, ReportValueType.Text, false);
        });
    }
    public ReportFormulaDebug TraceVariable(string name, int index, CancellationToken cancellation)
    {
        using var _ = ReportCulture.Use(Culture);
        var variable = _variables[name];
        var definition = variable.Definition;
        // Report-scoped variables have no row, and the index is used as the row only for other
        // scopes.
        var row = definition.Scope == ReportVariableScope.Report ? null : (int?)index;
        var exists = row is null || index < Rows(definition.DataSourceId!).Count;
        // Group-scoped variables report the size of the run containing the row.
        var groupRows = exists && definition.Scope == ReportVariableScope.Group
            ? (int?)GroupRanges(definition.DataSourceId!, definition.GroupId!)[index].Count : null;
        return Debug(row, groupRows, cancellation, observe =>
        {
            if (!exists) return null;
            var cached = ReportExpressions.ValueText(VariableValue(variable, row ?? 0, true, observe));
            var display = Format(cached, variable.Type, ReportTextFormat.General);
            return (display, cached, variable.Type, false);
        });
    }
    public ReportFormulaDebug TraceCondition(string? sourceId, string condition, ReportPage? page,
        ReportBand? band, bool bandVisibility, string? outputProfileId, int index, CancellationToken cancellation)
    {
        using var _ = ReportCulture.Use(Culture);
        var sections = DebugSections(outputProfileId);
        var sample = page is null || band is null || !sections.Any(section => section.Id == page.Id)
            ? null : SampleBand(page, band, !bandVisibility, null, index);
        // Without a band, the index is the row when there is a source. With a band, the sample's
        // row or group start is used.
        var row = band is null ? sourceId is null ? null : index : sample?.Row ?? sample?.Scope?.Start;
        return Debug(row, sample?.Scope?.Count, cancellation, observe =>
        {
            // A missing sample or a row past the end gives the no-sample result.
            if (band is not null && sample is null || sourceId is not null && row is { } current && current >= Rows(sourceId).Count)
                return null;
            var passed = EvaluateCondition(sourceId, row ?? 0, condition, observe);
            return (passed ? "Koşul sağlanıyor." : "Koşul sağlanmıyor.", passed ? "true" : "false",
                ReportValueType.Boolean, false);
        });
    }
    public ReportFormulaDebug TraceCell(string tableId, string section, int position, int column,
        int index, string? outputProfileId, CancellationToken cancellation)
    {
        using var _ = ReportCulture.Use(Culture);
        var sections = DebugSections(outputProfileId);
        var table = sections.SelectMany(page => page.Bands).SelectMany(band => band.Objects).OfType<ReportTableObject>()
            .SingleOrDefault(item => item.Id == tableId && item.Grid is not null)
            ?? throw new InvalidDataException("Hücreli tablo etkin çıktı profilinde bulunamadı.");
        // Only "header", "detail" and "footer" are accepted, and only detail uses the index as a
        // row.
        var rows = section switch
        {
            "header" => table.Grid!.Header, "detail" => [table.Grid!.Detail], "footer" => table.Grid!.Footer,
            _ => throw new InvalidDataException("Tablo bölümü geçersiz."),
        };
        var cell = position >= 0 && position < rows.Length
            ? rows[position].Cells.SingleOrDefault(item => item.Column == column) : null;
        if (cell is null)
            throw new InvalidDataException("Tablo hücresi bulunamadı.");
        // Header and footer cells trace without a row, as in CellValue's report scope.
        int? row = section == "detail" ? index : null;
        return Debug(row, null, cancellation, observe =>
        {
            if (row >= Rows(table.DataSourceId).Count)
                return null;
            var value = CellValue(table, cell, row, _report.VisibleTotalsOnly ? DetailVisibility(_report, sections) : null, observe);
            // A hiding rule blanks the display but keeps the raw value.
            var hidden = CellRule(table, cell, row, value, observe)?.Hide == true;
            return (hidden ? "" : value.Display, value.Raw, value.Type, hidden);
        });
    }
    private ReportPage[] DebugSections(string? outputProfileId)
        => ReportSections.PrintOrder(_report, this, ReportOutputProfiles.Resolve(_report, outputProfileId), true).ToArray();
    private static ReportFormulaDebug Debug(int? row, int? groupRows, CancellationToken cancellation,
        Func<Action<ReportFormulaStep>, (string? Value, string? Display, ReportValueType Type, bool Hidden)?> evaluate)
    {
        // A trace keeps at most 128 steps and 512 characters per value.
        const int maxSteps = 128, maxCharacters = 512;
        var steps = new List<ReportFormulaStep>();
        var truncated = false;
        string? Clip(string? value)
        {
            if (value is null || value.Length <= maxCharacters)
                return value;
            truncated = true;
            // A cut that would split a surrogate pair stops one character earlier.
            var cut = char.IsHighSurrogate(value[maxCharacters - 1]) ? maxCharacters - 1 : maxCharacters;
            return value[..cut] + "…";
        }
        void Observe(ReportFormulaStep step)
        {
            // Cancellation is checked at every step, so a long formula can be stopped partway
            // through.
            cancellation.ThrowIfCancellationRequested();
            // Steps beyond the limit are dropped and the trace is marked truncated.
            if (steps.Count >= maxSteps)
            {
                truncated = true;
                return;
            }
            steps.Add(step with { Value = Clip(step.Value) });
        }
        try
        {
            // Rows are reported 1-based. A null result means no sample was found.
            var result = evaluate(Observe);
            return new(Clip(result?.Value), Clip(result?.Display), result?.Type, row is null ? null : row.Value + 1, groupRows,
                result?.Hidden ?? false, [.. steps], result is null ? "Seçili parametrelerle örnek bulunamadı." : null, truncated);
        }
        catch (InvalidDataException exception)
        {
            // Evaluation errors become the message, together with the steps recorded so far.
            return new(null, null, null, row is null ? null : row.Value + 1, groupRows, false, [.. steps],
                exception.Message, truncated);
        }
    }
}
