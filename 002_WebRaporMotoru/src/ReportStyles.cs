/*
 * Binds shared, versioned style records to the objects of a report definition. Resolve first
 * validates the report's style list and indexes it by id, then rebuilds every page, band and
 * object immutably with `with`. Each object or table grid cell that carries a StyleId receives the
 * matching version as ResolvedStyle. For objects, the style's colours, stroke and text flags are
 * also copied over the object's own values. An id that is absent from the report's list, or a
 * style on an unsupported object type, aborts the whole resolve with InvalidDataException.
 */
namespace WebRaporMotoru;

/// <summary>Raporda birlikte saklanan değiştirilemez estetik stil sürümü.</summary>
public sealed record ReportStyleVersion(
    Guid Id,
    int Version,
    string Name,
    string? TextColor = null,
    string? FillColor = null,
    string? BorderColor = null,
    decimal? BorderWidth = null,
    bool? Bold = null,
    bool? Italic = null);

/// <summary>Bağlı stil sürümlerini işlenmiş nesnelere dağıtır; stil mantığı taşımaz.</summary>
public static partial class ReportStyles
{
    /// <summary>
    /// Returns a new definition and leaves the input untouched. A null or oversized style list
    /// throws, as does listing the same style id twice, even under different versions.
    /// </summary>
    internal static ReportDefinition Resolve(ReportDefinition report)
    {
        if (report.Styles is null || report.Styles.Length > 100)
            throw new InvalidDataException("Raporda en fazla 100 ortak stil kullanılabilir.");
        var styles = new Dictionary<Guid, ReportStyleVersion>();
        foreach (var style in report.Styles)
        {
            Validate(style);
            if (!styles.TryAdd(style.Id, style))
                throw new InvalidDataException("Raporda bir stilin tek sürümü seçilebilir.");
        }
        // Null pages, bands and objects are passed through unchanged rather than rejected.
        ReportPage page(ReportPage item)
            => item is null ? item : item with
            {
                Bands = item.Bands?.Select(band => band is null ? band : band with
                {
                    Objects = band.Objects?.Select(item =>
                    {
                        // Tablo ızgarası nesne, üst bilgi, detay ve özet hücrelerinde ortak stil alabilir.
                        if (item is ReportTableObject table && table.Grid is { } grid)
                        {
                            // Rules without a StyleId are returned as they are. A cell without one
                            // gets ResolvedStyle set to null, which clears any earlier value.
                            var rule = (ReportGridCellRule rule) => rule?.StyleId is not { } cellStyleId ? rule
                                : rule with { ResolvedStyle = styles.TryGetValue(cellStyleId, out var style) ? style
                                    : throw new InvalidDataException("Nesnenin bağlı olduğu stil sürümü rapora eklenmemiş.") };
                            var cell = (ReportGridCell cell) => cell is null ? cell : cell with
                            {
                                ResolvedStyle = cell.StyleId is not { } cellStyleId ? null
                                    : styles.TryGetValue(cellStyleId, out var style) ? style : throw new InvalidDataException("Nesnenin bağlı olduğu stil sürümü rapora eklenmemiş."),
                                Rules = cell.Rules?.Select(rule).ToArray()
                            };
                            var row = (ReportGridRow row) => row is null ? row : row with
                            {
                                Cells = row.Cells?.Select(cell).ToArray()
                            };
                            // The grid is rewritten before the object's own StyleId is checked, so
                            // table cells are resolved even when the table itself has no style.
                            item = table with
                            {
                                Grid = grid with
                                {
                                    Header = grid.Header?.Select(row).ToArray(),
                                    Detail = row(grid.Detail),
                                    Footer = grid.Footer?.Select(row).ToArray()
                                }
                            };
                        }
                        if (item?.StyleId is not { } id)
                            return item;
                        if (!styles.TryGetValue(id, out var style))
                            throw new InvalidDataException("Nesnenin bağlı olduğu stil sürümü rapora eklenmemiş.");
                        // Text, matrix, rectangle, image, container and line objects each take
                        // only the style fields they can use; any other object type carrying a
                        // StyleId throws.
                        return item switch
                        {
                            ReportTextObject text => text with
                            {
                                Style = Text(text.Style ?? throw new InvalidDataException("Metin stili geçersiz."), style),
                                Fill = style.FillColor ?? text.Fill,
                                Stroke = Stroke(text, style),
                                ResolvedStyle = style
                            },
                            ReportMatrixObject matrix => matrix with { ResolvedStyle = style },
                            ReportRectangleObject or ReportImageObject or ReportContainerObject => item with
                            {
                                Fill = style.FillColor ?? item.Fill,
                                Stroke = Stroke(item, style),
                                ResolvedStyle = style
                            },
                            ReportLineObject line => line with { Stroke = Stroke(line, style), ResolvedStyle = style },
                            _ => throw new InvalidDataException("Bu nesne ortak stil desteklemiyor.")
                        };
                    }).ToArray()
                }).ToArray()
            };
        return report with
        {
            Page = page(report.Page),
            AdditionalPages = report.AdditionalPages?.Select(page).ToArray(),
            SubreportPages = report.SubreportPages?.Select(page).ToArray()
        };
    }

    /// <summary>
    /// Checks one style version before it is saved, packaged or bound: a real id, version 1 or
    /// later, a name of up to 100 characters, colours as '#RRGGBB' and no negative border width.
    /// </summary>
    public static void Validate(ReportStyleVersion style)
    {
        // A null style fails with the same exception, not ArgumentNullException. Because `is < 0`
        // is false for null, an unset border width passes.
        if (style is null || style.Id == Guid.Empty || style.Version < 1 || !ReportDefinitionValidation.ValidName(style.Name, 100)
            || !Color(style.TextColor) || !Color(style.FillColor) || !Color(style.BorderColor) || style.BorderWidth is < 0)
            throw new InvalidDataException("Stil sürümü geçersiz.");
    }

    /// <summary>
    /// The border is replaced only when the style sets both its colour and its width. If either is
    /// missing, the object's own stroke is kept.
    /// </summary>
    private static ReportStroke Stroke(ReportObject original, ReportStyleVersion style)
        => style.BorderColor is { } color && style.BorderWidth is { } width ? new ReportStroke(color, width) : original.Stroke;

    /// <summary>
    /// Each null style field keeps the original value, so a style can override, for example, only
    /// Bold.
    /// </summary>
    internal static ReportTextStyle Text(ReportTextStyle original, ReportStyleVersion style)
        => original with
        {
            Color = style.TextColor ?? original.Color,
            Bold = style.Bold ?? original.Bold,
            Italic = style.Italic ?? original.Italic
        };

    /// <summary>
    /// Null means "not set" and is accepted. Otherwise, #1A2b3C passes while #FFF or 1A2B3C fails.
    /// </summary>
    private static bool Color(string? color)
        => color is null || (color.Length == 7 && color[0] == '#' && !color.AsSpan(1).ContainsAnyExcept("0123456789abcdefABCDEF"));
}
