using System.Text;
using KillerPdf.Engine.Objects;
using PdfItem = PdfSharp.Pdf.PdfItem;
using PdfPage = PdfSharp.Pdf.PdfPage;
using static KillerPdf.Engine.Diagnostics.SharpRead;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>What one page's content draws and draws with, gathered in one pass over its operators
/// and the forms it calls.</summary>
internal sealed class PageFacts
{
    /// <summary>Painting met outside every marked-content sequence that has an MCID or is an artifact.</summary>
    internal bool HasUntaggedContent { get; set; }

    internal bool UsesDeviceRgb { get; set; }

    internal SortedSet<string> ProcessColorants { get; } = new(StringComparer.Ordinal);

    internal SortedSet<string> SpotColorants { get; } = new(StringComparer.Ordinal);

    /// <summary>The largest sum of CMYK or DeviceN tints set, in percent.</summary>
    internal double MaximumInk { get; set; }

    internal List<PlacedImage> Images { get; } = [];

    internal List<(string Name, int? ObjectNumber)> UnembeddedFonts { get; } = [];

    internal List<string> InvalidColorProfiles { get; } = [];

    internal bool Overprint { get; set; }

    internal bool TransparentGraphicsState { get; set; }

    internal bool SoftMaskImage { get; set; }

    internal bool TransparencyGroup { get; set; }
}

/// <summary>An image as painted: its pixel size and the size in points the current matrix gives it.</summary>
internal readonly record struct PlacedImage(int? ObjectNumber, int PixelWidth, int PixelHeight, double PointWidth, double PointHeight);

/// <summary>
/// Walks a page's content stream and the form XObjects it paints, tracking the current matrix,
/// the marked-content nesting and the colour spaces in use.
/// </summary>
internal sealed class ContentWalk
{
    /// <summary>
    /// Text showing, path filling and stroking, and shading. Images and forms are checked at BI and
    /// Do. "n" ends a path without painting, so it is left out.
    /// </summary>
    private static readonly HashSet<string> Painting = ["Tj", "TJ", "'", "\"", "f", "F", "f*", "B", "B*", "b", "b*", "S", "s", "sh"];
    private static readonly string[] Process = ["Cyan", "Magenta", "Yellow", "Black"];

    private readonly PageFacts _facts = new();
    /// <summary>
    /// Forms being walked right now, by identity. A form that calls itself is skipped instead of
    /// recursing.
    /// </summary>
    private readonly HashSet<SharpDictionary> _open = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Each font dictionary is checked once per page.
    /// </summary>
    private readonly HashSet<PdfItem> _fonts = new(ReferenceEqualityComparer.Instance);

    /// <exception cref="InvalidDataException">A content stream cannot be decoded.</exception>
    /// <exception cref="FormatException">A content stream has a token that is no operand or operator.</exception>
    internal static PageFacts Read(PdfPage page)
    {
        var walk = new ContentWalk();
        if (Name(Dict(page, "/Group"), "/S") == "Transparency") walk._facts.TransparencyGroup = true;
        var content = new MemoryStream();
        foreach (var part in Items(page.Elements["/Contents"]))
        {
            // /Contents may be one stream or an array of streams. A newline between parts keeps a
            // token at the end of one from running into the next.
            content.Write(Data(part as SharpDictionary) ?? throw new InvalidDataException("A content stream of the page cannot be decoded."));
            content.WriteByte((byte)'\n');
        }
        walk.Run(content.ToArray(), Dict(page, "/Resources"), Matrix.Identity, false, 0);
        return walk._facts;
    }

