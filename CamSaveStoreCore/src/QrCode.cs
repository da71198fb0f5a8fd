/*
 * Turns a string into a QR symbol matrix and an SVG drawing of it. Encode converts the text to
 * UTF-8 and picks the smallest version from 1 to 12 that fits in byte mode at error-correction
 * level M. It builds and pads the data codewords, adds Reed-Solomon codes per block and
 * interleaves everything. It then draws the function patterns into a module matrix, marking them
 * in a parallel reserved matrix, and places the codewords in the modules left free. Finally it
 * tries all eight masks and keeps the one with the lowest penalty, and ToSvg turns that matrix
 * into path rectangles.
 */
using System.Text;

namespace CamSaveStore.Core;

/// <summary>
/// A small, pure-C# QR encoder (byte mode, error-correction M, versions 1-12)
/// emitting a scalable vector mark. Payloads here are tiny URLs/keys, so the
/// range up to version 12 (287 bytes) is plenty. Renders as SVG —
/// crisp at any size, no image library needed.
/// </summary>
public static class QrCode
{
    // ECC-M tables per version 1-12: total codewords, ECC codewords per block,
    // block count group1, group1 codewords, group2 count, group2 codewords.
    private static readonly (int Total, int Ecc, int G1, int G1Words, int G2, int G2Words)[] Versions =
    {
        (0, 0, 0, 0, 0, 0),
        (26, 10, 1, 16, 0, 0), (44, 16, 1, 28, 0, 0), (70, 26, 1, 44, 0, 0),
        (100, 18, 2, 32, 0, 0), (134, 24, 2, 43, 0, 0), (172, 16, 4, 27, 0, 0),
        (196, 18, 4, 31, 0, 0), (242, 22, 2, 38, 2, 39), (292, 22, 3, 36, 2, 37),
        (346, 26, 4, 43, 1, 44), (404, 30, 1, 50, 4, 51), (466, 22, 6, 36, 2, 37),
    };

    // Alignment-pattern center coordinates per version.
    private static readonly int[][] AlignCoords =
    {
        Array.Empty<int>(), Array.Empty<int>(), new[] { 6, 18 }, new[] { 6, 22 },
        new[] { 6, 26 }, new[] { 6, 30 }, new[] { 6, 34 }, new[] { 6, 22, 38 },
        new[] { 6, 24, 42 }, new[] { 6, 26, 46 }, new[] { 6, 28, 50 },
        new[] { 6, 30, 54 }, new[] { 6, 32, 58 },
    };

    /// <summary>
    /// Precomputed 18-bit version-information words indexed by version; entries below 7 are zero
    /// and never drawn, because only versions 7 and up carry version blocks.
    /// </summary>
    private static readonly int[] VersionBits = { 0, 0, 0, 0, 0, 0, 0, 31892, 34236, 39577, 42195, 48118, 51042 };
    /// <summary>
    /// Precomputed 15-bit format words for level M, indexed by mask number 0-7; DrawFormat reads
    /// bits 14 down to 0 of the chosen entry.
    /// </summary>
    private static readonly int[] FormatBitsM = { 21522, 20773, 24188, 23371, 17913, 16590, 20375, 19104 };

