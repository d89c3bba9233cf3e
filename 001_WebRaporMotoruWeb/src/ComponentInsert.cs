/*
 * Record bundling a report definition, version, band ids, mapping and X/Y position.
 */
namespace WebRaporMotoru.Web;

internal sealed record ComponentInsert(
    ReportDefinition Document,
    int Version,
    string[] BandIds,
    ReportComponentMapping Mapping,
    decimal X,
    decimal Y
);
