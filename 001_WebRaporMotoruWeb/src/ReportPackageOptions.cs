/*
 * Immutable records carry a report package import request: per-query choices keyed by Guid,
 * optional theme choices, update targets and flags, with an exception type that holds only a
 * message.
 */
using System.Text.Json;
using Microsoft.VisualBasic;

namespace WebRaporMotoru.Web;

internal sealed record PackageQueryChoice(Guid? ExistingQueryId, string? NewName, int? ExistingQueryVersion = null, Dictionary<string, string>? Columns = null);
/// <summary>
/// Only Titles and Queries must be given; IncludeAcceptance defaults to true and the other options
/// default to null.
/// </summary>
internal sealed record PackageImportOptions(string[] Titles, Dictionary<Guid, PackageQueryChoice> Queries, Dictionary<Guid, PackageThemeChoice>? Themes = null, PackageUpdateTarget[]? Updates = null, bool IncludeAcceptance = true, string? Preview = null, int[]? DetachBaseTemplates = null, ComponentPackageChoice? Components = null);
internal sealed record PackageQueryGuard(SavedQuery Query, bool Current);
internal sealed record PackageUpdateTarget(Guid ReportId, string DraftRevision, Guid? AcceptanceRevision = null, Guid? ChainAcceptanceRevision = null);
internal sealed class PackageConflictException(string message) : Exception(message);
