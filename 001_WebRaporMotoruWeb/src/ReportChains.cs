/*
 * Builds and checks the graph of links between published reports. Links reads up to two edges from
 * each publication, one for its group subtotal link and one for its invoice or row link. Check
 * takes the codes connected to the given roots with edge direction ignored. It then validates each
 * edge against the target's routing rules and inputs and looks for cycles, producing error or
 * warning findings. Finally it orders the edges depth-first from reports that nothing links to.
 * RelatedCodes exposes the same connected set without validation.
 */
namespace WebRaporMotoru.Web;
/// <summary>
/// Source and Target are report codes. The first mapping is the key parameter, which Check passes
/// to the route check.
/// </summary>
internal sealed record ReportChainEdge(
    string Source,
    string Target,
    string Trigger,
    ReportChainMapping[] Mappings);
/// <summary>
/// Severity is "error" or "warning" as Check produces it.
/// </summary>
internal sealed record ReportChainFinding(
    string Severity,
    string Source,
    string Target,
    string Message);
internal sealed record ReportChain(
    ReportChainNode[] Nodes,
    ReportChainEdge[] Edges,
    ReportChainFinding[] Findings);
internal sealed class ReportChainConflict : Exception
{
    public ReportChainConflict(string message) : base(message)
    {
    }
}
internal static class ReportChains
{
    internal static ReportChain Check(
        IReadOnlyDictionary<string, ChainPublication> catalog,
        IEnumerable<string> roots,
        bool protectedXrm = false)
    {
        // The flag named invoice is true for group-subtotal edges and false for invoice edges.
        var all = catalog.Values.SelectMany(Links).ToArray();
        // Edges are treated as undirected, so reports that only link into the roots are included
        // too.
        var visited = ConnectedCodes(
            all.Select(link => link.Edge),
            roots);
        var nodes = catalog.Values
            .Where(item => visited.Contains(item.Code))
            .Select(item => new ReportChainNode(item.Code, item.Title, item.Version, item.Draft))
            .ToArray();
        var links = all
            .Where(link => visited.Contains(link.Edge.Source))
            .ToArray();
        // Directed adjacency, used only for cycle detection.
        var reachable = links.ToLookup(
            link => link.Edge.Source,
            link => link.Edge.Target,
            StringComparer.OrdinalIgnoreCase);
        var findings = new List<ReportChainFinding>();
        foreach (var (edge, invoice) in links)
        {
            var source = catalog[edge.Source];
            var target = catalog.GetValueOrDefault(edge.Target);
            var title = target?.Title ?? edge.Target;
            void Add(string message, string severity = "error") =>
                findings.Add(new ReportChainFinding(
                    severity, edge.Source, edge.Target,
                    $"{source.Title} → {title} · {message}"));

            // A route error is reported alone, and the edge's other checks are skipped.
            var routeError = ReportLinks.RouteError(
                source.Code, edge.Target, edge.Mappings[0].Target, invoice,
                protectedXrm && XrmOfficeAccess.Protected(source.Code));
            if (routeError != null)
            {
                Add(routeError);
                continue;
            }

            if (target is null)
            {
                Add($"'{edge.Target}' koduyla etkin bir hedef yayın bulunamadı.");
                continue;
            }
            // If the source can be reached from the target, this edge closes a cycle, so every
            // edge on that cycle gets this finding.
            if (Reachable(edge.Target, edge.Source, reachable))
                Add("Rapor bağlantıları bir döngü oluşturuyor.");

            IReadOnlyList<ReportInputDefinition> inputs;
            // Reading inputs can fail; only these two exception types become findings, and the
            // edge's remaining checks are skipped.
            try
            {
                inputs = target.Inputs;
            }
            catch (Exception exception) when (exception is InvalidDataException or QueryDesignException)
            {
                Add("Hedef parametreleri okunamadı. " + exception.Message);
                continue;
            }
            // Only parameters returned by LinkParameters may receive linked values.
            var free = ReportLinks.LinkParameters(target.Definition).Select(parameter => parameter.Name)
                .ToHashSet(StringComparer.Ordinal);
            // Each mapping gets at most one finding: missing target first, then type mismatch,
            // then a parameter that is not linkable.
            foreach (var mapping in edge.Mappings)
            {
                var input = inputs.FirstOrDefault(parameter => parameter.Name == mapping.Target);
                if (input is null)
                {
                    Add($"Hedef parametresi '{mapping.Target}' bulunamadı.");
                }
                else if (input.Type != mapping.Type)
                {
                    Add($"'{mapping.Target}' için {TypeLabel(mapping.Type)} bekleniyor, hedefte {TypeLabel(input.Type)} var.");
                }
                else if (!free.Contains(input.Name))
                {
                    Add($"'{mapping.Target}' koşullu veya listeden seçilen bir parametre. Rapor bağlantısında kullanılamaz.");
                }
            }
            // These targets receive Subeler from the sample ERP, so they must declare it as an
            // unconditional integer list.
            var adapted = edge.Target is "musteri-fatura" or "musteri-cari-hareketleri";
            if (adapted &&
                !inputs.Any(input => input is {
                    Name: "Subeler",
                    Type: "integer-list",
                    Condition: null,
                }))
            {
                Add("Örnek ERP'nin gönderdiği 'Subeler' parametresi tamsayı listesi olmalı.");
            }
            // Unmapped required inputs are only warnings when the target is neither adapted, nor
            // fatura or cari-hareketleri, nor a protected target; in those cases they stay errors.
            var warning = !adapted &&
                !(edge.Target is "fatura" or "cari-hareketleri") &&
                !(protectedXrm && XrmOfficeAccess.Protected(edge.Target));
            // Required means not optional and without a condition. Subeler is exempt on adapted
            // targets because it arrives separately.
            foreach (var missing in inputs.Where(input =>
                !input.Optional && input.Condition is null &&
                (!adapted || input.Name != "Subeler") &&
                edge.Mappings.All(mapping => mapping.Target != input.Name)))
            {
                Add($"Zorunlu '{missing.Name}' parametresi eşlenmemiş.",
                    warning ? "warning" : "error");
            }
        }

        // The order begins at nodes that no edge targets, then tries all nodes, so edges inside
        // cycles are still emitted. For example, a→b and b→c visit a, add a→b, visit b and add
        // b→c.
        var usable = links.Select(link => link.Edge).ToArray();
        var bySource = usable.ToLookup(edge => edge.Source, StringComparer.OrdinalIgnoreCase);
        var destinations = usable.Select(edge => edge.Target)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<ReportChainEdge>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(string code)
        {
            // Marking a code as seen ensures each source's outgoing edges are emitted once and the
            // recursion stops on cycles.
            if (!seen.Add(code)) return;
            foreach (var edge in bySource[code])
            {
                ordered.Add(edge);
                Visit(edge.Target);
            }
        }

        foreach (var node in nodes.Where(node => !destinations.Contains(node.Code)).Concat(nodes))
            Visit(node.Code);
        return new ReportChain(nodes, ordered.ToArray(), findings.ToArray());
    }
    internal static HashSet<string> RelatedCodes(
        IReadOnlyDictionary<string, ChainPublication> catalog,
        IEnumerable<string> roots) => ConnectedCodes(
        catalog.Values.SelectMany(Links).Select(link => link.Edge),
        roots);
    /// <summary>
    /// Breadth-first search over edges in both directions, case-insensitive. Roots are included
    /// even when they have no edges.
    /// </summary>
    private static HashSet<string> ConnectedCodes(
        IEnumerable<ReportChainEdge> links,
        IEnumerable<string> roots)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>(roots);
        var neighbours = links
            .SelectMany(link => new[]
            {
                (From: link.Source, To: link.Target),
                (From: link.Target, To: link.Source),
            })
            .ToLookup(item => item.From, item => item.To, StringComparer.OrdinalIgnoreCase);
        while (queue.TryDequeue(out var code))
        {
            if (!visited.Add(code)) continue;
            foreach (var next in neighbours[code]) queue.Enqueue(next);
        }
        return visited;
    }
    private static IEnumerable<(ReportChainEdge Edge, bool Invoice)> Links(ChainPublication source)
    {
        // A cheap text check on the XML avoids building the definition for reports without links.
        if (!source.Xml.Contains("<InvoiceLink", StringComparison.Ordinal) &&
            !source.Xml.Contains("<GroupLink", StringComparison.Ordinal)) yield break;
        var report = source.Definition;
        // Groups.Single throws if the group id is missing or duplicated. The mappings are the
        // group column as an integer plus each period name mapped to itself as a date.
        if (report.GroupLink is { } group)
        {
            var adjectives ="Ara toplam · " +
                report.Groups.Single(item => item.Id == group.GroupId).Column;
            var groupLink = new ReportChainEdge(
                source.Code, group.TargetCode, adjectives,
                new[] { new ReportChainMapping(group.Column, group.TargetParameter, "integer") }
                    .Concat(ReportLinks.Period.Select(name => new ReportChainMapping(name, name, "date")))
                    .ToArray());
            yield return (groupLink, true);
        }
        // An edge is produced only when both the target code and the target parameter are set.
        // Extra mapping types follow the source column type: Number becomes integer, Date becomes
        // date, and anything else becomes text.
        if (report.InvoiceLink is { TargetCode: { } target, TargetParameter: { } parameter } invoice)
        {
            var columns = report.DataSources.Single(item => item.Id == invoice.SourceId).Columns;
            var edge = new ReportChainEdge(
                source.Code, target,
                invoice.RowLinks ? "Tablo satırı" : "Rapor bağlantısı",
                new[] { new ReportChainMapping(invoice.Column, parameter, "integer") }
                    .Concat((invoice.Mappings ?? Array.Empty<ReportLinkMapping>()).Select(mapping =>
                    {
                        var column = mapping.Column;
                        var targetParameter = mapping.TargetParameter;
                        var type = columns.Single(column => column.Name == mapping.Column).Type switch
                        {
                            ReportValueType.Number => "integer",
                            ReportValueType.Date => "date",
                            _ => "text",
                        };
                        return new ReportChainMapping(column, targetParameter, type);
                    }))
                    .ToArray());
            yield return (edge, false);
        }
    }
    /// <summary>
    /// Directed breadth-first search; it returns true at once when start equals target.
    /// </summary>
    private static bool Reachable(string start, string target, ILookup<string, string> outgoing)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { start };
        var queue = new Queue<string>();
        queue.Enqueue(start);
        while (queue.TryDequeue(out var code))
        {
            if (code.Equals(target, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var next in outgoing[code])
                if (visited.Add(next)) queue.Enqueue(next);
        }
        return false;
    }
    /// <summary>
    /// Turkish labels for finding messages; unknown type names pass through unchanged.
    /// </summary>
    private static string TypeLabel(string type) => type switch
    {
        "integer" => "tamsayı",
        "decimal" => "ondalık sayı",
        "date" => "tarih",
        "text" => "metin",
        "integer-list" => "tamsayı listesi",
        _ => type,
    };
}
