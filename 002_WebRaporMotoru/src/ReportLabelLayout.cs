/*
 * Places a band flow onto label sheets. Sheets fills a grid of label slots left to right and top
 * to bottom, starting the first sheet at a chosen slot and opening a new sheet when the grid is
 * full. Prepare then shifts each label's objects by its slot position into page coordinates. A
 * band taller than a label, or text overflowing its box, stops the run with an error.
 */
namespace WebRaporMotoru;

internal sealed record PreparedLabel(decimal X, decimal Y, PreparedObject[] Objects);

internal static class ReportLabelLayout
{
    internal static IEnumerable<PreparedPage> Prepare(
        ReportPage page,
        ReportLabelSheet labels,
        List<BandOccurrence> flow,
        int section,
        CancellationToken cancellation)
    {
        return Sheets(page, labels, flow, section, cancellation).Select(sheet => new PreparedPage(
            page.Width,
            page.Height,
            sheet.SelectMany(label => label.Objects.Select(item => item with
            {
                X = item.X + label.X,
                Y = item.Y + label.Y,
            })).ToArray()));
    }

    internal static IEnumerable<PreparedLabel[]> Sheets(
        ReportPage page,
        ReportLabelSheet labels,
        List<BandOccurrence> flow,
        int section,
        CancellationToken cancellation)
    {
        var capacity = labels.Columns * labels.Rows;
        // FirstSlot counts from 1, and only the first sheet starts there; later sheets restart at
        // slot 0.
        var slot = labels.FirstSlot - 1;
        var sheet = new List<PreparedLabel>();
        var instance = 0;
        foreach (var occurrence in flow)
        {
            cancellation.ThrowIfCancellationRequested();
            if (occurrence.Layout.Height > labels.Height)
                throw new InvalidDataException($"'{occurrence.Layout.Definition.Id}' bandı etiket yüksekliğine sığmıyor.");
            foreach (var item in occurrence.Layout.Objects)
                if (item.Definition is ReportTextObject text && item.Text is { } layout &&
                    ReportTextOptions.Overflows(text, layout, 0.05m))
                    throw new InvalidDataException($"'{item.Definition.Id}' metni etiket kutusuna sığmıyor.");
            if (slot == capacity)
            {
                yield return sheet.ToArray();
                sheet.Clear();
                slot = 0;
            }
            // Example: with 3 columns, width 50, GapX 2 and a left margin of 10, slot 4 sits in
            // column 1, so x = 10 + 1 × 52 = 62. Its row is 4 / 3 = 1.
            var x = page.Margins.Left + (slot % labels.Columns) * (labels.Width + labels.GapX);
            var y = page.Margins.Top + (slot / labels.Columns) * (labels.Height + labels.GapY);
            // The Select is lazy, so instance ids are numbered when ToArray runs below, once per
            // band object in flow order; the background added next gets none from here.
            var objects = occurrence.Layout.Objects
                .Select(item => item with { InstanceId = $"i{section}_{instance++}" });
            var fill = occurrence.Layout.Fill;
            if (fill is not null)
                objects = objects.Prepend(PreparedObject.Background(
                    occurrence.Layout.Definition.Id,
                    fill,
                    0,
                    0,
                    labels.Width,
                    occurrence.Layout.Height));
            sheet.Add(new PreparedLabel(x, y, objects.ToArray()));
            slot++;
        }
        // An empty flow still yields one empty sheet.
        if (slot > 0 || flow.Count == 0)
            yield return sheet.ToArray();
    }
}
