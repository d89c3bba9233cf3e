/*
 * Immutable record bundling a formula's text, raw form, value type, row context and evaluation
 * steps.
 */
namespace WebRaporMotoru;

public sealed record ReportFormulaDebug(
    string Text,
    string? Raw,
    ReportValueType? Type,
    int? Row,
    int? GroupRows,
    bool Hidden,
    ReportFormulaStep[] Steps,
    string? SampleError = null,
    bool Truncated = false);
