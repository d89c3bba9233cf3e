using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>
/// One compact action entry: the atomic value bindings evaluated from the source report's
/// (actionless) preparation, the target report code and the resolved named parameters. Each
/// resolved value is non-empty and at most 512 characters long.
/// </summary>
internal sealed record ReportActionEntry(string Key, string TargetCode, string[] Names, string[] Values);

/// <summary>
/// Builds the compact `a0…` action-entry table for a rendered response and resolves a published entry
/// back into a parametrized target request.
/// </summary>
internal static class ReportActions
{
    /// <summary>Upper bound on distinct entries, guarding the inline client JSON payload.</summary>
    internal const int MaxEntries = 5000;

    /// <summary>Every object action in the report (page, additional pages, bands), for link resolution and validation.</summary>
    internal static IEnumerable<ReportObjectAction> Every(ReportDefinition report) =>
        report.AdditionalPages.Prepend(report.Page).SelectMany(page => page.Bands)
            .SelectMany(band => band.Objects).Select(item => item.Action).OfType<ReportObjectAction>();

    /// <summary>Object actions that open another report — the chaining kind.</summary>
    internal static IEnumerable<ReportObjectAction> All(ReportDefinition report) =>
        Every(report).Where(action => action.Kind == ReportActionKind.Report);

    /// <summary>
    /// Captures the shared action-value table from the report's (actionless) preparation. Returns null
    /// when the report declares no object action, or has none whose bindings resolved to values.
    /// </summary>
    internal static (ReportActionEntry[] Entries, Func<PreparedObject, string> KeyOf)? Capture(
        ReportDefinition report, ReportDataContext data, PreparedReport prepared)
    {
        // Without any report-opening action there is nothing to capture, so the prepared pages are
        // never scanned.
        if (!All(report).Any()) return null;
        var entries = new List<ReportActionEntry>();
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keyed by instance, so prepared objects that compare equal still each get their own key.
        var byObject = new Dictionary<PreparedObject, string>(ReferenceEqualityComparer.Instance);
        foreach (var item in prepared.Pages.SelectMany(page => page.Objects))
        {
            if (item.Definition.Action is not ReportObjectAction { Kind: ReportActionKind.Report } action) continue;
            // A null/empty or oversized (e.g. binary) resolved value cannot be embedded in the client JSON payload.
            var values = action.Bindings.Select(binding => data.ActionValue(binding.Value, item.RowIndex,
                item.GroupId, item.GroupStart)).ToArray();
            // One unusable value drops the whole object, which then has no key and gets null from
            // KeyOf.
            if (values.Any(value => string.IsNullOrEmpty(value) || value.Length > 512)) continue;
            var names = action.Bindings.Select(binding => binding.Parameter).ToArray();
            // Separator is a C0 control character that cannot occur inside an XML-serialized value, so the key cannot collide.
            var identity = string.Join('\x1F', new[] { action.TargetCode }.Concat(names).Concat(values));
            // Objects with the same target, names and values share one entry, so the table grows
            // with distinct links rather than with clicked objects.
            if (!index.TryGetValue(identity, out var key))
            {
                // Past the cap, new identities are dropped and their objects get no key, but
                // identities already in the table are still reused.
                if (entries.Count >= MaxEntries) continue;
                // Keys are 1-based in insertion order: the first entry is "a1" and the 5000th is
                // "a5000".
                key = "a" + (entries.Count + 1).ToString(CultureInfo.InvariantCulture);
                index.Add(identity, key);
                entries.Add(new ReportActionEntry(key, action.TargetCode, names, values));
            }
            byObject.Add(item, key);
        }
        return entries.Count == 0 ? null : (entries.ToArray(), item => byObject.GetValueOrDefault(item));
    }

    /// <summary>
    /// Resolves an authenticated action entry into a parametrized target request: the source request's
    /// named parameters are inherited and the entry's names are filled from its recorded values. Null
    /// when the request repeats a parameter name or an entry value contradicts an inherited caller value.
    /// Unknown target parameters and unconvertible values are rejected — authorization runs on the
    /// resolved target request afterwards.
    /// </summary>
    internal static PrintReportRequest? Apply(ReportActionEntry entry, ReportDefinition target, PrintReportRequest request)
    {
        // Parameters the target report exposes to links.
        var declared = ReportLinks.LinkParameters(target).ToDictionary(parameter => parameter.Name, StringComparer.Ordinal);
        // Keyed case-insensitively so a differently-cased request parameter cannot slip past an action value.
        var resolved = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Missing parameters count as none; "Id" and "ID" together clash under the
        // case-insensitive keys and yield null.
        foreach (var pair in request.Parameters ?? new Dictionary<string, JsonElement>())
            if (!resolved.TryAdd(pair.Key, pair.Value)) return null;
        for (var index = 0; index < entry.Names.Length; index++)
        {
            // An undeclared name throws instead of returning null, unlike a caller conflict.
            if (!declared.TryGetValue(entry.Names[index], out var parameter))
                throw new InvalidDataException("Hedef raporda '" + entry.Names[index] + "' parametresi bulunamadı veya eylemle doldurulamıyor.");
            var value = ReportLinks.Convert(entry.Values[index], parameter.Type);
            // Undefined is how Convert reports a value it could not turn into the parameter type.
            if (value.ValueKind == JsonValueKind.Undefined)
                throw new InvalidDataException("Eylem değeri hedef raporun '" + parameter.Name + "' parametresinin türüyle uyuşmuyor.");
            // An inherited caller value survives only when it matches the action value.
            if (resolved.TryGetValue(parameter.Name, out var inherited) && !JsonElement.DeepEquals(inherited, value)) return null;
            // An inherited key keeps its own casing; only its value is replaced.
            resolved[parameter.Name] = value;
        }
        return request with { Parameters = resolved };
    }
}
