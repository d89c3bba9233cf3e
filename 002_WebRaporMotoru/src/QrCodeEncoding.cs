/*
 * Encodes bytes as a QR module grid for versions 1 to 9. Matrix asks Version for the smallest
 * fitting version, has Codewords build the padded bit stream, and has AddErrorCorrection append
 * interleaved Reed–Solomon bytes. It then draws the fixed patterns, fills in data, tries all eight
 * masks and keeps the grid with the lowest Penalty. Grids are indexed [row, column], and true is a
 * dark module.
 */
namespace WebRaporMotoru;

// QR kodu sürüm/hata düzeltme kapasiteleri.
internal static class QrCodeEncoding
{
    /// <summary>
    /// Indexed by version minus one: total data codewords, ECC codewords per block, and block
    /// count.
    /// </summary>
    private static readonly (int Bytes, int EccCodewords, int Blocks)[] Versions =
    {
        (19, 7, 1), (34, 10, 1), (55, 15, 1), (80, 20, 1), (108, 26, 1),
        (136, 18, 2), (156, 20, 2), (194, 24, 2), (232, 30, 2)
    };

    public static int Version(byte[] bytes)
    {
        // Non-ASCII input gets 12 more header bits from Codewords. For 10 ASCII bytes, version 1
        // holds (19*8-12)/8 = 17 bytes, so index 0 is returned; FindIndex gives -1 when nothing
        // fits.
        int overhead = bytes.Any(b => b >= 0x80) ? 24 : 12;
        return Array.FindIndex(Versions, v => bytes.Length <= (v.Bytes * 8 - overhead) / 8);
    }

    public static bool[,] Matrix(byte[] bytes)
    {
        int version = Version(bytes) + 1;
        int size = version * 4 + 17;
        var (capacity, ecc, blocks) = Versions[version - 1];
        byte[] data = AddErrorCorrection(Codewords(bytes, capacity), ecc, blocks);
        var modules = new bool[size, size];
        var reserved = new bool[size, size];
        void Reserve(int x, int y, bool dark) { modules[y, x] = dark; reserved[y, x] = true; }
        // Draws a 9x9 square clipped to the grid, so the light ring 4 separator appears only
        // inside it; rings 0, 1 and 3 are dark.
        void Finder(int centerX, int centerY)
        {
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int x = centerX + dx, y = centerY + dy;
                    if (x < 0 || x >= size || y < 0 || y >= size)
                        continue;
                    int ring = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    Reserve(x, y, ring != 2 && ring != 4);
                }
        }
        // Timing lines go first so the finders drawn next overwrite their ends.
        for (int i = 0; i < size; i++)
        {
            Reserve(6, i, i % 2 == 0);
            Reserve(i, 6, i % 2 == 0);
        }
        Finder(3, 3);
        Finder(size - 4, 3);
        Finder(3, size - 4);
        if (version > 1)
        {
            int[] centers = version < 7 ? new[] { 6, size - 7 } : new[] { 6, (size - 1) / 2, size - 7 };
            // Skips centers that would land on finders; each pattern has a dark center, a light
            // ring 1 and a dark ring 2.
            foreach (int y in centers)
                foreach (int x in centers)
                    if ((x != 6 || (y != 6 && y != size - 7)) && (x != size - 7 || y != 6))
                        for (int dy = -2; dy <= 2; dy++)
                            for (int dx = -2; dx <= 2; dx++)
                                Reserve(x + dx, y + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
        }
        if (version >= 7)
        {
            // For versions 7 to 9, writes the version number plus a 12-bit remainder into two
            // mirrored 3x6 blocks.
            int remainder = version;
            for (int i = 0; i < 12; i++)
                remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
            int versionBits = (version << 12) | remainder;
            for (int i = 0; i < 18; i++)
            {
                int x = size - 11 + i % 3, y = i / 3;
                Reserve(x, y, Bit(versionBits, i));
                Reserve(y, x, Bit(versionBits, i));
            }
        }
        // Reserves the format areas so data skips them; each mask candidate rewrites them below.
        Format(size, 0, Reserve);
        int bitIndex = 0;
        // Column pairs move left from the edge, stepping past timing column 6. For size 21, pair
        // 20 runs upward and pair 18 downward. Here x is the row, and modules after the last data
        // bit stay light.
        for (int right = size - 1; right > 0; right -= 2)
        {
            if (right == 6) right--;
            for (int step = 0; step < size; step++)
            {
                int x = (((right + 1) & 2) == 0) ? size - 1 - step : step;
                for (int column = right; column > right - 2; column--)
                {
                    if (reserved[x, column])
                        continue;
                    modules[x, column] = bitIndex < data.Length * 8 && Bit(data[bitIndex / 8], 7 - bitIndex % 8);
                    bitIndex++;
                }
            }
        }
        // Only non-reserved modules are flipped, and strict less-than keeps the lower mask on
        // ties.
        bool[,] best = modules; int bestPenalty = int.MaxValue;
        for (int mask = 0; mask < 8; mask++)
        {
            var candidate = (bool[,])modules.Clone();
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    if (!reserved[y, x] && ApplyMask(mask, x, y))
                        candidate[y, x] = !candidate[y, x];
            Format(size, mask, (x, y, dark) => candidate[y, x] = dark);
            int penalty = Penalty(candidate, size);
            if (penalty < bestPenalty) { best = candidate; bestPenalty = penalty; }
        }
        return best;
    }