    /// <summary>Encode text → module matrix (true = dark). Optimal mask chosen.</summary>
    public static bool[,] Encode(string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        // For example "hello" is 5 bytes and needs 4 + 8 + 40 = 52 bits, which fits the 128 data
        // bits of version 1, giving a 21x21 symbol.
        int ver = PickVersion(data.Length);
        var (total, ecc, g1, g1w, g2, g2w) = Versions[ver];
        // These are data codewords only: version 1 has 16, and its 10 ECC codewords bring the
        // total to 26.
        int dataCw = g1 * g1w + g2 * g2w;

        // ---- build the data codeword stream ----
        var bits = new List<bool>(dataCw * 8);
        AppendBits(bits, 0b0100, 4);                                  // byte mode
        // Version 10 and above use a 16-bit character count, the same width PickVersion assumed.
        AppendBits(bits, data.Length, ver <= 9 ? 8 : 16);             // char count
        foreach (var b in data) AppendBits(bits, b, 8);
        int capBits = dataCw * 8;
        // PickVersion only guaranteed room for mode, count and data, so the terminator is cut
        // short when fewer than four bits remain; that remainder is never negative, so the count
        // is at least zero.
        AppendBits(bits, 0, Math.Min(4, capBits - bits.Count));       // terminator
        while (bits.Count % 8 != 0) bits.Add(false);
        // Remaining whole bytes are filled alternately with 0xEC and 0x11, and pi & 1 flips
        // between them.
        var pad = new[] { 0xEC, 0x11 }; int pi = 0;
        while (bits.Count < capBits) AppendBits(bits, pad[pi++ & 1], 8);
        var cw = new byte[dataCw];
        for (int i = 0; i < dataCw; i++)
        {
            byte v = 0;
            // Bits are packed most significant first, so the first bit of each group of eight
            // lands in bit 7 of its codeword.
            for (int b = 0; b < 8; b++) if (bits[i * 8 + b]) v |= (byte)(1 << (7 - b));
            cw[i] = v;
        }

        // ---- split into blocks, compute Reed-Solomon error codes ----
        var dBlocks = new List<byte[]>();
        var eBlocks = new List<byte[]>();
        int pos = 0;
        var gen = RsGenerator(ecc);
        // The range start reads pos before the compound assignment advances it, so each block
        // takes the next g1w (or g2w) codewords in order.
        for (int i = 0; i < g1; i++) { var d = cw[pos..(pos += g1w)]; dBlocks.Add(d); eBlocks.Add(RsRemainder(d, gen)); }
        for (int i = 0; i < g2; i++) { var d = cw[pos..(pos += g2w)]; dBlocks.Add(d); eBlocks.Add(RsRemainder(d, gen)); }
        var final = new List<byte>(total);
        {
            // Group-2 blocks are one codeword longer in this table, so data is read column by
            // column across all blocks, and the k < b.Length check lets only those longer blocks
            // emit the final column.
            int maxLen = Math.Max(g1w, g2 > 0 ? g2w : 0);
            for (int k = 0; k < maxLen; k++)
                foreach (var b in dBlocks) if (k < b.Length) final.Add(b[k]);
        }
        // All ECC blocks have length ecc, so they interleave without a length check and follow all
        // data codewords.
        for (int k = 0; k < ecc; k++) foreach (var b in eBlocks) final.Add(b[k]);

        // ---- draw the matrix ----
        int size = ver * 4 + 17;
        var m = new bool[size, size];                 // true = dark
        // Reserved modules are never overwritten by data and never masked; format and version
        // areas are marked before their bits exist so that PlaceData skips them.
        var func = new bool[size, size];              // function-pattern (reserved) modules
        DrawFinder(m, func, 0, 0);
        DrawFinder(m, func, size - 7, 0);
        DrawFinder(m, func, 0, size - 7);
        DrawTiming(m, func);
        DrawAlignments(m, func, ver);
        ReserveFormatAndVersion(m, func, ver);
        // Placement runs on the unmasked matrix, and each mask trial below works on a copy of it.
        PlaceData(m, func, final);

        // ---- pick the mask with the lowest penalty ----
        int bestPen = int.MaxValue;
        bool[,]? best = null;
        for (int mask = 0; mask < 8; mask++)
        {
            // Cloning keeps m unmasked so every mask starts from the same data; format and version
            // bits are drawn after masking because reserved modules are excluded from it.
            var trial = (bool[,])m.Clone();
            ApplyMask(trial, func, mask);
            DrawFormat(trial, FormatBitsM[mask]);
            if (ver >= 7) DrawVersion(trial, VersionBits[ver]);
            int pen = Penalty(trial);
            // Strict less-than keeps the lowest-numbered mask on ties.
            if (pen < bestPen) { bestPen = pen; best = trial; }
        }
        return best!;
    }

