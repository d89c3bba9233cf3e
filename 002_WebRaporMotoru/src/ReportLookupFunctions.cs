/*
 * Declares the lookup function names and a limit of three keys.
 */
namespace WebRaporMotoru;

internal static class ReportLookupFunctions
{
    internal const int MaxKeys = 3;

    internal static readonly string[] Names = ["LOOKUP", "SUMIF", "COUNTIF", "AVGIF"];
}
