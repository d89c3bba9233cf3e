using System.Text.Json;

namespace WebRaporMotoru.Web;

/// <summary>One report version offered as a chain source or target; <c>Draft</c> marks an unpublished draft.</summary>
internal sealed record ReportChainNode(string Code, string Title, int? Version, bool Draft);

/// <summary>One chain mapping from a source to a target parameter, with its type.</summary>
internal sealed record ReportChainMapping(string Source, string Target, string Type);

/// <summary>
/// A report version whose XML and data snapshot are already in memory, with its parsed definition and
/// resolved parameter descriptions computed on demand.
/// </summary>
internal sealed record ChainPublication(Guid ReportId, string Code, string Title, int? Version, string Xml,
    string Snapshot, bool Draft = false)
{
    /// <summary>The parsed report, deserialized at most once per publication.</summary>
    private ReportDefinition? _definition;

    /// <summary>
    /// Parsing happens on first read, so malformed XML surfaces here rather than when the record is
    /// created.
    /// </summary>
    internal ReportDefinition Definition => _definition ??= ReportXml.Read(Xml);

    /// <summary>Resolved parameter descriptions, likewise computed at most once per publication.</summary>
    private IReadOnlyList<ReportInputDefinition>? _inputs;

    /// <summary>
    /// Reading this also parses the XML through Definition, and a malformed snapshot surfaces on
    /// first read.
    /// </summary>
    internal IReadOnlyList<ReportInputDefinition> Inputs => _inputs ??= DesignerDataLoader.DescribeInputs(Definition,
        JsonSerializer.Deserialize<Dictionary<string, PublishedQuery>>(Snapshot, JsonSerializerOptions.Web));
}
