namespace KillerPDF.Services;

/// <summary>
/// Which code points a font's cmap actually maps to a real glyph.
///
/// <para>The best Unicode subtable (format 4, 6 or 12) is chosen, its ranges
/// are collected, sorted and merged, and lookup is a binary search.</para>
///
/// <para>Read-only and always inside the array: the font may come from an
/// untrusted, possibly hostile document, so a broken font yields "coverage
/// unknown" (<c>null</c>), never a crash.</para>
/// </summary>
internal sealed class CmapCoverage
{
    private readonly List<(int Lo, int Hi)> _ranges;

    private CmapCoverage(List<(int, int)> ranges) => _ranges = ranges;

    /// <summary>Whether the font maps this code point to an actual glyph.</summary>
    internal bool Covers(int codePoint)
    {
        // Relies on _ranges being sorted and disjoint, which Parse guarantees through its merge
        // step.
        int lo = 0, hi = _ranges.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (codePoint < _ranges[mid].Lo) hi = mid - 1;
            else if (codePoint > _ranges[mid].Hi) lo = mid + 1;
            else return true;
        }
        return false;
    }

    private static ushort U16(byte[] b, int p) => (ushort)((b[p] << 8) | b[p + 1]);
    private static uint   U32(byte[] b, int p) => ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];

    /// <summary>
    /// Parses a whole sfnt (OTF/TTF) and returns its Unicode cmap coverage,
    /// or <c>null</c> when the body cannot be read as one — the caller's cue
    /// that coverage is unknown.
    /// </summary>
    internal static CmapCoverage? Parse(byte[] font)
    {
        try
        {
            // 12 bytes is the sfnt header, and numTables sits at offset 4.
            if (font.Length < 12) return null;

            int numTables = U16(font, 4);
            int cmapOff = -1;
            for (int i = 0; i < numTables; i++)
            {
                // Table records are 16 bytes each and start right after the 12-byte header; tag,
                // checksum, offset, length.
                int rec = 12 + i * 16;
                if (rec + 16 > font.Length) return null;
                if (U32(font, rec) == 0x636D6170u)        // 'cmap'
                {
                    // A cmap offset with the top bit set turns negative here, and the bounds check
                    // below rejects it.
                    cmapOff = (int)U32(font, rec + 8);
                    break;
                }
            }
            // cmapOff + 4 covers the version and subtable count read next.
            if (cmapOff < 0 || cmapOff + 4 > font.Length) return null;

            // Only a higher score replaces the current pick, so with equal scores the first
            // subtable wins.
            int subtables = U16(font, cmapOff + 2), best = -1, bestScore = -1;
            for (int s = 0; s < subtables; s++)
            {
                int rec = cmapOff + 4 + s * 8;
                if (rec + 8 > font.Length) break;
                ushort platform = U16(font, rec), encoding = U16(font, rec + 2);
                // Subtable offsets are relative to the start of the cmap table.
                int sub = cmapOff + (int)U32(font, rec + 4);
                if (sub < 0 || sub + 2 > font.Length) continue;
                int format = U16(font, sub);

                int score = (platform, encoding, format) switch
                {
                    (3, 10, 12) => 100,   // Windows full Unicode
                    (0, _, 12)  => 95,    // Unicode full repertoire
                    (3, 1, 4)   => 80,    // Windows BMP Unicode
                    (0, _, 4)   => 75,    // Unicode BMP
                    (_, _, 12)  => 60,
                    (_, _, 4)   => 50,
                    (_, _, 6)   => 20,
                    _ => -1               // format not parsed here
                };
                if (score > bestScore) { bestScore = score; best = sub; }
            }
            if (best < 0) return null;

            // The format is read again at best; the scoring already guarantees it is 4, 6 or 12.
            List<(int Lo, int Hi)>? raw = U16(font, best) switch
            {
                4  => ParseFormat4(font, best),
                6  => ParseFormat6(font, best),
                12 => ParseFormat12(font, best),
                _  => null
            };
            // An empty map is reported as unknown coverage rather than as covering nothing.
            if (raw == null || raw.Count == 0) return null;

            raw.Sort((a, b) => a.Lo.CompareTo(b.Lo));
            var merged = new List<(int Lo, int Hi)>(raw.Count);
            foreach (var r in raw)
            {
                // Overlaps and adjacency coalesce, so the binary search sees
                // sorted, disjoint ranges.
                if (merged.Count > 0 && r.Lo <= merged[^1].Hi + 1)
                {
                    if (r.Hi > merged[^1].Hi) merged[^1] = (merged[^1].Lo, r.Hi);
                }
                else merged.Add(r);
            }
            return new CmapCoverage(merged);
        }
        catch { return null; }   // hostile body: coverage unknown
    }

    // Format 4: segment table. idRangeOffset is measured from its own slot.
    // A segment starting at 0xFFFF is the spec's final sentinel and is skipped.
    private static List<(int, int)>? ParseFormat4(byte[] b, int off)
    {
        if (off + 14 > b.Length) return null;
        // The header stores segCountX2, twice the segment count; the four arrays are each segX2
        // bytes long.
        int segX2 = U16(b, off + 6), seg = segX2 / 2;
        if (seg <= 0) return null;

        int endPos   = off + 14;
        // The + 2 skips the reservedPad word between endCode and startCode.
        int startPos = endPos + segX2 + 2;
        int deltaPos = startPos + segX2;
        int rangePos = deltaPos + segX2;
        if (rangePos + segX2 > b.Length) return null;

        var ranges = new List<(int, int)>(seg);
        for (int i = 0; i < seg; i++)
        {
            int start = U16(b, startPos + i * 2), end = U16(b, endPos + i * 2);
            if (end < start || start == 0xFFFF) continue;         // skip convention

            // idDelta is signed and added modulo 65536, so a delta of -29 maps 'A' (65) to glyph
            // 36.
            int delta  = (short)U16(b, deltaPos + i * 2);
            int rRange = U16(b, rangePos + i * 2);

            if (rRange == 0)
            {
                // When both ends resolve to a real glyph the segment counts
                // whole; otherwise it is walked code point by code point,
                // keeping only those that do not land on glyph 0.
                if (((start + delta) & 0xFFFF) != 0 && ((end + delta) & 0xFFFF) != 0)
                    ranges.Add((start, Math.Min(end, 0xFFFE)));
                else
                {
                    for (int cp = start; cp <= end && cp <= 0xFFFE; cp++)
                        if (((cp + delta) & 0xFFFF) != 0) ranges.Add((cp, cp));
                }
                continue;
            }
            // idRangeOffset is a byte offset from its own slot in the array, which is why the slot
            // position is the base.
            int glyph = rangePos + i * 2 + rRange;
            for (int cp = start; cp <= end && cp <= 0xFFFE; cp++)   // cp==0xFFFF skipped rather than added
            {
                int g = glyph + (cp - start) * 2;
                if (g + 2 > b.Length) break;                      // declared extent outruns the body
                if (U16(b, g) != 0) ranges.Add((cp, cp));         // a map to .notdef renders nothing
            }
        }
        return ranges;
    }

    // Format 6: a dense run of n glyphs starting at a subtable-wide first code;
    // entries mapping to .notdef are left out.
    private static List<(int, int)>? ParseFormat6(byte[] b, int off)
    {
        if (off + 10 > b.Length) return null;
        // Format 6 header: format, length, language, firstCode, entryCount; glyph ids start at
        // offset 10.
        int first = U16(b, off + 6), count = U16(b, off + 8);
        var ranges = new List<(int, int)>();
        for (int i = 0; i < count; i++)
        {
            int g = off + 10 + i * 2;
            if (g + 2 > b.Length) break;
            if (U16(b, g) != 0) ranges.Add((first + i, first + i));
        }
        return ranges;
    }

    private static List<(int, int)>? ParseFormat12(byte[] b, int off)
    {
        if (off + 16 > b.Length) return null;
        uint groups = U32(b, off + 12);
        // The 200,000 cap also keeps (int)i * 12 below int overflow in the offset sum.
        if (groups > 200_000) return null;                        // implausible: treat the table as corrupt
        var ranges = new List<(int, int)>((int)Math.Min(groups, 4096));
        for (uint i = 0; i < groups; i++)
        {
            // Groups are 12 bytes: startCharCode, endCharCode, startGlyphID.
            int g = off + 16 + (int)i * 12;
            if (g + 12 > b.Length) break;                         // declared extent outruns the body
            int start = (int)U32(b, g), end = (int)U32(b, g + 4);
            // Only the start glyph of a group is tested, and a group starting at glyph 0 is
            // dropped whole.
            if (U32(b, g + 8) == 0 || start > end || start < 0 || end > 0x10FFFF) continue;
            ranges.Add((start, end));
        }
        return ranges;
    }
}
