/*
 * Records listing a report's component uses by band, kept separately for draft and published, with
 * an optional active version.
 */
namespace WebRaporMotoru.Web;

internal sealed record ComponentUsage(
    Guid ConnectionId,
    Guid ReportId,
    string Title,
    string Connection,
    string Code,
    int? ActiveVersion,
    ComponentUse[] Draft,
    ComponentUse[] Published
);

internal sealed record ComponentUse(
    string BandId,
    Guid? PlacementId,
    int Version,
    string[] ObjectIds
);
