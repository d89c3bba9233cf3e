/*
 * Records for a batch request naming one item version and its report selections, each with raw
 * JSON parameters.
 */
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed record ComponentBatchRequest(
    string Kind,
    Guid ItemId,
    int Version,
    ComponentBatchSelection[] Reports
);

internal sealed record ComponentBatchSelection(
    Guid ConnectionId,
    Guid ReportId,
    int ActiveVersion,
    Dictionary<string, JsonElement> Parameters
);
