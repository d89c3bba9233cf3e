/*
 * Holds one report object after layout, pairing its definition with a position and whichever
 * prepared payload applies: text, chart, table, code or matrix cells. Optional row, band and group
 * fields tie it back to the data it came from, and a static factory builds plain band background
 * rectangles.
 */
namespace WebRaporMotoru;

public sealed record PreparedObject(
    ReportObject Definition,
    decimal X,
    decimal Y,
    PreparedTextLayout? Text,
    string? InstanceId = null,
    int? RowIndex = null,
    string? BandId = null,
    string? GroupId = null,
    int? GroupStart = null,
    int? GroupCount = null,
    bool IsContinuation = false,
    ReportChartData? Chart = null,
    PreparedTableCell[]? Table = null,
    PreparedCode? Code = null,
    PreparedMatrixCell[]? Matrix = null)
{
    internal string[] TextParts { get; init; } = [];
    internal ResolvedParagraph[] TextParagraphs { get; init; } = null!;
    internal bool RepeatedBand { get; init; }
    internal bool BandBackground { get; init; }
    internal bool GroupHeading { get; init; }
    internal PreparedDocumentLink? DocumentLink { get; init; }
    internal decimal[]? GridWidths { get; init; }
    internal bool DynamicGrandTotal { get; init; }
    public bool? Checked { get; init; }
    /// <summary>
    /// When null, this property is left out of the serialized JSON instead of being written as
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? LogicalPage { get; init; }
    internal decimal[]? Series { get; init; }
    internal ReportProgressValues? Progress { get; init; }

    /// <summary>
    /// Uses bandId both as the rectangle's Id and as BandId, passes no text layout, and sets
    /// BandBackground so the fill can be told apart from the band's own content.
    /// </summary>
    internal static PreparedObject Background(string bandId, string fill, decimal x, decimal y, decimal width, decimal height)
        => new(
            new ReportRectangleObject { Id = bandId, Width = width, Height = height, Fill = fill },
            x,
            y,
            null,
            BandId: bandId)
        { BandBackground = true };
}

/// <summary>
/// Pairs an action kind with its target string for a link on a prepared object.
/// </summary>
internal sealed record PreparedDocumentLink(
    ReportActionKind Kind,
    string Target);
