using System.Globalization;
using System.Text;
using KillerPdf.Engine.Documents;
using PdfSharp.Pdf.IO;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpInteger = PdfSharp.Pdf.PdfInteger;
using SharpName = PdfSharp.Pdf.PdfName;
using SharpObject = PdfSharp.Pdf.PdfItem;
using SharpReference = PdfSharp.Pdf.Advanced.PdfReference;

namespace KillerPdf.Engine.Rendering;

/// <summary>
/// Rewritten copies of a document that PDFium renders in place of the original: one with installed
/// faces embedded for fonts the file only names (PDFium has no font-resolver hook), one with spot
/// colours repainted so a single ink plate can be told apart.
/// </summary>
internal static class RenderCopies
{
    /// <summary>What a spot colourant becomes in a plate copy.</summary>
    internal enum SpotPaint { Keep, White, Ink }

    private static readonly HashSet<string> StandardFonts = new(StringComparer.Ordinal)
    {
        "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic", "Helvetica", "Helvetica-Bold",
        "Helvetica-Oblique", "Helvetica-BoldOblique", "Courier", "Courier-Bold", "Courier-Oblique",
        "Courier-BoldOblique", "Symbol", "ZapfDingbats"
    };

    /// <summary>
    /// The document with the resolver's face embedded for each simple font that names a face
    /// without carrying it; null when there is none the resolver has, so the original is rendered.
    /// </summary>
    internal static byte[]? WithInstalledFonts(PdfDocument document, IPdfFontResolver fonts)
    {
        var faces = new Dictionary<(string, bool, bool), byte[]?>();
        byte[]? Face(SharpDictionary font) => NamedFace(font) is { } request
            ? faces.TryGetValue(request, out var known) ? known : faces[request] = fonts.Resolve(request.Family, request.Bold, request.Italic)
            : null;
        // The shared parse is looked at first, so a file whose fonts are all embedded costs no copy.
        if (!document.Sharp.Internals.GetAllObjects().Any(item => item is SharpDictionary font && Face(font) is not null)) return null;
        var copy = Editable(document);
        foreach (var item in copy.Internals.GetAllObjects())
        {
            if (item is not SharpDictionary font || Face(font) is not { } face) continue;
            var file = new SharpDictionary(copy);
            file.CreateStream(face);
            file.Elements["/Length1"] = new SharpInteger(face.Length);
            copy.Internals.AddObject(file);
            ((SharpDictionary)Value(font.Elements["/FontDescriptor"])!).Elements["/FontFile2"] = file.Reference;
            // A Type 1 name given a TrueType face is read as the TrueType font it now is.
            font.Elements["/Subtype"] = new SharpName("/TrueType");
        }
        return Save(copy);
    }

    /// <summary>
    /// The document with each Separation and DeviceN colour space whose colourants
    /// <paramref name="paint"/> changes drawn in grey instead: an Ink colourant's tint as black on
    /// its own, a space whose colourants are all White as no ink at all. Null when no colour
    /// space changes.
    /// </summary>
    internal static byte[]? WithSpotColors(PdfDocument document, Func<string, SpotPaint> paint)
    {
        var copy = Editable(document);
        bool changed = false;
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var item in copy.Internals.GetAllObjects()) Visit(item);
        return changed ? Save(copy) : null;

        void Visit(SharpObject? item)
        {
            if (item is null or SharpReference || !seen.Add(item)) return;
            if (item is SharpDictionary dictionary)
                foreach (var value in dictionary.Elements.Values) Visit(value);
            if (item is not SharpArray array) return;
            foreach (var value in array.Elements) Visit(value);
            if (array.Elements.Count < 4 || array.Elements[0] is not SharpName { Value: "/Separation" or "/DeviceN" } family) return;
            string[] colorants = family.Value == "/Separation"
                ? [ColorantName(array.Elements[1])]
                : [.. (Value(array.Elements[1]) as SharpArray)?.Elements.Select(ColorantName) ?? []];
            int ink = Array.FindIndex(colorants, name => paint(name) == SpotPaint.Ink);
            if (colorants.Length == 0 || (ink < 0 && !colorants.All(name => paint(name) == SpotPaint.White))) return;
            // PostScript calculator functions: the chosen tint t becomes grey 1 - t, or every
            // input becomes white; the inputs are popped so one output is left.
            int count = colorants.Length;
            var code = new StringBuilder("{ ");
            if (ink >= 0) code.Append(CultureInfo.InvariantCulture, $"{count - 1 - ink} index 1 exch sub {count + 1} 1 roll ");
            code.Append(string.Concat(Enumerable.Repeat("pop ", count)));
            if (ink < 0) code.Append("1 ");
            code.Append('}');
            var function = new SharpDictionary(copy);
            function.Elements["/FunctionType"] = new SharpInteger(4);
            function.Elements["/Domain"] = new SharpArray(copy, [.. Enumerable.Range(0, count * 2).Select(index => (SharpObject)new SharpInteger(index % 2))]);
            function.Elements["/Range"] = new SharpArray(copy, new SharpInteger(0), new SharpInteger(1));
            function.CreateStream(Encoding.ASCII.GetBytes(code.ToString()));
            copy.Internals.AddObject(function);
            array.Elements[2] = new SharpName("/DeviceGray");
            array.Elements[3] = function.Reference!;
            changed = true;
        }
    }

    /// <summary>A colourant's name as the separation preview lists it: the PDF name without its slash.</summary>
    internal static string ColorantName(SharpObject? item) => Value(item) is SharpName name ? name.Value[1..] : string.Empty;

    internal static SharpObject? Value(SharpObject? item) => item is SharpReference reference ? reference.Value : item;

    /// <summary>The face a simple font names without embedding it: family, bold, italic from its
    /// base font name (subset tag dropped) and its descriptor.</summary>
    private static (string Family, bool Bold, bool Italic)? NamedFace(SharpDictionary font)
    {
        if (font.Elements.GetName("/Type") != "/Font" || font.Elements.GetName("/Subtype") is not ("/TrueType" or "/Type1" or "/MMType1")) return null;
        if (Value(font.Elements["/FontDescriptor"]) is not SharpDictionary descriptor
            || descriptor.Elements.ContainsKey("/FontFile") || descriptor.Elements.ContainsKey("/FontFile2") || descriptor.Elements.ContainsKey("/FontFile3"))
            return null;
        string name = font.Elements.GetName("/BaseFont").TrimStart('/');
        if (name.Length == 0 || StandardFonts.Contains(name)) return null;
        if (name.Length > 7 && name[6] == '+') name = name[7..];
        int split = name.IndexOfAny([',', '-']);
        string family = split > 0 ? name[..split] : name, style = split > 0 ? name[(split + 1)..] : string.Empty;
        int flags = descriptor.Elements.GetInteger("/Flags");
        bool bold = style.Contains("Bold", StringComparison.OrdinalIgnoreCase) || descriptor.Elements.GetInteger("/FontWeight") >= 600 || (flags & 0x40000) != 0;
        bool italic = style.Contains("Italic", StringComparison.OrdinalIgnoreCase) || style.Contains("Oblique", StringComparison.OrdinalIgnoreCase)
            || (flags & 0x40) != 0 || descriptor.Elements.GetReal("/ItalicAngle") != 0;
        return (family, bold, italic);
    }

    private static SharpDocument Editable(PdfDocument document)
        => PdfReader.Open(new MemoryStream(Pdfium.Unlocked(document), false), PdfDocumentOpenMode.Modify);

    private static byte[] Save(SharpDocument copy)
    {
        using var output = new MemoryStream();
        copy.Save(output, false);
        return output.ToArray();
    }
}
