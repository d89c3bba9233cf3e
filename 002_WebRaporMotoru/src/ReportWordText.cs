/*
 * Maps a text object's layout options onto Word paragraph and run properties. OwnsParagraph tells
 * whether the layout needs paragraph-level settings, meaning a positive first-line indent or
 * character wrapping. Apply writes those settings and letter spacing onto an already built
 * paragraph, so its runs must exist first for spacing to reach them.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WebRaporMotoru;

internal static class ReportWordText
{
    public static bool OwnsParagraph(ReportTextObject text)
    {
        ReportTextLayoutOptions? layout = text.LayoutOptions;
        return layout is not null && (layout.FirstLineIndent > 0 || layout.Wrap == ReportTextWrap.Character);
    }

    public static void Apply(Paragraph paragraph, ReportTextObject text)
    {
        ReportTextLayoutOptions? layout = text.LayoutOptions;
        if (layout is null)
            return;
        ParagraphProperties properties = paragraph.ParagraphProperties
                                         ?? (paragraph.ParagraphProperties = new());
        if (layout.FirstLineIndent > 0 && properties.NumberingProperties is null)
        {
            // The indent is treated as millimetres and converted to twips (1440 per inch, 25.4 mm
            // per inch): 10 → 10 × 1440 / 25.4 = 566.9 → "567". The indent is skipped when the
            // paragraph carries numbering properties.
            properties.AddChild(new Indentation
            {
                FirstLine = ((int)Math.Round(layout.FirstLineIndent * 1440m / 25.4m)).ToString()
            });
        }
        if (layout.Wrap == ReportTextWrap.Character)
            properties.AddChild(new WordWrap { Val = false });
        if (layout.LetterSpacingPt == 0)
            return;
        // Letter spacing is written in twentieths of a point, so 1.5 pt becomes 30. The
        // descendants are copied to an array first because each insert changes the tree being
        // walked.
        foreach (RunProperties run in paragraph.Descendants<RunProperties>().ToArray())
        {
            run.InsertAfter(new Spacing
            {
                Val = (int)Math.Round(layout.LetterSpacingPt * 20m)
            }, run.Color);
        }
    }
}
