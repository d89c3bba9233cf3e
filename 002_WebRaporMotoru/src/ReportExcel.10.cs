using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace WebRaporMotoru;

public static partial class ReportExcel
{
    private sealed partial class SheetState
    {
        internal void AddSummaries(string? groupId, int start, int length, string key, string label, ReportGroupScope? scope = null)
        {
            var summaries = profile.Summaries.Where(summary => summary.GroupId == groupId).ToArray();
            if (summaries.Length == 0) return;
            var scopeRows = data.RowsInScope(source.Id, start, length, summaryVisibility);
            var seenTotals = totals is null ? null : new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var summary in summaries)
            {
                var footer = gridPage?.Bands.FirstOrDefault(item => scope is not null && item.Kind == ReportBandKind.GroupFooter && item.GroupId == scope.Definition.Id);
                // A hidden group footer suppresses its summary rows.
                if (footer is not null && !data.BandVisible(footer, null, scope)) continue;
                var heading = footer?.Objects.OfType<ReportTextObject>().FirstOrDefault(item => item.Value.Text == summary.Heading); var headingStyle = heading is null ? null : data.VisualStyle(footer!, heading.Id, null, scope);
                // Height is 17 per wrapped line with a floor of 26: a 30-character heading with
                // widths[0] = 12 gives ceil(2.5) × 17 = 51.
                var headerCells = SummaryRow(Math.Max(26, (int)Math.Ceiling((double)summary.Heading.Length / widths[0]) * 17));
                var style = groupId is null ? 5 : 4;
                if (headingStyle?.Hide != true) headerCells.Add(TextCell(1, summary.Heading, CellStyle(style, headingStyle?.TextColor, headingStyle?.FillColor)));
                var detailCell = grid?.Detail.Cells.FirstOrDefault(cell => cell.Value?.Column == summary.Column);
                // Column 1 holds the heading, so the value lands in column 2 or later; an
                // unmatched name (index -1) also falls back to 2.
                var columnIndex = grid is not null ? detailCell is null ? count : detailCell.Column + 1 : Math.Max(2, Array.FindIndex(profile.Columns, column => column.TextExpressionId is null && column.Name == summary.Column) + 1);
                XElement? value = null;
                if (summary.Function == ReportAggregateFunction.CountRows) value = NumberCell(columnIndex, scopeRows.Count.ToString(Invariant), style, false);
                else if (ReportAggregation.Calculate(scopeRows, indexes[summary.Column], summary.Function.ToString().ToLowerInvariant(), summary.Percentile, source.Columns.Single(item => item.Name == summary.Column).Type) is { } aggregate)
                {
                    var value64 = aggregate.Number;
                    if (!aggregate.IsExact)
                    {
                        // Compares a 2-decimal rounding of the double's 15-digit form with the
                        // aggregate's own rounding; only when they disagree is the rounded value
                        // written instead of the raw number.
                        var decimalValue = decimal.Parse(value64.ToString("G15", Invariant), NumberStyles.Float, Invariant);
                        var rounded = aggregate.Rounded(2) ?? throw new InvalidDataException("Excel özeti sayısal aralık dışında.");
                        if (decimal.Round(decimalValue, 2, MidpointRounding.AwayFromZero) != rounded)
                            value64 = rounded;
                    }
                    value = NumberCell(columnIndex, value64.ToString(Invariant), style + 12, !aggregate.IsExact);
                }
                for (var index = 2; index <= count; index++)
                    headerCells.Add(index == columnIndex && value is not null ? value : new XElement(Sheet + "c", new XAttribute("r", Address(index, rowNumber)), new XAttribute("s", style)));
                if (seenTotals is not null)
                {
                    // Repeated headings within one call get occurrence suffixes 0, 1, … so each
                    // total key stays distinct, e.g. two "Toplam" rows give …/"Toplam"/0 and
                    // …/"Toplam"/1.
                    var occurrence = seenTotals.GetValueOrDefault(summary.Heading); seenTotals[summary.Heading] = occurrence + 1;
                    totals!.Add($"{key}/{JsonSerializer.Serialize(summary.Heading)}/{occurrence}", new ReportExcelTotal(label, summary.Heading, value?.Value));
                }
            }
        }
    }
}
