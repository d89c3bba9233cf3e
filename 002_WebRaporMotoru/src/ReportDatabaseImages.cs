/*
 * Collects database images for a report, deduplicating by content hash and giving ids that avoid a
 * reserved set. ReadAsync reads up to 2 MiB, picks PNG or JPEG from the first byte, validates the
 * image and, for PNG, walks its chunks checking CRC-32 before storing it. A bad single image
 * yields null, while exceeding the per-report totals throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WebRaporMotoru;

public sealed class ReportDatabaseImages(IEnumerable<string> reserved)
{
    private readonly HashSet<string> _reserved = reserved.ToHashSet(StringComparer.Ordinal);
    private readonly Dictionary<string, ReportResource> _images = new(StringComparer.Ordinal);
    private int _bytes;

    public ReportResource[] Assets => [.. _images.Values];

    public async Task<string?> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        const int limit = 2 * 1024 * 1024;
        var buffer = new byte[8192];
        using var content = new MemoryStream();
        while (true)
        {
            // At most limit + 1 bytes are requested in total, so an oversized stream is caught
            // after one extra byte instead of being read to the end.
            var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, limit + 1 - (int)content.Length)), cancellation);
            if (read == 0) break;
            content.Write(buffer, 0, read);
            if (content.Length > limit) return null;
        }
        var bytes = content.ToArray();
        var type = bytes.Length > 8 && bytes[0] == 0x89 ? "image/png" : "image/jpeg";
        var id = "db-" + Convert.ToHexStringLower(SHA256.HashData(bytes));
        while (_reserved.Contains(id))
            id += "-db";
        // Known content returns its id without revalidating or counting its bytes again.
        if (_images.ContainsKey(id))
            return id;
        var image = new ReportResource(id, type, bytes);
        try
        {
            ReportDefinitionValidation.ValidateImage(image);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        if (type == "image/png" && !CompletePng(bytes)) return null;
        // Only new content is counted: a 257th distinct image or a total over 16 MiB fails the
        // whole report.
        if (_images.Count == 256 || _bytes + bytes.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Raporun veritabanı resimleri boyut sınırını aşıyor. Filtreyi daraltın.");
        _images.Add(id, image);
        _bytes += bytes.Length;
        return id;
    }

    private static bool CompletePng(byte[] bytes)
    {
        var offset = 8;
        var indexedOrAlphaData = false;
        while (offset <= bytes.Length - 12)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset));
            // Rejects a length running past the buffer; comparing as ulong keeps large uint values
            // from wrapping.
            if (length > (ulong)(bytes.Length - offset - 12)) return false;
            var chunk = bytes.AsSpan(offset + 4, (int)length + 4);
            // Bitwise CRC-32 over type and data with the reflected polynomial PNG uses; the result
            // is inverted before comparing.
            uint crc = 0xFFFFFFFF;
            foreach (var value in chunk)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
            }
            if (~crc != BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + chunk.Length + 4)))
                return false;
            offset += (int)length + 12;
            if (chunk[..4].SequenceEqual("IDAT"u8)) indexedOrAlphaData |= length > 0;
            // Succeeds only at an empty IEND ending the buffer exactly, after some non-empty IDAT;
            // trailing bytes fail.
            if (chunk[..4].SequenceEqual("IEND"u8))
                return length == 0 && indexedOrAlphaData && offset == bytes.Length;
        }
        return false;
    }
}
