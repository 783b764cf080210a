namespace KillerPDF.Services;

using KillerPdf.Engine;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Fonts;

/// <summary>
/// Resolves a requested family to an installed, embeddable TrueType font
/// and falls back through an ordered list when a face is absent. Faces
/// are loaded once for the whole job, as is every character's coverage.
/// </summary>
internal sealed class OfficeFonts
{
    /// <summary>
    /// Tried in this order when the requested family is missing, cannot be embedded or does not
    /// cover a character.
    /// </summary>
    private static readonly string[] Fallbacks = ["Calibri", "Arial", "Segoe UI", "Times New Roman", "Tahoma"];

    /// <summary>
    /// A null value is cached too, so a family that is missing, unreadable or not embeddable is
    /// looked up only once.
    /// </summary>
    private readonly Dictionary<(string Family, bool Bold, bool Italic), TrueTypeFont?> _faces = [];
    private readonly Dictionary<(int Codepoint, string Family, bool Bold, bool Italic), TrueTypeFont?> _covering = [];
    private readonly Dictionary<TrueTypeFont, OfficeFontMetrics> _metrics = [];

    /// <summary>
    /// Throws when neither the requested family nor any fallback in that style can be embedded.
    /// </summary>
    internal TrueTypeFont Primary(OfficeRunStyle style)
    {
        var face = Face(style.Family, style.Bold, style.Italic);
        if (face is not null)
        {
            return face;
        }

        foreach (var family in Fallbacks)
        {
            var fallback = Face(family, style.Bold, style.Italic);
            if (fallback is not null)
            {
                return fallback;
            }
        }

        throw new InvalidOperationException("No installed font can be embedded in the PDF.");
    }

