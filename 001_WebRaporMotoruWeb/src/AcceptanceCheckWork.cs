/*
 * Immutable work item holding a check's id, connection, XML, queries and version baseline.
 */
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record AcceptanceCheckWork(
    Guid Id,
    Guid ConnectionId,
    string Xml,
    string Queries,
    AcceptanceVersionBaseline Baseline
);
