using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Writing;

/// <summary>
/// Whole-file copies of an open document, decrypted: only the objects reachable from the trailer
/// are written, renumbered, and a reference to an object the file lacks becomes null and is
/// reported as a <see cref="PdfReferenceRepair"/>.
/// </summary>
public static class PdfRewriter
{
    /// <summary>A plain copy: no encryption, streams as they are stored.</summary>
    public static byte[] WritePlain(PdfDocument document) => Rewrite(document, null, null, null).Bytes;

    /// <summary>A plain copy without the pages <paramref name="pageIndexes"/> (0-based).</summary>
    public static byte[] RemovePages(PdfDocument document, IReadOnlyList<int> pageIndexes)
    {
        ArgumentNullException.ThrowIfNull(pageIndexes);
        int count = PageCount(document);
        if (pageIndexes.Any(index => (uint)index >= count)) throw new ArgumentOutOfRangeException(nameof(pageIndexes));
        var removed = pageIndexes.ToHashSet();
        return Rewrite(document, [.. Enumerable.Range(0, count).Where(index => !removed.Contains(index))], null, null).Bytes;
    }

    /// <summary>A plain copy whose page i is page <c>order[i]</c> of the document.</summary>
    /// <exception cref="ArgumentException"><paramref name="order"/> is not an order of all the pages.</exception>
    public static byte[] ReorderPages(PdfDocument document, IReadOnlyList<int> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        int count = PageCount(document);
        if (order.Count != count || order.Any(index => (uint)index >= count) || order.Distinct().Count() != count)
            throw new ArgumentException("The order must name every page once.", nameof(order));
        return Rewrite(document, order, null, null).Bytes;
    }

    /// <summary>
    /// A plain copy made small: streams stored uncompressed or loosely compressed are deflated at
    /// the strongest level (kept only where smaller), unreachable objects are dropped, and images
    /// are downsampled as <paramref name="images"/> asks.
    /// </summary>
    public static (byte[] Bytes, IReadOnlyList<PdfReferenceRepair> References) ReduceSize(PdfDocument document,
        PdfImageDownsampleOptions images, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(images);
        var scales = images.Downsample ? PdfImageDownsampler.Scales(document, images.Dpi) : [];
        return Rewrite(document, null, (number, value) =>
        {
            cancellation.ThrowIfCancellationRequested();
            if (value is not PdfStream stream) return value;
            if (scales.TryGetValue(number, out double scale) && PdfImageDownsampler.Downsample(document, stream, scale, images.Quality) is { } smaller)
                stream = smaller;
            return Compress(stream);
        }, null);
    }

    /// <summary>
    /// The copy itself. <paramref name="pageOrder"/>, when given, makes a new flat page tree of
    /// those pages; <paramref name="transform"/> changes objects on the way; <paramref name="encryption"/>
    /// adds an /Encrypt dictionary and encrypts every string and stream with the function given
    /// (which takes the object's number); <paramref name="identifier"/> replaces the file's /ID.
    /// </summary>
    internal static (byte[] Bytes, IReadOnlyList<PdfReferenceRepair> References) Rewrite(PdfDocument document, IReadOnlyList<int>? pageOrder,
        Func<int, PdfObject, PdfObject>? transform, (PdfDictionary Dictionary, Func<int, ReadOnlyMemory<byte>, byte[]> Encrypt)? encryption,
        PdfArray? identifier = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var trailer = document.CrossReferences.Trailer;
        var objects = new List<PdfObject?>();
        int Allocate()
        {
            objects.Add(null);
            return objects.Count;
        }
        var pages = pageOrder is null ? null : new Dictionary<int, int>();
        var copier = new PdfObjectCopier(document.Resolve, Allocate, (number, value) => objects[number - 1] = value) { Pages = pages, Transform = transform };
        PdfObject root;
        if (pages is null) root = copier.Copy(trailer.Get("Root") ?? throw new InvalidDataException("The PDF has no catalog."));
        else
        {
            var tree = PdfPageTree.Read(trailer, document.Resolve);
            int catalog = Allocate(), node = Allocate();
            var kids = new List<PdfObject>();
            foreach (int index in pageOrder!)
            {
                pages[tree.Pages[index].Page] = Allocate();
                kids.Add(new PdfIndirectReference(objects.Count, 0));
            }
            foreach (var (page, number) in pages)
                objects[number - 1] = ((PdfDictionary)copier.Copy(PdfPageTree.Detached(page, document.Resolve))).With("Parent", new PdfIndirectReference(node, 0));
            objects[node - 1] = new PdfDictionary([new(Name("Type"), Name("Pages")), new(Name("Kids"), new PdfArray(kids)), new(Name("Count"), new PdfInteger(kids.Count))]);
            var source = (PdfDictionary)PdfPageTree.Resolve(trailer.Get("Root"), document.Resolve);
            objects[catalog - 1] = ((PdfDictionary)copier.Copy(source.With("Pages", null))).With("Pages", new PdfIndirectReference(node, 0));
            root = new PdfIndirectReference(catalog, 0);
        }
        var info = trailer.Get("Info") is { } given ? copier.Copy(given) : null;
        copier.Finish();

        // PDFsharp reads a reference to a missing object as null; the file's own bytes show which ones those were.
        var copied = copier.Sources.ToHashSet();
        if (pages is not null && trailer.Get("Root") is PdfIndirectReference catalogReference) copied.Add(catalogReference.ObjectNumber);
        var repairs = new List<PdfReferenceRepair>();
        foreach (var (number, value) in CrossReferenceRepair.ScanObjects(document.Source))
            if (copied.Contains(number))
                foreach (int missing in References(value).Distinct())
                    if (document.Resolve(missing) is PdfNull) repairs.Add(new PdfReferenceRepair(number, missing));
        return (Write(objects, root, info, identifier ?? trailer.Get("ID"), encryption), repairs);
    }

