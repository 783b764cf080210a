using System.Globalization;
using System.Text;
using KillerPdf.Engine.Fonts;

namespace KillerPdf.Engine.Authoring;

/// <summary>
/// Writes content-stream operators for one page or drawing and remembers the fonts and images
/// they name. Text goes out as glyph ids through an embedded TrueType font (Type0, Identity-H),
/// with a ToUnicode map so it stays selectable and searchable.
/// The finished drawing is <see cref="Content"/> plus the resource dictionary that
/// <see cref="WriteResources"/> writes, so a page, a form XObject or an incremental update can
/// carry it.
/// </summary>
public sealed class PdfContentStreamBuilder
{
    private readonly StringBuilder _content = new();
    private readonly Dictionary<TrueTypeFont, FontUse> _fonts = [];
    private readonly Dictionary<PdfImage, string> _images = [];
    private readonly Dictionary<(double Fill, double Stroke, bool Multiply), string> _states = [];
    private TrueTypeFont? _font;

    /// <summary>The operators written so far (ASCII).</summary>
    internal byte[] Content => Encoding.ASCII.GetBytes(_content.ToString());

    public PdfContentStreamBuilder SaveState() => Operator("q");

    public PdfContentStreamBuilder RestoreState() => Operator("Q");

    /// <summary>Components from 0 to 1.</summary>
    public PdfContentStreamBuilder SetFillRgb(double r, double g, double b) => Operator("rg", r, g, b);

    /// <summary>Components from 0 to 1.</summary>
    public PdfContentStreamBuilder SetStrokeRgb(double r, double g, double b) => Operator("RG", r, g, b);

    public PdfContentStreamBuilder SetLineWidth(double width) => Operator("w", width);

    /// <summary>0 butt, 1 round, 2 projecting square.</summary>
    public PdfContentStreamBuilder SetLineCap(int cap) => Operator("J", cap);

    /// <summary>0 mitre, 1 round, 2 bevel.</summary>
    public PdfContentStreamBuilder SetLineJoin(int join) => Operator("j", join);

    /// <summary>
    /// Opacity from 0 to 1 for what is filled and what is stroked from here on; with
    /// <paramref name="multiply"/> the paint darkens what lies under it instead of covering it.
    /// </summary>
    public PdfContentStreamBuilder SetOpacity(double fill, double stroke, bool multiply = false)
    {
        if (!_states.TryGetValue((fill, stroke, multiply), out string? name)) _states[(fill, stroke, multiply)] = name = "GS" + (_states.Count + 1);
        return Operator("/" + name + " gs");
    }

    /// <summary>Concatenates the matrix (a b c d e f) to the current transformation.</summary>
    public PdfContentStreamBuilder Transform(double a, double b, double c, double d, double e, double f) => Operator("cm", a, b, c, d, e, f);

    public PdfContentStreamBuilder MoveTo(double x, double y) => Operator("m", x, y);

    public PdfContentStreamBuilder LineTo(double x, double y) => Operator("l", x, y);

    public PdfContentStreamBuilder Rectangle(double x, double y, double width, double height) => Operator("re", x, y, width, height);

    public PdfContentStreamBuilder Fill() => Operator("f");

    /// <summary>Fills the path by the even-odd rule, so a figure inside another is a hole.</summary>
    public PdfContentStreamBuilder FillEvenOdd() => Operator("f*");

    public PdfContentStreamBuilder Stroke() => Operator("S");

    public PdfContentStreamBuilder ClosePath() => Operator("h");

    /// <summary>Fills the path (nonzero winding) and then strokes it.</summary>
    public PdfContentStreamBuilder FillStroke() => Operator("B");

    /// <summary>Intersects the clip with the current path and ends the path without painting.</summary>
    public PdfContentStreamBuilder Clip() => Operator("W n");

    public PdfContentStreamBuilder BeginText() => Operator("BT");

    public PdfContentStreamBuilder EndText() => Operator("ET");