    private void Run(byte[] content, SharpDictionary? resources, Matrix start, bool tagged, int depth)
    {
        // q and Q save and restore the matrix and whether the fill and stroke spaces are ink
        // spaces. A Q with nothing saved is ignored.
        var states = new Stack<(Matrix Matrix, bool FillInks, bool StrokeInks)>();
        var state = (Matrix: start, FillInks: false, StrokeInks: false);
        var marks = new Stack<bool>();
        int taggedMarks = 0;
        foreach (var (op, operands) in Operators(content))
        {
            // Inside tagged content when the form was painted from tagged content, or when an open
            // marked sequence has an MCID or is an artifact.
            bool inside = tagged || taggedMarks > 0;
            if (Painting.Contains(op) && !inside) _facts.HasUntaggedContent = true;
            switch (op)
            {
                case "q": states.Push(state); break;
                case "Q": if (states.Count > 0) state = states.Pop(); break;
                // The new matrix applies before the current one. A cm without exactly six numbers
                // is ignored.
                case "cm" when Numbers(operands) is [var a, var b, var c, var d, var e, var f]:
                    state.Matrix = new Matrix(a, b, c, d, e, f).Times(state.Matrix);
                    break;
                case "BMC" or "BDC":
                    // Marked when the tag is Artifact, or when its property list has an MCID,
                    // whether inline or named from /Properties.
                    bool marked = operands.FirstOrDefault() is PdfName { } tag && tag.ValueAsLatin1() == "Artifact"
                        || operands.ElementAtOrDefault(1) switch
                        {
                            PdfDictionary properties => properties.Get("MCID") is not null,
                            PdfName properties => Dict(Dict(resources, "/Properties"), "/" + properties.ValueAsLatin1())?.Elements.ContainsKey("/MCID") == true,
                            _ => false,
                        };
                    // Unmarked sequences are pushed too, so every EMC pops its own BMC or BDC.
                    marks.Push(marked);
                    if (marked) taggedMarks++;
                    break;
                case "EMC":
                    // An EMC with no open sequence is ignored.
                    if (marks.Count > 0 && marks.Pop()) taggedMarks--;
                    break;
                case "g" or "G": _facts.ProcessColorants.Add("Black"); break;
                // RGB colour is counted as using all four process colorants.
                case "rg" or "RG":
                    _facts.UsesDeviceRgb = true;
                    _facts.ProcessColorants.UnionWith(Process);
                    break;
                case "k" or "K":
                    _facts.ProcessColorants.UnionWith(Process);
                    Ink(operands);
                    break;
                case "cs" when operands.FirstOrDefault() is PdfName space: state.FillInks = NamedSpace(space.ValueAsLatin1(), resources); break;
                case "CS" when operands.FirstOrDefault() is PdfName space: state.StrokeInks = NamedSpace(space.ValueAsLatin1(), resources); break;
                // Tints count toward ink only while the current space is CMYK, Separation, DeviceN
                // or a 4-component ICC space.
                case "sc" or "scn" when state.FillInks: Ink(operands); break;
                case "SC" or "SCN" when state.StrokeInks: Ink(operands); break;
                case "gs" when operands.FirstOrDefault() is PdfName name: GraphicsState(Dict(Dict(resources, "/ExtGState"), "/" + name.ValueAsLatin1())); break;
                case "sh" when operands.FirstOrDefault() is PdfName name: Space(Get(Dict(Dict(resources, "/Shading"), "/" + name.ValueAsLatin1()), "/ColorSpace"), 0); break;
                case "Tf" when operands.FirstOrDefault() is PdfName name: Font(Get(Dict(resources, "/Font"), "/" + name.ValueAsLatin1())); break;
                case "BI" when operands.FirstOrDefault() is PdfDictionary image:
                    if (!inside) _facts.HasUntaggedContent = true;
                    InlineImage(image, resources, state.Matrix);
                    break;
                case "Do" when operands.FirstOrDefault() is PdfName name:
                    var item = Dict(resources, "/XObject")?.Elements["/" + name.ValueAsLatin1()];
                    if (Value(item) is not SharpDictionary xobject) break;
                    if (Name(xobject, "/Subtype") == "Image")
                    {
                        if (!inside) _facts.HasUntaggedContent = true;
                        Image(xobject, ObjectNumber(item), state.Matrix);
                    }
                    else if (Name(xobject, "/Subtype") == "Form" && depth < 12 && _open.Add(xobject))
                    {
                        if (Name(Dict(xobject, "/Group"), "/S") == "Transparency") _facts.TransparencyGroup = true;
                        // A missing or non-numeric /Matrix counts as identity. The form matrix
                        // applies before the matrix current at Do.
                        var matrix = Numbers(Array(xobject, "/Matrix")?.Elements.Select(item => Number(item))) is [var a, var b, var c, var d, var e, var f]
                            ? new Matrix(a, b, c, d, e, f) : Matrix.Identity;
                        Run(Data(xobject) ?? throw new InvalidDataException("A form XObject cannot be decoded."),
                            Dict(xobject, "/Resources") ?? resources, matrix.Times(state.Matrix), inside, depth + 1);
                        // Removed afterwards, so the same form can still be painted again
                        // elsewhere on the page.
                        _open.Remove(xobject);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Tints summed in percent: "0.5 0.5 0.5 1 k" gives 250. Non-numeric operands, such as a
    /// pattern name, count as 0.
    /// </summary>
    private void Ink(IReadOnlyList<PdfObject> operands)
        => _facts.MaximumInk = Math.Max(_facts.MaximumInk, operands.Sum(operand => Operand(operand) ?? 0) * 100);

    /// <summary>
    /// Device spaces and Pattern are used by name. Any other name is looked up in /ColorSpace.
    /// </summary>
    private bool NamedSpace(string name, SharpDictionary? resources)
        => name switch
        {
            "DeviceGray" or "DeviceRGB" or "DeviceCMYK" or "Pattern" => Space(new PdfSharp.Pdf.PdfName("/" + name), 0),
            _ => Space(Get(Dict(resources, "/ColorSpace"), "/" + name), 0),
        };

    /// <summary>Records the colorants a colour space paints with; true when its components are inks
    /// whose tints add up to coverage (CMYK, Separation, DeviceN).</summary>
    private bool Space(PdfItem? space, int depth)
    {
        // Limits the nesting of Indexed and Pattern base spaces.
        if (depth > 8) return false;
        var items = Items(space).ToList();
        switch (Name(items.FirstOrDefault()))
        {
            case "DeviceGray" or "G" or "CalGray":
                _facts.ProcessColorants.Add("Black");
                return false;
            case "DeviceRGB" or "RGB":
                _facts.UsesDeviceRgb = true;
                _facts.ProcessColorants.UnionWith(Process);
                return false;
            case "CalRGB" or "Lab":
                _facts.ProcessColorants.UnionWith(Process);
                return false;
            case "DeviceCMYK" or "CMYK":
                _facts.ProcessColorants.UnionWith(Process);
                return true;
            case "ICCBased" when items.ElementAtOrDefault(1) is SharpDictionary profile:
                // A missing /N counts as 0 and is reported below.
                int components = (int)(Number(profile, "/N") ?? 0);
                string? problem = IccProblem(profile, components);
                if (problem is not null) _facts.InvalidColorProfiles.Add(problem);
                if (components == 1) _facts.ProcessColorants.Add("Black");
                else _facts.ProcessColorants.UnionWith(Process);
                return components == 4;
            case "Separation":
                Colorant(Name(items.ElementAtOrDefault(1)));
                return true;
            case "DeviceN":
                foreach (var colorant in Items(items.ElementAtOrDefault(1))) Colorant(Name(colorant));
                return true;
            case "Indexed" or "I":
                Space(items.ElementAtOrDefault(1), depth + 1);
                return false;
            case "Pattern" when items.Count > 1:
                Space(items[1], depth + 1);
                return false;
            default:
                return false;
        }
    }

    /// <summary>Why an ICC profile stream does not fit its colour space, or null when it does.</summary>
    private static string? IccProblem(SharpDictionary profile, int components)
    {
        int object_ = ObjectNumber(profile) ?? 0;
        // Only 1, 3 and 4 components are accepted.
        if (components is not (1 or 3 or 4)) return $"The ICC profile in object {object_} gives {components} components.";
        // At least a full 128-byte header, with "acsp" at offset 36.
        if (Data(profile) is not { Length: >= 128 } data || !data.AsSpan(36, 4).SequenceEqual("acsp"u8))
            return $"The ICC profile in object {object_} is not a readable ICC profile.";
        // The colour space signature sits at offset 16. An unknown signature expects 0 components,
        // so it is always reported.
        string signature = Encoding.ASCII.GetString(data, 16, 4);
        int expected = signature switch { "GRAY" => 1, "RGB " or "Lab " => 3, "CMYK" => 4, _ => 0 };
        return expected == components ? null : $"The ICC profile in object {object_} describes '{signature.Trim()}' but the colour space has {components} components.";
    }

    private void Colorant(string? name)
    {
        // All and None are special names and are not recorded as colorants.
        if (name is null or "All" or "None") return;
        if (Process.Contains(name)) _facts.ProcessColorants.Add(name);
        else _facts.SpotColorants.Add(name);
    }

    private void GraphicsState(SharpDictionary? state)
    {
        if (state is null) return;
        // Transparent when either alpha is below 1, the blend mode (or the first entry of a blend
        // array) is other than Normal or Compatible, or there is a soft mask dictionary. An /SMask
        // given as a name does not count.
        if (Number(state, "/CA") is < 1 || Number(state, "/ca") is < 1
            || Name(Items(Get(state, "/BM")).FirstOrDefault()) is { } blend && blend is not ("Normal" or "Compatible")
            || Get(state, "/SMask") is SharpDictionary)
            _facts.TransparentGraphicsState = true;
        if (Bool(state, "/OP") == true || Bool(state, "/op") == true) _facts.Overprint = true;
    }

    private void Font(PdfItem? item)
    {
        if (Value(item) is not SharpDictionary font || !_fonts.Add(font)) return;
        // A Type0 font is described by its first descendant font.
        var described = Name(font, "/Subtype") == "Type0" ? Items(Get(font, "/DescendantFonts")).FirstOrDefault() as SharpDictionary : font;
        // Type3 glyphs are drawn by content procedures and have no font file to embed.
        if (Name(font, "/Subtype") == "Type3") return;
        var descriptor = Dict(described, "/FontDescriptor");
        if (descriptor is null || !new[] { "/FontFile", "/FontFile2", "/FontFile3" }.Any(descriptor.Elements.ContainsKey))
            _facts.UnembeddedFonts.Add((Name(font, "/BaseFont") ?? "(unnamed)", ObjectNumber(item)));
    }

    private void Image(SharpDictionary image, int? objectNumber, Matrix matrix)
    {
        // An image mask has no colour space of its own.
        if (Bool(image, "/ImageMask") != true) Space(Get(image, "/ColorSpace"), 0);
        if (Get(image, "/SMask") is SharpDictionary || Number(image, "/SMaskInData") is > 0) _facts.SoftMaskImage = true;
        Place(objectNumber, Number(image, "/Width"), Number(image, "/Height"), matrix);
    }

    private void InlineImage(PdfDictionary image, SharpDictionary? resources, Matrix matrix)
    {
        var mask = image.Get("IM") ?? image.Get("ImageMask");
        if (mask is not PdfBoolean { Value: true } && (image.Get("CS") ?? image.Get("ColorSpace")) is PdfName space)
            NamedSpace(space.ValueAsLatin1() switch { "G" => "DeviceGray", "RGB" => "DeviceRGB", "CMYK" => "DeviceCMYK", var other => other }, resources);
        Place(null, Operand(image.Get("W") ?? image.Get("Width")), Operand(image.Get("H") ?? image.Get("Height")), matrix);
    }

    /// <summary>
    /// The point size is the length of the matrix's two axis vectors: "200 0 0 100 cm" places a 200
    /// by 100 point image. A missing pixel size counts as 0.
    /// </summary>
    private void Place(int? objectNumber, double? width, double? height, Matrix matrix)
        => _facts.Images.Add(new(objectNumber, (int)(width ?? 0), (int)(height ?? 0),
            Math.Sqrt(matrix.A * matrix.A + matrix.B * matrix.B), Math.Sqrt(matrix.C * matrix.C + matrix.D * matrix.D)));

    private static double? Operand(PdfObject? value) => value switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    /// <summary>
    /// Null when any value is not a number.
    /// </summary>
    private static double[]? Numbers(IEnumerable<double?>? values)
        => values?.ToList() is { } list && list.All(value => value.HasValue) ? [.. list.Select(value => value!.Value)] : null;

    private static double[]? Numbers(IReadOnlyList<PdfObject> operands) => Numbers(operands.Select(Operand));

    /// <summary>
    /// The operators of a content stream with their operands. An inline image comes as one "BI"
    /// operator whose operand is its dictionary; its data is skipped.
    /// </summary>
    /// <exception cref="FormatException">A token is neither an operand nor an operator.</exception>
    internal static List<(string Operator, IReadOnlyList<PdfObject> Operands)> Operators(ReadOnlySpan<byte> data)
    {
        var result = new List<(string, IReadOnlyList<PdfObject>)>();
        var operands = new List<PdfObject>();
        int position = 0;
        while (true)
        {
            CosSyntax.SkipSpace(data, ref position);
            if (position >= data.Length) return result;
            byte b = data[position];
            if (b is (byte)'{' or (byte)'}')
            {
                position++;
                continue;
            }
            // A token starting with a letter, a quote, a double quote or "*" is a word. Anything
            // else is read as an operand.
            if (!char.IsAsciiLetter((char)b) && b is not ((byte)'\'' or (byte)'"' or (byte)'*'))
            {
                operands.Add(CosSyntax.Read(data, ref position));
                continue;
            }
            int start = position;
            while (position < data.Length && IsRegular(data[position])) position++;
            string word = Encoding.Latin1.GetString(data[start..position]);
            // true, false and null are operands, not operators.
            if (word is "true" or "false")
            {
                operands.Add(new PdfBoolean(word == "true"));
                continue;
            }
            if (word == "null")
            {
                operands.Add(PdfNull.Instance);
                continue;
            }
            if (word == "BI")
            {
                // Reads through the EI. Operands gathered before BI are dropped.
                result.Add(("BI", [InlineImage(data, ref position)]));
                operands.Clear();
                continue;
            }
            result.Add((word, [.. operands]));
            operands.Clear();
        }
    }

    private static PdfDictionary InlineImage(ReadOnlySpan<byte> data, ref int position)
    {
        var entries = new List<KeyValuePair<PdfName, PdfObject>>();
        while (true)
        {
            CosSyntax.SkipSpace(data, ref position);
            // ID followed by a delimiter, whitespace or the end of data ends the dictionary.
            if (position + 2 <= data.Length && data[position..].StartsWith("ID"u8) && (position + 2 == data.Length || !IsRegular(data[position + 2])))
                break;
            if (CosSyntax.Read(data, ref position) is not PdfName key) throw new FormatException("An inline image key is not a name.");
            entries.Add(new(key, CosSyntax.Read(data, ref position)));
        }
        // The data starts after one space and ends at an EI that stands on its own.
        position += 3;
        // EI must have a non-regular byte before it and one after it (or the end of data), so
        // image bytes that merely contain "EI" less often end the image early. Without an EI, the
        // rest of the stream is taken as image data.
        while (position + 2 <= data.Length
            && !(data[position..].StartsWith("EI"u8) && !IsRegular(data[position - 1]) && (position + 2 == data.Length || !IsRegular(data[position + 2]))))
            position++;
        position = Math.Min(data.Length, position + 2);
        return new PdfDictionary(entries);
    }

    /// <summary>
    /// Whitespace and the PDF delimiters are not regular; every other byte is.
    /// </summary>
    private static bool IsRegular(byte b) => b is not (0 or 9 or 10 or 12 or 13 or 32 or (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
        or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%');

    /// <summary>A PDF transformation matrix [a b c d e f].</summary>
    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        internal static Matrix Identity { get; } = new(1, 0, 0, 1, 0, 0);

        /// <summary>This matrix applied first, then <paramref name="next"/>.</summary>
        internal Matrix Times(Matrix next) => new(
            A * next.A + B * next.C, A * next.B + B * next.D,
            C * next.A + D * next.C, C * next.B + D * next.D,
            E * next.A + F * next.C + next.E, E * next.B + F * next.D + next.F);
    }
}
