/*
 * Builds, validates and applies drill-through links from one published report to another. Capture
 * and CaptureGroups turn a report's navigation rows or group ids into a ReportLinkResult, which
 * lists the ids a target may be opened with and, optionally, extra typed parameter values for each
 * id. Apply later checks an incoming PrintReportRequest against that result and merges in the
 * captured values. ValidateAsync and ValidateRoutes check link targets and actions before
 * publishing, and throw InvalidDataException with a user-facing message on the first failure.
 */
using System.Data;
using System.Text;
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal static class ReportLinks
{
    /// <summary>
    /// Parameter names a group link passes to its target; PeriodTypes gives their types at the same
    /// index.
    /// </summary>
    internal static readonly string[] Period = ["Baslangic", "Bitis"];
    private static readonly ReportValueType[] PeriodTypes = [ReportValueType.Date, ReportValueType.Date];
    /// <summary>
    /// Maps a target code back to the source code that links to it by default, e.g.
    /// "cari-hareketleri" gives "satis-ozeti"; any other code gives null.
    /// </summary>
    internal static string LegacySource(string target) => target switch
    {
        "fatura" => "satis-ozeti",
        "musteri-fatura" => "musteri-satis-ozeti",
        "cari-hareketleri" => "satis-ozeti",
        "musteri-cari-hareketleri" => "musteri-satis-ozeti",
        _ => null
    };
    /// <summary>
    /// An explicit target code and parameter on the link take priority; otherwise the target comes
    /// from the source code, e.g. "satis-ozeti" opens "fatura" by "SiparisId", and unknown sources
    /// give null. No parameter names or rows are set, so Apply checks only the id.
    /// </summary>
    internal static ReportLinkResult For(string source, ReportInvoiceLink link, int[] values) => link is
        { TargetCode: { } code, TargetParameter: { } parameter } ? new(code, parameter, values, null, null, null, false) : source switch
    {
        "satis-ozeti" => new("fatura", "SiparisId", values, null, null, null, false),
        "musteri-satis-ozeti" => new("musteri-fatura", "FaturaNo", values, null, null, null, false),
        _ => null
    };
    /// <summary>
    /// With mappings, each id keeps one row of typed values, one per mapping. Any id whose row
    /// fails conversion, or whose rows disagree, is dropped completely.
    /// </summary>
    internal static ReportLinkResult Capture(string code, ReportDefinition report, ReportInvoiceLink link, ReportDataContext data)
    {
        var mappings = link.Mappings ?? [];
        var navigationRows = data.NavigationRows(link);
        if (mappings.Length == 0)
            return For(code, link, navigationRows.Select(static row => row.Id).Distinct().ToArray());
        var rows = new Dictionary<int, JsonElement[]>();
        var duplicateIds = new HashSet<int>();
        // Types line up with mappings by index, so each navigation row is expected to list its
        // values in mapping order.
        var types = Types(report, link);
        foreach (var (id, values) in navigationRows)
        {
            var row = values.Select((value, index) => Convert(value, types[index])).ToArray();
            // An id seen twice with identical values is kept once. If the values differ, or any
            // value converts to Undefined, the id is marked, even when an earlier row for it was
            // accepted.
            if (row.Any(static value => value.ValueKind == JsonValueKind.Undefined) ||
                rows.TryGetValue(id, out var existing) &&
                !existing.Zip(row).All(pair => JsonElement.DeepEquals(pair.First, pair.Second)))
            {
                duplicateIds.Add(id);
                continue;
            }
            // TryAdd leaves the first accepted row in place for a repeated id.
            rows.TryAdd(id, row);
        }
        // Removal happens after the loop so that a later conflicting row also discards the row
        // accepted earlier for that id.
        foreach (var id in duplicateIds)
            rows.Remove(id);
        return new(link.TargetCode!, link.TargetParameter!,
            [.. rows.Keys],
            [.. mappings.Select(static binding => binding.TargetParameter)], types, rows, false);
    }
    /// <summary>
    /// Single throws when the link's data source, or a mapped column, matches none or more than one
    /// entry.
    /// </summary>
    private static ReportValueType[] Types(ReportDefinition report, ReportInvoiceLink link)
    {
        var columns = report.DataSources.Single(source => source.Id == link.SourceId).Columns;
        return [.. (link.Mappings ?? []).Select(mapping =>
            columns.Single(column => column.Name == mapping.Column).Type)];
    }
    /// <summary>
    /// Returns null when there are no ids or when either period parameter is missing or is not a
    /// "yyyy-MM-dd" string. Otherwise every id maps to the same two date values.
    /// </summary>
    internal static ReportLinkResult CaptureGroups(
        ReportGroupLink link, int[] ids, Dictionary<string, JsonElement> parameters)
    {
        var dates = Period.Select(name => parameters.GetValueOrDefault(name)).ToArray();
        // A missing parameter comes back as a default JsonElement with ValueKind Undefined, so it
        // fails the String check.
        if (ids.Length == 0 || dates.Any(date => date.ValueKind != JsonValueKind.String ||
            !DateOnly.TryParseExact(date.GetString(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _)))
            return null;
        return new(link.TargetCode, link.TargetParameter, ids, Period, PeriodTypes,
            ids.ToDictionary(id => id, _ => dates), false);
    }
    /// <summary>
    /// Returns a default (Undefined) element when the value does not fit its type. Text must be 1
    /// to 512 characters, and dates must match "yyyy-MM-dd" exactly. Numbers must be Int32 with
    /// only an optional leading sign, so "-12" converts but " 12" and "1,000" do not.
    /// </summary>
    internal static JsonElement Convert(string value, ReportValueType type) => type switch
    {
        ReportValueType.Text when value is { Length: > 0 and <= 512 } => JsonSerializer.SerializeToElement(value),
        ReportValueType.Date when DateOnly.TryParseExact(value, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            => JsonSerializer.SerializeToElement(date),
        ReportValueType.Number when int.TryParse(value,
            System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            => JsonSerializer.SerializeToElement(number),
        _ => default
    };
    /// <summary>
    /// Returns null to reject the request. Otherwise it returns the request unchanged, or a copy
    /// with the captured values merged into its parameters.
    /// </summary>
    internal static PrintReportRequest Apply(ReportLinkResult link, PrintReportRequest request)
    {
        var parameters = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Keys that differ only in case, such as "siparisId" and "SiparisId", collide in the
        // case-insensitive dictionary and reject the request.
        foreach (var item in request.Parameters ?? new Dictionary<string, JsonElement>())
            if (!parameters.TryAdd(item.Key, item.Value))
                return null;
        var selected = parameters.GetValueOrDefault(link.TargetParameter);
        // When the target parameter is SiparisId, the request's own SiparisId property wins.
        // Otherwise the id must be a JSON number that fits Int32, and anything else becomes 0,
        // which fails unless 0 was captured.
        var id = link.TargetParameter == nameof(PrintReportRequest.SiparisId) && request.SiparisId is { } requestId ? requestId :
            selected.ValueKind == JsonValueKind.Number && selected.TryGetInt32(out var number) ? number : 0;
        if (!link.Values.Contains(id))
            return null;
        // Links built by For carry no parameter names, so passing the id check is enough.
        if (link.ParameterNames is null)
            return request;
        var values = link.Rows?.GetValueOrDefault(id);
        if (values is null || values.Length != link.ParameterNames.Length)
            return null;
        for (var index = 0; index < link.ParameterNames.Length; index++)
        {
            // A caller may already supply a mapped parameter, but only with exactly the captured
            // value; any other value rejects the request.
            if (parameters.TryGetValue(link.ParameterNames[index], out var value) && !JsonElement.DeepEquals(value, values[index]))
                return null;
            parameters[link.ParameterNames[index]] = values[index];
        }
        return request with { Parameters = parameters };
    }
    /// <summary>
    /// True when the target's primary parameter is a linkable Number and each named parameter
    /// exists with the same type at the same index. Null names check only the primary.
    /// </summary>
    internal static bool Matches(ReportDefinition target, string primary, string[] names, ReportValueType[] types)
    {
        // ToDictionary throws if the target has two linkable parameters with the same name.
        var inputs = LinkParameters(target).ToDictionary(parameter => parameter.Name);
        return inputs.GetValueOrDefault(primary)?.Type == ReportValueType.Number &&
            (names is null || (types is not null && names.Length == types.Length && names.Zip(types).All(pair =>
                inputs.GetValueOrDefault(pair.First)?.Type == pair.Second)));
    }
    /// <summary>
    /// Route rules run first and need no I/O. Each link target is then looked up, first in pending
    /// definitions (reports published together in one batch), then in the store's active
    /// publication.
    /// </summary>
    internal static async Task ValidateAsync(ReportPublicationStore publications, string source, ReportDefinition report,
        bool protectedXrm, CancellationToken cancellation, IReadOnlyDictionary<string, ReportDefinition> pending = null)
    {
        async Task Check(string code, string parameter, string[] names, ReportValueType[] types)
        {
            var target = pending?.GetValueOrDefault(code);
            if (target is null && await publications.ReadActiveAsync(code, cancellation) is { } published)
                target = ReportXml.Read(published.Xml);
            if (target is null || !Matches(target, parameter, names, types))
                throw new InvalidDataException("Hedef raporun etkin yayınında eşlemelerdeki parametrelerin adlarını ve türlerini kontrol edin.");
        }
        ValidateRoutes(source, report, protectedXrm);
        if (report.InvoiceLink is { TargetCode: { } code, TargetParameter: { } parameter } link)
            await Check(code, parameter, link.Mappings?.Select(mapping => mapping.TargetParameter).ToArray(), Types(report, link));
        if (report.GroupLink is { } group)
            await Check(group.TargetCode, group.TargetParameter, Period, PeriodTypes);
    }
    /// <summary>
    /// Checks run in order and the first failure throws: invoice route, group route, URL actions,
    /// then object actions.
    /// </summary>
    internal static void ValidateRoutes(string source, ReportDefinition report, bool protectedXrm)
    {
        if (report.InvoiceLink is { TargetCode: { } code, TargetParameter: { } parameter } &&
            RouteError(source, code, parameter, false, protectedXrm) is { } message)
            throw new InvalidDataException(message);
        if (report.GroupLink is { } group && RouteError(source, group.TargetCode, group.TargetParameter, true, protectedXrm) is { } groupMessage)
            throw new InvalidDataException(groupMessage);
        if (protectedXrm && ReportActions.Every(report).Any(action => action.Kind == ReportActionKind.Url))
            throw new InvalidDataException("XRM korumalı raporlarda dış adres eylemi kullanılamaz.");
        // Under protectedXrm, any action returned by ReportActions.All is refused; otherwise such
        // an action may not target the source report itself.
        foreach (var action in ReportActions.All(report))
        {
            if (protectedXrm)
                throw new InvalidDataException("XRM korumalı raporlarda nesne eylemi kullanılamaz.");
            if (action.TargetCode == source)
                throw new InvalidDataException("Nesne eylemi için farklı bir hedef yayın seçin.");
        }
    }
    /// <summary>
    /// The first matching rule gives the message, and null means the route is allowed. Without
    /// protectedXrm, only the self-link and ValidCode rule applies. With it, a group link must go
    /// to "cari-hareketleri" by CariId, and an invoice link to "fatura" or "siparis-formu" by
    /// SiparisId.
    /// </summary>
    internal static string RouteError(string source, string code, string parameter, bool group, bool protectedXrm) =>
        source == code || !DesignerReportEndpoints.ValidCode(code) ? "Bu rapor için geçerli ve farklı bir hedef yayın seçin." :
        protectedXrm && group && (code != "cari-hareketleri" || parameter != nameof(XrmCustomer.CariId)) ? "XRM ara toplamını Cari Hareketleri kimliğine bağlayın." :
        protectedXrm && !group && (code is not ("fatura" or "siparis-formu") || parameter != nameof(PrintReportRequest.SiparisId)) ? "XRM fatura bağlantısı için geçerli bir hedef yayın seçin." : null;
    /// <summary>
    /// Only plain inputs can receive link values: no condition, no lookup, and a Number, Text or
    /// Date type whose InputType is null or the matching kind.
    /// </summary>
    internal static IEnumerable<ReportParameterDefinition> LinkParameters(ReportDefinition report) => report.Parameters.Where(input =>
        input.Condition is null && input.Lookup is null && input.Type switch
        {
            ReportValueType.Number => input.InputType is null or "integer",
            ReportValueType.Text => input.InputType is null or "text",
            ReportValueType.Date => input.InputType is null or "date",
            _ => false
        });
}
