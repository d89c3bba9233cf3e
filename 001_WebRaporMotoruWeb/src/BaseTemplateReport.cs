/*
 * Immutable records describe reports using a base template and an update pairing one version with
 * target reports; a separate exception carries conflict messages.
 */
namespace WebRaporMotoru.Web;

using System;

/// <summary>
/// Either version number may be null.
/// </summary>
internal sealed record BaseTemplateUse(
    Guid ConnectionId,
    Guid ReportId,
    string Title,
    string Revision,
    int? DraftVersion,
    int? PublishedVersion);

internal sealed record BaseTemplateTarget(
    Guid ConnectionId,
    Guid ReportId,
    string Revision);

internal sealed record BaseTemplateUpdate(
    int Version,
    BaseTemplateTarget[] Reports);

internal sealed class BaseTemplateConflict : Exception
{
    public BaseTemplateConflict(string message)
        : base(message)
    {
    }
}
