/*
 * Manages the shared chart-theme library dependencies of report packages. Validate checks that a
 * package carries exactly the library themes its reports use, with matching palettes. On import,
 * Resolve turns the user's choices into bindings from a package theme and version to an installed
 * theme version, and keeps unchosen themes as a library to install. Remap then rewrites each
 * report's chart themes through those bindings.
 */
namespace WebRaporMotoru.Web;

internal sealed record PackageThemeChoice(Guid ExistingThemeId, Dictionary<int, int> Versions);
internal sealed record PackageThemePlan(
    ChartThemeLibraryPackage? Library,
    Dictionary<(Guid Id, int Version), ThemeBinding> Bindings);
internal sealed record ThemeBinding(Guid Id, int Version, string[] Colors);

internal static class ReportPackageThemes
{
    internal static Guid[] Ids(IEnumerable<ReportDefinition> reports)
        => References(reports).Select(theme => theme.LibraryThemeId!.Value).Distinct().ToArray();
    internal static void Validate(IEnumerable<ReportDefinition> reports, ChartThemeLibraryPackage package)
    {
        var themes = ChartThemeLibraryStore.ValidatePackage(package).ToDictionary(theme => theme.Id);
        var used = References(reports).ToArray();
        // A package theme that no report uses, or a used id with no package theme, changes one
        // side of this count and fails.
        if (themes.Count != used.Select(theme => theme.LibraryThemeId).Distinct().Count())
            throw new InvalidDataException("Paketin ortak tema bağımlılıkları eksik veya fazla.");
        foreach (var theme in used)
        {
            // A missing theme or version leaves null; palettes must match in order, with letter
            // case ignored.
            var version = themes.TryGetValue(theme.LibraryThemeId!.Value, out var history)
                ? history.Versions.SingleOrDefault(item => item.Number == theme.LibraryVersion) : null;
            if (version is null || !theme.Colors.SequenceEqual(version.Colors, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException($"'{theme.Name}' grafiğinin kitaplık sürümü veya paleti paketle uyuşmuyor.");
        }
    }
    internal static PackageThemePlan Resolve(
        ReportPackage package, Dictionary<Guid, PackageThemeChoice>? choices, ChartThemeHistory[] installed)
    {
        var history = package.Themes?.Themes ?? [];
        choices ??= [];
        // A choice may only name a theme that the package carries.
        if (choices.Keys.Any(id => !history.Any(theme => theme.Id == id)))
            throw new InvalidDataException("Eşleştirilen ortak tema pakette bulunamadı.");
        var missing = new List<ChartThemeHistory>();
        var bindings = new Dictionary<(Guid, int), ThemeBinding>();
        var references = References(package.Reports).ToLookup(
            theme => theme.LibraryThemeId!.Value, theme => theme.LibraryVersion!.Value);
        foreach (var theme in history)
        {
            // Themes without a choice are kept whole so that they can be installed rather than
            // mapped.
            if (!choices.TryGetValue(theme.Id, out var choice)) { missing.Add(theme); continue; }
            var versions = references[theme.Id].Distinct().ToArray();
            var target = choice is not null
                ? installed.SingleOrDefault(item => item.Id == choice.ExistingThemeId) : null;
            // The choice must name an installed theme and map exactly the versions the reports
            // use. For example, if reports use v1 and v3, the choice needs two entries.
            if (target is null || choice!.Versions?.Count != versions.Length)
                throw new InvalidDataException($"'{theme.Name}' için geçerli bir hedef tema ve sürümler seçin.");
            foreach (var number in versions)
            {
                var mapped = choice.Versions.TryGetValue(number, out var to)
                    ? target.Versions.SingleOrDefault(item => item.Number == to) : null;
                if (mapped is null) throw new InvalidDataException($"'{theme.Name}' v{number} için hedef sürüm seçin.");
                bindings.Add((theme.Id, number), new ThemeBinding(target.Id, mapped.Number, mapped.Colors));
            }
        }
        // Library is null when every theme is mapped; otherwise it is the package library cut down
        // to the unchosen themes.
        return new PackageThemePlan(missing.Count == 0 ? null : package.Themes! with
        {
            Themes = [.. missing]
        }, bindings);
    }
    /// <summary>
    /// Chart themes with no binding pass through unchanged; bound ones take the target id, version
    /// and colors.
    /// </summary>
    internal static ReportChartThemeDefinition[] Remap(ReportDefinition report, PackageThemePlan plan)
        => report.ChartThemes.Select(theme => theme.LibraryThemeId is { } themeId && theme.LibraryVersion is { } version
            && plan.Bindings.TryGetValue((themeId, version), out var binding)
            ? theme with { LibraryThemeId = binding.Id, LibraryVersion = binding.Version, Colors = binding.Colors } : theme).ToArray();
    private static IEnumerable<ReportChartThemeDefinition> References(IEnumerable<ReportDefinition> reports)
        => reports.SelectMany(report => report.ChartThemes).Where(theme => theme.LibraryThemeId is not null);
}
