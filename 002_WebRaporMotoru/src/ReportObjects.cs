/*
 * Defines the serializable layout objects of a report and the actions they can carry. Each
 * concrete object type is read and written through the base record by a JSON "kind" discriminator.
 * Every object shares geometry, styling, conditional-format and print settings, plus internal
 * resolved values that the JSON output leaves out.
 */
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportActionBinding(string Parameter, ReportValueBinding Value);

public sealed record ReportObjectAction(string TargetCode, ReportActionBinding[] Bindings)
{
    /// <summary>
    /// Left out of JSON when it holds the enum's default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReportActionKind Kind { get; init; }
}

/// <summary>
/// The "kind" string picks the concrete record on read, so any new object type needs its own entry
/// here.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ReportTextObject), "text")]
[JsonDerivedType(typeof(ReportImageObject), "image")]
[JsonDerivedType(typeof(ReportLineObject), "line")]
[JsonDerivedType(typeof(ReportRectangleObject), "rectangle")]
[JsonDerivedType(typeof(ReportChartObject), "chart")]
[JsonDerivedType(typeof(ReportTableObject), "table")]
[JsonDerivedType(typeof(ReportMatrixObject), "matrix")]
[JsonDerivedType(typeof(ReportCodeObject), "code")]
[JsonDerivedType(typeof(ReportSubreportObject), "subreport")]
[JsonDerivedType(typeof(ReportShapeObject), "shape")]
[JsonDerivedType(typeof(ReportCheckBoxObject), "checkMark")]
[JsonDerivedType(typeof(ReportSparklineObject), "sparkline")]
[JsonDerivedType(typeof(ReportProgressObject), "progress")]
[JsonDerivedType(typeof(ReportContainerObject), "container")]
public abstract record ReportObject
{
    public required string Id { get; init; }

    public decimal X { get; init; }

    public decimal Y { get; init; }

    /// <summary>
    /// Width and Height must be present, while X and Y default to 0.
    /// </summary>
    public required decimal Width { get; init; }

    public required decimal Height { get; init; }

    public int ZOrder { get; init; }

    public bool Locked { get; init; }

    public bool ShiftDown { get; init; }

    public bool AnchorBottom { get; init; }

    public string? Fill { get; init; }

    public ReportStroke? Stroke { get; init; }

    public ReportConditionalFormat? Rule { get; init; }

    public ReportConditionalFormat[]? Rules { get; init; }

    public Guid? StyleId { get; init; }

    /// <summary>
    /// Not serialized, because System.Text.Json writes only public properties by default.
    /// </summary>
    internal ReportStyleVersion? ResolvedStyle { get; init; }

    /// <summary>
    /// A non-null Rules array takes precedence, even when it is empty, so Rule counts only when
    /// Rules is null.
    /// </summary>
    internal IEnumerable<ReportConditionalFormat> ConditionalRules => Rules ?? (Rule is null ? [] : [Rule]);

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportPrintCondition[]? PrintOn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportObjectAction? Action { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Bookmark { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContainerId { get; init; }
}
