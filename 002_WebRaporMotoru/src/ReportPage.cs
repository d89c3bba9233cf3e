/*
 * Defines the serializable layout model for a report page and its bands. A page carries its size,
 * margins, guides, bands and optional label-sheet, column and watermark settings, and derives its
 * usable content area and column width from them. InColumns places data-related bands (data,
 * headers, footers, groups, no-data, and child bands whose parent is a Data band) in the column
 * region only when columns are configured. Each band holds layout flags, data-source binding, row
 * filtering and limits, visibility conditions and its objects.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Playwright;
using System.Collections.Concurrent;
using ZXing;
using ZXing.Common;

namespace WebRaporMotoru;

public sealed record ReportPage
{
    public string Id { get; init; } = "page1";
    public string Name { get; init; } = "";
    public string? SkipWhenEmptySourceId { get; init; }
    /// <summary>
    /// Null optional settings are left out of the written JSON, so an unset value stays absent
    /// after a round trip rather than appearing as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VisibleWhen { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VisibleConditionId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PageNumberStart { get; init; }
    public decimal Width { get; init; } = 210;
    public decimal Height { get; init; } = 297;
    public ReportInsets Margins { get; init; } = new(12, 12, 12, 12);
    public ReportGuide[] Guides { get; init; } = [];
    public ReportBand[] Bands { get; init; } = [];
    public ReportLabelSheet? Labels { get; init; }
    public ReportPageColumns? Columns { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportWatermark? Watermark { get; init; }

    /// <summary>
    /// Derived sizes are not serialized and always follow the current Width, Height and Margins.
    /// </summary>
    [JsonIgnore]
    public decimal ContentWidth => Width - Margins.Left - Margins.Right;
    [JsonIgnore]
    public decimal ContentHeight => Height - Margins.Top - Margins.Bottom;
    /// <summary>
    /// Column gaps are subtracted before dividing; for example, a content width of 186 with 2
    /// columns and a gap of 6 gives (186 - 6) / 2 = 90, and with no Columns the whole content width
    /// is used.
    /// </summary>
    [JsonIgnore]
    public decimal ColumnWidth => Columns is null
        ? ContentWidth
        : (ContentWidth - (Columns.Count - 1) * Columns.Gap) / Columns.Count;

    /// <summary>Bir bandın sütun bölgesine alınıp alınmadığı.</summary>
    internal bool InColumns(ReportBand band) =>
        Columns is not null &&
        (band.Kind is ReportBandKind.DataHeader or ReportBandKind.Data
            or ReportBandKind.GroupHeader or ReportBandKind.GroupFooter
            or ReportBandKind.DataFooter or ReportBandKind.NoData ||
         (band.Kind == ReportBandKind.Child &&
          Bands.FirstOrDefault(item => item?.Id == band.ParentBandId)?.Kind == ReportBandKind.Data));
}

public sealed record ReportBand
{
    /// <summary>
    /// Id and Kind are required, so every band must set them in its initializer; child bands point
    /// back to a parent through ParentBandId.
    /// </summary>
    public required string Id { get; init; }
    public required ReportBandKind Kind { get; init; }
    public decimal MinHeight { get; init; } = 10;
    public string? DataSourceId { get; init; }
    public string? GroupId { get; init; }
    public bool CanGrow { get; init; } = true;
    public bool CanBreak { get; init; }
    public bool KeepTogether { get; init; } = true;
    public bool NewPageBefore { get; init; }
    public bool RepeatOnEveryPage { get; init; }
    public bool PrintAtBottom { get; init; }
    /// <summary>Child bantlarının bağlı olduğu ebeveyn veri bandının kimliği.</summary>
    public string? ParentBandId { get; init; }
    public string? VisibleWhen { get; init; }
    public string? VisibleConditionId { get; init; }
    /// <summary>
    /// True when either a visibility expression or a condition id is set; having both is not
    /// rejected here.
    /// </summary>
    internal bool HasVisibilityCondition => VisibleWhen is not null || VisibleConditionId is not null;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Fill { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AlternateFill { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Filter { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxRows { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SkipRows { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? DistinctBy { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a band with no objects can be iterated without a null check.
    /// </summary>
    public ReportObject[] Objects { get; init; } = [];
}
