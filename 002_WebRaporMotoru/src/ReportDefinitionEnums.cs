/*
 * Defines the enumerations a report definition uses to choose value sources, data types,
 * alignment, barcode types, shapes, charts, watermarks, Excel output and SQL dialect. Every enum
 * here carries a JsonStringEnumConverter attribute, except ReportEventTrigger, ReportEventAction
 * and ReportSqlDialect, so System.Text.Json writes most of them as member names such as "Qr"
 * rather than numbers. No member has an explicit value, so each takes its zero-based position.
 * Renaming a member breaks JSON stored by name, and inserting or reordering members shifts the
 * numbers that integer input depends on.
 */
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Playwright;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.QrCode;

namespace WebRaporMotoru;

/// <summary>
/// Serialized by name, so ReportValueKind.RunningField becomes "RunningField". With its default
/// settings the converter also accepts integers when reading, and 7 maps to RunningField, so new
/// kinds belong at the end. Literal is member zero and therefore the value of an uninitialized
/// field.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReportValueKind>))]
public enum ReportValueKind
{
    Literal,
    Field,
    Parameter,
    First,
    Aggregate,
    System,
    Expression,
    RunningField
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportValueType>))]
public enum ReportValueType
{
    Text,
    Number,
    Date,
    DateTime,
    Boolean
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportHorizontalAlignment>))]
public enum ReportHorizontalAlignment
{
    Left,
    Center,
    Right
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportVerticalAlignment>))]
public enum ReportVerticalAlignment
{
    Top,
    Middle,
    Bottom
}

/// <summary>
/// Values follow declaration order, so Code128 is 0 and Itf14 is 15. Appending new symbologies
/// keeps integer input mapping to the same codes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReportCodeType>))]
public enum ReportCodeType
{
    Code128,
    Qr,
    Ean13,
    DataMatrix,
    Code39,
    Itf,
    UpcA,
    Ean8,
    UpcE,
    Codabar,
    Code93,
    Pdf417,
    Aztec,
    Gs1128,
    Gs1DataMatrix,
    Itf14
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportCheckMark>))]
public enum ReportCheckMark
{
    Check,
    Cross,
    Filled
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportShape>))]
public enum ReportShape
{
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Triangle,
    Diamond
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportShapeForm>))]
public enum ReportShapeForm
{
    Line,
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Triangle,
    Polygon
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportDateRule>))]
public enum ReportDateRule
{
    Today,
    MonthStart,
    MonthEnd,
    Last7DaysStart,
    Last30DaysStart
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportSystemValue>))]
public enum ReportSystemValue
{
    PageNumber,
    PageCount,
    RowNumber,
    SectionPageCount
}

/// <summary>
/// Has no converter attribute, so System.Text.Json writes these as numbers unless the serializer
/// options register a string enum converter: Preparation is 0, Detail 1 and GroupEnd 2.
/// </summary>
public enum ReportEventTrigger
{
    Preparation,
    Detail,
    GroupEnd
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportVariableScope>))]
public enum ReportVariableScope
{
    Row,
    Group,
    Report
}

/// <summary>
/// Also lacks the attribute, so by default SetVariable serializes as 0 and FillColor as 3. Moving a
/// member changes what saved numbers mean.
/// </summary>
public enum ReportEventAction
{
    SetVariable,
    Hide,
    TextColor,
    FillColor
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportTextFormat>))]
public enum ReportTextFormat
{
    General,
    Number0,
    Number2,
    Number4,
    Percent2,
    Date,
    DateTime,
    CurrencyTry
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportParagraphKind>))]
public enum ReportParagraphKind
{
    Paragraph,
    Bullet,
    Numbered
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportLineDirection>))]
public enum ReportLineDirection
{
    Horizontal,
    Vertical,
    DiagonalDown,
    DiagonalUp
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportStrokeStyle>))]
public enum ReportStrokeStyle
{
    Solid,
    Dashed,
    Dotted
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportGradientKind>))]
public enum ReportGradientKind
{
    Linear,
    Radial
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportImageSizing>))]
public enum ReportImageSizing
{
    Contain,
    Cover,
    Stretch
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportSparklineKind>))]
public enum ReportSparklineKind
{
    Line,
    Column,
    WinLoss
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportWatermarkPosition>))]
public enum ReportWatermarkPosition
{
    Center,
    TopLeft,
    Top,
    TopRight,
    Left,
    Right,
    BottomLeft,
    Bottom,
    BottomRight
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportWatermarkLayer>))]
public enum ReportWatermarkLayer
{
    Behind,
    Front
}

/// <summary>
/// Read by name from JSON, or by number where FirstPage is 0 and LastSectionPage is 6.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReportPrintCondition>))]
public enum ReportPrintCondition
{
    FirstPage,
    LastPage,
    RepeatedBand,
    OddPage,
    EvenPage,
    FirstSectionPage,
    LastSectionPage
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportRunningFunction>))]
public enum ReportRunningFunction
{
    RowNumber,
    Sum
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportDynamicAxis>))]
public enum ReportDynamicAxis
{
    Category,
    Month
}

/// <summary>
/// None is the zero member, so default(ReportMatrixPercent) and any unset field of this type read
/// as None.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReportMatrixPercent>))]
public enum ReportMatrixPercent
{
    None,
    Row,
    Column,
    Grand
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportMatrixDateGroup>))]
public enum ReportMatrixDateGroup
{
    Value,
    Month,
    Day
}

/// <summary>
/// Column is member zero and thus the default chart type; Gantt, the last member, is 14.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReportChartType>))]
public enum ReportChartType
{
    Column,
    Line,
    Pie,
    Bar,
    Area,
    Doughnut,
    Scatter,
    Radar,
    Funnel,
    Bubble,
    Histogram,
    Waterfall,
    Candlestick,
    Gauge,
    Gantt
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportChartValueAxis>))]
public enum ReportChartValueAxis
{
    Primary,
    Secondary
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportTextWrap>))]
public enum ReportTextWrap
{
    Word,
    Character
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportExcelTableTheme>))]
public enum ReportExcelTableTheme
{
    Blue,
    Green,
    Orange,
    Gray
}

[JsonConverter(typeof(JsonStringEnumConverter<ReportExcelPaper>))]
public enum ReportExcelPaper
{
    A4,
    A3,
    A5,
    Letter,
    Legal
}

/// <summary>
/// Has no converter attribute, so by default MySql serializes as 2. PostgreSql is member zero, so
/// an uninitialized dialect field holds PostgreSql.
/// </summary>
public enum ReportSqlDialect
{
    PostgreSql,
    SqlServer,
    MySql
}
