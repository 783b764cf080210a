using System.Buffers.Binary;
using System.Text;

namespace KillerPdf.Engine.Fonts;

/// <summary>
/// A TrueType font file (glyph outlines in <c>glyf</c>), read by hand for what writing text into a
/// PDF needs: glyph ids from <c>cmap</c> (formats 4 and 12), advances from <c>hmtx</c>, the
/// vertical metrics from <c>head</c> and <c>hhea</c>, and the embedding permission from the
/// <c>OS/2</c> fsType. The file bytes are kept whole, because the PDF embeds the file itself.
/// Compared by reference: callers key caches on the loaded instance.
/// </summary>
public sealed class TrueTypeFont
{
    private readonly byte[] _data;
    private readonly int _hmtx;
    private readonly int _metricCount;
    private readonly int _cmap;
    private readonly int _cmapFormat;

    private TrueTypeFont(byte[] data)
    {
        _data = data;
        uint version = U32(0);
        // CFF outlines ('OTTO') cannot go into a CIDFontType2, and a collection ('ttcf') holds
        // several faces; the caller passes one face or falls back to another family.
        if (version is 0x4F54544F or 0x74746366)
            throw new NotSupportedException("Only single-face TrueType outline fonts can be embedded.");
        if (version is not (0x00010000 or 0x74727565))
            throw new FormatException("The data is not a TrueType font.");

        var tables = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0, count = U16(4); i < count; i++)
        {
            int entry = 12 + i * 16;
            tables[Encoding.ASCII.GetString(data, entry, 4)] = checked((int)U32(entry + 8));
        }

        int Table(string tag) => tables.TryGetValue(tag, out int offset)
            ? offset
            : throw new FormatException("The font has no " + tag + " table.");

        int head = Table("head"), hhea = Table("hhea");
        UnitsPerEm = U16(head + 18);
        BoundingBox = (S16(head + 36), S16(head + 38), S16(head + 40), S16(head + 42));
        Ascender = S16(hhea + 4);
        Descender = S16(hhea + 6);
        _metricCount = U16(hhea + 34);
        _hmtx = Table("hmtx");
        if (UnitsPerEm == 0 || _metricCount == 0 || U16(Table("maxp") + 4) == 0)
            throw new FormatException("The font declares no glyphs or no em size.");

        // No OS/2 table means no restriction; version 2 and later carry the cap height.
        CapHeight = Ascender;
        if (tables.TryGetValue("OS/2", out int os2))
        {
            EmbeddingAllowed = Embeddable(U16(os2 + 8));
            if (U16(os2) >= 2) CapHeight = S16(os2 + 88);
        }
        else EmbeddingAllowed = true;

