/*
 * Immutable records describing a link to another report: its code, title, version and the typed,
 * labelled parameters it accepts.
 */
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed record ReportLinkParameter(
    string Name,
    string Label,
    ReportValueType Type);

internal sealed record ReportLinkTarget(
    string Code,
    string Title,
    int Version,
    ReportLinkParameter[] Parameters);
