/*
 * Picks a report's output profile: a requested id overrides the report default, an empty id yields
 * no profile, and an id not in the list throws.
 */
namespace WebRaporMotoru;

public static class ReportOutputProfiles
{
    public static ReportOutputProfile? Resolve(ReportDefinition report, string? requestedId = null)
    {
        string? id = requestedId ?? report.DefaultOutputProfileId;
        if (string.IsNullOrEmpty(id)) return null;
        return report.OutputProfiles.SingleOrDefault(profile => profile.Id == id)
            ?? throw new InvalidDataException("Seçilen çıktı profili bu rapor sürümünde bulunamadı.");
    }
}
