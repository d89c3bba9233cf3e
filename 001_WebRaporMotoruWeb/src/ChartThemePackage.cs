/*
 * Declares the types for exchanging a chart theme library: a package with a schema version and
 * theme histories, an import count of added themes and versions, and conflict and permission
 * exceptions.
 */
using System.Text.Json;
using Npgsql;
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

internal sealed record ChartThemeLibraryPackage(int SchemaVersion, ChartThemeHistory[] Themes);

internal sealed record ChartThemeLibraryImport(int AddedThemes, int AddedVersions);

internal sealed class ChartThemePackageConflictException(string message) : Exception(message);

internal sealed class ChartThemePackagePermissionException()
    : Exception("Yeni ortak tema ve sürüm eklemek için yayın yetkisi gerekli.");
