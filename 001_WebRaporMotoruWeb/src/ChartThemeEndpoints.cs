using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;

namespace WebRaporMotoru.Web;

internal sealed record CreateChartThemeRequest(string Name, string[] Colors);

/// <summary>
/// Carries the active and latest numbers the caller last saw, alongside the new colours.
/// </summary>
internal sealed record PublishChartThemeRequest(
    string[] Colors, int ExpectedActive, int ExpectedLatest);

internal enum ChartThemeWriteResult
{
    Saved,
    Conflict,
    Missing
}

/// <summary>One report moved from FromVersion to the re-versioned ToVersion by a theme batch.</summary>
internal sealed record ThemePublicationChange(Guid ReportId, int FromVersion, int ToVersion);

internal sealed record ThemeBatchReport(Guid ReportId, string Title, string Code, int FromVersion, int ToVersion);

internal sealed record ThemeBatch(
    Guid Id,
    int ThemeVersion,
    DateTimeOffset PublishedAt,
    ThemeBatchReport[] Reports,
    DateTimeOffset? RolledBackAt = null);

/// <summary>
/// NextVersion is set only when the active published version uses an older palette of the theme.
/// </summary>
internal sealed record ThemeUsage(
    Guid ReportId,
    string Title,
    string Connection,
    string? Code,
    int? ActiveVersion,
    int[] DraftVersions,
    int[] PublishedVersions,
    int? NextVersion);

internal sealed record ThemeUsagePreview(ThemeUsage[] Reports, ThemeBatch[] Batches);

internal sealed class ThemeBatchConflictException()
    : Exception("Temayı kullanan raporlar önizlemeden sonra değişti. Önizlemeyi yenileyip tekrar deneyin.");
