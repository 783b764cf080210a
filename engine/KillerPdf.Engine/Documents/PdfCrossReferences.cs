using System.Diagnostics.CodeAnalysis;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// The newest cross-reference section of a file and its trailer, read straight from the bytes the
/// document was parsed from.
/// </summary>
public sealed class PdfCrossReferences
{
    internal PdfCrossReferences(byte[] source)
    {
        ReadOnlySpan<byte> data = source;
        int mark = data.LastIndexOf("startxref"u8);
        if (mark >= 0)
        {
            int position = mark + "startxref".Length;
            if (TryRead(data, ref position) is PdfInteger { Value: >= 0 } offset && offset.Value < data.Length)
            {
                position = (int)offset.Value;
                CosSyntax.SkipSpace(data, ref position);
                if (data[position..].StartsWith("xref"u8))
                {
                    int trailer = data[position..].IndexOf("trailer"u8);
                    int start = position + trailer + "trailer".Length;
                    if (trailer >= 0 && TryRead(data, ref start) is PdfDictionary table)
                        (StartXref, Trailer) = (offset.Value, table);
                }
                // Otherwise the offset names a cross-reference stream: "n g obj" and its dictionary.
                else if (TryRead(data, ref position) is PdfInteger && TryRead(data, ref position) is PdfInteger
                    && SkipKeyword(data, ref position, "obj"u8) && TryRead(data, ref position) is PdfDictionary stream)
                    (StartXref, Trailer, IsStream) = (offset.Value, stream, true);
            }
        }
        if (Trailer is null)
        {
            // No usable startxref: the last trailer keyword in the file is the best guess.
            int trailer = data.LastIndexOf("trailer"u8);
            int start = trailer + "trailer".Length;
            Trailer = trailer >= 0 && TryRead(data, ref start) is PdfDictionary found ? found : new PdfDictionary([]);
            StartXref = -1;
        }
    }

    /// <summary>The trailer dictionary (for a cross-reference stream, the stream's dictionary).</summary>
    internal PdfDictionary Trailer { get; }

    /// <summary>The offset of the newest cross-reference section (the file's last startxref), -1 when unknown;
    /// an incremental update names it as /Prev.</summary>
    internal long StartXref { get; }

    /// <summary>Whether the newest section is a cross-reference stream rather than a table.</summary>
    internal bool IsStream { get; }

    public bool TryGetTrailerValue(PdfName key, [MaybeNullWhen(false)] out PdfObject value) => Trailer.TryGetValue(key, out value);

    private static PdfObject? TryRead(ReadOnlySpan<byte> data, ref int position)
    {
        try { return CosSyntax.Read(data, ref position); }
        catch (FormatException) { return null; }
    }

    private static bool SkipKeyword(ReadOnlySpan<byte> data, ref int position, ReadOnlySpan<byte> keyword)
    {
        CosSyntax.SkipSpace(data, ref position);
        if (!data[position..].StartsWith(keyword)) return false;
        position += keyword.Length;
        return true;
    }
}
