using System.Globalization;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace KillerPdf.Engine.Writing;

/// <summary>
/// Finds how finely each image is drawn and resamples those drawn finer than asked. PDFium decodes
/// and resamples (whatever the image's filter and colour space), drawing it alone on a page the
/// size of the new image; the pixels are stored as baseline JPEG.
/// </summary>
internal static class PdfImageDownsampler
{
    /// <summary>
    /// For each image (by object number) drawn on the pages at more than <paramref name="dpi"/>
    /// pixels per inch, the factor that brings its largest use down to <paramref name="dpi"/>.
    /// Images only annotations or patterns draw are left out.
    /// </summary>
    internal static Dictionary<int, double> Scales(PdfDocument document, double dpi)
    {
        var lowest = new Dictionary<int, double>();
        foreach (var (page, _) in PdfPageTree.Read(document.CrossReferences.Trailer, document.Resolve).Pages)
        {
            var dictionary = PdfPageTree.Detached(page, document.Resolve);
            var content = new MemoryStream();
            var contents = PdfPageTree.Resolve(dictionary.Get("Contents"), document.Resolve);
            foreach (var part in contents as PdfArray ?? new PdfArray([contents]))
                if (Decoded(PdfPageTree.Resolve(part, document.Resolve) as PdfStream) is { } data)
                {
                    content.Write(data);
                    content.WriteByte((byte)'\n');
                }
            Walk(document, content.ToArray(), dictionary.Get("Resources"), [1, 0, 0, 1, 0, 0], 0, lowest);
        }
        var scales = new Dictionary<int, double>();
        foreach (var (image, ppi) in lowest)
            if (dpi / ppi < 0.95) scales[image] = dpi / ppi;
        return scales;
    }

    /// <summary>Follows q, Q, cm and Do through a content stream and the forms it draws.</summary>
    private static void Walk(PdfDocument document, byte[] content, PdfObject? resources, double[] matrix, int depth, Dictionary<int, double> lowest)
    {
        CSequence operations;
        try { operations = ContentReader.ReadContent(content); }
        catch (Exception error) when (error is ContentReaderException or InvalidOperationException or FormatException) { return; }
        var xObjects = PdfPageTree.Resolve((PdfPageTree.Resolve(resources, document.Resolve) as PdfDictionary)?.Get("XObject"), document.Resolve) as PdfDictionary;
        var saved = new Stack<double[]>();
        foreach (var operation in operations.OfType<COperator>())
        {
            var operands = operation.Operands;
            switch (operation.Name)
            {
                case "q": saved.Push(matrix); break;
                case "Q" when saved.Count > 0: matrix = saved.Pop(); break;
                case "cm" when operands.Count == 6:
                    matrix = Multiply([.. Enumerable.Range(0, 6).Select(i => operands[i] switch { CInteger n => n.Value, CReal r => r.Value, _ => 0 })], matrix);
                    break;
                case "Do" when operands.Count == 1 && operands[0] is CName { } name
                    && xObjects?.Get(name.Name.TrimStart('/')) is PdfIndirectReference reference
                    && document.Resolve(reference.ObjectNumber) is PdfStream drawn:
                    string? subtype = (drawn.Dictionary.Get("Subtype") as PdfName)?.ValueAsLatin1();
                    if (subtype == "Image" && drawn.Dictionary.Get("Width") is PdfInteger width && drawn.Dictionary.Get("Height") is PdfInteger height)
                    {
                        // The image fills the unit square, so the matrix's two columns are its drawn sides.
                        double across = Math.Sqrt(matrix[0] * matrix[0] + matrix[1] * matrix[1]), up = Math.Sqrt(matrix[2] * matrix[2] + matrix[3] * matrix[3]);
                        if (across <= 0 || up <= 0) break;
                        double ppi = Math.Min(width.Value * 72 / across, height.Value * 72 / up);
                        lowest[reference.ObjectNumber] = Math.Min(ppi, lowest.GetValueOrDefault(reference.ObjectNumber, double.MaxValue));
                    }
                    else if (subtype == "Form" && depth < 8 && Decoded(drawn) is { } form)
                    {
                        double[] own = drawn.Dictionary.Get("Matrix") is PdfArray { Count: 6 } given
                            ? [.. given.Select(item => item switch { PdfInteger n => n.Value, PdfReal r => r.Value, _ => 0d })]
                            : [1, 0, 0, 1, 0, 0];
                        Walk(document, form, drawn.Dictionary.Get("Resources") ?? resources, Multiply(own, matrix), depth + 1, lowest);
                    }
                    break;
            }
        }
    }

