/*
 * Turns a report's extracted table into a dBASE III DBF file held in a byte array. Render gets
 * rows from ReportTable.Extract and builds unique short ASCII field names from the headings.
 * Describe then gives each column a type and width, and Put writes each cell into its fixed-width
 * slot of a record. The output is a 32-byte header, one 32-byte descriptor per field, a 0x0D
 * terminator, the fixed-length records and a 0x1A end byte. Text goes through Windows code page
 * 1254 with replacement fallback, so characters it cannot map become a replacement byte rather
 * than an error.
 */
using System.Globalization;
using System.Text;

namespace WebRaporMotoru;

/// <summary>dBASE III biçiminde DBF yazıcısı; tabloyu ReportTable üzerinden çıkarır.</summary>
public static class ReportDbf
{
    public const string ContentType = "application/x-dbf";
    private const int MaxFields = 255;
    /// <summary>
    /// Text fields hold at most 254 bytes; Describe throws rather than cut a longer value.
    /// </summary>
    private const int MaxTextBytes = 254;
    /// <summary>
    /// A numeric column wider than 19 characters, or with more than 15 decimals, is not typed as a
    /// number and falls through to the other kinds.
    /// </summary>
    private const int MaxNumberLength = 19;
    private const int MaxDecimals = 15;
    private const int NameLength = 10;
    private const byte Version = 0x03;
    /// <summary>
    /// Written into header byte 29, the language driver slot.
    /// </summary>
    private const byte TurkishWindowsDriver = 0xCA;
    private const int CodePage = 1254;

    /// <summary>
    /// The ordinals index the type letters "CNDL" in Render, so reordering this enum writes wrong
    /// field types.
    /// </summary>
    private enum FieldKind { Text, Number, Date, Logical }
    private sealed record Field(string Name, FieldKind Kind, int Length, int Decimals);

    public static byte[] Render(
        ReportDefinition report,
        ReportDataContext data,
        string? outputProfileId = null,
        CancellationToken cancellation = default)
    {
        ReportTableData table = ReportTable.Extract(report, data, outputProfileId, cancellation);
        if (table.Headings.Length > MaxFields)
        {
            throw new InvalidDataException(
                $"DBF çıktısı en çok {MaxFields} alan destekler; rapor {table.Headings.Length} sütun içeriyor.");
        }
        Encoding encoding = CodePagesEncodingProvider.Instance.GetEncoding(
            CodePage, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback)!;
        string[] names = FieldNames(table.Headings);
        Field[] fields = Enumerable.Range(0, table.Headings.Length)
            .Select(column => Describe(table, column, names[column], encoding, cancellation))
            .ToArray();
        // One leading byte per record is the deletion flag, so fields 10 and 8 wide give 19.
        int recordLength = 1 + fields.Sum(field => field.Length);
        // Fixed header plus one descriptor per field plus the 0x0D terminator: three fields give
        // 32 + 96 + 1 = 129.
        int headerLength = 32 + 32 * fields.Length + 1;
        DateTime now = DateTime.UtcNow;
        // The extra byte is for the trailing 0x1A.
        using var stream = new MemoryStream(headerLength + table.Rows.Length * recordLength + 1);
        var header = new byte[32];
        header[0] = Version;
        // The year is stored as its offset from 1900 in a single byte.
        header[1] = (byte)(now.Year - 1900);
        header[2] = (byte)now.Month;
        header[3] = (byte)now.Day;
        // Bytes 4–7 take the record count, 8–9 the header length and 10–11 the record length.
        BitConverter.TryWriteBytes(header.AsSpan(4, 4), (uint)table.Rows.Length);
        BitConverter.TryWriteBytes(header.AsSpan(8, 2), (ushort)headerLength);
        BitConverter.TryWriteBytes(header.AsSpan(NameLength, 2), (ushort)recordLength);
        header[29] = TurkishWindowsDriver;
        stream.Write(header);
        foreach (Field field in fields)
        {
            var descriptor = new byte[32];
            // Names are at most 10 ASCII characters, so the rest of the 11-byte name slot stays
            // zero.
            Encoding.ASCII.GetBytes(field.Name.AsSpan(), descriptor);
            descriptor[11] = (byte)"CNDL"[(int)field.Kind];
            descriptor[16] = (byte)field.Length;
            descriptor[17] = (byte)field.Decimals;
            stream.Write(descriptor);
        }
        stream.WriteByte(0x0D);
        var record = new byte[recordLength];
        foreach (ReportTableCell[] row in table.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            // Spaces mark the record as not deleted and leave null text, number and date cells
            // blank.
            Array.Fill(record, (byte)' ');
            int offset = 1;
            for (int index = 0; index < fields.Length; index++)
            {
                Put(record, offset, fields[index], row[index], encoding);
                offset += fields[index].Length;
            }
            stream.Write(record);
        }
        stream.WriteByte(0x1A);
        return stream.ToArray();
    }

