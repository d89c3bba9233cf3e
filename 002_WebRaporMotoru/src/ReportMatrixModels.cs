/*
 * Declares immutable records that describe a matrix report object and a code object. A
 * ReportMatrixLayout groups row and column axes with a list of measures and sort options.
 * ReportMatrixObject names a data source, one row, column and optional value column with an
 * aggregation, and can carry a Layout.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebRaporMotoru;

public sealed record ReportMatrixAxis(string Column, ReportMatrixDateGroup Group = ReportMatrixDateGroup.Value);

public sealed record ReportMatrixMeasure(
    string Label,
    ReportChartAggregation Aggregation,
    string? Column = null,
    ReportMatrixPercent Percent = ReportMatrixPercent.None,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ReportMatrixColorScale? ColorScale = null);

public sealed record ReportMatrixColorScale(
    string Low = "#9B342D",
    string Middle = "#FAF6EB",
    string High = "#17665C",
    bool CenterAtZero = false,
    bool ShowLegend = false);

/// <summary>
/// Rows, Columns and Measures have no defaults and must be supplied, while the ordering and sort
/// fields are optional.
/// </summary>
public sealed record ReportMatrixLayout(
    ReportMatrixAxis[] Rows,
    ReportMatrixAxis[] Columns,
    ReportMatrixMeasure[] Measures,
    string? OrderColumn = null,
    string? SortMeasure = null,
    bool SortDescending = true);

public sealed record ReportMatrixObject : ReportObject
{
    public required string DataSourceId { get; init; }

    public required string RowColumn { get; init; }

    public required string ColumnColumn { get; init; }

    public string? ValueColumn { get; init; }

    /// <summary>
    /// When the object is created without an aggregation, Count is used.
    /// </summary>
    public ReportChartAggregation Aggregation { get; init; } = ReportChartAggregation.Count;

    public bool IncludeInExcel { get; init; } = true;

    public ReportMatrixLayout? Layout { get; init; }
}

public sealed record ReportCodeObject : ReportObject
{
    public required ReportCodeType CodeType { get; init; }

    public required ReportValueBinding Value { get; init; }

    public bool ShowText { get; init; }
}
