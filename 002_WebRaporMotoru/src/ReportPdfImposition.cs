/*
 * Places prepared vector report pages onto larger PDF paper sheets, either as a plain grid of
 * cells or as folded booklet signatures, with optional borders and print marks. Validate checks a
 * sheet layout before it is used. Apply then takes the slot plan from Arrange, scales and centres
 * each page's SVG into its cell, renames its ids, and moves its objects and outline entries into
 * sheet coordinates. Per sheet, SheetMarks starts one marks group, DrawTrimMarks adds to it for
 * each tile, and the group is appended last. All lengths are decimal millimetres, written out
 * through Mm.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebRaporMotoru;

/// <summary>Imposes prepared vector report pages onto PDF paper sheets.</summary>
internal static partial class ReportPdfImposition
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>Half of the 0.2 mm stroke width used for print marks.</summary>
    private const decimal MarkHalfWidth = 0.1m;

    /// <summary>
    /// One side of one paper sheet. Slots holds zero-based logical page indices in slot order, with
    /// null for an empty slot. Signature is the 1-based booklet signature number and Back marks the
    /// reverse side; grid layouts leave both at their defaults.
    /// </summary>
    private sealed record PaperSide(
        int?[] Slots,
        int? Signature = null,
        bool Back = false);

    /// <summary>
    /// Range checks run before CellSize, so Columns and Rows are at least 1 when it divides by
    /// them. Example: width 210, 2 columns, margin 10, gap 5 gives cells (210 - 20 - 5) / 2 = 92.5
    /// mm wide.
    /// </summary>
    internal static void Validate(ReportPdfSheetLayout sheet)
    {
        if (sheet.Width is < 20 or > 2000 || sheet.Height is < 20 or > 2000
            || sheet.Columns is < 1 or > 6 || sheet.Rows is < 1 or > 6
            || sheet.Columns * sheet.Rows > 16
            || sheet.Margin is < 0 or > 999 || sheet.Gap is < 0 or > 999)
        {
            throw new InvalidDataException("PDF kâğıdı 20–2000 mm arasında olmalı ve en fazla 16 sayfa yerleşimi içermeli.");
        }

        var (cellWidth, cellHeight) = CellSize(sheet);
        if (cellWidth < 10 || cellHeight < 10)
        {
            throw new InvalidDataException("PDF kâğıdının boşlukları çıkarıldığında her yerleşim alanı en az 10 × 10 mm olmalı.");
        }

        // A booklet must be exactly two columns by one row, in row-first order. Signature size and
        // right binding are rejected outside booklet mode.
        if (sheet.Booklet && (sheet.Columns != 2 || sheet.Rows != 1 || sheet.ColumnFirst)
            || !sheet.Booklet && (sheet.SignatureSize is not null || sheet.RightBinding))
        {
            throw new InvalidDataException("Kitapçık baskısı için bir satır ve iki sütun seçin.");
        }

        // Each folded sheet carries four pages, two per side, so a signature must be a multiple of
        // 4.
        if (sheet.SignatureSize is { } signature && (signature < 4 || signature > 64 || signature % 4 is not 0))
        {
            throw new InvalidDataException("Kitapçık forması 4 ile 64 arasında, dördün katı sayıda sayfa içermeli.");
        }

        ValidateMarks(sheet);
    }

    /// <summary>
    /// Returns a copy of the report whose Pages are the paper sides, plus one SVG string per side.
    /// svgPages must be indexed the same way as report.Pages.
    /// </summary>
    internal static (PreparedReport Prepared, string[] SvgPages) Apply(
        PreparedReport report,
        string[] svgPages,
        ReportPdfSheetLayout sheet,
        CancellationToken cancellation)
    {
        var (cellWidth, cellHeight) = CellSize(sheet);

        var sheets = Arrange(report.Pages.Length, sheet).ToArray();
        // Outline entries are keyed by 1-based page number, which is why the lookup below uses
        // logicalPage + 1.
        var outlines = ReportHtml.Outline(report).ToLookup(entry => entry.Page);
        var preparedPages = new PreparedPage[sheets.Length];
        var pages = new string[sheets.Length];
        for (var paperPage = 0; paperPage < sheets.Length; paperPage++)
        {
            cancellation.ThrowIfCancellationRequested();
            // The viewBox matches the size in millimetres, so every child coordinate below is in
            // millimetres.
            var page = new XElement(Svg + "svg",
                new XAttribute("width", $"{Mm(sheet.Width)}mm"),
                new XAttribute("height", $"{Mm(sheet.Height)}mm"),
                new XAttribute("viewBox", $"0 0 {Mm(sheet.Width)} {Mm(sheet.Height)}"));
            var objects = new List<PreparedObject>();
            var sheetOutlines = new List<ReportOutlineEntry>();
            var paperSide = sheets[paperPage];
            // The marks group is rebuilt for every sheet because trim marks follow that sheet's
            // tiles. It is null when no marks are configured, and adding null at the end adds
            // nothing.
            var markup = SheetMarks(sheet);
            if (paperSide.Signature is { } signature)
            {
                page.Add(
                    new XAttribute("data-booklet-signature", signature),
                    new XAttribute("data-booklet-side", paperSide.Back ? "back" : "front"));
            }
            for (var paperSlot = 0; paperSlot < paperSide.Slots.Length; paperSlot++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (paperSide.Slots[paperSlot] is not { } logicalPage)
                {
                    continue;
                }
                var source = report.Pages[logicalPage];
                // Slot to grid position. Row-first in a 3 x 2 grid, slot 4 is column 1, row 1.
                // Column-first with 2 rows, slot 3 is column 1, row 1.
                var column = sheet.ColumnFirst ? paperSlot / sheet.Rows : paperSlot % sheet.Columns;
                var row = sheet.ColumnFirst ? paperSlot % sheet.Rows : paperSlot / sheet.Columns;
                // Fits the page into its cell while keeping its aspect ratio. A 210 x 297 page in
                // a 92.5 x 130 cell gives min(0.4405, 0.4377) = 0.4377.
                var scale = Math.Min(cellWidth / source.Width, cellHeight / source.Height);
                // Without Enlarge, a page smaller than its cell keeps its natural size instead of
                // being scaled up.
                if (!sheet.Enlarge)
                {
                    scale = Math.Min(scale, 1);
                }
                var tileWidth = source.Width * scale;
                var tileHeight = source.Height * scale;
                // The tile is centred in its cell: the margin, plus whole cells and gaps before
                // it, plus half the leftover space.
                var left = sheet.Margin + column * (cellWidth + sheet.Gap) + (cellWidth - tileWidth) / 2;
                var top = sheet.Margin + row * (cellHeight + sheet.Gap) + (cellHeight - tileHeight) / 2;
                var tile = XElement.Parse(svgPages[logicalPage], LoadOptions.PreserveWhitespace);
                // Several pages share one sheet document, so ids are prefixed per sheet and slot
                // to keep them from clashing.
                ScopeIds(tile, $"sheet_{paperPage}_{paperSlot}_");
                tile.SetAttributeValue("x", Mm(left));
                tile.SetAttributeValue("y", Mm(top));
                tile.SetAttributeValue("width", Mm(tileWidth));
                tile.SetAttributeValue("height", Mm(tileHeight));
                tile.SetAttributeValue("data-logical-page", logicalPage + 1);
                if (sheet.Booklet)
                {
                    tile.SetAttributeValue("data-booklet-slot", paperSlot + 1);
                }
                page.Add(tile);
                // Trim marks are drawn per tile because they follow each tile's own edges.
                if (markup is not null && sheet.Marks is { Trim: true } marks)
                {
                    DrawTrimMarks(markup, marks, left, top, tileWidth, tileHeight, sheet.Booklet, column);
                }
                if (sheet.DrawBorders)
                {
                    page.Add(new XElement(Svg + "rect",
                        new XAttribute("x", Mm(left)),
                        new XAttribute("y", Mm(top)),
                        new XAttribute("width", Mm(tileWidth)),
                        new XAttribute("height", Mm(tileHeight)),
                        new XAttribute("fill", "none"),
                        new XAttribute("stroke", "#9099a4"),
                        new XAttribute("stroke-width", ".18"),
                        new XAttribute("data-paper-border", "")));
                }

                // Objects get the same scale and offset as the drawn tile, so their positions line
                // up with it on the sheet. LogicalPage stays 1-based.
                foreach (var source_object in source.Objects)
                {
                    objects.Add(source_object with
                    {
                        X = left + source_object.X * scale,
                        Y = top + source_object.Y * scale,
                        LogicalPage = logicalPage + 1,
                        Definition = source_object.Definition with
                        {
                            Width = source_object.Definition.Width * scale,
                            Height = source_object.Definition.Height * scale
                        }
                    });
                }

                // The page's outline entries are renumbered to the 1-based paper page and moved
                // into sheet coordinates.
                foreach (var entry in outlines[logicalPage + 1])
                {
                    sheetOutlines.Add(entry with
                    {
                        Page = paperPage + 1,
                        X = left + entry.X * scale,
                        Y = top + entry.Y * scale
                    });
                }
            }

            // Appended after all tiles, so the marks are drawn on top of them.
            page.Add(markup);
            preparedPages[paperPage] = new PreparedPage(sheet.Width, sheet.Height, objects.ToArray())
            {
                SheetOutline = sheetOutlines.ToArray()
            };
            pages[paperPage] = page.ToString(SaveOptions.DisableFormatting);
        }

        return (report with { Pages = preparedPages }, pages);
    }

    /// <summary>
    /// In grid mode, pages are chunked by cell count: 10 pages on a 2 x 2 grid give sides of 4, 4
    /// and 2 slots, and the last side is not padded. In booklet mode, the default is one signature
    /// holding every page, at least 4.
    /// </summary>
    private static IEnumerable<PaperSide> Arrange(int pages, ReportPdfSheetLayout sheet)
    {
        if (!sheet.Booklet)
        {
            foreach (var page in Enumerable.Range(0, pages).Chunk(sheet.Columns * sheet.Rows))
            {
                yield return new PaperSide(page.Select(page => (int?)page).ToArray());
            }

            yield break;
        }

        var signature = sheet.SignatureSize ?? Math.Max(4, pages);
        for (var first = 0; first < pages; first += signature)
        {
            var number = first / signature + 1;
            var available = Math.Min(signature, pages - first);
            // The page count is rounded up to a multiple of 4; positions past available become
            // blank slots. For example, 6 pages become 8.
            var blanks = (available + 3) / 4 * 4;

            int? PageAt(int position) => position < available ? first + position : null;

            // With 8 positions and left binding, sheet 0 gives front [7, 0] and back [1, 6], and
            // sheet 1 gives front [5, 2] and back [3, 4]. Positions are relative to first, and 6
            // and 7 are blank when 6 pages are available. RightBinding swaps each pair.
            for (var sheetIndex = 0; sheetIndex < blanks / 4; sheetIndex++)
            {
                var left = sheetIndex * 2;
                var right = blanks - 1 - left;
                yield return new PaperSide(
                    [
                        sheet.RightBinding ? PageAt(left) : PageAt(right),
                        sheet.RightBinding ? PageAt(right) : PageAt(left)
                    ],
                    number);
                yield return new PaperSide(
                    [
                        sheet.RightBinding ? PageAt(right - 1) : PageAt(left + 1),
                        sheet.RightBinding ? PageAt(left + 1) : PageAt(right - 1)
                    ],
                    number,
                    true);
            }
        }
    }

    /// <summary>
    /// Removes both margins and every gap between cells from the sheet size, then divides by the
    /// cell count.
    /// </summary>
    private static (decimal Width, decimal Height) CellSize(ReportPdfSheetLayout sheet) =>
        ((sheet.Width - 2 * sheet.Margin - (sheet.Columns - 1) * sheet.Gap) / sheet.Columns,
         (sheet.Height - 2 * sheet.Margin - (sheet.Rows - 1) * sheet.Gap) / sheet.Rows);

    /// <summary>
    /// Prefixes each id, each href starting with '#' (xlink:href included, since only the local
    /// name is compared) and each url(#...) inside any other attribute, so references inside the
    /// tile still resolve after renaming.
    /// </summary>
    private static void ScopeIds(XElement tile, string prefix)
    {
        foreach (var attribute in tile.DescendantsAndSelf().Attributes().ToArray())
        {
            if (attribute.Name.LocalName is "id")
            {
                attribute.Value = prefix + attribute.Value;
            }
            else if (attribute.Name.LocalName is "href" && attribute.Value.StartsWith('#'))
            {
                attribute.Value = "#" + prefix + attribute.Value[1..];
            }
            else if (attribute.Value.Contains("url(#", StringComparison.Ordinal))
            {
                attribute.Value = LocalReference().Replace(attribute.Value, match =>
                    $"url(#{prefix}{match.Groups[1].Value})");
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator. Up to six decimals are written and
    /// trailing zeros are dropped: 92.50 becomes "92.5".
    /// </summary>
    private static string Mm(decimal value) => value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    [GeneratedRegex(@"url\(#([^)]+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex LocalReference();

    /// <summary>
    /// Requires at least one mark kind, length 1–10 mm and clearance 0.2–5 mm. Fold marks are
    /// allowed only for booklets.
    /// </summary>
    private static void ValidateMarks(ReportPdfSheetLayout sheet)
    {
        if (sheet.Marks is not { } marks)
        {
            return;
        }
        if (!(marks.Trim || marks.Fold || marks.Registration)
            || marks.Length is < 1 or > 10 || marks.Clearance is < 0.2m or > 5)
        {
            throw new InvalidDataException("PDF baskı işaretini seçin. Uzunluk 1–10 mm, uzaklık 0,2–5 mm arasında olmalı.");
        }
        if (marks.Fold && !sheet.Booklet)
        {
            throw new InvalidDataException("Katlama işaretleri kitapçık baskısı için kullanılabilir.");
        }

        // Room a mark needs outside a tile edge. Length 5 and clearance 2 give 7.1 mm of margin.
        // Between grid tiles the marks of both neighbours meet, so the gap must be at least 14.2
        // mm. Booklets skip inner trim marks, so they are exempt from the gap check.
        var outside = marks.Length + marks.Clearance + MarkHalfWidth;
        if (sheet.Margin < outside
            || marks.Trim && !sheet.Booklet && (sheet.Columns > 1 || sheet.Rows > 1) && sheet.Gap < 2 * outside)
        {
            throw new InvalidDataException("PDF baskı işaretleri için kâğıt kenar boşluğunu veya sayfalar arası boşluğu artırın.");
        }
    }

    private static XElement? SheetMarks(ReportPdfSheetLayout sheet)
    {
        if (sheet.Marks is not { } marks)
        {
            return null;
        }

        var group = new XElement(Svg + "g",
            new XAttribute("data-paper-marks", ""),
            new XAttribute("aria-hidden", "true"),
            new XAttribute("fill", "none"),
            new XAttribute("stroke", "#333333"),
            new XAttribute("stroke-width", Mm(0.2m)));
        // Fold marks sit on the horizontal centre line. The top mark ends clearance short of the
        // margin edge, and the bottom mark mirrors it.
        var inner = sheet.Margin - marks.Clearance;
        var centerX = sheet.Width / 2;
        if (marks.Fold)
        {
            group.Add(
                Mark("fold", centerX, inner - marks.Length, centerX, inner),
                Mark("fold", centerX, sheet.Height - inner, centerX, sheet.Height - inner + marks.Length));
        }
        if (marks.Registration)
        {
            var centerY = sheet.Height / 2;
            // Registration crosses are centred half a margin in from the left and right paper
            // edges, at mid-height.
            var leftBleed = sheet.Margin / 2;
            var halfMark = marks.Length / 2;
            foreach (var x in new[] { leftBleed, sheet.Width - leftBleed })
            {
                group.Add(
                    Mark("registration", x - halfMark, centerY, x + halfMark, centerY),
                    Mark("registration", x, centerY - halfMark, x, centerY + halfMark));
            }
        }

        return group;
    }

    /// <summary>
    /// At each tile corner, two lines point away from the tile, starting clearance from the corner
    /// and running for length. horizontal and vertical give the direction as -1 or +1.
    /// </summary>
    private static void DrawTrimMarks(XElement group, ReportPdfPrintMarks marks, decimal left, decimal top, decimal width, decimal height, bool booklet, int column)
    {
        foreach (var (x, horizontal) in new[] { (left, -1), (left + width, 1) })
        {
            // In a booklet, the spine edge is skipped: the right edge for column 0 and the left
            // edge for column 1.
            if (booklet && horizontal == (column is 0 ? 1 : -1))
            {
                continue;
            }

            foreach (var (y, vertical) in new[] { (top, -1), (top + height, 1) })
            {
                group.Add(
                    Mark("trim", x + horizontal * marks.Clearance, y, x + horizontal * (marks.Clearance + marks.Length), y),
                    Mark("trim", x, y + vertical * marks.Clearance, x, y + vertical * (marks.Clearance + marks.Length)));
            }
        }
    }

    /// <summary>
    /// Builds one line tagged with its mark kind. Stroke and fill come from the enclosing marks
    /// group.
    /// </summary>
    private static XElement Mark(string kind, decimal x1, decimal y1, decimal x2, decimal y2) => new(Svg + "line",
        new XAttribute("data-paper-mark", kind),
        new XAttribute("x1", Mm(x1)), new XAttribute("y1", Mm(y1)),
        new XAttribute("x2", Mm(x2)), new XAttribute("y2", Mm(y2)));
}