    /// <summary>
    /// Makes names unique by appending _2, _3 and so on, shortening the base so the result still
    /// fits in 10 characters: a second "MUSTERIADI" becomes "MUSTERIA_2".
    /// </summary>
    private static string[] FieldNames(string[] headings)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var names = new string[headings.Length];
        for (int index = 0; index < names.Length; index++)
        {
            string cleaned = Clean(headings[index]);
            string candidate = cleaned;
            int suffix = 2;
            while (!seen.Add(candidate))
            {
                string marker = "_" + suffix.ToString(CultureInfo.InvariantCulture);
                candidate = cleaned[..Math.Min(cleaned.Length, NameLength - marker.Length)].TrimEnd('_') + marker;
                suffix++;
            }
            names[index] = candidate;
        }
        return names;
    }

    /// <summary>
    /// Maps Turkish letters to ASCII and uppercases the rest, keeping only A–Z and 0–9. Each run of
    /// other characters becomes one underscore between kept characters, so "Sipariş No." gives
    /// "SIPARIS_NO". A heading with nothing kept becomes "ALAN", and a leading digit gets an "F"
    /// prefix, as in "3 Ay" → "F3_AY".
    /// </summary>
    private static string Clean(string heading)
    {
        var builder = new StringBuilder(heading.Length);
        bool separatorPending = false;
        foreach (char raw in heading.Trim())
        {
            char c = raw switch
            {
                'ç' or 'Ç' => 'C',
                'ğ' or 'Ğ' => 'G',
                'ı' or 'İ' => 'I',
                'ö' or 'Ö' => 'O',
                'ş' or 'Ş' => 'S',
                'ü' or 'Ü' => 'U',
                _ => char.ToUpperInvariant(raw)
            };
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                if (separatorPending && builder.Length > 0) builder.Append('_');
                builder.Append(c);
                separatorPending = false;
            }
            else separatorPending = true;
        }

        string cleaned = builder.Length == 0 ? "ALAN" : builder.ToString();
        if (char.IsAsciiDigit(cleaned[0])) cleaned = "F" + cleaned;
        return cleaned.Length <= NameLength ? cleaned : cleaned[..NameLength].TrimEnd('_');
    }

    /// <summary>
    /// Only non-null cells decide the type, tried as number, then logical, then date, so a column
    /// that qualifies as numeric is never typed logical. An all-null column becomes a one-byte text
    /// field.
    /// </summary>
    private static Field Describe(
        ReportTableData table,
        int column,
        string name,
        Encoding encoding,
        CancellationToken cancellation)
    {
        ReportTableCell[] cells = table.Rows.Select(row => row[column])
            .Where(cell => cell.Value is not null)
            .ToArray();
        if (cells.Length > 0 && cells.All(cell => cell.IsNumber) && Number(cells) is var (length, decimals))
            return new Field(name, FieldKind.Number, length, decimals);
        if (cells.Length > 0 && cells.All(cell => Logical(cell.Value) is not null))
            return new Field(name, FieldKind.Logical, 1, 0);
        if (cells.Length > 0 && cells.All(cell => ReportDates.Date(cell.Value) is not null))
            return new Field(name, FieldKind.Date, 8, 0);

        int longest = 1;
        for (int row = 0; row < table.Rows.Length; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Null cells count as zero bytes; widths are measured with the same encoding Put uses.
            int bytes = table.Rows[row][column].Value is { } value ? encoding.GetByteCount(value) : 0;
            if (bytes > MaxTextBytes)
                throw new InvalidDataException($"DBF çıktısında '{table.Headings[column]}' sütununun {row + 1}. satırı {bytes} bayt; metin alanı en çok {MaxTextBytes} bayt taşır.");
            longest = Math.Max(longest, bytes);
        }
        return new Field(name, FieldKind.Text, longest, 0);
    }

    /// <summary>
    /// Width and decimals cover every value: 12.5 and -3 give one decimal, and both "12.5" and
    /// "-3.0" are 4 long, so the result is (4, 1).
    /// </summary>
    private static (int Length, int Decimals)? Number(ReportTableCell[] cells)
    {
        decimal[] values = cells.Select(cell => Normalize(ReportNumber.Parse(cell.Value)!.Value)).ToArray();
        // A decimal's scale sits in bits 16–23 of its flags word.
        int decimals = values.Max(value => (decimal.GetBits(value)[3] >> 16) & 0xFF);
        int length = values.Max(value =>
            value.ToString("F" + decimals, CultureInfo.InvariantCulture).Length);
        return decimals > MaxDecimals || length > MaxNumberLength ? null : (length, decimals);
    }

    /// <summary>
    /// Dividing by this one drops trailing zeros from the scale, so 1.50m becomes 1.5m and adds no
    /// spurious decimals.
    /// </summary>
    private static decimal Normalize(decimal value) =>
        value / 1.0000000000000000000000000000m;

    /// <summary>
    /// Only these exact lowercase strings count; anything else yields null.
    /// </summary>
    private static bool? Logical(string? value) =>
        value is "true" or "1" ? true : value is "false" or "0" ? false : null;

    private static void Put(byte[] record, int offset, Field field, ReportTableCell cell, Encoding encoding)
    {
        switch (field.Kind)
        {
            case FieldKind.Number:
                if (cell.Value is not null)
                {
                    decimal value = Normalize(ReportNumber.Parse(cell.Value)!.Value);
                    string text = value.ToString("F" + field.Decimals, CultureInfo.InvariantCulture);
                    // Right-aligned within the field; the leading space fill pads the left.
                    Encoding.ASCII.GetBytes(text.AsSpan(), record.AsSpan(offset + field.Length - text.Length, text.Length));
                }
                break;
            case FieldKind.Logical:
                // '?' marks an unknown logical value.
                record[offset] = Logical(cell.Value) is { } flag ? (byte)(flag ? 'T' : 'F') : (byte)'?';
                break;
            case FieldKind.Date:
                if (cell.Value is not null)
                {
                    DateTime date = ReportDates.Date(cell.Value)!.Value;
                    Encoding.ASCII.GetBytes(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture).AsSpan(), record.AsSpan(offset, 8));
                }
                break;
            default:
                string? content = cell.Value;
                // Left-aligned, space-padded; the byte count fits because Describe sized the field
                // from the longest value.
                if (content is not null) encoding.GetBytes(content.AsSpan(), record.AsSpan(offset, field.Length));
                break;
        }
    }
}
