using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// Rebuilds a damaged cross-reference table: every "n g obj" in the file is found by scanning, the
/// objects packed in object streams are listed from their headers, and a new cross-reference
/// stream with a trailer taken from the old ones is appended. The file's own bytes stay as they
/// were, so a reader that follows the last startxref sees the rebuilt index.
/// </summary>
internal static partial class CrossReferenceRepair
{
    [GeneratedRegex(@"(?<=^|[\r\n\s>])(\d{1,10})[ \t\r\n\f\0]+(\d{1,5})[ \t\r\n\f\0]+obj\b", RegexOptions.CultureInvariant)]
    private static partial Regex ObjectHeader();

    [GeneratedRegex(@"\btrailer\b", RegexOptions.CultureInvariant)]
    private static partial Regex TrailerKeyword();

    /// <summary>The repaired bytes, or null when the scan finds no objects or no catalog.</summary>
    internal static byte[]? Rebuild(byte[] source)
    {
        string text = Encoding.Latin1.GetString(source);
        // Later definitions win, as later incremental updates replace earlier objects.
        var direct = new SortedDictionary<int, (long Offset, int Generation)>();
        var dictionaries = new List<(int Number, PdfDictionary Dictionary)>();
        foreach (Match match in ObjectHeader().Matches(text))
        {
            if (!int.TryParse(match.Groups[1].ValueSpan, out int number) || number <= 0) continue;
            direct[number] = (match.Index, int.Parse(match.Groups[2].ValueSpan));
            int position = match.Index + match.Length;
            if (TryRead(source, ref position) is PdfDictionary dictionary)
                dictionaries.Add((number, dictionary));
        }
        if (direct.Count == 0) return null;

        PdfDictionary? trailer = null;
        foreach (Match match in TrailerKeyword().Matches(text))
        {
            int position = match.Index + match.Length;
            if (TryRead(source, ref position) is PdfDictionary found && found.ContainsKey(Root)) trailer = found;
        }
        trailer ??= dictionaries.LastOrDefault(item => IsType(item.Dictionary, "XRef") && item.Dictionary.ContainsKey(Root)).Dictionary;
        PdfObject? root = trailer?.Get("Root");
        if (root is null)
        {
            var catalog = dictionaries.LastOrDefault(item => IsType(item.Dictionary, "Catalog"));
            if (catalog.Dictionary is null) return null;
            root = new PdfIndirectReference(catalog.Number, direct[catalog.Number].Generation);
        }

        var packed = new SortedDictionary<int, (int Stream, int Index)>();
        foreach (var (number, dictionary) in dictionaries)
            if (IsType(dictionary, "ObjStm") && trailer?.Get("Encrypt") is null)
                ListPacked(source, direct[number].Offset, number, dictionary, direct, packed);

        int self = Math.Max(direct.Keys.Max(), packed.Keys.DefaultIfEmpty(0).Max()) + 1;
        var output = new MemoryStream();
        output.Write(source);
        CosSyntax.Ascii(output, "\n");
        long selfOffset = output.Position;
        var rows = new byte[(self + 1) * 7];
        for (int number = 0; number <= self; number++)
        {
            Span<byte> row = rows.AsSpan(number * 7, 7);
            if (number == self) Row(row, 1, selfOffset, 0);
            else if (direct.TryGetValue(number, out var entry)) Row(row, 1, entry.Offset, entry.Generation);
            else if (packed.TryGetValue(number, out var inStream)) Row(row, 2, inStream.Stream, inStream.Index);
            else Row(row, 0, 0, number == 0 ? 65535 : 0);
        }
        var entries = new List<KeyValuePair<PdfName, PdfObject>>
        {
            new(new PdfName("Type"u8), new PdfName("XRef"u8)),
            new(new PdfName("Size"u8), new PdfInteger(self + 1)),
            new(new PdfName("W"u8), new PdfArray([new PdfInteger(1), new PdfInteger(4), new PdfInteger(2)])),
            new(Root, root),
        };
        foreach (string key in (string[])["Info", "ID", "Encrypt"])
            if (trailer?.Get(key) is { } value)
                entries.Add(new(new PdfName(Encoding.ASCII.GetBytes(key)), value));
        CosSyntax.Ascii(output, $"{self} 0 obj\n");
        CosSyntax.Write(output, new PdfStream(new PdfDictionary(entries), rows));
        CosSyntax.Ascii(output, $"\nendobj\nstartxref\n{selfOffset}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>Every object the scan finds, by number (the last definition of each), read as a
    /// direct object without its stream data: what the file's own bytes say, whatever a parser
    /// made of them.</summary>
    internal static Dictionary<int, PdfObject> ScanObjects(byte[] source)
    {
        var objects = new Dictionary<int, PdfObject>();
        foreach (Match match in ObjectHeader().Matches(Encoding.Latin1.GetString(source)))
        {
            int position = match.Index + match.Length;
            if (int.TryParse(match.Groups[1].ValueSpan, out int number) && TryRead(source, ref position) is { } value)
                objects[number] = value;
        }
        return objects;
    }

    private static readonly PdfName Root = new("Root"u8);

    private static bool IsType(PdfDictionary dictionary, string type) => dictionary.Get("Type") is PdfName name && name.ValueAsLatin1() == type;

    /// <summary>One row of a cross-reference stream whose /W is [1 4 2].</summary>
    internal static void Row(Span<byte> row, byte type, long field2, int field3)
    {
        row[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(row[1..], checked((uint)field2));
        BinaryPrimitives.WriteUInt16BigEndian(row[5..], (ushort)field3);
    }

    /// <summary>Adds the objects an object stream's header lists; a stream that cannot be read is skipped.</summary>
    private static void ListPacked(byte[] source, long offset, int stream, PdfDictionary dictionary,
        SortedDictionary<int, (long, int)> direct, SortedDictionary<int, (int, int)> packed)
    {
        try
        {
            if (dictionary.Get("N") is not PdfInteger count || dictionary.Get("First") is not PdfInteger first) return;
            int start = source.AsSpan((int)offset).IndexOf("stream"u8);
            if (start < 0) return;
            start += (int)offset + "stream".Length;
            if (source[start] == '\r') start++;
            if (source[start] == '\n') start++;
            int end = source.AsSpan(start).IndexOf("endstream"u8);
            if (end < 0) return;
            byte[] data = source.AsSpan(start, end).ToArray();
            // The data runs to "endstream", so trailing line ends may follow the deflate stream.
            if (dictionary.Get("Filter") is PdfName { } filter && filter.ValueAsLatin1() == "FlateDecode")
                data = PdfObjectWriter.Inflate(data);
            else if (dictionary.ContainsKey(new PdfName("Filter"u8))) return;
            int position = 0;
            for (int index = 0; index < count.Value && position < first.Value; index++)
            {
                if (TryRead(data, ref position) is not PdfInteger number || TryRead(data, ref position) is not PdfInteger) return;
                if (number.Value > 0 && !direct.ContainsKey((int)number.Value)) packed[(int)number.Value] = (stream, index);
            }
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or IndexOutOfRangeException) { }
    }

    private static PdfObject? TryRead(ReadOnlySpan<byte> data, ref int position)
    {
        try { return CosSyntax.Read(data, ref position); }
        catch (FormatException) { return null; }
    }
}
