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
