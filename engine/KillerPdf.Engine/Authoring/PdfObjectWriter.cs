using System.IO.Compression;
using System.Text;

namespace KillerPdf.Engine.Authoring;

/// <summary>
/// Numbered indirect objects written as PDF text, for a new file (<see cref="PdfDocumentBuilder"/>)
/// or for objects appended after an existing file's last number in an incremental update: start
/// the numbering there, let <see cref="PdfContentStreamBuilder.WriteResources"/> add a drawing's
/// fonts and images, then <see cref="WriteTo"/> and list the returned offsets in the new xref
/// section. Dictionaries are passed as PDF source text.
/// </summary>
public sealed class PdfObjectWriter
{
    private readonly List<byte[]?> _bodies = [];
    private readonly Dictionary<object, int> _shared = new(ReferenceEqualityComparer.Instance);

    /// <param name="firstNumber">The object number of the first object added.</param>
    internal PdfObjectWriter(int firstNumber = 1) => FirstNumber = firstNumber;

    internal int FirstNumber { get; }

    /// <summary>One past the last number handed out: the trailer's /Size for a new file.</summary>
    internal int NextNumber => FirstNumber + _bodies.Count;

    /// <summary>Takes a number for an object written later with <see cref="Set"/>, so objects can
    /// refer to each other either way round.</summary>
    internal int Reserve()
    {
        _bodies.Add(null);
        return NextNumber - 1;
    }

    internal int Add(string dictionary, byte[]? stream = null)
    {
        int number = Reserve();
        Set(number, dictionary, stream);
        return number;
    }

    /// <summary>Writes object <paramref name="number"/>; with a stream, /Length is added to the
    /// dictionary (which must end in <c>&gt;&gt;</c>).</summary>
    internal void Set(int number, string dictionary, byte[]? stream = null)
    {
        using var body = new MemoryStream();
        if (stream is not null) dictionary = dictionary[..^2] + "/Length " + stream.Length + " >>";
        body.Write(Encoding.Latin1.GetBytes(number + " 0 obj\n" + dictionary + "\n"));
        if (stream is not null)
        {
            body.Write("stream\n"u8);
            body.Write(stream);
            body.Write("\nendstream\n"u8);
        }
        body.Write("endobj\n"u8);
        _bodies[number - FirstNumber] = body.ToArray();
    }

    /// <summary>The object written once for <paramref name="key"/> (a font file, an image),
    /// however many pages or drawings use it.</summary>
    internal int Shared(object key, Func<int> write)
    {
        if (!_shared.TryGetValue(key, out int number)) _shared[key] = number = write();
        return number;
    }

    /// <summary>Writes every object in number order and returns each one's byte offset, counted
    /// from <paramref name="baseOffset"/> (the length of what precedes <paramref name="output"/>'s
    /// current position in the file).</summary>
    internal long[] WriteTo(Stream output, long baseOffset)
    {
        var offsets = new long[_bodies.Count];
        long start = output.Position;
        for (int i = 0; i < _bodies.Count; i++)
        {
            offsets[i] = baseOffset + output.Position - start;
            output.Write(_bodies[i] ?? throw new InvalidOperationException("Object " + (FirstNumber + i) + " was reserved but never written."));
        }
        return offsets;
    }

    /// <summary>Zlib data, as the FlateDecode filter reads it.</summary>
    internal static byte[] Deflate(ReadOnlySpan<byte> data, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var buffer = new MemoryStream();
        using (var zlib = new ZLibStream(buffer, level)) zlib.Write(data);
        return buffer.ToArray();
    }

    /// <summary>The data of a FlateDecode stream; data that ends early gives what it held.</summary>
    internal static byte[] Inflate(ReadOnlySpan<byte> data)
    {
        using var zlib = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
        var inflated = new MemoryStream();
        try { zlib.CopyTo(inflated); }
        catch (InvalidDataException) when (inflated.Length > 0) { }
        return inflated.ToArray();
    }
}