    /// <summary>Vector SVG: dark modules on a white background with a quiet zone.</summary>
    public static string ToSvg(string text, int quietZone = 4)
    {
        bool[,] m = Encode(text);
        // Coordinates are in module units, so the viewBox spans the symbol plus a quiet zone on
        // each side and the SVG scales freely.
        int n = m.GetLength(0), total = n + quietZone * 2;
        var sb = new StringBuilder(total * 32);
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {total} {total}\" shape-rendering=\"crispEdges\">");
        sb.Append($"<rect width=\"{total}\" height=\"{total}\" fill=\"#ffffff\"/>");
        sb.Append("<path fill=\"#0d1117\" d=\"");
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (m[y, x])
                {
                    // Consecutive dark modules in a row become one rectangle, keeping the path
                    // short; x then jumps past the run so no module is drawn twice.
                    int run = 1;                                          // merge a horizontal run
                    while (x + run < n && m[y, x + run]) run++;
                    // Each subpath is a closed rectangle run modules wide and one tall, offset by
                    // the quiet zone.
                    sb.Append($"M{x + quietZone},{y + quietZone}h{run}v1h-{run}z");
                    x += run - 1;
                }
        sb.Append("\"/></svg>");
        return sb.ToString();
    }

    // ---------------- internals ----------------

    private static int PickVersion(int byteLen)
    {
        for (int v = 1; v < Versions.Length; v++)
        {
            var (_, _, g1, g1w, g2, g2w) = Versions[v];
            int dataBits = (g1 * g1w + g2 * g2w) * 8;
            // The estimate leaves out the terminator and padding, which the encoder trims or skips
            // when space is short.
            int need = 4 + (v <= 9 ? 8 : 16) + byteLen * 8;
            if (need <= dataBits) return v;
        }
        throw new ArgumentException($"Payload too long for QR (max 287 bytes, got {byteLen}).");
    }

    private static void AppendBits(List<bool> bits, int value, int count)
    {
        // Writes the low count bits of value, most significant first.
        for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0);
    }

    private static void SetFunc(bool[,] m, bool[,] f, int x, int y, bool dark)
    {
        int n = m.GetLength(0);
        // Out-of-range writes are dropped, so DrawFinder can paint its separator at -1 or 7 even
        // where that falls outside the matrix.
        if (x < 0 || y < 0 || x >= n || y >= n) return;
        m[y, x] = dark; f[y, x] = true;
    }

    private static void DrawFinder(bool[,] m, bool[,] f, int ox, int oy)
    {
        for (int dy = -1; dy <= 7; dy++)
            for (int dx = -1; dx <= 7; dx++)
            {
                int d = Math.Max(Math.Abs(dx - 3), Math.Abs(dy - 3));   // chebyshev ring
                // Chebyshev distance from the finder center: 0 and 1 give the 3x3 dark core, 2 the
                // light ring, 3 the dark outer ring and 4 the light separator.
                bool dark = d <= 1 || d == 3;                            // 7x7 finder: 3x3 center + ring 3 dark
                SetFunc(m, f, ox + dx, oy + dy, dark);
            }
    }

    private static void DrawTiming(bool[,] m, bool[,] f)
    {
        int n = m.GetLength(0);
        // Timing runs only between the finders and is dark on even indices, so it starts dark at
        // index 8.
        for (int i = 8; i < n - 8; i++)
        {
            bool dark = (i & 1) == 0;
            SetFunc(m, f, i, 6, dark);                    // horizontal timing (row 6)
            SetFunc(m, f, 6, i, dark);                    // vertical timing (col 6)
        }
    }

    private static void DrawAlignments(bool[,] m, bool[,] f, int ver)
    {
        var coords = AlignCoords[ver];
        int n = m.GetLength(0);
        foreach (int cy in coords)
            foreach (int cx in coords)
            {
                // Centers that would overlap the three finders are skipped; for version 2 (n = 25)
                // the coordinates 6 and 18 leave only the center at 18,18.
                if ((cx == 6 && cy == 6) || (cx == 6 && cy == n - 7) || (cx == n - 7 && cy == 6)) continue;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        int d = Math.Max(Math.Abs(dx), Math.Abs(dy));    // 5x5: dark ring + dark center
                        // Distance 0 (center) and 2 (outer ring) are dark, distance 1 is light.
                        SetFunc(m, f, cx + dx, cy + dy, d != 1);
                    }
            }
    }

    private static void ReserveFormatAndVersion(bool[,] m, bool[,] f, int ver)
    {
        int n = m.GetLength(0);
        for (int i = 0; i <= 8; i++)
        {
            // Index 6 is skipped because that cell of row 8 and of column 8 belongs to the timing
            // pattern.
            if (i != 6) { f[8, i] = true; f[i, 8] = true; }   // top-left format strips
        }
        for (int i = 0; i < 8; i++) f[8, n - 1 - i] = true;   // top-right strip
        for (int i = 0; i < 7; i++) f[n - 1 - i, 8] = true;   // bottom-left strip
        // The single dark module at column 8, row n - 8 is fixed and reserved.
        SetFunc(m, f, 8, n - 8, true);                        // fixed dark module
        if (ver >= 7)
            for (int i = 0; i < 18; i++)
            {
                // a covers the three rows or columns starting at n - 11 and b the six nearest the
                // edge, giving a 3x6 block bottom-left and a 6x3 block top-right.
                int a = n - 11 + i % 3, b = i / 3;            // bottom-left + top-right blocks
                f[a, b] = true; f[b, a] = true;
            }
    }

    private static bool Bit(int v, int idx) => ((v >> idx) & 1) != 0;

    private static void DrawFormat(bool[,] m, int format)
    {
        int n = m.GetLength(0);
        // The first copy wraps the top-left finder: bits 14-9 along row 8, bits 8 and 7 at the
        // corner, then bits 6-0 up column 8, skipping the timing cell at row 6.
        for (int i = 0; i <= 5; i++) m[8, i] = Bit(format, 14 - i);
        m[8, 7] = Bit(format, 8); m[8, 8] = Bit(format, 7); m[7, 8] = Bit(format, 6);
        for (int i = 9; i < 15; i++) m[14 - i, 8] = Bit(format, 14 - i);
        // The second copy is split: bits 14-8 go up column 8 from the bottom edge, and bits 7-0
        // run along row 8 to the right edge.
        for (int i = 0; i < 7; i++) m[n - 1 - i, 8] = Bit(format, 14 - i);
        for (int i = 7; i < 15; i++) m[8, n - 15 + i] = Bit(format, 14 - i);
    }

    private static void DrawVersion(bool[,] m, int bits)
    {
        int n = m.GetLength(0);
        for (int i = 0; i < 18; i++)
        {
            bool b = Bit(bits, i);
            int a = n - 11 + i % 3, c = i / 3;
            m[a, c] = b; m[c, a] = b;
        }
    }

    /// <summary>Two-column zigzag from bottom-right, skipping the timing column.</summary>
    private static void PlaceData(bool[,] m, bool[,] f, List<byte> codewords)
    {
        int n = m.GetLength(0), idx = 0, total = codewords.Count * 8;
        bool upward = true;
        // Columns are taken in pairs from right to left, alternating direction; when right reaches
        // 6 it moves to 5, so the vertical timing column is never visited, and the loop continues
        // at 3 and then 1.
        for (int right = n - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5;
            for (int step = 0; step < n; step++)
            {
                int y = upward ? n - 1 - step : step;
                for (int dx = 0; dx < 2; dx++)
                {
                    int x = right - dx;
                    if (f[y, x]) continue;
                    bool dark = false;
                    // Once every codeword bit is used, the remaining free modules stay light
                    // before masking.
                    if (idx < total) dark = ((codewords[idx >> 3] >> (7 - (idx & 7))) & 1) != 0;
                    m[y, x] = dark; idx++;
                }
            }
            upward = !upward;
        }
    }

    private static void ApplyMask(bool[,] m, bool[,] f, int mask)
    {
        int n = m.GetLength(0);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                if (f[y, x]) continue;
                // Each case is one of the eight standard mask conditions; a true result inverts
                // that data module.
                bool invert = mask switch
                {
                    0 => (y + x) % 2 == 0,
                    1 => y % 2 == 0,
                    2 => x % 3 == 0,
                    3 => (y + x) % 3 == 0,
                    4 => (y / 2 + x / 3) % 2 == 0,
                    5 => (y * x) % 2 + (y * x) % 3 == 0,
                    6 => ((y * x) % 2 + (y * x) % 3) % 2 == 0,
                    7 => ((y + x) % 2 + (y * x) % 3) % 2 == 0,
                    _ => false,
                };
                if (invert) m[y, x] = !m[y, x];
            }
    }

    /// <summary>ISO 18004 mask-evaluation penalty (rules 1, 2 and 4).</summary>
    private static int Penalty(bool[,] m)
    {
        int n = m.GetLength(0), score = 0;
        // Rule 1: runs of 5+ in a row/column.
        for (int y = 0; y < n; y++)
        {
            int run = 1;
            // A run reaching 5 adds 3 and each further module adds 1, so a run of 7 scores 5; the
            // column pass below does the same.
            for (int x = 1; x < n; x++)
                if (m[y, x] == m[y, x - 1]) { if (++run == 5) score += 3; else if (run > 5) score++; }
                else run = 1;
        }
        for (int x = 0; x < n; x++)
        {
            int run = 1;
            for (int y = 1; y < n; y++)
                if (m[y, x] == m[y - 1, x]) { if (++run == 5) score += 3; else if (run > 5) score++; }
                else run = 1;
        }
        // Rule 2: 2x2 blocks of the same colour.
        for (int y = 0; y < n - 1; y++)
            for (int x = 0; x < n - 1; x++)
                if (m[y, x] == m[y, x + 1] && m[y, x] == m[y + 1, x] && m[y, x] == m[y + 1, x + 1]) score += 3;
        // Rule 4: dark-module balance.
        int dark = 0;
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) if (m[y, x]) dark++;
        int ratio = dark * 100 / (n * n);
        // The dark share is taken as a whole percentage, and every full 5 points away from 50 adds
        // 10; 58% gives 8 / 5 = 1, so 10.
        score += (Math.Abs(ratio - 50) / 5) * 10;
        return score;
    }

    private static byte GfMul(byte a, byte b)
    {
        int v = 0;
        for (int i = 7; i >= 0; i--)
        {
            // Shift-and-add over the bits of b from high to low; when the shift would carry past
            // bit 7 the result is reduced by 0x11D, keeping v within a byte.
            v = (v << 1) ^ ((v >> 7) * 0x11D);
            if (((b >> i) & 1) != 0) v ^= a;
        }
        return (byte)v;
    }

    private static byte[] RsGenerator(int degree)
    {
        var result = new byte[degree];
        // Holds the generator coefficients highest degree first, with the leading 1 left implicit;
        // it starts as the constant polynomial 1.
        result[degree - 1] = 1;
        byte root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                // Each outer pass multiplies the polynomial by (x - root), where root is 2 to the
                // i-th power in this field; subtraction is XOR here.
                result[j] = GfMul(result[j], root);
                if (j + 1 < degree) result[j] ^= result[j + 1];
            }
            root = GfMul(root, 2);
        }
        return result;
    }

    private static byte[] RsRemainder(byte[] data, byte[] gen)
    {
        var rem = new byte[gen.Length];
        foreach (var b in data)
        {
            // Polynomial long division: the next data byte XOR the leading remainder term gives
            // the factor, the remainder shifts left one place, and factor times the generator is
            // XORed in, leaving ecc bytes.
            byte factor = (byte)(b ^ rem[0]);
            Array.Copy(rem, 1, rem, 0, rem.Length - 1);
            rem[^1] = 0;
            for (int i = 0; i < gen.Length; i++) rem[i] ^= GfMul(gen[i], factor);
        }
        return rem;
    }
}
