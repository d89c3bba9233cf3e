/*
 * Validates a static TrueType font held in memory, and extracts its family name and the set of
 * Unicode code points that map to real glyphs. Read first indexes the table directory by tag. It
 * then checks the required tables and rejects variable, SVG, CFF and colour fonts, and compares
 * the OS/2 embedding and style bits with the requested face. Finally it walks the Unicode cmap
 * records, passing format 4 subtables to ReadBmp and format 12 subtables to ReadFull, which fill
 * one shared set. Every byte read goes through Slice, so an out-of-range offset raises the common
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace WebRaporMotoru;

/// <summary>
/// Statik TrueType font dosyasını doğrulayan güvenli okuyucu.
/// Font adını ve cmap tablosunca kapsanan Unicode kod noktalarını okur.
/// </summary>
internal sealed record TrueTypeFace(string Name, HashSet<int> Scalars)
{
    /// <summary>
    /// Tablo dizinini, gömme izinlerini, kalın/italik bilgisini ve cmap alt tablolarını doğrular.
    /// Değişken, SVG, CFF ve COLR fontlarını reddeder.
    /// </summary>
    public static TrueTypeFace Read(ReportFontFace face)
    {
        var data = face.Data;
        // The sfnt version must be 0x00010000, which means TrueType outlines, and the table count
        // must lie between 9 and 96.
        if (data.Length < 12 || U32(data, 0) != 0x00010000 || U16(data, 4) is < 9 or > 96) throw Invalid();
        Dictionary<string, (int Offset, int Length)> tables = new(StringComparer.Ordinal);
        for (var i = 0; i < U16(data, 4); i++)
        {
            // Each directory entry is 16 bytes from offset 12, holding the tag, then the checksum,
            // the offset at 8 and the length at 12.
            var table = Slice(data, 12 + i * 16, 16);
            var offset = U32(table, 8);
            var length = U32(table, 12);
            // The length test is written as a subtraction so it cannot overflow, and TryAdd
            // rejects duplicate tags.
            if (offset > data.Length || length > data.Length - offset || !tables.TryAdd(Encoding.ASCII.GetString(table.Slice(0, 4)), ((int)offset, (int)length))) throw Invalid();
        }
        // The indexer throws on a missing tag, so this is only called for tags the next line
        // confirms are present.
        ReadOnlySpan<byte> Table(string tag) => Slice(data, tables[tag].Offset, tables[tag].Length);
        if (new[] { "head", "hhea", "hmtx", "glyf", "loca", "maxp", "OS/2", "cmap", "name" }.Any(tag => !tables.ContainsKey(tag)) || tables.Keys.Any(tag => tag is "fvar" or "SVG " or "CFF " or "CFF2" or "COLR")) throw Invalid();
        var os2 = Table("OS/2"); var flags = U16(os2, 8);
        // The low fsType bits must be 0 (installable) or 8 (editable), and the no-subsetting and
        // bitmap-only bits (0x0300) must be clear.
        if ((flags & 0x000F) is not (0 or 8) || (flags & 0x0300) != 0) throw new InvalidDataException("TTF fontu düzenlenebilir belgeye gömmeye veya PDF alt kümesine izin vermiyor.");
        // fsSelection bit 5 marks bold and bit 0 marks italic; each must equal the face's flag.
        var selection = U16(os2, 62); if (((selection & 0x0020) != 0) != face.Bold || ((selection & 0x0001) != 0) != face.Italic) throw new InvalidDataException("'" + face.Family + "' font dosyasının kalın ve italik bilgisi seçilen yüzle uyuşmuyor.");
        // The glyph count must be at least 2, since glyph 0 is the missing-glyph placeholder.
        var glyphs = U16(Table("maxp"), 4); if (glyphs < 2) throw Invalid();
        var cmap = Table("cmap"); var count = U16(cmap, 2); if (count is < 1 or > 64) throw Invalid();
        HashSet<int> scalars = new(); HashSet<uint> subtableOffset = new();
        // Only platform 0, or Windows (3) with encoding 1 or 10, is read. Offsets already seen are
        // skipped so a shared subtable is parsed once, and formats other than 4 and 12 are
        // ignored.
        for (var i = 0; i < count; i++) { var record = Slice(cmap, 4 + i * 8, 8); if (U16(record, 0) == 0 || (U16(record, 0) == 3 && U16(record, 2) is 1 or 10)) { var offset = U32(record, 4); if (!subtableOffset.Add(offset)) continue; if (offset >= cmap.Length) throw Invalid(); var subtable = cmap.Slice((int)offset); var format = U16(subtable, 0); if (format == 4) ReadBmp(Slice(subtable, 0, U16(subtable, 2)), glyphs, scalars); if (format == 12) { var available = U32(subtable, 4); if (available > subtable.Length) throw Invalid(); ReadFull(subtable.Slice(0, (int)available), glyphs, scalars); } } }
        if (scalars.Count == 0) throw Invalid();
        return new TrueTypeFace(ReadName(Table("name")), scalars);
    }

    /// <summary>
    /// Format 4 parçaları artan sırada gelmeli ve başlangıcı bitişini aşmamalıdır; eşlenen glif kimlikleri glif sayısından küçük olmalıdır.
    /// </summary>
    private static void ReadBmp(ReadOnlySpan<byte> map, int glyphCount, HashSet<int> covered)
    {
        // segCountX2 is halved. The 16-byte header plus four arrays of segments × 2 bytes must fit
        // in the map.
        var segments = U16(map, 6) / 2; if (segments == 0 || 16 + segments * 8 > map.Length) throw Invalid();
        var previousEnd = -1;
        for (var i = 0; i < segments; i++)
        {
            var end = U16(map, 14 + i * 2);
            var start = U16(map, 16 + segments * 2 + i * 2);
            if (start <= previousEnd || start > end) throw Invalid();
            previousEnd = end;
            var delta = U16(map, 16 + segments * 4 + i * 2); var rangeOffset = U16(map, 16 + segments * 6 + i * 2); var range = 16 + segments * 6 + i * 2 + rangeOffset;
            // With rangeOffset 0 the glyph is (c + delta) & 0xFFFF; for example 0x41 + 0xFFE3
            // gives 0x24. Otherwise glyphIdArray is read, and delta is applied only to a nonzero
            // result. 0xFFFF is never added.
            for (var c = start; c <= end && c != 0xFFFF; c++) { var gid = rangeOffset == 0 ? c : U16(map, range + (rangeOffset != 0 ? 2 * (c - start) : 0)); if (rangeOffset == 0 || gid != 0) gid = gid + delta & 0xFFFF; if (gid >= glyphCount) throw Invalid(); if (gid != 0) covered.Add(c); }
        }
    }

    /// <summary>
    /// Format 12 grupları sıkı artan sırada olmalı, U+10FFFF'i aşmamalı ve yalnızca var olan gliflere eşlenmelidir.
    /// </summary>
    private static void ReadFull(ReadOnlySpan<byte> map, int glyphCount, HashSet<int> covered)
    {
        // Dividing, rather than multiplying count by 12, keeps the group bound free of overflow.
        var count = U32(map, 12); if (map.Length < 16 || count > (map.Length - 16) / 12) throw Invalid();
        var previousEnd = -1L;
        for (var i = 0; i < count; i++)
        {
            var group = Slice(map, 16 + i * 12, 12); var start = U32(group, 0); var end = U32(group, 4); var gid = U32(group, 8);
            // The sum is widened to ulong. For example, start 0x20, end 0x7E and gid 3 reach glyph
            // 97, so glyphCount must exceed 97.
            if (start <= previousEnd || start > end || end > 0x10FFFF || (ulong)gid + end - start >= (uint)glyphCount) throw Invalid(); previousEnd = end;
            for (var c = start; c <= end; c++) if (gid + c - start != 0) covered.Add((int)c);
        }
    }
    private static string ReadName(ReadOnlySpan<byte> table)
    {
        var storage = U16(table, 4);
        // Name records are 12 bytes from offset 6; string offsets are relative to the storage
        // offset read above.
        for (var i = 0; i < U16(table, 2); i++)
        {
            var record = Slice(table, 6 + i * 12, 12);
            // Only nameID 1 on platforms 0 or 3 is considered.
            if ((U16(record, 0) is not 0 and not 3) || U16(record, 6) != 1) continue;
            // The length must be even for UTF-16BE and at most 200 bytes.
            var length = U16(record, 8); if (length is < 2 or > 200 || length % 2 != 0) continue;
            var value = Encoding.BigEndianUnicode.GetString(Slice(table, storage + U16(record, 10), length));
            if (!string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl)) return value;
        }
        throw Invalid();
    }
    /// <summary>
    /// Both comparisons avoid computing offset + length, so huge values cannot wrap.
    /// </summary>
    private static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> data, int offset, int length) => offset is < 0 || length < 0 || offset > data.Length || length > data.Length - offset ? throw Invalid() : data.Slice(offset, length);
    private static int U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(Slice(data, offset, 2));
    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(Slice(data, offset, 4));
    private static InvalidDataException Invalid() => new("TTF font dosyası geçersiz veya desteklenmeyen statik font içeriyor.");
}
