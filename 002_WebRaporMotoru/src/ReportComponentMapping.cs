/*
 * Bundles three optional string-keyed maps in a positional record, each null by default.
 */
namespace WebRaporMotoru;

public sealed record ReportComponentMapping(
    Dictionary<string, string>? Sources = null,
    Dictionary<string, Dictionary<string, string>>? Fields = null,
    Dictionary<string, string>? Parameters = null);
