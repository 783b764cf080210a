using System.Globalization;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Writing;

/// <summary>
/// An incremental update: the changed and added objects, a new cross-reference section (a stream
/// when the file's newest one is a stream) and a trailer whose /Prev names the section before,
/// appended after the original bytes. The original bytes stay as they were, so the signatures
/// over them stay valid.
/// </summary>
public sealed class PdfIncrementalUpdateBuilder
{
    private readonly PdfDocument _document;
    private readonly Dictionary<int, PdfObject> _changed = [];

    /// <exception cref="NotSupportedException">The document is encrypted: objects appended to it
    /// would have to be encrypted with its key too.</exception>
    public PdfIncrementalUpdateBuilder(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.IsEncrypted) throw new NotSupportedException("An encrypted PDF is not updated in place.");
        _document = document;
        Writer = new PdfObjectWriter(document.NextObjectNumber());
    }

    /// <summary>Numbers and writes the objects the update adds; a content builder writes its
    /// fonts and images through it.</summary>
    internal PdfObjectWriter Writer { get; }

    /// <summary>Sets object <paramref name="objectNumber"/> to <paramref name="value"/> in the update.</summary>
    public PdfIncrementalUpdateBuilder ReplaceObject(int objectNumber, PdfObject value)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(objectNumber, 1);
        ArgumentNullException.ThrowIfNull(value);
        _changed[objectNumber] = value;
        return this;
    }

    /// <summary>Adds <paramref name="value"/> as a new object and returns its number.</summary>
    internal int Add(PdfObject value)
    {
        int number = Writer.Reserve();
        _changed[number] = value;
        return number;
    }

    /// <summary>Object <paramref name="objectNumber"/> as the update leaves it.</summary>
    internal PdfObject Current(int objectNumber) => _changed.TryGetValue(objectNumber, out var value) ? value : _document.Resolve(objectNumber);

    internal PdfObject Current(PdfObject? value) => PdfPageTree.Resolve(value, Current);

    /// <summary>The page tree as the update leaves it.</summary>
    internal (int Root, List<(int Page, int Parent)> Pages) PageTree() => PdfPageTree.Read(_document.CrossReferences.Trailer, Current);

    /// <summary>The original bytes with the update appended.</summary>
    public byte[] Build()
    {
        var replaced = new List<(int, int, PdfObject)>();
        foreach (var (number, value) in _changed)
        {
            if (number < Writer.FirstNumber) replaced.Add((number, _document.GenerationOf(number), value));
            else if (value is PdfStream stream) Writer.Set(number, Text(stream.Dictionary.With("Length", null)), stream.EncodedData.ToArray());
            else Writer.Set(number, Text(value));
        }
        return Append(_document.Source, _document.CrossReferences, replaced, Writer);
    }

    /// <summary>The file with the new versions of <paramref name="changed"/> (indirect objects of a
    /// PDFsharp parse of the same file) appended; the file as it is when nothing changed.</summary>
    /// <exception cref="NotSupportedException">The file is encrypted, or its last cross-reference section is unknown.</exception>
    internal static byte[] Append(PdfDocument document, IReadOnlyCollection<PdfSharp.Pdf.PdfObject> changed)
    {
        var update = new PdfIncrementalUpdateBuilder(document);
        // Without a /Prev the update would hide every object it does not list.
        if (document.CrossReferences.StartXref < 0) throw new NotSupportedException("The file's cross-reference section cannot be found.");
        if (changed.Count == 0) return [.. document.Source];
        foreach (var item in changed) update.ReplaceObject(item.Reference!.ObjectNumber, SharpObjects.Convert(item));
        return update.Build();
    }

    /// <summary>
    /// <paramref name="source"/> with an update section appended: the objects <paramref name="replaced"/>
    /// under their own numbers, those <paramref name="added"/> holds, and a cross-reference section
    /// of the same kind as the file's newest, whose trailer keeps /Root, /Info, /ID and /Encrypt.
    /// </summary>
    internal static byte[] Append(byte[] source, PdfCrossReferences crossReferences, IEnumerable<(int Number, int Generation, PdfObject Value)> replaced,
        PdfObjectWriter added)
    {
        using var output = new MemoryStream();
        output.Write(source);
        if (source.Length > 0 && source[^1] is not ((byte)'\n' or (byte)'\r')) output.WriteByte((byte)'\n');

        var entries = new SortedDictionary<int, (long Offset, int Generation)>();
        foreach (var (number, generation, value) in replaced)
        {
            entries[number] = (output.Position, generation);
            CosSyntax.Ascii(output, $"{number} {generation} obj\n");
            CosSyntax.Write(output, value);
            CosSyntax.Ascii(output, "\nendobj\n");
        }
        long[] offsets = added.WriteTo(output, output.Position);
        for (int i = 0; i < offsets.Length; i++) entries[added.FirstNumber + i] = (offsets[i], 0);

        var trailer = new List<KeyValuePair<PdfName, PdfObject>>();
        foreach (string key in (string[])["Root", "Info", "ID", "Encrypt"])
            if (crossReferences.Trailer.Get(key) is { } value) trailer.Add(new(Name(key), value));
        if (crossReferences.StartXref >= 0) trailer.Add(new(Name("Prev"), new PdfInteger(crossReferences.StartXref)));

        long start = output.Position;
        if (crossReferences.IsStream)
        {
            // The cross-reference stream lists itself too.
            int self = added.NextNumber;
            entries[self] = (start, 0);
            var rows = new byte[entries.Count * 7];
            int row = 0;
            foreach (var (_, (offset, generation)) in entries) CrossReferenceRepair.Row(rows.AsSpan(row++ * 7, 7), 1, offset, generation);
            trailer.InsertRange(0,
            [
                new(Name("Type"), Name("XRef")),
                new(Name("Size"), new PdfInteger(self + 1)),
                new(Name("W"), new PdfArray([new PdfInteger(1), new PdfInteger(4), new PdfInteger(2)])),
                new(Name("Index"), new PdfArray(Runs(entries.Keys).SelectMany(run => (PdfObject[])[new PdfInteger(run.First), new PdfInteger(run.Count)]))),
            ]);
            CosSyntax.Ascii(output, $"{self} 0 obj\n");
            CosSyntax.Write(output, new PdfStream(new PdfDictionary(trailer), rows));
            CosSyntax.Ascii(output, "\nendobj\n");
        }
        else
        {
            var table = new StringBuilder("xref\n");
            foreach (var (first, count) in Runs(entries.Keys))
            {
                table.Append(first).Append(' ').Append(count).Append('\n');
                for (int number = first; number < first + count; number++)
                    table.Append(entries[number].Offset.ToString("D10", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(entries[number].Generation.ToString("D5", CultureInfo.InvariantCulture)).Append(" n \n");
            }
            CosSyntax.Ascii(output, table.Append("trailer\n").ToString());
            trailer.Insert(0, new(Name("Size"), new PdfInteger(added.NextNumber)));
            CosSyntax.Write(output, new PdfDictionary(trailer));
            CosSyntax.Ascii(output, "\n");
        }
        CosSyntax.Ascii(output, $"startxref\n{start}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>Consecutive numbers grouped as (first, count), as a cross-reference section lists them.</summary>
    private static IEnumerable<(int First, int Count)> Runs(IEnumerable<int> numbers)
    {
        int first = -1, count = 0;
        foreach (int number in numbers)
        {
            if (number == first + count) count++;
            else
            {
                if (count > 0) yield return (first, count);
                (first, count) = (number, 1);
            }
        }
        if (count > 0) yield return (first, count);
    }

    internal static string Text(PdfObject value)
    {
        using var text = new MemoryStream();
        CosSyntax.Write(text, value);
        return Encoding.Latin1.GetString(text.ToArray());
    }

    internal static PdfName Name(string value) => new(Encoding.Latin1.GetBytes(value));
}
