/*
 * Records for chain acceptance: scenarios with parameters and ids, reference output fingerprints,
 * pinned report definitions, and per-step results that decide pass or fail.
 */
using System.Text.Json;

namespace WebRaporMotoru.Web;

internal sealed record ChainScenario(
    string Name, Dictionary<string, JsonElement> Parameters, int CustomerId, int InvoiceId);

internal sealed record ChainReference(
    int Version, bool Draft, string[] Pdf, string Font, Dictionary<string, string> Excel, Dictionary<string, string> Word);

/// <summary>Kabule dahil olan raporun o anki resmi.</summary>
internal sealed record ChainAcceptancePin(
    Guid ReportId, string Code, int Version, string Xml, string Queries);

internal sealed record ChainAcceptanceStep(
    string Code, string Title, int Rows, int Pages, bool HasReference,
    int[] PdfChanges, string[] ExcelChanges, string[] WordChanges, ChainReference Fingerprint)
{
    /// <summary>
    /// A step with no changes still fails without a reference; one PDF change fails it.
    /// </summary>
    public bool Passed => HasReference && PdfChanges.Length == 0
        && ExcelChanges.Length == 0 && WordChanges.Length == 0;
}
