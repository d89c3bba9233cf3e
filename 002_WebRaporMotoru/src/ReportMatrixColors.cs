/*
 * Colours the numeric cells of an advanced matrix as a heat map, measure by measure, with an
 * optional legend for each. For each measure with a colour scale, Apply gathers the numbers
 * outside subtotal and grand rows and columns, maps each to a fraction of their range and writes
 * one of 33 precomputed colours into its cell. Palette blends the low, middle and high colours
 * through Rgb, which also picks black or white text by contrast.
 */
using System.Globalization;
using System.Threading;

namespace WebRaporMotoru;

internal sealed record MatrixCellColors(string Fill, string Text);

internal static class ReportMatrixColors
{
    private const int Steps = 32;

    internal static ReportMatrixColorLegend?[] Apply(AdvancedMatrixGrid grid, CancellationToken cancellation)
    {
        // Otherwise the result has one entry per measure, null where a measure has no scale, no
        // legend or no numeric cells.
        if (grid.Measures.All(measure => measure.ColorScale is null))
            return [];
        var legends = new ReportMatrixColorLegend[grid.Measures.Length];
        for (var measure = 0; measure < grid.Measures.Length; measure++)
        {
            var scale = grid.Measures[measure].ColorScale;
            if (scale is null)
                continue;
            var cells = new List<(int Row, int Column, decimal Value)>();
            for (var row = 0; row < grid.RowKeys.Length; row++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (grid.RowKeys[row] is { Grand: true } or { Subtotal: true })
                    continue;
                for (var column = 0; column < grid.ColumnKeys.Length; column++)
                {
                    if (grid.ColumnKeys[column] is { Grand: true } or { Subtotal: true })
                        continue;
                    // Cells interleave measures per column key: with 3 measures, column 2's
                    // measure 1 sits at index 7.
                    var index = column * grid.Measures.Length + measure;
                    if (grid.Cells[row][index].Number is not { } number)
                        continue;
                    cells.Add((row, index, number.Number));
                }
            }
            if (cells.Count == 0)
                continue;
            var low = cells.Min(cell => cell.Value);
            var high = cells.Max(cell => cell.Value);
            // Low -20 and high 50 give center 50, so the scale spans -50 to 50 and 0 gets the
            // middle colour.
            var center = scale.CenterAtZero ? Math.Max(Math.Abs(low), Math.Abs(high)) : 0m;
            var palette = Palette(scale);
            if (scale.ShowLegend)
            {
                var definition = grid.Measures[measure];
                var first = scale.CenterAtZero ? -center : low;
                var last = scale.CenterAtZero ? center : high;
                // Halving each end before adding keeps the midpoint from overflowing decimal.
                var middle = scale.CenterAtZero ? 0m : low / 2 + high / 2;
                legends[measure] = new(definition.Label, first == last ? [Stop(middle, palette[16], definition)]
                    : [Stop(first, palette[0], definition), Stop(middle, palette[16], definition), Stop(last, palette[Steps], definition)]);
            }
            foreach (var cell in cells)
            {
                // Centred with center 50, value -25 gives (-0.5 + 1) / 2 = 0.25, bar 8; when every
                // value is 0, center is 0 and the 0.5 branch picks bar 16.
                var fraction = scale.CenterAtZero && center > 0
                    ? (cell.Value / center + 1) / 2
                    : low == high ? 0.5m : Fraction(cell.Value, low, high);
                var bar = (int)Math.Round(fraction * Steps, MidpointRounding.AwayFromZero);
                grid.Cells[cell.Row][cell.Column] = grid.Cells[cell.Row][cell.Column] with { Colors = palette[bar] };
            }
        }
        return legends;
    }

    // With a negative low endpoint the span high - low can overflow; halving first keeps it in range.
    private static decimal Fraction(decimal value, decimal low, decimal high)
        => low >= 0 || high <= decimal.MaxValue + low ? (value - low) / (high - low)
        : (value / 2 - low / 2) / (high / 2 - low / 2);

    private static MatrixCellColors[] Palette(ReportMatrixColorScale scale)
    {
        var low = Rgb.Read(scale.Low);
        var middle = Rgb.Read(scale.Middle);
        var high = Rgb.Read(scale.High);
        return Enumerable.Range(0, Steps + 1).Select(step =>
        {
            // Ratio runs 0 to 2 in sixteenths: steps 0-16 blend low to middle and 17-32 middle to
            // high, so palette[16] is exactly the middle colour.
            var ratio = step / (decimal)(Steps / 2);
            var color = ratio <= 1m ? Rgb.Blend(low, middle, ratio) : Rgb.Blend(middle, high, ratio - 1);
            return new MatrixCellColors(color.Hex, color.TextColor);
        }).ToArray();
    }

    /// <summary>
    /// Percent measures show with two decimals as percentages, others in full precision, both in
    /// the report culture.
    /// </summary>
    private static ReportMatrixColorStop Stop(decimal value, MatrixCellColors color, ReportMatrixMeasure definition)
        => new(value.ToString(definition.Percent == 0 ? "G29" : "P2", ReportCulture.Current.Info), color.Fill, color.Text);

    private readonly record struct Rgb(int R, int G, int B)
    {
        public string Hex => FormattableString.Invariant($"#{R:X2}{G:X2}{B:X2}");
        // White text where it contrasts more with the fill than black does.
        public string TextColor
        {
            get
            {
                var luminance = 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);
                // Compares the contrast ratio against white with that against black; a tie picks
                // black.
                return 1.05 / (luminance + .05) > (luminance + .05) / .05 ? "#FFFFFF" : "#000000";
            }
        }

        public static Rgb Read(string value)
        {
            // Skips the first character and reads the rest as hex RRGGBB.
            var number = int.Parse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new(number >> 16, number >> 8 & 255, number & 255);
        }

        public static Rgb Blend(Rgb first, Rgb last, decimal ratio) => new(
            Channel(first.R, last.R, ratio),
            Channel(first.G, last.G, ratio),
            Channel(first.B, last.B, ratio));

        private static int Channel(int first, int last, decimal ratio)
            => (int)Math.Round(first + (last - first) * ratio, MidpointRounding.AwayFromZero);

        private static double Linear(int byteValue)
        {
            var channel = byteValue / 255d;
            // The sRGB transfer curve, turning a byte channel into linear light for the luminance
            // formula.
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + .055) / 1.055, 2.4);
        }
    }

}
