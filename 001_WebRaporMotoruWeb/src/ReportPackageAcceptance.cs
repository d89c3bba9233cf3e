/*
 * Builds per-report acceptance records from a suite and checks them when a package is read.
 * Capture keeps the suite's cases and, for each stored reference, prefers the fingerprint of a
 * passing case from the latest run. Validate requires one slot per report, normalizes each
 * record's cases and rejects any fingerprint whose pages, hashes, Excel parts, sheet names or cell
 * addresses break fixed limits.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace WebRaporMotoru.Web;

/// <summary>Paketlerdeki rapor kabul referanslarını yakalar ve doğrular.</summary>
internal static partial class ReportPackageAcceptance
{
    internal static PackageReportAcceptance? Capture(AcceptanceSuite? suite)
    {
        if (suite?.Cases is not { Length: > 0 })
            return null;
        Dictionary<Guid, AcceptanceFingerprint> referencesByScenario = [];
        // While an imported reference is pending, the cases are still packaged but with an empty
        // reference map.
        if (!suite.ImportedReferencePending)
            foreach ((Guid id, AcceptanceFingerprint reference) in suite.References)
            {
                // SingleOrDefault throws if the run holds two passing cases with the same id.
                var fresh = suite.Run?.Cases.SingleOrDefault(item => item.Id == id && item.Passed);
                referencesByScenario.Add(id, fresh?.Fingerprint ?? reference);
            }
        return new PackageReportAcceptance(suite.Cases, referencesByScenario);
    }

    internal static PackageReportAcceptance?[] Validate(PackageReportAcceptance?[]? items, int reports)
    {
        // With 3 reports the array must have exactly 3 slots, and at least one must be non-null.
        if (items is null || items.Length != reports || items.All(item => item is null))
            throw new InvalidDataException("Paket kabul kayıtlarının rapor eşleşmesi geçersiz.");
        return [.. items.Select(item =>
        {
            if (item is null)
                return item;
            var cases = ReportAcceptanceStore.NormalizeCases(item.Cases);
            if (cases.Length == 0 || item.References is not { } references)
                throw new InvalidDataException("Paket kabul senaryoları eksik.");
            var scenarios = cases.ToDictionary(scenario => scenario.Id);
            foreach ((Guid id, AcceptanceFingerprint fingerprint) in references)
            {
                // The page hash count must equal the scenario's page count, and there must be 1 to
                // 4096 Excel parts whose names start with "xl/".
                if (!scenarios.TryGetValue(id, out var scenario) || fingerprint is null ||
                    fingerprint.Pages is not { Length: var pages } || pages != scenario.Pages ||
                    fingerprint.Pages.Any(hash => !ValidHash(hash)) || fingerprint.Excel is not { Count: > 0 and <= 4096 } excel ||
                    excel.Any(part => part.Key.Length > 160 || !part.Key.StartsWith("xl/", StringComparison.Ordinal) || !ValidHash(part.Value)) ||
                    fingerprint.WorkSheets is { } sheets && (sheets.Count > 1000 ||
                    sheets.Any(sheet => string.IsNullOrWhiteSpace(sheet.Key) || sheet.Key.Length > 31 ||
                        sheet.Value is null || sheet.Value.Any(cell => !CellAddress().IsMatch(cell.Key) || !ValidHash(cell.Value)))))
                    throw new InvalidDataException("Paketteki PDF veya Excel kabul referansı geçersiz.");
            }
            return item with { Cases = cases };
        })];
    }

    /// <summary>
    /// Lowercase hex digits fail, so "ab…" is rejected while "AB…" passes.
    /// </summary>
    internal static bool ValidHash(string? hash) =>
        hash is { Length: 64 } && hash.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// "AB12" matches; "A0", "a1" and four-letter columns do not.
    /// </summary>
    [GeneratedRegex(@"\A[A-Z]{1,3}[1-9][0-9]{0,6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CellAddress();
}
