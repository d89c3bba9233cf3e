/*
 * Resolves each run's text by passing the value callback a copy of the text object that carries
 * the run's own Value and Format, and hands out list markers.
 */
namespace WebRaporMotoru;

internal sealed record ResolvedTextRun(ReportTextRun Definition, string Text);
internal sealed record ResolvedParagraph(ReportParagraphKind Kind, ReportHorizontalAlignment Alignment, ResolvedTextRun[] Runs);

internal static class ReportRichText
{
    public static ResolvedParagraph[] Resolve(ReportTextObject text, Func<ReportTextObject, string> value) => [.. text.Paragraphs.Select(paragraph =>
        new ResolvedParagraph(paragraph.Kind, paragraph.Alignment, [.. paragraph.Runs.Select(run =>
            new ResolvedTextRun(run, value(text with { Value = run.Value, Format = run.Format })))]))];

    public static string? Marker(ReportParagraphKind kind, ref int number)
    {
        // The counter is shared by ref across paragraphs: three numbered paragraphs get 1., 2.,
        // 3., and any other kind resets it to 0 so numbering restarts.
        if (kind == ReportParagraphKind.Numbered) return $"{++number}.";
        number = 0;
        return kind == ReportParagraphKind.Bullet ? "•" : null;
    }
}
