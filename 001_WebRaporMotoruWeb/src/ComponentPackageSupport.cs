/*
 * Immutable records describe a packaged library of components and styles, the user's copy
 * selection, and a plan that pairs that library with per-item moves.
 */
using System;

namespace WebRaporMotoru.Web;

sealed record PackageComponentHistory(Guid Id, string Name, string Category, string Description, int ActiveVersion, ComponentVersion[] Versions);

sealed record PackageComponentLibrary(PackageComponentHistory[] Components, ReportStyleVersion[] Styles);

/// <summary>Kullanıcının aktarmada işaretlediği bileşen ve stil kimlikleri.</summary>
sealed record ComponentPackageChoice(Guid[] CopyComponents, Guid[] CopyStyles);

/// <summary>
/// Added, Reused and Conflict are plain stored values, and this record applies no checks to them.
/// </summary>
sealed record ComponentPackageMove(string Kind, Guid SourceId, Guid TargetId, string Name, int Added, int Reused, bool Conflict);
sealed record ComponentPackagePlan(PackageComponentLibrary Library, ComponentPackageMove[] Moves);