    private TrueTypeFont? Face(string family, bool bold, bool italic)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            return null;
        }

        var key = (family, bold, italic);
        if (_faces.TryGetValue(key, out var cached))
        {
            return cached;
        }

        TrueTypeFont? resolved = null;
        var data = InstalledFontCatalog.FaceBytes(family, bold, italic);
        if (data is not null)
        {
            try
            {
                var candidate = TrueTypeFont.Load(data);
                if (candidate.EmbeddingAllowed)
                {
                    resolved = candidate;
                }
            }
            catch (Exception ex) when (
                ex is FormatException or ArgumentException or NotSupportedException or IndexOutOfRangeException or OverflowException)
            {
                resolved = null;
            }
        }

        _faces[key] = resolved;
        return resolved;
    }

    /// <summary>
    /// Splits text into runs: each segment carries one embeddable font
    /// that covers all of its characters. A control character, or one that
    /// no face can draw, is dropped. Coverage is memoized per codepoint
    /// and style.
    /// </summary>
    internal List<(string Text, TrueTypeFont Font)> Segments(string text, OfficeRunStyle style)
    {
        var pieces = new List<(string Text, TrueTypeFont Font)>();
        if (string.IsNullOrEmpty(text))
        {
            return pieces;
        }

        var primary = Primary(style);
        var current = new System.Text.StringBuilder();
        TrueTypeFont? currentFont = null;
        foreach (var rune in text.EnumerateRunes())
        {
            if (System.Text.Rune.IsControl(rune))
            {
                continue;
            }

            // Glyph id 0 is the missing-glyph slot, so a non-zero id means the primary face draws
            // this character.
            var font = primary.GetGlyphId(rune.Value) != 0 ? primary : Covering(rune, style);
            if (font is null)
            {
                continue;
            }

            // Fonts are compared by reference; this works because Face hands back one cached
            // instance per family and style.
            if (currentFont is not null && !ReferenceEquals(font, currentFont))
            {
                pieces.Add((current.ToString(), currentFont));
                current.Clear();
            }

            currentFont = font;
            // A rune beyond the Basic Multilingual Plane appends two UTF-16 chars, so it is never
            // split.
            current.Append(rune.ToString());
        }

        if (currentFont is not null && current.Length > 0)
        {
            pieces.Add((current.ToString(), currentFont));
        }

        return pieces;
    }

    private TrueTypeFont? Covering(System.Text.Rune rune, OfficeRunStyle style)
    {
        // The family is part of the key because PickFamily takes the requested family into
        // account.
        var key = (rune.Value, style.Family, style.Bold, style.Italic);
        if (_covering.TryGetValue(key, out var cached))
        {
            return cached;
        }

        TrueTypeFont? chosen = null;
        var wanted = FontCoverage.PickFamily(style.Family, rune.ToString());
        var candidate = Face(wanted, style.Bold, style.Italic);
        if (candidate is not null && candidate.GetGlyphId(rune.Value) != 0)
        {
            chosen = candidate;
        }

        if (chosen is null)
        {
            foreach (var family in Fallbacks)
            {
                var fallback = Face(family, style.Bold, style.Italic);
                if (fallback is not null && fallback.GetGlyphId(rune.Value) != 0)
                {
                    chosen = fallback;
                    break;
                }
            }
        }

        _covering[key] = chosen;
        return chosen;
    }

    /// <summary>
    /// Advances are in thousandths of an em: 1500 units at size 12 give 18 points. Characters
    /// missing from the font count their missing-glyph advance, which is why Measure segments
    /// first.
    /// </summary>
    internal static double Width(string text, TrueTypeFont font, double size)
    {
        double units = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            units += font.GetPdfAdvanceWidth(font.GetGlyphId(rune.Value));
        }

        return units * size / 1000.0;
    }

    /// <summary>
    /// Width of a string laid out the way it is drawn: segmented across
    /// the embeddable face that covers each run, so glyphs missing from
    /// the primary face keep exact advances.
    /// </summary>
    internal double Measure(string text, OfficeRunStyle style)
    {
        double width = 0;
        foreach (var piece in Segments(text, style))
        {
            // Each piece is measured with the font that will draw it, so the width matches
            // Segments.
            width += OfficeFonts.Width(piece.Text, piece.Font, style.DrawSize);
        }

        return width;
    }

    /// <summary>
    /// The positive vertical metrics of a face, normalized to the em
    /// square. The hhea ascender, descender and line gap are used when
    /// the table can be read; otherwise the face's own ascender and
    /// descender, with 0.8 and 0.2 em as last resorts.
    /// </summary>
    internal OfficeFontMetrics Metrics(TrueTypeFont font)
    {
        if (_metrics.TryGetValue(font, out var cached))
        {
            return cached;
        }

        // Zero units per em would divide by zero below, so 1000 is assumed instead.
        double em = font.UnitsPerEm > 0 ? font.UnitsPerEm : 1000;
        double ascent = font.Ascender;
        double descent = -font.Descender;
        double gap = 0;
        if (TryReadHorizontalHeader(font.FontData.Span, out var hheaAscent, out var hheaDescent, out var hheaGap) &&
            hheaAscent > 0)
        {
            ascent = hheaAscent;
            // hhea descender is usually negative; both signs are accepted as a positive distance.
            descent = Math.Abs((int)hheaDescent);
            // A negative line gap is treated as no gap.
            gap = Math.Max(0, (int)hheaGap);
        }

        if (ascent <= 0)
        {
            ascent = em * 0.8;
        }

        if (descent <= 0)
        {
            descent = em * 0.2;
        }

        var metrics = new OfficeFontMetrics(
            ascent / em,
            descent / em,
            gap / em);
        _metrics[font] = metrics;
        return metrics;
    }

    private static bool TryReadHorizontalHeader(
        ReadOnlySpan<byte> data,
        out short ascent,
        out short descent,
        out short gap)
    {
        ascent = descent = gap = 0;
        if (data.Length < 12)
        {
            return false;
        }

        // Big-endian table count at offset 4 of the sfnt header; directory records of 16 bytes
        // start at byte 12.
        int tableCount = (data[4] << 8) | data[5];
        for (int i = 0; i < tableCount; i++)
        {
            int entry = 12 + i * 16;
            if (entry + 16 > data.Length)
            {
                return false;
            }

            if (data[entry] != 'h' || data[entry + 1] != 'h' || data[entry + 2] != 'e' || data[entry + 3] != 'a')
            {
                continue;
            }

            // Table offset is an unsigned 32-bit value, read into long so the high bit cannot turn
            // it negative.
            long offset = ((long)data[entry + 8] << 24) | ((long)data[entry + 9] << 16) |
                          ((long)data[entry + 10] << 8) | data[entry + 11];
            // The ascender, descender and line gap sit at bytes 4 to 9 of hhea, so ten bytes must
            // fit inside the data.
            if (offset < 0 || offset + 10 > data.Length)
            {
                return false;
            }

            int o = (int)offset;
            // Each field is a signed 16-bit big-endian value; the short cast restores the sign.
            ascent = (short)((data[o + 4] << 8) | data[o + 5]);
            descent = (short)((data[o + 6] << 8) | data[o + 7]);
            gap = (short)((data[o + 8] << 8) | data[o + 9]);
            return true;
        }

        return false;
    }
}

/// <summary>
/// A typeface's vertical metrics normalized to the em square.
/// </summary>
internal readonly record struct OfficeFontMetrics(double Ascent, double Descent, double Gap)
{
    internal double LineHeight => Ascent + Descent + Gap;
}

/// <summary>
/// An image as a converted document placed it: the image plus its
/// placement on the page.
/// </summary>
internal sealed record OfficeImageOp(PdfImage Image, double X, double Y, double Width, double Height)
    : OfficeDrawOp;

/// <summary>
/// A rectangular clip: the operations inside it keep their own
/// text/image/shape semantics instead of being rasterized.
/// </summary>
internal sealed record OfficeClipOp(double X, double Y, double Width, double Height, IReadOnlyList<OfficeDrawOp> Ops)
    : OfficeDrawOp;
