/*
 * Filters, deduplicates, skips and caps the rows of a data set once per data source, and writes a
 * report's flat table as XML. Collect groups detail bands by data source and keeps one transform
 * per source, requiring all bands of that source to share the same shaping settings. Validate
 * checks band kind, ranges, distinct column names and the filter expression, then calls Collect
 * only for that consistency check. ApplyFilter keeps the rows whose condition holds, and
 * ApplyLimits removes duplicates, then skips, then takes. ReportDataXml extracts a table and
 * writes a Columns list followed by one Cell per column in each Row.
 */
using System.Text;
using System.Xml;

namespace WebRaporMotoru;

internal sealed class ReportDataTransform
{
    /// <summary>
    /// Upper bound shared by both row settings: Validate allows 0 to this value for skip and 1 to
    /// this value for max.
    /// </summary>
    internal const int MaxRowLimit = 1_000_000;
    internal const int MaxDistinctColumns = 8;

    /// <summary>
    /// A missing skip becomes 0 and a missing distinct list becomes empty, so an unset value and an
    /// explicit 0 or empty array produce the same Signature.
    /// </summary>
    private ReportDataTransform(string bandId, ReportBand band)
    {
        BandId = bandId;
        Filter = band.Filter;
        Skip = band.SkipRows ?? 0;
        Max = band.MaxRows;
        DistinctBy = band.DistinctBy ?? [];
    }

    internal string BandId { get; }
    internal string? Filter { get; }
    internal int Skip { get; }
    internal int? Max { get; }
    internal string[] DistinctBy { get; }

    /// <summary>
    /// Fingerprint of all four settings joined with control-character separators, with a null Max
    /// joined as empty text; Collect compares it across bands. A band with SkipRows null and one
    /// with SkipRows 0 both have Skip 0 and so match.
    /// </summary>
    private string Signature => string.Join('\u0001', Filter, Skip, Max, string.Join('\u0002', DistinctBy));

    /// <summary>
    /// An empty DistinctBy array counts as unset, which matches the constructor's empty default.
    /// </summary>
    internal static bool Has(ReportBand band) => band.Filter is not null || band.MaxRows.HasValue || band.SkipRows.HasValue || band.DistinctBy is { Length: > 0 };

    /// <summary>
    /// Only Data bands that name a source take part, keyed by ordinal source id; a source with no
    /// shaping band gets no entry.
    /// </summary>
    internal static Dictionary<string, ReportDataTransform> Collect(IEnumerable<ReportPage> pages)
    {
        var result = new Dictionary<string, ReportDataTransform>(StringComparer.Ordinal);
        foreach (var group in pages.SelectMany(page => page.Bands).Where(band => band.Kind == ReportBandKind.Data && band.DataSourceId is not null)
            .GroupBy(band => band.DataSourceId!, StringComparer.Ordinal))
        {
            // Shaping bands decide the transform, but the check below runs over the whole group.
            var bands = group.Where(Has).ToArray();
            if (bands.Length == 0)
                continue;
            // The first shaping band's Id becomes BandId, which appears in filter error messages.
            var transform = new ReportDataTransform(bands[0].Id, bands[0]);
            // A band with no shaping has the default signature, so it differs from a shaping band
            // unless that band only sets defaults such as SkipRows 0. Two detail bands on one
            // source where only one sets MaxRows 50 therefore throw.
            if (group.Any(band => new ReportDataTransform(band.Id, band).Signature != transform.Signature))
                throw new InvalidDataException($"'{group.Key}' veri kaynağının tüm detay bantları aynı satır filtresi, atlama, sınır ve tekrarsız alan ayarlarını kullanmalı.");
            result.Add(group.Key, transform);
        }
        return result;
    }

    /// <summary>
    /// Throws InvalidDataException on the first invalid band, then runs Collect to enforce
    /// per-source consistency and discards its result.
    /// </summary>
    internal static void Validate(IEnumerable<ReportPage> pagesValue, IReadOnlyDictionary<string, ReportDataSource> sources, IEnumerable<ReportParameterDefinition> parameters)
    {
        // Materialised because the pages are enumerated twice, here and again in Collect.
        var pages = pagesValue.ToArray();
        foreach (var band in pages.SelectMany(page => page.Bands).Where(Has))
        {
            if (band.Kind != ReportBandKind.Data)
                throw new InvalidDataException($"'{band.Id}' bandında satır filtresi, atlama, sınır ve tekrarsız alan ayarları yalnız detay bandında kullanılabilir.");
            // Expects the Data band's DataSourceId to be set and present in sources; this method
            // does not check it.
            var source = sources[band.DataSourceId!];
            // A null value matches neither range pattern, so an unset skip or max passes.
            if (band.SkipRows is < 0 or > MaxRowLimit)
                throw new InvalidDataException($"'{band.Id}' bandının atlanacak satır sayısı 0 ile 1.000.000 arasında olmalı.");
            if (band.MaxRows is < 1 or > MaxRowLimit)
                throw new InvalidDataException($"'{band.Id}' bandının en fazla satır sayısı 1 ile 1.000.000 arasında olmalı.");
            var distinctColumns = band.DistinctBy;
            // Rejects more than MaxDistinctColumns names, null entries, ordinal duplicates and
            // names without an exactly matching source column.
            if (distinctColumns is not null && (distinctColumns.Length > MaxDistinctColumns || distinctColumns.Any(name => name is null) ||
                distinctColumns.Distinct(StringComparer.Ordinal).Count() != distinctColumns.Length || distinctColumns.Any(name => source.Columns.All(column => column.Name != name))))
                throw new InvalidDataException($"'{band.Id}' bandının tekrarsız alanları veri kaynağında bulunan en fazla {MaxDistinctColumns} farklı alan olmalı.");
            if (band.Filter is not null)
            {
                // Compiling the condition is the check; its result is discarded and any error is
                // rethrown with the band id prefixed.
                try { ReportExpressions.Condition(band.Filter, source.Columns, parameters); }
                catch (InvalidDataException ex) { throw new InvalidDataException($"'{band.Id}' bandının satır filtresi · {ex.Message}", ex); }
            }
        }
        Collect(pages);
    }

