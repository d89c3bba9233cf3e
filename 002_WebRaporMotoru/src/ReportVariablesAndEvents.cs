/*
 * Builds compiled report variables and visual event rules from a report definition, rejecting
 * anything inconsistent with an InvalidDataException. ReportVariables is built first;
 * ReportVisualEvents.Compile then uses its indexer to find SetVariable targets and its Types
 * method to let event conditions see variable types. Column definitions for a data source come
 * from the caller's columns function. ReportWatermark is a plain settings record with defaults.
 */
using System.IO;

namespace WebRaporMotoru;

internal sealed class ReportVariables
{
    /// <summary>
    /// Keyed by exact name; because uniqueness is checked case-insensitively, "Total" and "total"
    /// can never both exist, yet lookups through the indexer still need the exact case.
    /// </summary>
    private readonly Dictionary<string, Compiled> _variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Lazily filled cache of the per-source type maps returned by Types; a null source id is
    /// stored under the empty-string key.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, ReportValueType>> _types = new(StringComparer.Ordinal);

    public ReportVariables(ReportDefinition report, Func<string, ReportColumnDefinition[]> columns)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var references = ReportLookupCatalog.From(report);
        foreach (var variable in report.Variables)
        {
            // Rejects null entries, invalid ids and names repeated in any letter case.
            if (variable is null || !ReportDefinitionValidation.ValidId(variable.Name) || !names.Add(variable.Name))
                throw new InvalidDataException("Değişken adları geçerli ve benzersiz olmalı.");
            // Non-Report scopes need a data source, Group scope needs a group with that id on the
            // same data source, and only Group scope may carry a GroupId; for example a Row
            // variable with GroupId "g1" is rejected.
            if (!Enum.IsDefined(variable.Scope) || variable.Scope != ReportVariableScope.Report && variable.DataSourceId is null ||
                    variable.Scope == ReportVariableScope.Group && !report.Groups.Any(group => group.Id == variable.GroupId && group.DataSourceId == variable.DataSourceId) ||
                    variable.Scope != ReportVariableScope.Group && variable.GroupId is not null)
                throw new InvalidDataException($"'{variable.Name}' değişkeninin kapsamı, veri kaynağı veya grubu geçersiz.");
            try
            {
                // A data source id must be declared in report.DataSources before columns is asked
                // for it; a variable without a source compiles against no columns.
                ReportColumnDefinition[] definitions = variable.DataSourceId is { } sourceId
                        ? report.DataSources.Any(item => item.Id == sourceId)
                        ? columns(sourceId)
                        : throw new InvalidDataException("Değişkenin veri kaynağı bulunamadı.")
                        : Array.Empty<ReportColumnDefinition>();
                (ReportValueType type, Func<ReportExpressions.Evaluation, object?> compiled) = ReportExpressions.VariableFormula(
                    variable.Formula, definitions, report.Parameters, variable.Scope, references);
                // Names were already checked as unique, so this Add cannot meet a duplicate key.
                _variables.Add(variable.Name, new Compiled(variable, type, compiled));
            }
            catch (InvalidDataException exception)
            {
                // Prefixes the failing variable's name and keeps the original exception as the
                // inner one.
                throw new InvalidDataException($"'{variable.Name}' değişkeni · {exception.Message}", exception);
            }
        }
    }

    public Compiled this[string name] => _variables.GetValueOrDefault(name) ??
        throw new InvalidDataException($"'{name}' değişkeni bulunamadı.");
    /// <summary>
    /// Returns Report-scoped variables plus those bound to sourceId; with a null sourceId this is
    /// only the Report-scoped ones. The result is cached per source, which holds because _variables
    /// is not changed after the constructor.
    /// </summary>
    public IReadOnlyDictionary<string, ReportValueType> Types(string? sourceId)
    {
        string source = sourceId ?? "";
        if (!_types.TryGetValue(source, out var types))
        {
            types = _variables.Values.Where(variable =>
                    variable.Definition.Scope == ReportVariableScope.Report ||
                    variable.Definition.DataSourceId == sourceId)
                .ToDictionary(
                    variable => variable.Definition.Name,
                    variable => variable.Type,
                    StringComparer.Ordinal);
            _types.Add(source, types);
        }
        return types;
    }
    internal sealed record Compiled(ReportVariableDefinition Definition, ReportValueType Type,
        Func<ReportExpressions.Evaluation, object?> Evaluate);
}

internal static class ReportVisualEvents
{
    /// <summary>
    /// Band is null for Preparation events, Condition is null when no condition text was given, and
    /// Value is set only for SetVariable.
    /// </summary>
    internal sealed record Rule(ReportVisualEvent Definition, ReportBand? Band, string? Source,
        Func<ReportExpressions.Evaluation, bool>? Condition,
        Func<ReportExpressions.Evaluation, object?>? Value);