    /// <summary>Selects <paramref name="font"/> for the text that follows; the font is embedded
    /// when the resources are written.</summary>
    public PdfContentStreamBuilder SetFont(TrueTypeFont font, double size)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (!_fonts.TryGetValue(font, out var use)) _fonts[font] = use = new FontUse("F" + (_fonts.Count + 1));
        _font = font;
        _content.Append('/').Append(use.Name).Append(' ');
        return Operator("Tf", size);
    }

    /// <summary>0 fills the glyphs; 3 paints nothing, which leaves the text there to select and
    /// search over a picture of the page.</summary>
    public PdfContentStreamBuilder SetTextRenderingMode(int mode) => Operator("Tr", mode);

    /// <summary>Space added after each character of the text that follows, in text space units.</summary>
    public PdfContentStreamBuilder SetCharacterSpacing(double spacing) => Operator("Tc", spacing);

    public PdfContentStreamBuilder SetTextMatrix(double a, double b, double c, double d, double e, double f) =>
        Operator("Tm", a, b, c, d, e, f);

    /// <summary>Shows <paramref name="text"/> in the current font, one glyph id per code point;
    /// characters the font lacks show its missing glyph.</summary>
    public PdfContentStreamBuilder ShowUnicodeText(string text)
    {
        var font = _font ?? throw new InvalidOperationException("SetFont must come before ShowUnicodeText.");
        var use = _fonts[font];
        _content.Append('<');
        foreach (var rune in text.EnumerateRunes())
        {
            int glyph = font.GetGlyphId(rune.Value);
            // The first text seen for a glyph is what copying it gives back.
            use.Glyphs.TryAdd(glyph, rune.ToString());
            _content.Append(glyph.ToString("X4", CultureInfo.InvariantCulture));
        }
        _content.Append("> Tj\n");
        return this;
    }

    /// <summary>Draws <paramref name="image"/> into the rectangle with its lower-left corner at
    /// (x, y).</summary>
    public PdfContentStreamBuilder DrawImage(PdfImage image, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!_images.TryGetValue(image, out string? name)) _images[image] = name = "Im" + (_images.Count + 1);
        return SaveState().Operator("cm", width, 0, 0, height, x, y).Operator("/" + name + " Do").RestoreState();
    }

    /// <summary>
    /// Adds the fonts and images the operators name to <paramref name="writer"/> and returns the
    /// resource dictionary that maps their names. Font files and images already written through
    /// the same writer are shared.
    /// </summary>
    internal string WriteResources(PdfObjectWriter writer)
    {
        var fonts = _fonts.Select(pair => "/" + pair.Value.Name + " " + WriteFont(writer, pair.Key, pair.Value.Glyphs) + " 0 R");
        var images = _images.Select(pair => "/" + pair.Value + " " + pair.Key.Write(writer) + " 0 R");
        var states = _states.Select(pair => "/" + pair.Value + " << /ca " + Number(pair.Key.Fill) + " /CA " + Number(pair.Key.Stroke) +
            (pair.Key.Multiply ? " /BM /Multiply" : "") + " >>");
        return "<< /Font << " + string.Join(" ", fonts) + " >> /XObject << " + string.Join(" ", images) +
            " >> /ExtGState << " + string.Join(" ", states) + " >> >>";
    }

    private PdfContentStreamBuilder Operator(string name, params double[] operands)
    {
        foreach (double operand in operands) _content.Append(Number(operand)).Append(' ');
        _content.Append(name).Append('\n');
        return this;
    }

    private static string Number(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A Type0 font over the whole embedded file: widths and ToUnicode entries cover the glyphs
    /// this drawing used, while the font file and its descriptor are written once per writer.
    /// </summary>
    private static int WriteFont(PdfObjectWriter writer, TrueTypeFont font, SortedDictionary<int, string> glyphs)
    {
        double scale = 1000.0 / font.UnitsPerEm;
        string Scaled(int units) => Number(Math.Round(units * scale));
        int descriptor = writer.Shared(font, () =>
        {
            int file = writer.Add("<< /Length1 " + font.FontData.Length + " /Filter /FlateDecode >>", PdfObjectWriter.Deflate(font.FontData.Span));
            var box = font.BoundingBox;
            return writer.Add("<< /Type /FontDescriptor /FontName /" + font.PostScriptName + " /Flags 32 /FontBBox [" +
                Scaled(box.XMin) + " " + Scaled(box.YMin) + " " + Scaled(box.XMax) + " " + Scaled(box.YMax) + "] /ItalicAngle 0 /Ascent " +
                Scaled(font.Ascender) + " /Descent " + Scaled(font.Descender) + " /CapHeight " + Scaled(font.CapHeight) +
                " /StemV 80 /FontFile2 " + file + " 0 R >>");
        });

        string widths = string.Join(" ", glyphs.Keys.Select(glyph => glyph + " [" + Number(font.GetPdfAdvanceWidth(glyph)) + "]"));
        int cidFont = writer.Add("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /" + font.PostScriptName +
            " /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor " + descriptor +
            " 0 R /CIDToGIDMap /Identity /W [" + widths + "] >>");

        // bfchar blocks hold at most 100 entries each.
        var map = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n" +
            "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n" +
            "/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        foreach (var block in glyphs.Where(pair => pair.Key != 0).Chunk(100))
        {
            map.Append(block.Length).Append(" beginbfchar\n");
            foreach (var (glyph, text) in block)
                map.Append('<').Append(glyph.ToString("X4", CultureInfo.InvariantCulture)).Append("> <")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text))).Append(">\n");
            map.Append("endbfchar\n");
        }
        map.Append("endcmap\nCMapName currentdict /CMapResource defineresource pop\nend\nend\n");
        int toUnicode = writer.Add("<< /Filter /FlateDecode >>", PdfObjectWriter.Deflate(Encoding.ASCII.GetBytes(map.ToString())));

        return writer.Add("<< /Type /Font /Subtype /Type0 /BaseFont /" + font.PostScriptName +
            " /Encoding /Identity-H /DescendantFonts [" + cidFont + " 0 R] /ToUnicode " + toUnicode + " 0 R >>");
    }

    /// <summary>A font's resource name and the glyphs shown in it, with the text each stands for.</summary>
    private sealed class FontUse(string name)
    {
        internal string Name { get; } = name;

        internal SortedDictionary<int, string> Glyphs { get; } = [];
    }
}