    /// <summary>Writes objects numbered from 1 as a complete file with a cross-reference table.</summary>
    internal static byte[] Write(IReadOnlyList<PdfObject?> objects, PdfObject root, PdfObject? info, PdfObject? identifier,
        (PdfDictionary Dictionary, Func<int, ReadOnlyMemory<byte>, byte[]> Encrypt)? encryption)
    {
        using var output = new MemoryStream();
        output.Write("%PDF-1.7\n"u8);
        output.Write([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
        var offsets = new List<long>();
        void Put(PdfObject value)
        {
            offsets.Add(output.Position);
            CosSyntax.Ascii(output, $"{offsets.Count} 0 obj\n");
            CosSyntax.Write(output, value);
            CosSyntax.Ascii(output, "\nendobj\n");
        }
        foreach (var value in objects)
            Put(encryption is { } encrypting ? Encrypt(value ?? PdfNull.Instance, data => encrypting.Encrypt(offsets.Count + 1, data)) : value ?? PdfNull.Instance);
        // The encryption dictionary itself is never encrypted.
        if (encryption is { } used) Put(used.Dictionary);
        long start = output.Position;
        var table = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long offset in offsets) table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        CosSyntax.Ascii(output, table.Append("trailer\n").ToString());
        var entries = new List<KeyValuePair<PdfName, PdfObject>> { new(Name("Size"), new PdfInteger(offsets.Count + 1)), new(Name("Root"), root) };
        if (info is not null and not PdfNull) entries.Add(new(Name("Info"), info));
        if (identifier is not PdfArray { Count: 2 })
        {
            var made = new PdfString(RandomNumberGenerator.GetBytes(16));
            identifier = new PdfArray([made, made]);
        }
        entries.Add(new(Name("ID"), identifier));
        if (encryption is not null) entries.Add(new(Name("Encrypt"), new PdfIndirectReference(offsets.Count, 0)));
        CosSyntax.Write(output, new PdfDictionary(entries));
        CosSyntax.Ascii(output, $"\nstartxref\n{start}\n%%EOF\n");
        return output.ToArray();
    }

    private static PdfObject Encrypt(PdfObject value, Func<ReadOnlyMemory<byte>, byte[]> encrypt) => value switch
    {
        PdfString text => new PdfString(encrypt(text.Bytes)),
        PdfStream stream => new PdfStream((PdfDictionary)Encrypt(stream.Dictionary, encrypt), encrypt(stream.EncodedData)),
        PdfDictionary dictionary => new PdfDictionary(dictionary.Select(entry => KeyValuePair.Create(entry.Key, Encrypt(entry.Value, encrypt)))),
        PdfArray array => new PdfArray(array.Select(item => Encrypt(item, encrypt))),
        _ => value,
    };

    /// <summary>
    /// Deflates a stream stored without a filter, or re-deflates one stored with FlateDecode alone,
    /// at the strongest level; kept only where it comes out smaller. Metadata stays as it is, as
    /// PDF/A wants it readable.
    /// </summary>
    private static PdfStream Compress(PdfStream stream)
    {
        var dictionary = stream.Dictionary;
        var filter = dictionary.Get("Filter") is PdfArray { Count: 1 } single ? single[0] : dictionary.Get("Filter");
        if (dictionary.Get("DecodeParms") is not null || dictionary.Get("Type") is PdfName { } type && type.ValueAsLatin1() == "Metadata"
            || filter is not (null or PdfName))
            return stream;
        byte[] data;
        if (filter is PdfName name)
        {
            if (name.ValueAsLatin1() != "FlateDecode") return stream;
            try
            {
                using var inflater = new ZLibStream(new MemoryStream(stream.EncodedData.ToArray()), CompressionMode.Decompress);
                using var inflated = new MemoryStream();
                inflater.CopyTo(inflated);
                data = inflated.ToArray();
            }
            catch (InvalidDataException)
            {
                return stream;
            }
        }
        else data = stream.EncodedData.ToArray();
        byte[] packed = PdfObjectWriter.Deflate(data, CompressionLevel.SmallestSize);
        return packed.Length < stream.EncodedData.Length ? new PdfStream(dictionary.With("Filter", Name("FlateDecode")), packed) : stream;
    }

    private static IEnumerable<int> References(PdfObject value) => value switch
    {
        PdfIndirectReference reference => [reference.ObjectNumber],
        PdfDictionary dictionary => dictionary.Values.SelectMany(References),
        PdfArray array => array.SelectMany(References),
        _ => [],
    };

    private static int PageCount(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return PdfPageTree.Read(document.CrossReferences.Trailer, document.Resolve).Pages.Count;
    }

    private static PdfName Name(string value) => PdfIncrementalUpdateBuilder.Name(value);
}
