using System.Text;

namespace KillerPdf.Engine.Objects;

/// <summary>
/// One value of a PDF file's object syntax. Values held inside arrays and dictionaries keep their
/// indirect references, so a walk over the model sees the file's own object graph.
/// </summary>
public abstract class PdfObject
{
}

/// <summary>The null object; also what a reference to a missing object resolves to.</summary>
public sealed class PdfNull : PdfObject
{
    private PdfNull() { }

    public static PdfNull Instance { get; } = new();
}

public sealed class PdfBoolean(bool value) : PdfObject
{
    public bool Value { get; } = value;
}

public sealed class PdfInteger(long value) : PdfObject
{
    public long Value { get; } = value;
}

public sealed class PdfReal(double value) : PdfObject
{
    public double Value { get; } = value;
}

/// <summary>A name, held as its bytes without the leading slash and with #xx escapes decoded.</summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    private readonly byte[] _bytes;

    public PdfName(ReadOnlySpan<byte> bytes) => _bytes = bytes.ToArray();

    internal ReadOnlySpan<byte> Bytes => _bytes;

    public string ValueAsLatin1() => Encoding.Latin1.GetString(_bytes);

    public bool Equals(PdfName? other) => other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);

    public override bool Equals(object? obj) => Equals(obj as PdfName);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(_bytes);
        return hash.ToHashCode();
    }

    public override string ToString() => "/" + ValueAsLatin1();
}

/// <summary>A string object, held as its raw (decrypted) bytes.</summary>
public sealed class PdfString(ReadOnlyMemory<byte> bytes) : PdfObject
{
    public ReadOnlyMemory<byte> Bytes { get; } = bytes;

    /// <summary>
    /// The bytes read as a PDF text string: UTF-16BE or UTF-8 after their byte order marks,
    /// PDFDocEncoding otherwise.
    /// </summary>
    internal string Text
    {
        get
        {
            ReadOnlySpan<byte> bytes = Bytes.Span;
            if (bytes is [0xFE, 0xFF, ..])
                return Encoding.BigEndianUnicode.GetString(bytes[2..]);
            if (bytes is [0xEF, 0xBB, 0xBF, ..])
                return Encoding.UTF8.GetString(bytes[3..]);
            var text = new StringBuilder(bytes.Length);
            foreach (byte b in bytes)
                text.Append(b switch
                {
                    >= 0x18 and <= 0x1F => DocEncodingLow[b - 0x18],
                    >= 0x80 and <= 0x9E => DocEncodingHigh[b - 0x80],
                    0xA0 => '\u20AC',
                    _ => (char)b,
                });
            return text.ToString();
        }
    }

    // PDFDocEncoding differs from Latin-1 only in these two runs (and 0xA0, the euro sign).
    private const string DocEncodingLow = "\u02D8\u02C7\u02C6\u02D9\u02DD\u02DB\u02DA\u02DC";
    private const string DocEncodingHigh =
        "\u2022\u2020\u2021\u2026\u2014\u2013\u0192\u2044\u2039\u203A\u2212\u2030\u201E\u201C\u201D\u2018"
        + "\u2019\u201A\u2122\uFB01\uFB02\u0141\u0152\u0160\u0178\u017D\u0131\u0142\u0153\u0161\u017E";
}

/// <summary>A reference <c>n g R</c> to an indirect object.</summary>
public sealed class PdfIndirectReference(int objectNumber, int generation) : PdfObject
{
    public int ObjectNumber { get; } = objectNumber;

    public int Generation { get; } = generation;

    public override string ToString() => $"{ObjectNumber} {Generation} R";
}
