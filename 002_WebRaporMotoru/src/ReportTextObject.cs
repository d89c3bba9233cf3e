/*
 * Declares the serializable records that describe report text and image elements. A text object
 * pairs a value binding with optional runs or paragraphs, a base style, a format and layout flags.
 * Each run can override parts of that base style through Apply.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportTextObject : ReportObject
{
    public required ReportValueBinding Value { get; init; }

    public ReportTextRun[] Runs { get; init; } = [];

    /// <summary>
    /// Paragraphs is left out of the JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportTextParagraph[]? Paragraphs { get; init; }

    public ReportTextStyle Style { get; init; } = new();

    public ReportTextFormat Format { get; init; } = ReportTextFormat.General;

    public bool WordWrap { get; init; } = true;

    public bool CanGrow { get; init; }

    public bool CanShrink { get; init; }

    public bool Clip { get; init; } = true;

    public bool Checkbox { get; init; }

    /// <summary>
    /// RichText and HideRepeated are left out of the JSON while they are false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RichText { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HideRepeated { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportTextLayoutOptions? LayoutOptions { get; init; }
}

public sealed record ReportTextRun(
    ReportValueBinding Value,
    ReportTextFormat Format = ReportTextFormat.General,
    decimal? FontSizePt = null,
    bool? Bold = null,
    bool? Italic = null,
    string? Color = null,
    bool Underline = false,
    string? Link = null,
    bool Strike = false)
{
    /// <summary>
    /// Copies the base style, and each non-null override replaces its value. For example, Bold=true
    /// with Italic=null over a style with Italic=true gives bold italic. Underline, Link and Strike
    /// are not merged here.
    /// </summary>
    internal ReportTextStyle Apply(ReportTextStyle style)
    {
        var result = style with
        {
            FontSizePt = FontSizePt ?? style.FontSizePt,
            Bold = Bold ?? style.Bold,
            Italic = Italic ?? style.Italic,
            Color = Color ?? style.Color,
        };
        return result;
    }
}

public sealed record ReportTextParagraph(
    ReportParagraphKind Kind,
    ReportHorizontalAlignment Alignment,
    ReportTextRun[] Runs);

/// <summary>
/// Pairs a family and bold/italic flags with a byte array.
/// </summary>
public sealed record ReportFontFace(
    string Family,
    bool Bold,
    bool Italic,
    byte[] Data);

public sealed record ReportImageObject : ReportObject
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string ResourceId { get; init; } = "";

    public string? ImageColumn { get; init; }

    public ReportImageSizing Sizing { get; init; }
}
