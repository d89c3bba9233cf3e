/*
 * Checks a package's three-report chain acceptance against the package's reports, throwing
 * InvalidDataException on the first failure. It checks structure and approval first, then the link
 * path between reports, then each member's PDF, font, Excel and Word hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WebRaporMotoru.Web;
internal sealed record PackageChainMember(int ReportIndex, string Code);
internal sealed record PackageChainAcceptance(PackageChainMember[] Members, ChainScenario Scenario, Dictionary<string, ChainReference> References, DateTimeOffset ApprovedAt, string ApprovedBy);
internal static class ReportPackageChain
{
    internal static PackageChainAcceptance Validate(PackageChainAcceptance? chain, IReadOnlyList<ReportDefinition> reports)
    {
        // Three distinct indices within three reports must cover every report exactly once; codes
        // are compared case-sensitively.
        if (chain is null || chain.Members?.Length != 3 || chain.References is null || chain.References.Count != 3 || reports.Count != 3 || chain.Members.Any(member => member is null || member.ReportIndex < 0 || member.ReportIndex >= reports.Count || !DesignerReportEndpoints.ValidCode(member.Code)) || chain.Members.Select(member => member.ReportIndex).Distinct().Count() != 3 || chain.Members.Select(member => member.Code).Distinct(StringComparer.Ordinal).Count() != 3 || chain.ApprovedAt == default || string.IsNullOrWhiteSpace(chain.ApprovedBy) || chain.ApprovedBy.Length > 128) throw new InvalidDataException("Paketteki zincir kabulü üç rapor, üç referans ve geçerli bir onay içermeli.");
        // The roles come only from array position, so reordering members changes which report must
        // link to which.
        var customer = chain.Members[0]; var invoice = chain.Members[1]; var row = chain.Members[2];
        // The customer report's group link must target the invoice code, and the invoice link must
        // have row links enabled and target the row code.
        if (reports[customer.ReportIndex].GroupLink?.TargetCode != invoice.Code || reports[invoice.ReportIndex].InvoiceLink is not { RowLinks: true } invoiceLink || invoiceLink.TargetCode != row.Code) throw new InvalidDataException("Paket zinciri cari ara toplamından ve hareket satırından seçilen hedeflere ulaşmalı.");
        foreach (var member in chain.Members)
        {
            // Because there are three references and each member code must be found, the keys are
            // exactly the member codes; version 0 is accepted only for drafts.
            if (!chain.References.TryGetValue(member.Code, out var reference) || reference is null || reference.Version < 0 || (reference.Version == 0 && !reference.Draft) || reference.Pdf is null || reference.Pdf.Length is <= 0 or > 2000 || reference.Pdf.Any(hash => !ReportPackageAcceptance.ValidHash(hash)) || !ReportPackageAcceptance.ValidHash(reference.Font) || !Valid(reference.Excel, "xl/") || !Valid(reference.Word, null)) throw new InvalidDataException($"'{member.Code}' için PDF, Excel veya Word kabul referansı geçersiz.");
        }
        // The returned copy carries the normalized scenario.
        return chain with { Scenario = ChainAcceptanceEndpoints.Normalize(chain.Scenario) };
        // A part map needs 1–4096 entries, keys of 1–160 characters, and valid hash values; a null
        // prefix lets Word keys be anything.
        static bool Valid(Dictionary<string, string>? parts, string? prefix) => parts is { Count: > 0 and <= 4096 } && parts.All(part => part.Key.Length is > 0 and <= 160 && (prefix is null || part.Key.StartsWith(prefix, StringComparison.Ordinal)) && ReportPackageAcceptance.ValidHash(part.Value));
    }
}
