/*
 * Static factory helpers build the parts of a report definition: column and data source
 * descriptors, value bindings, text, line, box and code objects, bands, Excel profiles and text
 * parameters. Most helpers funnel into a few core builders. Label and Runs go through Text,
 * GroupCount goes through RowCount, and Footer and TitleBand are assembled from Label, Text and
 * Rule. Grid walks a TemplateColumn array left to right and emits matching header and row objects
 * that share x positions. Data source ids come from QueryId, so the same template and source names
 * always give the same Guid. The only shared state is the constant palette, the two layout sizes
 * and the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WebRaporMotoru;

/// <summary>
/// A Column of "" becomes an empty bordered box in Grid and "#" becomes a row number; both are left
/// out of Excel. Align null lets AlignOf choose an alignment from Format, and the default Width of
/// 0 takes up no horizontal space.
/// </summary>
internal sealed record TemplateColumn(string Heading, string Column, decimal Width = 0m, ReportTextFormat Format = ReportTextFormat.General, ReportHorizontalAlignment? Align = null, bool Grow = false, bool Bold = false);

internal sealed record TemplateBody(ReportDefinition Definition, Dictionary<string, ReportDataSet> Data, Dictionary<string, string> Parameters);

internal static class TemplateKit
{
    /// <summary>
    /// Colors are hex strings used as style defaults. Ink is the default text color, Muted is used
    /// for footer and meta labels, and Accent is the grid header fill and the title color.
    /// </summary>
    internal const string Ink = "#1F2A37";
    internal const string Muted = "#5F6C7B";
    internal const string Accent = "#234357";
    internal const string Hairline = "#D5DCE4";
    internal const string Soft = "#EEF2F6";
    internal const string White = "#FFFFFF";
    /// <summary>Content width; Footer's default width and TitleBand's rule use it too.</summary>
    internal const decimal Content = 186m;
    /// <summary>Header and row band height the lists share with the Grid header default.</summary>
    internal const decimal RowH = 8m;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Hashes the prefixed "template/source" text with SHA-256 and keeps the first 16 bytes as the
    /// Guid. Renaming either argument yields a different id.
    /// </summary>
    internal static Guid QueryId(string template, string source)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes("web-rapor-motoru/galeri/" + template + "/" + source))[..16]);

    internal static ReportColumnDefinition TextCol(string name)
        => new(name, ReportValueType.Text, null, null);

    internal static ReportColumnDefinition NumCol(string name)
        => new(name, ReportValueType.Number, null, null);

    internal static ReportColumnDefinition DateCol(string name)
        => new(name, ReportValueType.Date, null, null);

    internal static ReportDataSource Source(string template, string id, params ReportColumnDefinition[] columns)
        => new(id, QueryId(template, id), columns, null, null, null);

    /// <summary>
    /// Uses the source's column list for the data set, so rows must follow that column order.
    /// </summary>
    internal static ReportDataSet Rows(ReportDataSource source, params IEnumerable<string[]> rows)
        => new(source.Columns, rows.ToArray());

    /// <summary>
    /// Formats with two fixed decimals and no group separator, for example 1234.5 gives "1234.50".
    /// </summary>
    internal static string N(decimal value) => value.ToString("0.00", Invariant);

    internal static string I(int value) => value.ToString(Invariant);

    /// <summary>
    /// Produces zero-padded yyyy-MM-dd text. An impossible date makes the DateTime constructor
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    internal static string D(int year, int month, int day)
        => new DateTime(year, month, day).ToString("yyyy-MM-dd", Invariant);

    /// <summary>
    /// AwayFromZero rounds 2.345 to 2.35 and -2.345 to -2.35, where the default banker's rounding
    /// would give 2.34.
    /// </summary>
    internal static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    internal static ReportValueBinding Lit(string text)
        => new() { Kind = ReportValueKind.Literal, Text = text };

    internal static ReportValueBinding Field(string source, string column)
        => new() { Kind = ReportValueKind.Field, DataSourceId = source, Column = column };

    /// <summary>
    /// With a group, the first row of the current group instance; without one, row 0 of the source.
    /// </summary>
    internal static ReportValueBinding First(string source, string column, string? group = null)
        => new() { Kind = ReportValueKind.First, DataSourceId = source, Column = column, GroupId = group };

    internal static ReportValueBinding Param(string name)
        => new() { Kind = ReportValueKind.Parameter, ParameterName = name };

    internal static ReportValueBinding Total(string source, string column, ReportAggregateFunction function = ReportAggregateFunction.Sum, string? group = null)
        => new() { Kind = ReportValueKind.Aggregate, DataSourceId = source, Column = column, Function = function, GroupId = group };

    internal static ReportValueBinding RowCount(string source)
        => new() { Kind = ReportValueKind.Aggregate, DataSourceId = source, Function = ReportAggregateFunction.CountRows };

    /// <summary>
    /// Copies the CountRows binding with a with-expression and only adds the group id.
    /// </summary>
    internal static ReportValueBinding GroupCount(string source, string group)
        => RowCount(source) with { GroupId = group };

    internal static ReportValueBinding RowNumber()
        => new() { Kind = ReportValueKind.System, SystemValue = ReportSystemValue.RowNumber };

    internal static ReportValueBinding PageNumber()
        => new() { Kind = ReportValueKind.System, SystemValue = ReportSystemValue.PageNumber };

    internal static ReportValueBinding PageCount()
        => new() { Kind = ReportValueKind.System, SystemValue = ReportSystemValue.PageCount };

    /// <summary>
    /// Core text builder that Label and Runs delegate to. The defaults are 9 pt Ink, left and
    /// middle alignment, word wrap on and no growth, with a fixed ReportInsets padding on every
    /// object.
    /// </summary>
    internal static ReportTextObject Text(string id, ReportValueBinding value, decimal x, decimal y, decimal width, decimal height,
        decimal point = 9m, bool bold = false, string color = Ink, ReportHorizontalAlignment align = ReportHorizontalAlignment.Left,
        ReportTextFormat format = ReportTextFormat.General, string? fill = null, bool italic = false, bool grow = false,
        ReportVerticalAlignment vertical = ReportVerticalAlignment.Middle, bool wrap = true)
        => new()
        {
            Id = id,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Value = value,
            Format = format,
            Fill = fill,
            CanGrow = grow,
            WordWrap = wrap,
            Style = new ReportTextStyle
            {
                FontSizePt = point,
                Bold = bold,
                Italic = italic,
                Color = color,
                Alignment = align,
                VerticalAlignment = vertical,
                Padding = new ReportInsets(1m, 0.3m, 1m, 0.3m),
            },
        };

    internal static ReportTextObject Label(string id, string text, decimal x, decimal y, decimal width, decimal height,
        decimal point = 9m, bool bold = false, string color = Ink, ReportHorizontalAlignment align = ReportHorizontalAlignment.Left,
        string? fill = null, bool italic = false)
        => Text(id, Lit(text), x, y, width, height, point, bold, color, align, ReportTextFormat.General, fill, italic);

    /// <summary>
    /// The value is an empty literal because the runs carry the content. Since runs is a params
    /// array after the optional align, callers pass align before the runs.
    /// </summary>
    internal static ReportTextObject Runs(string id, decimal x, decimal y, decimal width, decimal height, decimal point, ReportHorizontalAlignment align = ReportHorizontalAlignment.Left, params ReportTextRun[] runs)
        => Text(id, Lit(""), x, y, width, height, point, false, Ink, align) with { Runs = runs };

    internal static ReportTextRun Run(ReportValueBinding value, bool bold = false, ReportTextFormat format = ReportTextFormat.General, string? color = null)
        => new(value, format, null, bold, null, color, false, null, false);

    /// <summary>
    /// The object height stays 0.25 whatever stroke thickness is passed.
    /// </summary>
    internal static ReportLineObject Rule(string id, decimal x, decimal y, decimal width, string color = Hairline, decimal thickness = 0.25m)
        => new() { Id = id, X = x, Y = y, Width = width, Height = 0.25m, Stroke = new ReportStroke(color, thickness) };

    internal static ReportRectangleObject Box(string id, decimal x, decimal y, decimal width, decimal height, string color = Hairline, string? fill = null)
        => new() { Id = id, X = x, Y = y, Width = width, Height = height, Stroke = new ReportStroke(color, 0.25m), Fill = fill };

    /// <summary>
    /// The height argument becomes MinHeight, so the band can be taller than this.
    /// </summary>
    internal static ReportBand Band(string id, ReportBandKind kind, decimal height, string? source = null, params ReportObject[] objects)
        => new() { Id = id, Kind = kind, MinHeight = height, DataSourceId = source, Objects = objects };

    internal static ReportBand GroupBand(string id, ReportBandKind kind, decimal height, string group, params ReportObject[] objects)
        => new() { Id = id, Kind = kind, MinHeight = height, GroupId = group, Objects = objects };

    /// <summary>
    /// Lays out from the right edge. With the default 186, the note spans 0–146, "Sayfa" 146–172,
    /// the page number 172–178, the slash 178–181 and the page count 181–186. A width below 40
    /// gives the note a negative width.
    /// </summary>
    internal static ReportBand Footer(string note, decimal width = Content)
        => Band("pageFooter", ReportBandKind.PageFooter, 7m, null,
            Label("footerNote", note, 0m, 0m, width - 40m, 6m, 8m, false, Muted),
            Label("footerPageLabel", "Sayfa", width - 40m, 0m, 26m, 6m, 8m, false, Muted, ReportHorizontalAlignment.Right),
            Text("footerPage", PageNumber(), width - 14m, 0m, 6m, 6m, 8m, false, Muted, ReportHorizontalAlignment.Right),
            Label("footerSlash", "/", width - 8m, 0m, 3m, 6m, 8m, false, Muted, ReportHorizontalAlignment.Center),
            Text("footerPageCount", PageCount(), width - 5m, 0m, 5m, 6m, 8m, false, Muted, ReportHorizontalAlignment.Left));

    /// <summary>
    /// An explicit Align always wins. Otherwise numeric, percent and currency formats go right,
    /// Date and DateTime go center, and everything else goes left.
    /// </summary>
    internal static ReportHorizontalAlignment AlignOf(TemplateColumn column)
        => column.Align ?? column.Format switch
        {
            ReportTextFormat.Number0 or ReportTextFormat.Number2 or ReportTextFormat.Number4
                or ReportTextFormat.Percent2 or ReportTextFormat.CurrencyTry => ReportHorizontalAlignment.Right,
            ReportTextFormat.Date or ReportTextFormat.DateTime => ReportHorizontalAlignment.Center,
            _ => ReportHorizontalAlignment.Left,
        };

    /// <summary>
    /// Returns two arrays: header objects at y 0, and one row's cells plus a bottom rule. They are
    /// meant for separate bands, and column i's header and cell share the same x and width.
    /// </summary>
    internal static (ReportObject[] Header, ReportObject[] Row) Grid(string source, string prefix, TemplateColumn[] columns,
        decimal point = 8.5m, decimal headerHeight = 8m, decimal rowHeight = 7m, string headerFill = Accent, string headerColor = White)
    {
        var header = new List<ReportObject>();
        var cells = new List<ReportObject>();
        // A running left edge. Each column starts where the previous one ended, so the widths add
        // up to the total row width.
        decimal x = 0m;
        for (int i = 0; i < columns.Length; i++)
        {
            TemplateColumn column = columns[i];
            ReportHorizontalAlignment align = AlignOf(column);
            header.Add(Label($"{prefix}Head{i}", column.Heading, x, 0m, column.Width, headerHeight, point, true, headerColor, align, headerFill));
            // An empty column name gives a bordered box inset by 1 horizontally and 0.75
            // vertically. For example, width 20 and rowHeight 7 give a box at x+1 that is 18 wide
            // and 5.5 tall.
            if (column.Column.Length == 0)
            {
                cells.Add(Box($"{prefix}Cell{i}", x + 1m, 0.75m, column.Width - 2m, rowHeight - 1.5m, Hairline));
            }
            else
            {
                // "#" binds the system row number instead of a field. The cell is 0.5 shorter than
                // the row so it stays clear of the rule, and it is top aligned so growing cells
                // line up on their first line.
                cells.Add(Text($"{prefix}Cell{i}", column.Column == "#" ? RowNumber() : Field(source, column.Column),
                    x, 0m, column.Width, rowHeight - 0.5m, point, column.Bold, Ink, align, column.Format, null, false, column.Grow, ReportVerticalAlignment.Top));
            }
            x += column.Width;
        }
        // After the loop x equals the summed column widths, so the rule spans the full grid. It
        // sits at the bottom of the row with AnchorBottom set.
        cells.Add(Rule(prefix + "Rule", 0m, rowHeight - 0.25m, x, Hairline, 0.25m) with { AnchorBottom = true });
        return (header.ToArray(), cells.ToArray());
    }

    /// <summary>
    /// Placeholder ("") and row-number ("#") columns are filtered out because they bind no field.
    /// Null groups or an explicit null summaries array become empty arrays.
    /// </summary>
    internal static ReportExcelProfile Excel(string source, string sheet, IEnumerable<TemplateColumn> columns, string[]? groups = null, params ReportExcelSummary[] summaries)
        => new(source,
            columns.Where(column => column.Column is not ("#" or ""))
                .Select(column => new ReportExcelColumn(column.Column, column.Heading, column.Format, null, null, null, null))
                .ToArray(),
            groups ?? Array.Empty<string>(),
            summaries ?? Array.Empty<ReportExcelSummary>(),
            sheet, null, null, null, false, null);

    internal static ReportParameterDefinition TextParameter(string name, string label)
        => new(name, ReportValueType.Text, false, "text", label, null, null, null, null, null, null, null);

    internal static ReportCodeObject Code(string id, ReportCodeType type, ReportValueBinding value, decimal x, decimal y, decimal width, decimal height, bool showText = true)
        => new() { Id = id, CodeType = type, Value = value, X = x, Y = y, Width = width, Height = height, ShowText = showText };

    /// <summary>
    /// Weights the first 12 digits 1,3,1,3… and appends the check digit. For "400638133393" the sum
    /// is 89, so the check digit is (10-9)%10 = 1 and the result is "4006381333931". The outer %10
    /// turns 10 into 0 when the sum is a multiple of 10. Only the first 12 characters are read, and
    /// a shorter string throws IndexOutOfRangeException.
    /// </summary>
    internal static string Ean13(string twelveDigits)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++)
            sum += (twelveDigits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return twelveDigits + ((10 - sum % 10) % 10).ToString();
    }

    /// <summary>
    /// Each meta pair is (label text, parameter name), and the value is bound to that parameter.
    /// The company text binds the Firma parameter that Parameters always defines.
    /// </summary>
    internal static ReportBand TitleBand(string title, params (string, string)[] meta)
    {
        var objects = new List<ReportObject>
        {
            Text("company", Param("Firma"), 0m, 0m, 104m, 8m, 15m, true, Accent),
            Label("docTitle", title, 90m, 0m, 96m, 10m, 19m, true, Accent, ReportHorizontalAlignment.Right),
        };
        for (int i = 0; i < meta.Length; i++)
        {
            // Meta rows are 5 apart starting at 9.5, so pair 0 sits at 9.5 and pair 1 at 14.5.
            decimal y = 9.5m + i * 5;
            objects.Add(Label($"metaLabel{i}", meta[i].Item1, 0m, y, 30m, 5m, 8.5m, false, Muted));
            objects.Add(Text($"metaValue{i}", Param(meta[i].Item2), 30m, y, 100m, 5m, 9m, true, Ink));
        }
        // Band height grows by 5 per meta row. With two pairs the height is 25 and the rule lands
        // at 23.5, just above the band's bottom edge.
        int height = 15 + meta.Length * 5;
        objects.Add(Rule("titleRule", 0m, height - 1.5m, Content, Accent, 0.5m));
        return Band("title", ReportBandKind.ReportTitle, height, null, objects.ToArray());
    }

    internal static ReportParameterDefinition[] Parameters(params (string, string)[] items)
    {
        // Firma is always listed first, so every definition built this way declares the parameter
        // TitleBand binds.
        var parameters = new List<ReportParameterDefinition> { TextParameter("Firma", "Firma adı") };
        parameters.AddRange(items.Select(item => TextParameter(item.Item1, item.Item2)));
        return parameters.ToArray();
    }

    /// <summary>
    /// Null parameters become an empty dictionary, so TemplateBody.Parameters is not null when this
    /// helper builds it.
    /// </summary>
    internal static TemplateBody Body(ReportDefinition definition, Dictionary<string, ReportDataSet> data, Dictionary<string, string>? parameters = null)
        => new(definition, data, parameters ?? new Dictionary<string, string>());
}
