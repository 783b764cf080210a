using System.Text;
using PdfSharp.Pdf;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// Follows a page's content stream with the geometry PDF gives it (the transformation matrix, the
/// text state and the fonts' widths) and cuts out every glyph that falls in one of the regions,
/// keeping the glyphs around it where they were. What it cannot place or cut safely is reported
/// instead: an image under a region (its pixels would stay), and text it cannot measure over a
/// region or inside a form, a Type3 glyph, or a stream it cannot decode.
/// </summary>
internal sealed class ContentCutter
{
    /// <param name="Content">The decoded content with the covered glyphs removed.</param>
    /// <param name="Removed">How many glyphs were removed.</param>
    /// <param name="ImageCovered">An image lies under a region.</param>
    /// <param name="Unsafe">Why the text under a region cannot be cut from the stream; null when it can.</param>
    /// <param name="Fonts">The names of the fonts the removed glyphs were set in, most used first.</param>
    internal sealed record Result(byte[] Content, int Removed, bool ImageCovered, string? Unsafe, IReadOnlyList<string> Fonts)
    {
        /// <summary>How many q the content leaves without their Q.</summary>
        internal int OpenStates { get; init; }

        /// <summary>Q operators enough to end the states the content leaves open, and one more for
        /// a q put before it, so what follows is drawn in default user space.</summary>
        internal byte[] Closing => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("\nQ", OpenStates + 1)) + "\n");
    }

    private readonly IReadOnlyList<PdfContentBounds> _regions;
    private readonly SharpDictionary? _fonts;
    private readonly SharpDictionary? _objects;
    private readonly Dictionary<SharpDictionary, Font> _loaded = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<int, string> _replacements = [];
    private readonly List<string> _cutFonts = [];
    private readonly Stack<State> _saved = new();
    private readonly Stack<(int Index, ContentOperation Operation)> _marked = new();
    private State _state = new();
    private Matrix _text = Matrix.Identity, _line = Matrix.Identity;
    private bool _lost;
    private double _drift;
    private int _removed;
    private bool _imageCovered;
    private string? _unsafe;

    private ContentCutter(PdfPage page, IReadOnlyList<PdfContentBounds> regions)
    {
        _regions = regions;
        var resources = ContentStream.Deref(page.Elements["/Resources"]) as SharpDictionary;
        _fonts = ContentStream.Deref(resources?.Elements["/Font"]) as SharpDictionary;
        _objects = ContentStream.Deref(resources?.Elements["/XObject"]) as SharpDictionary;
    }

    /// <param name="regions">In the page's user space (absolute, not relative to the crop box).</param>
    internal static Result Cut(PdfPage page, IReadOnlyList<PdfContentBounds> regions)
    {
        var (data, lost) = ContentStream.Decode(page);
        var operations = ContentStream.Parse(data);
        var cutter = new ContentCutter(page, regions);
        if (lost is not null) cutter._unsafe = "A content stream could not be decoded.";
        for (int index = 0; index < operations.Count; index++) cutter.Run(operations[index], index);

        var output = new MemoryStream();
        int copied = 0;
        for (int index = 0; index < operations.Count; index++)
        {
            if (!cutter._replacements.TryGetValue(index, out string? replacement)) continue;
            output.Write(data, copied, operations[index].Start - copied);
            output.Write(Encoding.Latin1.GetBytes(replacement));
            copied = operations[index].End;
        }
        output.Write(data, copied, data.Length - copied);
        return new Result(output.ToArray(), cutter._removed, cutter._imageCovered, cutter._unsafe,
            [.. cutter._cutFonts.CountBy(name => name).OrderByDescending(pair => pair.Value).Select(pair => pair.Key)])
        {
            OpenStates = cutter._saved.Count,
        };
    }

    private void Run(ContentOperation operation, int index)
    {
        var operands = operation.Operands;
        double Number(int i) => i < operands.Count && operands[i] is double value ? value : 0;
        switch (operation.Operator)
        {
            case "q":
                _saved.Push(_state);
                break;
            case "Q":
                if (_saved.Count > 0) _state = _saved.Pop();
                break;
            case "cm":
                _state = _state with { Ctm = new Matrix(Number(0), Number(1), Number(2), Number(3), Number(4), Number(5)).Times(_state.Ctm) };
                break;
            case "BT":
                _text = _line = Matrix.Identity;
                (_lost, _drift) = (false, 0);
                break;
            case "Tf":
                _state = _state with
                {
                    Font = operands.Count > 0 && operands[0] is ContentName name ? FontNamed(name.Value) : null,
                    Size = Number(1),
                };
                break;
            case "Tc": _state = _state with { CharSpacing = Number(0) }; break;
            case "Tw": _state = _state with { WordSpacing = Number(0) }; break;
            case "Tz": _state = _state with { Scale = Number(0) / 100 }; break;
            case "TL": _state = _state with { Leading = Number(0) }; break;
            case "Ts": _state = _state with { Rise = Number(0) }; break;
            case "Td":
                NextLine(Number(0), Number(1));
                break;
            case "TD":
                _state = _state with { Leading = -Number(1) };
                NextLine(Number(0), Number(1));
                break;
            case "Tm":
                _text = _line = new Matrix(Number(0), Number(1), Number(2), Number(3), Number(4), Number(5));
                (_lost, _drift) = (false, 0);
                break;
            case "T*":
                NextLine(0, -_state.Leading);
                break;
            case "Tj" when operands.Count > 0:
                Show(index, [operands[^1]], "");
                break;
            case "TJ" when operands.Count > 0 && operands[^1] is List<object?> items:
                Show(index, items, "");
                break;
            case "'" when operands.Count > 0:
                NextLine(0, -_state.Leading);
                Show(index, [operands[^1]], "T* ");
                break;
            case "\"" when operands.Count > 2:
                _state = _state with { WordSpacing = Number(0), CharSpacing = Number(1) };
                NextLine(0, -_state.Leading);
                Show(index, [operands[2]], ContentStream.Number(Number(0)) + " Tw " + ContentStream.Number(Number(1)) + " Tc T* ");
                break;
            case "Do" when operands.Count > 0 && operands[0] is ContentName drawn:
                Place(ContentStream.Deref(_objects?.Elements["/" + drawn.Value]) as SharpDictionary);
                break;
            case "BI":
                if (Covers(Box(_state.Ctm, 0, 0, 1, 1))) _imageCovered = true;
                break;
            case "BMC" or "BDC":
                _marked.Push((index, operation));
                break;
            case "EMC":
                if (_marked.Count > 0) _marked.Pop();
                break;
        }

        void NextLine(double x, double y)
        {
            _text = _line = Matrix.Translation(x, y).Times(_line);
            (_lost, _drift) = (false, 0);
        }
    }

    /// <summary>An XObject drawn with the current matrix: an image's unit square, a form's box.</summary>
    private void Place(SharpDictionary? drawn)
    {
        if (drawn is null) return;
        string subtype = drawn.Elements.GetName("/Subtype");
        if (subtype == "/Image")
        {
            if (Covers(Box(_state.Ctm, 0, 0, 1, 1))) _imageCovered = true;
            return;
        }
        if (subtype != "/Form") return;
        var matrix = Numbers(drawn.Elements["/Matrix"]) is { Length: 6 } m ? new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]) : Matrix.Identity;
        if (Numbers(drawn.Elements["/BBox"]) is not { Length: 4 } box || Covers(Box(matrix.Times(_state.Ctm), box[0], box[1], box[2], box[3])))
            _unsafe ??= "A form XObject lies under a region.";
    }

    /// <summary>
    /// Places the glyphs of one text-showing operation and, when some fall in a region, replaces
    /// the operation by a TJ array without them; a number in their place moves the pen as far as
    /// they did, so the glyphs after them stay where they were.
    /// </summary>
    private void Show(int index, IReadOnlyList<object?> items, string prefix)
    {
        var font = _state.Font;
        if (font is null || font.Type3)
        {
            _unsafe ??= font is null ? "Text is shown without a font." : "A Type3 font draws text on the page.";
            return;
        }
        double size = _state.Size, scale = _state.Scale;
        var rendering = new Matrix(size * scale, 0, 0, size, 0, _state.Rise);
        if (font.Widths is null || _lost)
        {
            // Without widths no glyph can be placed: the widest the run could reach stands in, and
            // the runs after it on the line may start anywhere within what it could have moved.
            double reach = _drift, stretch = Math.Max(1, Math.Abs(scale));
            foreach (var item in items)
                reach += item is byte[] codes
                    ? codes.Length * (font.MaxWidth / 1000 * Math.Abs(size) + Math.Abs(_state.CharSpacing) + Math.Abs(_state.WordSpacing)) * stretch
                    : Math.Abs(item is double number ? number : 0) / 1000 * Math.Abs(size) * stretch;
            double em = Math.Abs(size);
            // Vertical writing moves the pen down rather than across, so the reach goes both ways.
            if (Covers(Box(_text.Times(_state.Ctm), -reach, -reach - 0.5 * em + _state.Rise, reach, reach + 1.2 * em + _state.Rise)))
                _unsafe ??= "Text in a font whose widths are not known lies under a region.";
            (_lost, _drift) = (true, reach);
            return;
        }

        var pieces = new List<string>();
        var kept = new List<byte>();
        bool cut = false;
        foreach (var item in items)
        {
            if (item is double adjustment)
            {
                Flush();
                pieces.Add(ContentStream.Number(adjustment));
                _text = Matrix.Translation(-adjustment / 1000 * size * scale, 0).Times(_text);
                continue;
            }
            if (item is not byte[] codes) continue;
            int step = font.TwoByte ? 2 : 1;
            for (int at = 0; at + step <= codes.Length; at += step)
            {
                int code = step == 2 ? codes[at] << 8 | codes[at + 1] : codes[at];
                double width = font.Width(code) / 1000;
                double advance = (width * size + _state.CharSpacing + (step == 1 && code == 32 ? _state.WordSpacing : 0)) * scale;
                var glyph = Box(rendering.Times(_text).Times(_state.Ctm), 0, font.Descent / 1000, width, font.Ascent / 1000);
                if (Covers(glyph, glyph: true))
                {
                    Flush();
                    if (size * scale == 0) _unsafe ??= "Text with a zero font size lies under a region.";
                    pieces.Add(ContentStream.Number(-advance * 1000 / (size * scale)));
                    cut = true;
                    _removed++;
                    _cutFonts.Add(font.Name);
                    // A replacement text around the glyph would still spell it.
                    foreach (var (marked, operation) in _marked)
                        if (operation.Operands is [ContentName tag, Dictionary<string, object?> properties]
                            && properties.Keys.Intersect(["ActualText", "Alt", "E"]).Any())
                            _replacements[marked] = "/" + tag.Value + " " + ContentStream.Write(properties.Where(p => p.Key is not ("ActualText" or "Alt" or "E"))
                                .ToDictionary()) + " BDC";
                }
                else
                {
                    kept.Add(codes[at]);
                    if (step == 2) kept.Add(codes[at + 1]);
                }
                _text = Matrix.Translation(advance, 0).Times(_text);
            }
        }
        Flush();
        if (cut) _replacements[index] = prefix + "[" + string.Join(" ", pieces) + "] TJ";

        void Flush()
        {
            if (kept.Count == 0) return;
            pieces.Add(ContentStream.Hex([.. kept]));
            kept.Clear();
        }
    }

    /// <summary>
    /// Whether a box counts as under a region: an image or form when they overlap at all, a glyph
    /// when the region takes at least half its width and a fair share of its height, so a
    /// neighbour the region only grazes stays.
    /// </summary>
    private bool Covers(PdfContentBounds box, bool glyph = false) => _regions.Any(region =>
    {
        double across = Math.Min(box.Right, region.Right) - Math.Max(box.Left, region.Left);
        double up = Math.Min(box.Top, region.Top) - Math.Max(box.Bottom, region.Bottom);
        if (across < 0 || up < 0 || across + up == 0) return false;
        return !glyph || across >= box.Width * 0.5 && up >= Math.Min(box.Height * 0.25, region.Height * 0.5);
    });

    /// <summary>The rectangle (x1, y1)-(x2, y2) through <paramref name="matrix"/>, as the box
    /// around its corners.</summary>
    internal static PdfContentBounds Box(Matrix matrix, double x1, double y1, double x2, double y2)
    {
        var corners = new[] { matrix.Apply(x1, y1), matrix.Apply(x2, y1), matrix.Apply(x1, y2), matrix.Apply(x2, y2) };
        return new PdfContentBounds(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
    }

    private Font? FontNamed(string name)
    {
        if (ContentStream.Deref(_fonts?.Elements["/" + name]) is not SharpDictionary dictionary) return null;
        if (!_loaded.TryGetValue(dictionary, out var font)) _loaded[dictionary] = font = Font.Load(dictionary);
        return font;
    }

    internal static double? NumberOf(PdfItem? item) => ContentStream.Deref(item) switch
    {
        PdfInteger integer => integer.Value,
        PdfLongInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    internal static double[]? Numbers(PdfItem? item) => ContentStream.Deref(item) is SharpArray array
        && array.Elements.Select(NumberOf).ToList() is var values && values.All(value => value.HasValue)
        ? [.. values.Select(value => value!.Value)]
        : null;

    /// <summary>The graphics and text state that q and Q save and restore.</summary>
    private sealed record State
    {
        public Matrix Ctm { get; init; } = Matrix.Identity;
        public Font? Font { get; init; }
        public double Size { get; init; }
        public double CharSpacing { get; init; }
        public double WordSpacing { get; init; }
        public double Scale { get; init; } = 1;
        public double Leading { get; init; }
        public double Rise { get; init; }
    }

    /// <summary>A PDF matrix [a b c d e f]; points are rows, so <c>m.Times(n)</c> applies m first.</summary>
    internal readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        internal static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

        internal static Matrix Translation(double x, double y) => new(1, 0, 0, 1, x, y);

        internal Matrix Times(Matrix m) => new(A * m.A + B * m.C, A * m.B + B * m.D, C * m.A + D * m.C, C * m.B + D * m.D,
            E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);

        internal (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
    }

    /// <summary>
    /// What placing a font's glyphs needs: how many bytes make a code, the advance of each code
    /// (null when the file does not say), and the height of its glyphs. Simple fonts take their
    /// /Widths; composite fonts are measured only with Identity-H, where a code is its CID and
    /// /W gives the widths.
    /// </summary>
    internal sealed class Font
    {
        private readonly Dictionary<int, double> _widths = [];
        private double _default;

        internal bool Type3 { get; private init; }

        internal bool TwoByte { get; private init; }

        internal Func<int, double>? Widths { get; private set; }

        /// <summary>The widest advance any glyph could have, in thousandths of the size.</summary>
        internal double MaxWidth { get; private set; } = 1000;

        internal double Ascent { get; private set; } = 800;

        internal double Descent { get; private set; } = -200;

        /// <summary>The base font's name without a subset tag ("ABCDEF+").</summary>
        internal string Name { get; private set; } = "";

        internal double Width(int code) => Widths!(code);

        internal static Font Load(SharpDictionary dictionary)
        {
            string subtype = dictionary.Elements.GetName("/Subtype");
            var font = new Font { Type3 = subtype == "/Type3", TwoByte = subtype == "/Type0" };
            string name = dictionary.Elements.GetName("/BaseFont").TrimStart('/');
            font.Name = name.Length > 7 && name[6] == '+' ? name[7..] : name;
            var descriptor = ContentStream.Deref(dictionary.Elements["/FontDescriptor"]) as SharpDictionary;
            if (font.TwoByte)
            {
                var descendant = ContentStream.Deref((ContentStream.Deref(dictionary.Elements["/DescendantFonts"]) as SharpArray)?.Elements.FirstOrDefault()) as SharpDictionary;
                descriptor = ContentStream.Deref(descendant?.Elements["/FontDescriptor"]) as SharpDictionary;
                if (descendant is not null && (ContentStream.Deref(dictionary.Elements["/Encoding"]) as PdfName)?.Value == "/Identity-H")
                {
                    font._default = NumberOf(descendant.Elements["/DW"]) ?? 1000;
                    var w = (ContentStream.Deref(descendant.Elements["/W"]) as SharpArray)?.Elements.Select(ContentStream.Deref).ToList() ?? [];
                    for (int i = 0; i + 1 < w.Count;)
                    {
                        int first = (int)(NumberOf(w[i]) ?? 0);
                        if (w[i + 1] is SharpArray run)
                        {
                            for (int j = 0; j < run.Elements.Count; j++) font._widths[first + j] = NumberOf(run.Elements[j]) ?? font._default;
                            i += 2;
                        }
                        else if (i + 2 < w.Count)
                        {
                            int last = (int)(NumberOf(w[i + 1]) ?? 0);
                            for (int cid = first; cid <= last && cid - first < 65536; cid++) font._widths[cid] = NumberOf(w[i + 2]) ?? font._default;
                            i += 3;
                        }
                        else break;
                    }
                    font.Widths = code => font._widths.TryGetValue(code, out double width) ? width : font._default;
                }
            }
            else if (Numbers(dictionary.Elements["/Widths"]) is { } widths)
            {
                int first = (int)(NumberOf(dictionary.Elements["/FirstChar"]) ?? 0);
                for (int i = 0; i < widths.Length; i++) font._widths[first + i] = widths[i];
                font._default = NumberOf(descriptor?.Elements["/MissingWidth"]) ?? 0;
                font.Widths = code => font._widths.TryGetValue(code, out double width) ? width : font._default;
            }
            if (NumberOf(descriptor?.Elements["/Ascent"]) is > 0 and var ascent) font.Ascent = ascent;
            if (NumberOf(descriptor?.Elements["/Descent"]) is < 0 and var descent) font.Descent = descent;
            double boxWidth = Numbers(descriptor?.Elements["/FontBBox"]) is { Length: 4 } box ? Math.Abs(box[2] - box[0]) : 0;
            font.MaxWidth = Math.Max(1000, Math.Max(boxWidth, font._widths.Count > 0 ? font._widths.Values.Max() : 0));
            return font;
        }
    }
}
