namespace WebRaporMotoru.Web;

/// <summary>List row for a chart theme.</summary>
internal sealed record ChartThemeSummary(Guid Id, string Name, int ActiveVersion);

/// <summary>One theme version with its publish timestamp.</summary>
internal sealed record ChartThemeVersion(int Number, DateTimeOffset PublishedAt, string[] Colors);

/// <summary>Full theme record incl. version history.</summary>
internal sealed record ChartThemeHistory(Guid Id, string Name, int ActiveVersion, ChartThemeVersion[] Versions);
