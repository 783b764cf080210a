using System.Globalization;
using System.Text;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using PdfSharp.Pdf.Advanced;
using PdfItem = PdfSharp.Pdf.PdfItem;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpObject = PdfSharp.Pdf.PdfObject;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>
/// Writes changed objects after the file's own bytes as an update section (objects, a
/// cross-reference table and a trailer whose /Prev names the section before). Everything else
/// stays byte for byte, so the XMP metadata, signatures and objects PDFsharp would rewrite on a
/// full save are kept.
/// </summary>
internal static class IncrementalUpdate
{
    private static readonly string[] SectionKeys = ["Prev", "Type", "W", "Index", "Filter", "DecodeParms", "Length", "XRefStm", "Size"];

    /// <summary>The file with the new versions of <paramref name="changed"/> (indirect objects of a
    /// parse of the same file) appended.</summary>
    /// <exception cref="NotSupportedException">The file is encrypted, or its last cross-reference section is unknown.</exception>
    internal static byte[] Append(PdfDocument document, IEnumerable<SharpObject> changed)
    {
        // The objects come decrypted from the parse; written back they would need encrypting again.
        if (document.IsEncrypted) throw new NotSupportedException("An encrypted document cannot be changed here.");
        long previous = document.CrossReferences.StartXref;
        if (previous < 0) throw new NotSupportedException("The file's cross-reference section cannot be found.");
        var objects = changed.DistinctBy(item => item.Reference?.ObjectNumber).ToList();
        if (objects.Count == 0) return [.. document.Source];

        var output = new MemoryStream();
        output.Write(document.Source);
        output.WriteByte((byte)'\n');
        var entries = new SortedDictionary<int, (long Offset, int Generation)>();
        foreach (var item in objects)
        {
            var reference = item.Reference ?? throw new NotSupportedException("Only an indirect object can be written on its own.");
            entries[reference.ObjectNumber] = (output.Position, reference.GenerationNumber);
            CosSyntax.Ascii(output, $"{reference.ObjectNumber} {reference.GenerationNumber} obj\n");
            CosSyntax.Write(output, SharpObjects.Convert(item));
            CosSyntax.Ascii(output, "\nendobj\n");
        }

        long xref = output.Position;
        var table = new StringBuilder("xref\n");
        var numbers = entries.Keys.ToList();
        for (int start = 0; start < numbers.Count;)
        {
            int end = start;
            while (end + 1 < numbers.Count && numbers[end + 1] == numbers[end] + 1) end++;
            table.Append(CultureInfo.InvariantCulture, $"{numbers[start]} {end - start + 1}\n");
            for (int i = start; i <= end; i++)
                table.Append(CultureInfo.InvariantCulture, $"{entries[numbers[i]].Offset:D10} {entries[numbers[i]].Generation:D5} n \n");
            start = end + 1;
        }
        CosSyntax.Ascii(output, table.Append("trailer\n").ToString());

        var trailer = document.CrossReferences.Trailer;
        long size = Math.Max(trailer.Get("Size") is PdfInteger given ? given.Value : 0, numbers[^1] + 1);
        CosSyntax.Write(output, new Objects.PdfDictionary(trailer.Where(entry => !SectionKeys.Contains(entry.Key.ValueAsLatin1()))
            .Append(new(new PdfName("Size"u8), new PdfInteger(size)))
            .Append(new(new PdfName("Prev"u8), new PdfInteger(previous)))));
        CosSyntax.Ascii(output, $"\nstartxref\n{xref.ToString(CultureInfo.InvariantCulture)}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>Each dictionary of a parse with the indirect object it is written in: itself when
    /// indirect, otherwise the object that holds it directly.</summary>
    internal static Dictionary<SharpDictionary, SharpObject> Owners(PdfSharp.Pdf.PdfDocument document)
    {
        var owners = new Dictionary<SharpDictionary, SharpObject>(ReferenceEqualityComparer.Instance);
        foreach (var item in document.Internals.GetAllObjects())
            if (item.Reference is not null) Visit(item, item, 0);
        return owners;

        void Visit(PdfItem value, SharpObject owner, int depth)
        {
            if (depth > 32) return;
            IEnumerable<PdfItem?> children = value switch
            {
                SharpDictionary dictionary when owners.TryAdd(dictionary, owner) => dictionary.Elements.Values,
                SharpArray array => array.Elements.Items,
                _ => [],
            };
            foreach (var child in children)
                if (child is not (null or PdfReference)) Visit(child, owner, depth + 1);
        }
    }
}
