/*
 * Turns a table's grid rows into positioned, styled and measured cells. Column widths come from
 * proportional weights. MeasureAsync first visits cells in order of row span, resolving each
 * value, rule effect and style, and measures the cell's text in a probe box. Any overflow grows a
 * shared array of row heights. A second pass in row and column order re-measures cells whose
 * spanned height changed, then emits each cell with its vertical offset.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace WebRaporMotoru;

internal static class ReportGridLayout
{
    /// <summary>
    /// Pairs each cell with the index of its row, ordering cells by column within each row.
    /// </summary>
    internal static IEnumerable<Slot> Slots(ReportGridRow[] rows) => rows.SelectMany((row, index) => row.Cells.OrderBy(cell => cell.Column).Select(cell => new Slot(index, cell)));

    internal static ReportTextStyle DefaultStyle(ReportTableObject table, bool header) => new()
    {
        Bold = header,
        FontSizePt = table.FontSizePt,
        Color = "#18243a",
        Padding = new ReportInsets(1, 0.65m, 1, 0.65m),
        VerticalAlignment = ReportVerticalAlignment.Middle
    };

    internal static decimal[] Widths(ReportTableObject table)
    {
        var weights = table.Grid.Weights;
        var total = weights.Sum();
        var widths = weights.Select(weight => table.Width * weight / total).ToArray();
        // The last column takes the rounding remainder so the widths add up exactly to the table
        // width: width 100 with weights 1,1,1 gives 33.33… twice, and the last column gets 100
        // minus their sum.
        widths[^1] = table.Width - widths.Take(widths.Length - 1).Sum();
        return widths;
    }

    internal static async Task<(decimal Height, PreparedTableCell[] Cells)> MeasureAsync(
        ReportTableObject table,
        ReportGridRow[] rows,
        bool header,
        ReportDataContext data,
        int? row,
        ReportConditionalFormat? visual,
        IReadOnlyDictionary<string, bool[]> visibility,
        Func<ReportTextObject, string, Task<PreparedTextLayout>> measure,
        CancellationToken cancellation,
        Func<ReportGridCell, GridValue?>? resolve = null)
    {
        var widths = Widths(table);
        var heights = rows.Select(item => item.Height).ToArray();
        var measured = new List<(Slot Slot, GridValue Value, ReportTextObject Probe, PreparedTextLayout Layout, string? Fill, string? ResourceId, bool Hidden)>();
        // Cells spanning fewer rows are measured first, so their growth is already in the row
        // heights when a taller cell computes its probe height. A spanned cell then only adds what
        // is still missing.
        foreach (var slot in Slots(rows).OrderBy(slot => slot.Cell.RowSpan))
        {
            cancellation.ThrowIfCancellationRequested();
            var cell = slot.Cell;
            // The resolve callback takes precedence; a null result falls back to the data context.
            var value = resolve?.Invoke(cell) ?? data.CellValue(table, cell, row, visibility);
            var effect = data.CellRule(table, cell, row, value);
            var hidden = effect?.Hide == true;
            string? rendered = hidden ? null : cell.ResourceId;
            if (hidden)
            {
                // A hidden cell keeps its slot and size but renders blank, with no resource.
                value = value with { Raw = null, Display = "" };
            }
            // Alignment by value type applies only to the default style, not to a cell's own
            // Style. Later steps layer the resolved cell style, the conditional text colour, then
            // the rule's style and its overrides.
            var style = cell.Style ?? DefaultStyle(table, header) with { Alignment = value.Type == ReportValueType.Number ? ReportHorizontalAlignment.Right : ReportHorizontalAlignment.Left };
            if (cell.ResolvedStyle is { } cellStyle)
                style = ReportStyles.Text(style, cellStyle);
            if (visual?.TextColor is { } textColor)
                style = style with { Color = textColor };
            if (effect?.ResolvedStyle is { } ruleStyle)
                style = ReportStyles.Text(style, ruleStyle);
            if (effect is not null)
                style = style with
                {
                    Color = effect.TextColor ?? style.Color,
                    Bold = effect.Bold ?? style.Bold,
                    Italic = effect.Italic ?? style.Italic
                };
            // Measure one span independently so a tall merged cell cannot inflate unrelated rows.
            var probe = new ReportTextObject
            {
                Id = table.Id,
                X = widths.AsSpan(0, cell.Column).ToArray().Sum(),
                Width = widths.AsSpan(cell.Column, cell.ColumnSpan).ToArray().Sum(),
                Height = heights.AsSpan(slot.Row, cell.RowSpan).ToArray().Sum(),
                Style = style,
                Value = new ReportValueBinding { Kind = ReportValueKind.Literal, Text = value.Display }
            };
            // Only visible cells without a resource are measured as text; the others get an empty
            // layout at probe height.
            var layout = rendered is null && !hidden ? await measure(probe, value.Display) : new PreparedTextLayout(probe.Height, Array.Empty<PreparedTextLine>(), 1);
            var extra = Math.Max(0, layout.RequiredHeight - probe.Height);
            // Overflow goes to the last spanned row. With rows of 10 and 10 and a required height
            // of 26, that row becomes 16.
            heights[slot.Row + cell.RowSpan - 1] += extra;
            // The first non-null fill wins. If none is set, odd data rows use the table's
            // alternate fill.
            measured.Add((slot, value, probe, layout, effect?.FillColor ?? effect?.ResolvedStyle?.FillColor ?? visual?.FillColor ?? cell.ResolvedStyle?.FillColor ?? cell.Fill ?? (row is { } index && index % 2 != 0 ? table.AlternateFill : null), rendered, hidden));
        }
        var prepared = new List<PreparedTableCell>(measured.Count);
        foreach (var (slot, value, text, measuredLayout, fillColor, resourceId, hidden) in measured.OrderBy(item => item.Slot.Row).ThenBy(item => item.Slot.Cell.Column))
        {
            var cell = slot.Cell;
            var total = heights.AsSpan(slot.Row, cell.RowSpan).ToArray().Sum();
            // Rows may have grown after this cell was probed, so text is laid out again at the
            // final height.
            var layout = total == text.Height || resourceId is not null || hidden
                ? measuredLayout
                : await measure(text with { Height = total }, value.Display);
            prepared.Add(new PreparedTableCell(
                text.X, text.Width, header, layout, heights.AsSpan(0, slot.Row).ToArray().Sum(),
                total, text.Style.Color, fillColor)
            {
                Value = value.Display,
                Alignment = text.Style.Alignment,
                GridRow = slot.Row,
                GridColumn = cell.Column,
                GridRows = cell.RowSpan,
                GridColumns = cell.ColumnSpan,
                GridStyle = text.Style,
                ResourceId = resourceId
            });
        }
        return (heights.Sum(), prepared.ToArray());
    }

    internal sealed record Slot(int Row, ReportGridCell Cell);
}