    internal static Rule[] Compile(ReportDefinition report, ReportVariables variables,
        Func<string, ReportColumnDefinition[]> columns)
    {
        // A null Events array fails here too, since the pattern also requires a non-null array.
        if (report.Events is not { Length: <= 128 })
            throw new InvalidDataException("En fazla 128 görsel olay tanımlanabilir.");
        if (report.Events.Length == 0) return [];
        // Indexes bands from the main, additional and subreport pages, so band ids must be unique
        // across all of them or ToDictionary throws.
        var bands = report.AdditionalPages.Prepend(report.Page).Concat(report.SubreportPages)
            .SelectMany(page => page.Bands)
            .ToDictionary(band => band.Id, StringComparer.Ordinal);
        // Child bands are left out of the search space used when an event names no band.
        var hideableBands = bands.Values.Where(band => band.Kind != ReportBandKind.Child).ToArray();
        var rules = new List<Rule>();
        var references = ReportLookupCatalog.From(report);
        foreach (var entry in report.Events)
        {
            if (entry is null || !Enum.IsDefined(entry.Trigger) || !Enum.IsDefined(entry.Action) ||
                    !ReportDefinitionValidation.ValidId(entry.Target))
                throw new InvalidDataException("Olay zamanı, eylemi veya hedefi geçersiz.");
            var band = entry.BandId is null ? null : bands.GetValueOrDefault(entry.BandId);
            // Preparation events must name no band, Detail events need a Data band and GroupEnd
            // events need a GroupFooter band; any other trigger fails. An unknown BandId yields a
            // null band and so fails Detail and GroupEnd.
            if (entry.Trigger == ReportEventTrigger.Preparation ? entry.BandId is not null :
                    entry.Trigger == ReportEventTrigger.Detail ? band?.Kind != ReportBandKind.Data :
                    entry.Trigger != ReportEventTrigger.GroupEnd || band?.Kind != ReportBandKind.GroupFooter)
                throw new InvalidDataException("Olay için geçerli bir detay veya grup altlığı bandı seçin.");
            // Uses the band's own data source, or else that of the band's group.
            string? source = band?.DataSourceId ?? report.Groups.FirstOrDefault(group => group.Id == band?.GroupId)?.DataSourceId;
            var definitions = source is null ? [] : columns(source);
            string? condition = entry.Condition;
            var compiledCondition = condition is { Length: > 0 } ?
                ReportExpressions.Condition(condition, definitions, report.Parameters, variables.Types(source)) : null;
            Func<ReportExpressions.Evaluation, object?>? compiledValue = null;
            if (entry.Action == ReportEventAction.SetVariable)
            {
                var target = variables[entry.Target];
                // Maps the trigger to the only variable scope it may set.
                var scope = entry.Trigger switch
                {
                    ReportEventTrigger.Detail => ReportVariableScope.Row,
                    ReportEventTrigger.GroupEnd => ReportVariableScope.Group,
                    _ => ReportVariableScope.Report
                };
                // Beyond the scope, non-Report targets must share the event's source and group;
                // for example, a GroupEnd event on the footer of group "g1" can only set a Group
                // variable with GroupId "g1" on the same source. A value expression is always
                // required.
                if (scope != target.Definition.Scope || scope != ReportVariableScope.Report &&
                        (source != target.Definition.DataSourceId || band?.GroupId != target.Definition.GroupId) ||
                        string.IsNullOrWhiteSpace(entry.Value))
                    throw new InvalidDataException("Olay değişkeninin kapsamı ve değer ifadesi uyuşmuyor.");
                (ReportValueType valueType, compiledValue) = ReportExpressions.VariableFormula(
                    entry.Value, definitions, report.Parameters, scope, references);
                // The compiled value type must equal the type the variable was compiled with.
                if (valueType != target.Type)
                    throw new InvalidDataException("Olay değişkeninin değeri türüyle uyuşmuyor.");
            }
            else
            {
                // Without a band, targets are searched in every non-child band; otherwise only in
                // that band.
                var scopedBands = band is null ? hideableBands : [band];
                var targetObject = scopedBands.SelectMany(item => item.Objects).FirstOrDefault(item => item.Id == entry.Target);
                if (entry.Action == ReportEventAction.Hide)
                {
                    // Hide takes no value and may target either an object or a band in the search
                    // space.
                    if (entry.Value is not null || targetObject is null && !scopedBands.Any(item => item.Id == entry.Target))
                        throw new InvalidDataException("Gizleme eylemi geçerli bir bant veya nesne hedeflemeli.");
                }
                else if (targetObject is not (ReportTextObject or ReportTableObject) ||
                        entry.Value is not ['#', _, _, _, _, _, _] color ||
                        !color[1..].All(Uri.IsHexDigit))
                    throw new InvalidDataException("Olay rengi ve metin veya tablo hedefi geçerli olmalı.");
            }
            // Rules are kept in the same order as report.Events.
            rules.Add(new Rule(entry, band, source, compiledCondition, compiledValue));
        }
        return [.. rules];
    }
}

public sealed record ReportWatermark
{
    internal const int MaxTextLength = 80;
    internal static readonly decimal MaxFontSizePt = 600;
    /// <summary>
    /// Text and ResourceId are left out of serialized JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ResourceId { get; init; }
    public string FontFamily { get; init; } = "ReportSans";
    public decimal FontSizePt { get; init; } = 96;
    public bool Bold { get; init; } = true;
    public string Color { get; init; } = "#8a94a0";
    public decimal ImageWidth { get; init; } = 100;
    public decimal Opacity { get; init; } = 0.15m;
    public decimal Angle { get; init; } = -45;
    /// <summary>
    /// Position and Layer have no initializer, so they default to the enums' zero value.
    /// </summary>
    public ReportWatermarkPosition Position { get; init; }
    public ReportWatermarkLayer Layer { get; init; }
}
