/*
 * Holds the optional layout settings of a report text object and the helpers that apply them:
 * rotation, shrink-to-fit scaling, wrapping and letter spacing. Frame gives the width, height and
 * padding as seen after rotation, Overflows checks a measured layout against that frame, and
 * Fitted scales every font size and the spacing for a shrink factor. RotationTransform and
 * SpacingUnits turn the same options into rendering values, and Payload exposes them as a plain
 * object.
 */
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>
/// Defaults apply when a template omits a value: a 4 pt floor for shrinking and word wrapping.
/// </summary>
public sealed record ReportTextLayoutOptions
{
    public int Rotation { get; init; }
    public bool ShrinkToFit { get; init; }
    public decimal MinFontSizePt { get; init; } = 4M;
    public ReportTextWrap Wrap { get; init; } = ReportTextWrap.Word;
    public decimal FirstLineIndent { get; init; }
    public decimal LetterSpacingPt { get; init; }
}

public static class ReportTextOptions
{
    /// <summary>
    /// Lists the four quarter turns that Frame, Overflows and RotationTransform handle; any other
    /// value falls to their default, unrotated branch.
    /// </summary>
    public static readonly int[] Rotations = [0, 90, 180, 270];

    internal static object? Payload(ReportTextObject text)
    {
        ReportTextLayoutOptions? options = text.LayoutOptions;
        // Property names are lower camel case and the wrap mode is sent as its enum name; without
        // layout options the payload is null.
        return options is null ? null
            : new { rotation = options.Rotation, shrinkToFit = options.ShrinkToFit, minFontSizePt = options.MinFontSizePt,
                    wrap = options.Wrap.ToString(), firstLineIndent = options.FirstLineIndent, letterSpacingPt = options.LetterSpacingPt };
    }

    // Rotation swaps the frame, so width and height exchange — that is what makes
    // a non-square frame meaningful at last.
    public static bool Turned(ReportTextObject text) => text.LayoutOptions?.Rotation is 90 or 270;

    public static (decimal Width, decimal Height, ReportInsets Padding) Frame(ReportTextObject text)
    {
        // Padding sides are reassigned so that each one stays attached to the same edge of the box
        // after the turn.
        ReportInsets p = text.Style.Padding;
        return text.LayoutOptions?.Rotation switch
        {
            90 => (text.Height, text.Width, new ReportInsets(p.Top, p.Right, p.Bottom, p.Left)),
            270 => (text.Height, text.Width, new ReportInsets(p.Bottom, p.Left, p.Top, p.Right)),
            180 => (text.Width, text.Height, new ReportInsets(p.Right, p.Bottom, p.Left, p.Top)),
            _ => (text.Width, text.Height, p)
        };
    }

    // A line wider than the frame, or a measured height bigger than it, is an
    // overflow — shrink-to-fit reads the same measurement the renderer uses.
    internal static bool Overflows(ReportTextObject text, PreparedTextLayout layout, decimal tolerance)
    {
        (decimal width, decimal height, ReportInsets _) = Frame(text);
        // Any non-zero rotation, including 180, checks the layout's RequiredHeight as a whole
        // instead of each line's bottom edge.
        bool rotated = text.LayoutOptions?.Rotation is not (null or 0);
        return layout.Lines.Any(line =>
            line.Width + line.X > width + tolerance || line.X < -tolerance ||
            (rotated ? layout.RequiredHeight : line.Top + line.Height) > height + tolerance);
    }

    /// <summary>
    /// The translation moves rotated content back into the original box; width 50 at 90 degrees
    /// gives "translate(50 0) rotate(90)", written with invariant culture so decimals always use a
    /// dot.
    /// </summary>
    public static string? RotationTransform(ReportTextObject text) =>
        text.LayoutOptions?.Rotation switch
        {
            90 => FormattableString.Invariant($"translate({text.Width} 0) rotate(90)"),
            180 => FormattableString.Invariant($"translate({text.Width} {text.Height}) rotate(180)"),
            270 => FormattableString.Invariant($"translate(0 {text.Height}) rotate(270)"),
            _ => null
        };

    // Letter spacing in font units (2048 per em) for the given font size.
    public static decimal SpacingUnits(ReportTextObject text, decimal sizePt)
    {
        if (text.LayoutOptions is not { LetterSpacingPt: not 0M } options)
            return 0M;
        // Converts points to units of 2048 per em at this size: 1 pt spacing at 10 pt gives 204.8.
        return decimal.Round(options.LetterSpacingPt * 2048M / sizePt, 4);
    }

    // Scales every font size and the letter spacing; without layout options or at
    // scale 1 the object comes back as it is. The template's object is never mutated.
    public static ReportTextObject Fitted(ReportTextObject text, double scale)
    {
        if (text.LayoutOptions is null || scale == 1D) return text;
        Func<ReportTextRun, ReportTextRun> run = item =>
            item with { FontSizePt = item.FontSizePt is { } size ? Size(size, scale) : null };
        return text with
        {
            Style = text.Style with { FontSizePt = Size(text.Style.FontSizePt, scale) },
            Runs = text.Runs.Select(run).ToArray(),
            Paragraphs = text.Paragraphs?.Select(paragraph => paragraph with { Runs = paragraph.Runs.Select(run).ToArray() }).ToArray(),
            LayoutOptions = text.LayoutOptions with
            {
                LetterSpacingPt = (decimal)Math.Round((double)text.LayoutOptions.LetterSpacingPt * scale, 3, MidpointRounding.AwayFromZero)
            }
        };
    }

    /// <summary>
    /// Applies the same scaling to already-resolved paragraphs; unlike the object overload it does
    /// not look at layout options.
    /// </summary>
    internal static ResolvedParagraph[]? Fitted(ResolvedParagraph[]? paragraphs, double scale)
    {
        if (paragraphs is null || scale == 1D) return paragraphs;
        return paragraphs.Select(paragraph => paragraph with
        {
            Runs = paragraph.Runs.Select(run => run with { Definition = run.Definition with { FontSizePt = run.Definition.FontSizePt is { } size ? Size(size, scale) : null } }).ToArray()
        }).ToArray();
    }

    /// <summary>
    /// Rounds to two decimals, midpoint away from zero: 12 pt at scale 0.8 gives 9.6.
    /// </summary>
    private static decimal Size(decimal size, double scale) => (decimal)Math.Round((double)size * scale, 2, MidpointRounding.AwayFromZero);
}
