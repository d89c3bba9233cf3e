/*
 * Records one occurrence of a measured band with its group-scope context.
 */
namespace WebRaporMotoru;

/// <summary>
/// Scope, Masters and RepeatHeaders stay null unless given.
/// </summary>
internal sealed record BandOccurrence(
    MeasuredBand Layout, ReportGroupScope[] Context,
    ReportGroupScope? Scope = null, MeasuredBand[]? Masters = null,
    MeasuredBand[]? RepeatHeaders = null);