    /// <summary><paramref name="first"/> applied before <paramref name="then"/>, as cm concatenates.</summary>
    private static double[] Multiply(double[] first, double[] then) =>
    [
        first[0] * then[0] + first[1] * then[2], first[0] * then[1] + first[1] * then[3],
        first[2] * then[0] + first[3] * then[2], first[2] * then[1] + first[3] * then[3],
        first[4] * then[0] + first[5] * then[2] + then[4], first[4] * then[1] + first[5] * then[3] + then[5],
    ];

    /// <summary>A stream's data when it is stored plain or with FlateDecode alone; null otherwise.</summary>
    private static byte[]? Decoded(PdfStream? stream) => stream?.Dictionary.Get("Filter") switch
    {
        _ when stream is null => null,
        null => stream.EncodedData.ToArray(),
        PdfName name when name.ValueAsLatin1() == "FlateDecode" && stream.Dictionary.Get("DecodeParms") is null => PdfObjectWriter.Inflate(stream.EncodedData.Span),
        _ => null,
    };

    /// <summary>
    /// The image resampled by <paramref name="scale"/> and stored as JPEG at <paramref name="quality"/>;
    /// null when it is a mask, has a colour-key mask, fewer than 8 bits a component, or does not come
    /// out smaller. A soft mask stays as it is: it may have a size of its own.
    /// </summary>
    internal static PdfStream? Downsample(PdfDocument document, PdfStream image, double scale, int quality)
    {
        var dictionary = image.Dictionary;
        if (dictionary.Get("ImageMask") is PdfBoolean { Value: true } || dictionary.Get("Mask") is PdfArray
            || dictionary.Get("BitsPerComponent") is PdfInteger { Value: < 8 }
            || dictionary.Get("Width") is not PdfInteger { Value: > 0 } width || dictionary.Get("Height") is not PdfInteger { Value: > 0 } height)
            return null;
        int columns = Math.Max(1, (int)Math.Round(width.Value * scale)), rows = Math.Max(1, (int)Math.Round(height.Value * scale));

        // A one-page file that draws the image alone, one point to a pixel.
        var objects = new List<PdfObject?> { null, null, null, null };
        var copier = new PdfObjectCopier(document.Resolve, () => { objects.Add(null); return objects.Count; }, (number, value) => objects[number - 1] = value);
        objects[3] = copier.Copy(new PdfStream(dictionary.With("SMask", null).With("Mask", null), image.EncodedData));
        copier.Finish();
        string size = columns.ToString(CultureInfo.InvariantCulture) + " " + rows.ToString(CultureInfo.InvariantCulture);
        objects[0] = Parse("<< /Type /Catalog /Pages 2 0 R >>");
        objects[1] = Parse("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        objects[2] = Parse("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + size + "] /Resources << /XObject << /Im 4 0 R >> >> /Contents " +
            (objects.Count + 1) + " 0 R >>");
        objects.Add(new PdfStream(new PdfDictionary([]), Encoding.ASCII.GetBytes("q " + columns + " 0 0 " + rows + " 0 0 cm /Im Do Q")));
        byte[] file = PdfRewriter.Write(objects, new PdfIndirectReference(1, 0), null, null, null);

        byte[]? pixels = Rendering.Pdfium.Render(file, null, 0, columns, rows, 0, out _);
        if (pixels is null) return null;
        bool gray = true;
        for (int i = 0; i < pixels.Length && gray; i += 4) gray = pixels[i] == pixels[i + 1] && pixels[i + 1] == pixels[i + 2];
        byte[] jpeg = JpegEncoder.Encode(pixels, columns, rows, gray, quality);
        if (jpeg.Length >= image.EncodedData.Length) return null;
        var resampled = dictionary;
        foreach (string key in (string[])["Filter", "DecodeParms", "Decode", "Length", "SMaskInData"]) resampled = resampled.With(key, null);
        return new PdfStream(resampled
            .With("Width", new PdfInteger(columns)).With("Height", new PdfInteger(rows))
            .With("ColorSpace", PdfIncrementalUpdateBuilder.Name(gray ? "DeviceGray" : "DeviceRGB"))
            .With("BitsPerComponent", new PdfInteger(8)).With("Filter", PdfIncrementalUpdateBuilder.Name("DCTDecode")), jpeg);
    }

    private static PdfObject Parse(string text)
    {
        int position = 0;
        return CosSyntax.Read(Encoding.ASCII.GetBytes(text), ref position);
    }
}
