namespace KillerPdf.Engine.Writing;

/// <summary>
/// A baseline JPEG encoder (ISO/IEC 10918-1) for downsampled images: 8 by 8 DCT, the example
/// quantisation tables of its Annex K scaled by quality as the IJG library does, and the Annex K
/// Huffman tables. Colour goes out as YCbCr without subsampling; gray as one component.
/// </summary>
internal static class JpegEncoder
{
    private static readonly byte[] ZigZag =
    [
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];

    private static readonly byte[] LuminanceQuantisation =
    [
        16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99,
    ];

    private static readonly byte[] ChrominanceQuantisation =
    [
        17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
    ];

    // Huffman tables as DHT holds them: the count of codes of each length 1..16, then the symbols.
    private static readonly byte[] DcLuminance = [0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    private static readonly byte[] DcChrominance = [0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    private static readonly byte[] AcLuminance =
    [
        0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d,
        0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
        0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
        0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
        0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
        0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
        0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
        0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
    ];
    private static readonly byte[] AcChrominance =
    [
        0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77,
        0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
        0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
        0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
        0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
        0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
        0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
        0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
    ];

    /// <summary>cos((2x + 1)uπ / 16), with the 1/√2 of u = 0 folded in.</summary>
    private static readonly double[] Cosines = [.. Enumerable.Range(0, 64).Select(i =>
        Math.Cos((2 * (i / 8) + 1) * (i % 8) * Math.PI / 16) * (i % 8 == 0 ? Math.Sqrt(0.5) : 1))];

    /// <summary>Encodes straight BGRA pixels (alpha ignored); <paramref name="quality"/> from 1 to 100.</summary>
    internal static byte[] Encode(byte[] bgra, int width, int height, bool gray, int quality)
    {
        quality = Math.Clamp(quality, 1, 100);
        // IJG scaling: quality 50 gives scale 100 and the tables as written. Quality 25 gives 5000
        // / 25 = 200, which doubles every entry. Quality 90 gives 200 - 180 = 20.
        int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
        // Each entry becomes (value * scale + 50) / 100, rounded. It is held between 1 and 255 so
        // it fits the 8-bit baseline table and never divides by zero. For example, 16 at scale 20
        // gives (320 + 50) / 100 = 3.
        byte[][] tables = [.. ((byte[][])[LuminanceQuantisation, ChrominanceQuantisation]).Select(table =>
            table.Select(value => (byte)Math.Clamp((value * scale + 50) / 100, 1, 255)).ToArray())];
        int components = gray ? 1 : 3;

        var output = new MemoryStream();
        void Segment(int marker, params byte[][] parts)
        {
            // The big-endian length counts its own two bytes but not the marker.
            output.Write([0xFF, (byte)marker, (byte)((parts.Sum(part => part.Length) + 2) >> 8), (byte)(parts.Sum(part => part.Length) + 2)]);
            foreach (var part in parts) output.Write(part);
        }
        output.Write([0xFF, 0xD8]);
        // Writes one table for gray and two for colour: CompareTo gives 0 or 1.
        for (int t = 0; t < components.CompareTo(1) + 1; t++)
            Segment(0xDB, [(byte)t], [.. ZigZag.Select(index => tables[t][index])]);
        // Baseline 8-bit samples; height comes before width, each in 16 bits.
        var frame = new List<byte> { 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, (byte)components };
        // Component ids start at 1. Sampling 0x11 means no subsampling, and chroma uses
        // quantisation table 1.
        for (int c = 0; c < components; c++) frame.AddRange([(byte)(c + 1), 0x11, (byte)(c == 0 ? 0 : 1)]);
        Segment(0xC0, [.. frame]);
        // Class and id bytes: 0x00 DC 0, 0x10 AC 0, 0x01 DC 1, 0x11 AC 1. Ids 0 and 1 match the
        // selectors written in the scan header.
        Segment(0xC4, [0x00], DcLuminance, [0x10], AcLuminance, [0x01], DcChrominance, [0x11], AcChrominance);
        var scan = new List<byte> { (byte)components };
        for (int c = 0; c < components; c++) scan.AddRange([(byte)(c + 1), (byte)(c == 0 ? 0x00 : 0x11)]);
        // Spectral range 0 to 63 and no successive approximation, as a sequential baseline scan
        // requires.
        Segment(0xDA, [.. scan, 0, 63, 0]);

        // The order is DC and AC luminance, then DC and AC chrominance; the picks below index into
        // it.
        var codes = new[] { Codes(DcLuminance), Codes(AcLuminance), Codes(DcChrominance), Codes(AcChrominance) };
        var bits = new BitWriter(output);
        // Each component's DC is coded as the difference from its own previous block, starting
        // from 0.
        var previous = new int[components];
        var block = new double[64];
        var transformed = new double[64];
        // With 1x1 sampling, each 8 by 8 block of the image holds one block per component, in scan
        // order.
        for (int top = 0; top < height; top += 8)
            for (int left = 0; left < width; left += 8)
                for (int c = 0; c < components; c++)
                {
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            // Edge blocks repeat the last row and column.
                            int at = (Math.Min(top + y, height - 1) * width + Math.Min(left + x, width - 1)) * 4;
                            // Bytes are in BGRA order, so red is at offset 2.
                            double b = bgra[at], g = bgra[at + 1], r = bgra[at + 2];
                            block[y * 8 + x] = c switch
                            {
                                0 => 0.299 * r + 0.587 * g + 0.114 * b,
                                1 => -0.168736 * r - 0.331264 * g + 0.5 * b + 128,
                                _ => 0.5 * r - 0.418688 * g - 0.081312 * b + 128,
                            } - 128;
                        }
                    Transform(block, transformed);
                    var table = tables[c == 0 ? 0 : 1];
                    var (dc, ac) = c == 0 ? (codes[0], codes[1]) : (codes[2], codes[3]);
                    // Index 0 is the same in natural and zigzag order.
                    int value = (int)Math.Round(transformed[0] / table[0]);
                    bits.Code(dc, value - previous[c]);
                    previous[c] = value;
                    int run = 0;
                    for (int k = 1; k < 64; k++)
                    {
                        // Reads the natural-order result in zigzag order, which the run lengths
                        // count along.
                        int coefficient = (int)Math.Round(transformed[ZigZag[k]] / table[ZigZag[k]]);
                        if (coefficient == 0)
                        {
                            run++;
                            continue;
                        }
                        // Zero runs longer than 15 go out as ZRL symbols of 16 each. A run of 20
                        // becomes one ZRL, then a run of 4.
                        for (; run > 15; run -= 16) bits.Write(ac[0xF0]);
                        bits.Code(ac, coefficient, run << 4);
                        run = 0;
                    }
                    // An end-of-block symbol is only needed when trailing zeros remain.
                    if (run > 0) bits.Write(ac[0x00]);
                }
        bits.Flush();
        output.Write([0xFF, 0xD9]);
        return output.ToArray();
    }

    /// <summary>The two-dimensional DCT of a level-shifted block, in natural order.</summary>
    private static void Transform(double[] block, double[] result)
    {
        Span<double> rows = stackalloc double[64];
        for (int y = 0; y < 8; y++)
            for (int u = 0; u < 8; u++)
            {
                double sum = 0;
                for (int x = 0; x < 8; x++) sum += block[y * 8 + x] * Cosines[x * 8 + u];
                // The halving in each pass, with the folded 1/√2, gives the standard 1/4 C(u) C(v)
                // scaling.
                rows[y * 8 + u] = sum / 2;
            }
        for (int u = 0; u < 8; u++)
            for (int v = 0; v < 8; v++)
            {
                double sum = 0;
                for (int y = 0; y < 8; y++) sum += rows[y * 8 + u] * Cosines[y * 8 + v];
                // v is the vertical frequency, so the result is stored row by row.
                result[v * 8 + u] = sum / 2;
            }
    }

    /// <summary>Each symbol's (code, length), assigned in order as the standard's Annex C does.</summary>
    private static (int Code, int Length)[] Codes(byte[] table)
    {
        // Indexed by symbol; symbols absent from the table keep (0, 0).
        var codes = new (int, int)[256];
        int code = 0, symbol = 16;
        // Canonical codes: codes count up within a length and double when the length grows. The DC
        // luminance table gives one 2-bit code 00, then 010 to 110.
        for (int length = 1; length <= 16; length++, code <<= 1)
            for (int i = 0; i < table[length - 1]; i++) codes[table[symbol++]] = (code++, length);
        return codes;
    }

    private sealed class BitWriter(Stream output)
    {
        private int _buffer, _count;

        internal void Write((int Code, int Length) code) => Write(code.Code, code.Length);

        /// <summary>The symbol for the value's size (plus <paramref name="run"/> in its high half), then the value's bits.</summary>
        internal void Code((int Code, int Length)[] table, int value, int run = 0)
        {
            // Size is the bit count of |value|. A negative value is sent as value - 1 in that many
            // bits, so -3 goes out as 00 and 3 as 11.
            int magnitude = Math.Abs(value), size = 0;
            while (magnitude >> size != 0) size++;
            // The caller has already shifted run into the high half.
            Write(table[run | size]);
            if (size > 0) Write(value < 0 ? value - 1 + (1 << size) : value, size);
        }

        internal void Write(int bits, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                // Bits go in most significant first.
                _buffer = _buffer << 1 | bits >> i & 1;
                if (++_count < 8) continue;
                output.WriteByte((byte)_buffer);
                // A 0xFF in the data is followed by a stuffed zero.
                if (_buffer == 0xFF) output.WriteByte(0);
                (_buffer, _count) = (0, 0);
            }
        }

        internal void Flush()
        {
            // The last byte is padded with 1 bits; a padded byte that ends up as 0xFF is stuffed
            // as well.
            if (_count > 0) Write(0x7F, 8 - _count);
        }
    }
}