    /// <summary>
    /// Returns the same data unchanged when there is no filter; otherwise it compiles the condition
    /// once and evaluates it row by row.
    /// </summary>
    internal ReportDataSet ApplyFilter(ReportDataSet data, ReportParameterDefinition[] parameters, string[] parameterValues)
    {
        if (Filter is null)
            return data;
        var condition = ReportExpressions.Condition(Filter, data.Columns, parameters);
        // One buffer is reused: row values fill the first slots and parameter values follow. With
        // 3 columns and 2 parameters it has 5 slots, and the parameters sit at 3 and 4.
        var tokens = new string[data.Columns.Length + parameterValues.Length];
        parameterValues.CopyTo(tokens, data.Columns.Length);
        var rows = new List<string[]>();
        for (int index = 0; index < data.Rows.Count; index++)
        {
            data.Rows[index].CopyTo(tokens, 0);
            // The kept row is the original row array, not the shared buffer; errors report a
            // 1-based row number.
            try { if (condition(new(tokens))) rows.Add(data.Rows[index]); }
            catch (InvalidDataException ex) { throw new InvalidDataException($"'{BandId}' bandının satır filtresi, satır {index + 1} · {ex.Message}", ex); }
        }
        return data with { Rows = rows };
    }

    /// <summary>
    /// Duplicates go first, then Skip and Max apply to the distinct rows. Rows A, A, B, C with
    /// DistinctBy set, Skip 1 and Max 1 give A, B, C, then B, C, then B.
    /// </summary>
    internal ReportDataSet ApplyLimits(ReportDataSet data)
    {
        if (DistinctBy.Length == 0 && Skip == 0 && !Max.HasValue)
            return data;
        IEnumerable<string[]> rows = data.Rows;
        if (DistinctBy.Length > 0)
        {
            // Matches each distinct name to its column position by exact name, the same match
            // Validate requires.
            var indexes = DistinctBy.Select(name => Array.FindIndex(data.Columns, column => column.Name == name)).ToArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The lazy Where runs once, at ToArray below, so the seen set fills in row order and
            // keeps the first row for each key.
            rows = rows.Where(row => seen.Add(DistinctKey(data.Columns, indexes, row)));
        }
        if (Skip > 0)
            rows = rows.Skip(Skip);
        if (Max is { } keep)
            rows = rows.Take(keep);
        return data with { Rows = rows.ToArray() };
    }

    /// <summary>
    /// Column values are keyed through ReportAggregation.Key with the column type rather than
    /// compared as raw text; a null cell adds a NUL-character marker.
    /// </summary>
    private static string DistinctKey(ReportColumnDefinition[] columns, int[] indexes, string[] row) =>
        string.Join('\u0001', indexes.Select(index => row[index] is { } value ? ReportAggregation.Key(columns[index].Type, value) : "\0"));
}

/// <summary>Raporun veri sürümüne bağlı, düz tablo XML çıktısı.</summary>
public static class ReportDataXml
{
    public const string ContentType = "application/xml; charset=utf-8";

    /// <summary>
    /// Each Column carries a unique Name and the original Heading. Each Cell holds its text, or
    /// carries Nil="true" when the value is null. Cancellation is checked once per row.
    /// </summary>
    public static byte[] Render(ReportDefinition report, ReportDataContext data, string? outputProfileId = null, CancellationToken cancellation = default)
    {
        var table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        // These names are indexed alongside table.Headings and each row's cells, so all three are
        // expected to have the same length.
        var columns = table.UniqueHeadings();
        using var stream = new MemoryStream();
        // UTF8Encoding(false) leaves out the byte-order mark; the writer is disposed before
        // ToArray so buffered output reaches the stream.
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("Report");
            writer.WriteAttributeString("Title", table.Title);
            writer.WriteStartElement("Columns");
            for (int index = 0; index < columns.Length; index++)
            {
                writer.WriteStartElement("Column");
                writer.WriteAttributeString("Name", columns[index]);
                writer.WriteAttributeString("Heading", table.Headings[index]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Rows");
            foreach (var row in table.Rows)
            {
                cancellation.ThrowIfCancellationRequested();
                writer.WriteStartElement("Row");
                for (int index = 0; index < columns.Length; index++)
                {
                    writer.WriteStartElement("Cell");
                    writer.WriteAttributeString("Column", columns[index]);
                    if (row[index].Value is { } value)
                        writer.WriteString(value);
                    else
                        writer.WriteAttributeString("Nil", "true");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
        return stream.ToArray();
    }
}