    private static byte[] Codewords(byte[] bytes, int capacity)
    {
        var words = new byte[capacity]; int bit = 0;
        void Write(int value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                if (Bit(value, i)) words[bit / 8] |= (byte)(1 << (7 - bit % 8));
                bit++;
            }
        }
        // The extra header matches Version's larger overhead. The 8-bit length stays valid because
        // no capacity exceeds 255.
        if (bytes.Any(b => b >= 0x80)) { Write(7, 4); Write(26, 8); }
        Write(4, 4); Write(bytes.Length, 8);
        foreach (byte value in bytes) Write(value, 8);
        // Terminator of up to four zero bits. For example, 10 ASCII bytes use 92 bits, and 96 with
        // the terminator, so offsets 12 to 18 take 0xEC, 0x11 and so on.
        bit += Math.Min(4, capacity * 8 - bit);
        for (int offset = (bit + 7) / 8; offset < capacity; offset++)
            words[offset] = (offset - (bit + 7) / 8) % 2 == 0 ? (byte)0xEC : (byte)0x11;
        return words;
    }

    private static byte[] AddErrorCorrection(byte[] data, int ecc, int blocks)
    {
        // Multiplies in one factor per ECC codeword, doubling the root each time in GF(256).
        // generator[0] stays 1, so the division below starts at index 1.
        byte[] generator = { 1 }; byte root = 1;
        for (int i = 0; i < ecc; i++)
        {
            var next = new byte[generator.Length + 1];
            for (int x = 0; x < generator.Length; x++)
            {
                next[x] ^= generator[x];
                next[x + 1] ^= Multiply(generator[x], root);
            }
            generator = next;
            root = Multiply(root, 2);
        }
        // Splits data into equal blocks; version 6 gives two blocks of 68. Dividing each block
        // leaves its remainder in the last ecc bytes, and the output interleaves data first, then
        // ECC.
        int blockLength = data.Length / blocks;
        var result = new byte[data.Length + ecc * blocks];
        for (int b = 0; b < blocks; b++)
        {
            var block = new byte[blockLength + ecc];
            for (int i = 0; i < blockLength; i++)
            {
                byte value = data[blockLength * b + i];
                block[i] = value;
                result[i * blocks + b] = value;
            }
            for (int i = 0; i < blockLength; i++)
            {
                byte factor = block[i];
                if (factor != 0)
                    for (int x = 1; x < generator.Length; x++)
                        block[i + x] ^= Multiply(generator[x], factor);
            }
            for (int i = 0; i < ecc; i++)
                result[data.Length + i * blocks + b] = block[blockLength + i];
        }
        return result;
    }

    private static byte Multiply(byte x, byte y)
    {
        int result = 0;
        // Shift-and-add over y's bits from high to low, reducing by 0x11D whenever bit 8 is set.
        for (int i = 7; i >= 0; i--) result = (result << 1) ^ ((result >> 7) * 0x11D) ^ (Bit(y, i) ? x : 0);
        return (byte)result;
    }

    private static void Format(int size, int mask, Action<int, int, bool> set)
    {
        // Two fixed bits and the mask, plus a 10-bit remainder, then XORed with a constant, give
        // 15 bits.
        int data = 0b01 << 3 | mask, remainder = data;
        for (int i = 0; i < 10; i++) remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
        int bits = ((data << 10) | remainder) ^ 0x5412;
        for (int i = 0; i < 15; i++)
        {
            bool dark = Bit(bits, i);
            // The first copy wraps the top-left finder and skips row and column 6; the second copy
            // is split across the other two corners.
            if (i < 6) set(8, i, dark); else if (i == 6) set(8, 7, dark); else if (i == 7) set(8, 8, dark); else if (i == 8) set(7, 8, dark); else set(14 - i, 8, dark);
            if (i < 8) set(size - 1 - i, 8, dark); else set(8, size - 15 + i, dark);
        }
        set(8, size - 8, true);
    }

    private static bool ApplyMask(int mask, int x, int y)
        => mask switch
        {
            0 => (x + y) % 2 == 0,
            1 => y % 2 == 0,
            2 => x % 3 == 0,
            3 => (x + y) % 3 == 0,
            4 => (x / 3 + y / 2) % 2 == 0,
            5 => (x * y % 2 + x * y % 3) == 0,
            6 => ((x * y % 2 + x * y % 3) % 2) == 0,
            _ => (((x + y) % 2 + x * y % 3) % 2) == 0
        };

    private static int Penalty(bool[,] modules, int size)
    {
        // Adds 3 per run of five equal modules plus 1 per extra module, and 40 when the last 11
        // modules match either fixed pattern.
        int RunPenalty(int index, bool vertical)
        {
            int run = 0, pattern = 0, penalty = 0; bool previous = false;
            for (int i = 0; i < size; i++)
            {
                bool value = vertical ? modules[i, index] : modules[index, i];
                run = value == previous ? run + 1 : 1; previous = value;
                if (run >= 5) penalty += run == 5 ? 3 : 1;
                pattern = (pattern << 1 | (value ? 1 : 0)) & 0x7FF;
                if (i >= 10 && (pattern is 0x5D or 0x5D0)) penalty += 40;
            }
            return penalty;
        }
        int total = 0, dark = 0;
        for (int y = 0; y < size; y++)
        {
            total += RunPenalty(y, false) + RunPenalty(y, true);
            for (int x = 0; x < size; x++)
            {
                bool value = modules[y, x]; if (value) dark++;
                if (y > 0 && x > 0 && modules[y - 1, x] == value && modules[y, x - 1] == value && modules[y - 1, x - 1] == value)
                    total += 3;
            }
        }
        // Adds 10 per full 5% the dark share strays from half: 265 dark of 441 gives 890/441 = 2,
        // so 20.
        return total + Math.Abs(dark * 20 - size * size * 10) / (size * size) * 10;
    }

    private static bool Bit(int value, int index) => (value & (1 << index)) != 0;
}
