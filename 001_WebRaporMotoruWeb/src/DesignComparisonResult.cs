/*
 * Immutable records describing a comparison between a published and a draft design: change counts,
 * each item's locations and positions, and per-property before/after values.
 */
namespace WebRaporMotoru.Web;

internal sealed record DesignComparisonResult(int Version, int Added, int Removed, int Moved,
    int Modified, DesignItemChange[] Items);

internal sealed record DesignItemChange(string Id, string Kind, string Name, string Status,
    string? PublishedLocation, string? DraftLocation, int? PublishedPosition,
    int? DraftPosition, int PropertyCount, DesignPropertyChange[] Properties);

internal sealed record DesignPropertyChange(string Path, string? Published, string? Draft);
