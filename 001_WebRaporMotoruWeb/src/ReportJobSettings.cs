/*
 * Declares an immutable record pairing a directory string with an hour count, compared by value.
 */
namespace WebRaporMotoru.Web;

internal sealed record ReportJobSettings(string Directory, int RetentionHours);