        // The full-range subtable (format 12) wins over the BMP one (format 4); only Unicode
        // (platform 0) and Windows (platform 3) subtables map code points.
        int cmap = Table("cmap"), best = 0;
        for (int i = 0, count = U16(cmap + 2); i < count; i++)
        {
            int record = cmap + 4 + i * 8, platform = U16(record);
            int subtable = cmap + checked((int)U32(record + 4)), format = U16(subtable);
            int rank = platform is 0 or 3 ? format switch { 12 => 2, 4 => 1, _ => 0 } : 0;
            if (rank <= best) continue;
            best = rank;
            _cmap = subtable;
            _cmapFormat = format;
        }
        if (best == 0) throw new NotSupportedException("The font has no Unicode cmap of format 4 or 12.");
        PostScriptName = ReadPostScriptName(tables.TryGetValue("name", out int name) ? name : -1);
    }

    /// <summary>The raw file bytes, as embedded.</summary>
    public ReadOnlyMemory<byte> FontData => _data;

    /// <summary>The em square in font units (<c>head</c>).</summary>
    public int UnitsPerEm { get; }

    /// <summary>The <c>hhea</c> ascender, in font units.</summary>
    public int Ascender { get; }

    /// <summary>The <c>hhea</c> descender, in font units; negative below the baseline.</summary>
    public int Descender { get; }

    /// <summary>
    /// False when the OS/2 fsType restricts the font to the machine it is installed on
    /// (restricted license, no preview-and-print or editable bit) or allows bitmaps only.
    /// </summary>
    public bool EmbeddingAllowed { get; }

    /// <summary>The PostScript name (name id 6), reduced to characters a PDF name may hold.</summary>
    internal string PostScriptName { get; }

    /// <summary>The <c>head</c> glyph bounding box, in font units.</summary>
    internal (int XMin, int YMin, int XMax, int YMax) BoundingBox { get; }

    /// <summary>The OS/2 cap height, or the ascender where the table does not carry one.</summary>
    internal int CapHeight { get; }

    /// <summary>Reads a font file; throws <see cref="FormatException"/> or
    /// <see cref="NotSupportedException"/> for data it cannot use, and the index exceptions of a
    /// truncated file.</summary>
    public static TrueTypeFont Load(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new TrueTypeFont(data);
    }

    /// <summary>The glyph for a Unicode code point; 0 (the missing glyph) when the font has none.</summary>
    public int GetGlyphId(int codePoint)
    {
        if (codePoint < 0) return 0;
        int t = _cmap;
        if (_cmapFormat == 12)
        {
            // Groups of (first code, last code, first glyph), sorted by code.
            int lo = 0, hi = (int)U32(t + 12) - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2, group = t + 16 + mid * 12;
                if (codePoint < U32(group)) hi = mid - 1;
                else if (codePoint > U32(group + 4)) lo = mid + 1;
                else return (int)(U32(group + 8) + (uint)codePoint - U32(group));
            }
            return 0;
        }

        if (codePoint > 0xFFFF) return 0;
        // Format 4: parallel arrays of segment ends, starts, deltas and range offsets; the first
        // segment whose end is at or past the code point is the only one that can hold it.
        int doubled = U16(t + 6), ends = t + 14, starts = ends + doubled + 2;
        int deltas = starts + doubled, ranges = deltas + doubled;
        int first = 0, last = doubled / 2 - 1;
        while (first < last)
        {
            int mid = (first + last) / 2;
            if (U16(ends + mid * 2) < codePoint) first = mid + 1;
            else last = mid;
        }
        int segment = first * 2, start = U16(starts + segment);
        if (codePoint < start || codePoint > U16(ends + segment)) return 0;
        int delta = U16(deltas + segment), range = U16(ranges + segment);
        if (range == 0) return (codePoint + delta) & 0xFFFF;
        int glyph = U16(ranges + segment + range + (codePoint - start) * 2);
        return glyph == 0 ? 0 : (glyph + delta) & 0xFFFF;
    }

    /// <summary>A glyph's advance in thousandths of an em, the unit of PDF glyph widths. Glyphs
    /// past the last long metric share its advance, as <c>hmtx</c> defines.</summary>
    public double GetPdfAdvanceWidth(int glyphId) =>
        U16(_hmtx + Math.Clamp(glyphId, 0, _metricCount - 1) * 4) * 1000.0 / UnitsPerEm;

    /// <summary>fsType: bit 1 alone (restricted license) or bit 9 (bitmap only) forbid embedding
    /// outlines; bits 2 and 3 (preview and print, editable) lift the restriction.</summary>
    private static bool Embeddable(int fsType) =>
        (fsType & 0x0200) == 0 && !((fsType & 0x0002) != 0 && (fsType & 0x000C) == 0);

    private string ReadPostScriptName(int table)
    {
        string name = "";
        for (int i = 0, count = table < 0 ? 0 : U16(table + 2); i < count && name.Length == 0; i++)
        {
            int record = table + 6 + i * 12, platform = U16(record);
            if (U16(record + 6) != 6 || platform is not (1 or 3)) continue;
            int offset = table + U16(table + 4) + U16(record + 10), length = U16(record + 8);
            name = (platform == 3 ? Encoding.BigEndianUnicode : Encoding.Latin1).GetString(_data, offset, length);
        }
        name = string.Concat(name.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '+'));
        return name.Length > 0 ? name : "Font";
    }

    private int U16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(offset, 2));

    private int S16(int offset) => BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(offset, 2));

    private uint U32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(offset, 4));
}
