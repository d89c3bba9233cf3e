/*
 * Reorders and resizes a report's output columns: the layout's detail cells are sorted by X, the
 * chosen columns are laid out in the requested order across the same span, and each chosen
 * column's header and detail objects get the same X and width, after which a local filter drops
 * the cells of unchosen columns.
 */
namespace WebRaporMotoru;

// Çıktı için seçilen sütun sırasını ve genişliğini başlık ve detay bantlarında aynı X başlangıcıyla uygular.
// Seçilmeyen sütun hücreleri çıkarılır; diğer bantlar ve nesneler olduğu gibi kalır.
internal static class ReportOutputColumns
{
    public static ReportPage Apply(ReportPage page, ReportOutputColumnLayout? layout, string[]? order)
    {
        if (layout is null || order is null || page.Bands.SingleOrDefault(band => band.Id == layout.DetailBandId) is not { } detailBand) return page;

        var mappings = layout.Columns.ToDictionary(column => column.Name, StringComparer.Ordinal);
        var cells = detailBand.Objects.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // Each layout column needs a detail cell, and each order name must be a layout column
        // name, or the dictionary lookups throw.
        var current = layout.Columns.Select(column => cells[column.DetailObjectId]).OrderBy(item => item.X).ToArray();
        // Sütunlara kalan genişlik, kapsanan aralıktan kullanılan aradaki boşlukların toplamı çıkarılarak bulunur.
        var currentGaps = current.Zip(current.Skip(1), (left, right) => right.X - (left.X + left.Width)).Take(order.Length - 1).ToArray();
        var currentX = current[0].X;
        var currentRight = current[^1].X + current[^1].Width;
        // Example: cells at X 0 width 40, X 50 width 30 and X 90 width 60 span 0 to 150 with gaps
        // 10 and 10; for order C, A only one gap is kept, which leaves 140 for the widths.
        var currentGap = currentRight - currentX - currentGaps.Sum();
        var currentWidth = order.Sum(name => cells[mappings[name].DetailObjectId].Width);
        var geometry = new Dictionary<string, (decimal X, decimal Width)>(StringComparer.Ordinal);
        var x = currentX;
        for (var index = 0; index < order.Length; index++)
        {
            var column = mappings[order[index]];
            // Every width gets the same scale factor, and the last column ends at the old right
            // edge; continuing the example, C gets 60 × 140 / 100 = 84 at X 0, then A starts at 94
            // and gets 150 − 94 = 56.
            var width = index == order.Length - 1 ? currentRight - x : cells[column.DetailObjectId].Width * (currentGap / currentWidth);
            // A repeated name in order makes Add throw.
            geometry.Add(column.HeaderObjectId, (x, width));
            geometry.Add(column.DetailObjectId, (x, width));
            if (index < currentGaps.Length) x += width + currentGaps[index];
        }

        return page with { Bands = page.Bands.Select(band =>
        {
            if (band.Id == layout.HeaderBandId) return FilterBand(band, layout.Columns.Select(column => column.HeaderObjectId));
            if (band.Id == layout.DetailBandId) return FilterBand(band, layout.Columns.Select(column => column.DetailObjectId));
            return band;
        }).ToArray() };

        ReportBand FilterBand(ReportBand band, IEnumerable<string> columnIds)
        {
            var ids = columnIds.ToHashSet(StringComparer.Ordinal);
            return band with { Objects = band.Objects.Where(item => !ids.Contains(item.Id) || geometry.ContainsKey(item.Id)).Select(item => geometry.TryGetValue(item.Id, out var value) ? item with { X = value.X, Width = value.Width } : item).ToArray() };
        }
    }
}
