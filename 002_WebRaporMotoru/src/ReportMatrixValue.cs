namespace WebRaporMotoru;

/// <summary>
/// One cell of a simple matrix: a heading with its Label, or an aggregate Number, which is null for
/// an empty row and column pair. Totals carry Heading too, so they are drawn like headings.
/// </summary>
internal sealed record ReportMatrixValue(string? Label, ReportAggregate? Number, bool Heading);
