using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

/// <summary>One operator of a content stream with its operands, and the bytes it spans
/// (operands included), so an editor can replace it and copy the rest as it was.</summary>
internal sealed record ContentOperation(string Operator, IReadOnlyList<object?> Operands, int Start, int End);

/// <summary>A name operand, without its slash.</summary>
internal sealed record ContentName(string Value);

/// <summary>
/// Reads page content streams: decodes them (noting a stream that could not be decoded, or only in
/// part) and splits them into operations. Operand values are double, bool, null, byte[] (strings),
/// <see cref="ContentName"/>, List&lt;object?&gt; (arrays) and Dictionary&lt;string, object?&gt;.
/// </summary>
internal static class ContentStream
{
    internal const string MissingNote = "Page content is missing because a stream could not be decoded.";
    internal const string TruncatedNote = "Page content was truncated because a stream could not be decoded.";

    /// <summary>The page's content streams decoded and joined; <c>Lost</c> is one of the notes
    /// above when a stream gave nothing or stopped early, the worse of them when several did.</summary>
    internal static (byte[] Data, string? Lost) Decode(PdfPage page)
    {
        var streams = new List<SharpDictionary>();
        // /Contents may be one stream or an array of them. A missing or other value gives no
        // streams, so the page decodes to no bytes and no note.
        switch (Deref(page.Elements["/Contents"]))
        {
            case SharpDictionary single:
                streams.Add(single);
                break;
            case SharpArray array:
                streams.AddRange(array.Elements.Select(Deref).OfType<SharpDictionary>());
                break;
        }
        var data = new MemoryStream();
        string? lost = null;
        foreach (var stream in streams)
        {
            var (decoded, complete) = Decode(stream);
            // MissingNote overrides TruncatedNote whichever stream came first, and TruncatedNote
            // never replaces a note already set. For example, a truncated stream followed by a
            // missing one gives MissingNote.
            if (decoded.Length == 0 && !complete) lost = MissingNote;
            else if (!complete) lost ??= TruncatedNote;
            data.Write(decoded);
            // The line feed between streams keeps the last token of one stream from joining the
            // first token of the next.
            data.WriteByte((byte)'\n');
        }
        return (data.ToArray(), lost);
    }

    /// <summary>A stream's data through its filters. Flate is inflated here, so a damaged stream
    /// keeps what came out before the damage; the other filters go through PDFsharp.</summary>
    internal static (byte[] Data, bool Complete) Decode(SharpDictionary stream)
    {
        byte[] data = stream.Stream?.Value ?? [];
        // /Filter may be one name or an array applied in order. Array entries that are not names
        // are dropped.
        var filters = Deref(stream.Elements["/Filter"]) switch
        {
            PdfName name => [name.Value],
            SharpArray array => array.Elements.Select(Deref).OfType<PdfName>().Select(name => name.Value).ToList(),
            _ => new List<string>(),
        };
        foreach (string filter in filters)
        {
            if (filter is "/FlateDecode" or "/Fl")
            {
                var output = new MemoryStream();
                try
                {
                    using var inflater = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
                    inflater.CopyTo(output);
                }
                catch (InvalidDataException)
                {
                    // Output inflated before the damage is kept, and any filters after this one
                    // are not applied to it.
                    return (output.ToArray(), false);
                }
                data = output.ToArray();
                continue;
            }
            byte[]? decoded = null;
            try
            {
                // Any failure here except running out of memory, or a null result, loses the whole
                // stream: it comes back empty and incomplete.
                decoded = Filtering.Decode(data, filter);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
            }
            if (decoded is null) return ([], false);
            data = decoded;
        }
        return (data, true);
    }

    /// <summary>
    /// Resolves one level of indirection only.
    /// </summary>
    internal static PdfItem? Deref(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// Operands collect until a keyword arrives. Start is the first operand's byte and End is the
    /// byte after the operator, so a span covers both. Operands left without an operator at the end
    /// of the data are dropped.
    /// </summary>
    internal static List<ContentOperation> Parse(byte[] data)
    {
        var operations = new List<ContentOperation>();
        var operands = new List<object?>();
        int position = 0, start = -1;
        while (true)
        {
            SkipSpace(data, ref position);
            if (position >= data.Length) break;
            int tokenStart = position;
            object? value = ReadValue(data, ref position, out string? keyword);
            if (keyword is null)
            {
                if (start < 0) start = tokenStart;
                operands.Add(value);
                continue;
            }
            if (start < 0) start = tokenStart;
            if (keyword == "BI")
            {
                // The inline image dictionary becomes the single extra operand of BI. End lands
                // after its EI, so the span includes the image data.
                operands.Add(ReadInlineImage(data, ref position));
            }
            operations.Add(new ContentOperation(keyword, operands, start, position));
            operands = [];
            start = -1;
        }
        return operations;
    }

    /// <summary>Writes a string operand as a hex string.</summary>
    internal static string Hex(byte[] value) => "<" + Convert.ToHexString(value) + ">";

    /// <summary>
    /// Writes up to five decimals with no trailing zeros, in invariant culture: 2.0 gives "2", and
    /// 0.1234567 gives "0.12346".
    /// </summary>
    internal static string Number(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>An operand as content-stream text.</summary>
    internal static string Write(object? value) => value switch
    {
        null => "null",
        bool flag => flag ? "true" : "false",
        double number => Number(number),
        byte[] text => Hex(text),
        ContentName name => "/" + string.Concat(name.Value.Select(c => c is > ' ' and < '\x7f' and not ('#' or '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%')
            ? c.ToString() : "#" + ((int)c).ToString("X2", CultureInfo.InvariantCulture))),
        List<object?> array => "[" + string.Join(" ", array.Select(Write)) + "]",
        Dictionary<string, object?> dictionary => "<<" + string.Concat(dictionary.Select(pair => Write(new ContentName(pair.Key)) + " " + Write(pair.Value) + " ")) + ">>",
        _ => "null",
    };

    /// <summary>
    /// These are the PDF white-space bytes: NUL, tab, line feed, form feed, carriage return and
    /// space.
    /// </summary>
    private static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
        or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>
    /// A comment runs from % to the end of the line and is skipped like white space.
    /// </summary>
    private static void SkipSpace(byte[] data, ref int position)
    {
        while (position < data.Length)
        {
            if (IsSpace(data[position])) position++;
            else if (data[position] == '%')
                while (position < data.Length && data[position] is not (10 or 13)) position++;
            else break;
        }
    }

    /// <summary>Reads one value; a bare word that is no value comes back as <paramref name="keyword"/>.
    /// A stray closing delimiter reads as a keyword of its own, which no operator matches.</summary>
    private static object? ReadValue(byte[] data, ref int position, out string? keyword)
    {
        keyword = null;
        byte b = data[position];
        switch (b)
        {
            case (byte)'[':
                position++;
                var array = new List<object?>();
                while (true)
                {
                    // An unterminated array ends at the end of the data. Keywords inside an array
                    // are dropped.
                    SkipSpace(data, ref position);
                    if (position >= data.Length) return array;
                    if (data[position] == ']') { position++; return array; }
                    var item = ReadValue(data, ref position, out string? stray);
                    if (stray is null) array.Add(item);
                }
            // A second '<' tells a dictionary apart from a hex string.
            case (byte)'<' when position + 1 < data.Length && data[position + 1] == '<':
                position += 2;
                var dictionary = new Dictionary<string, object?>();
                while (true)
                {
                    SkipSpace(data, ref position);
                    if (position >= data.Length) return dictionary;
                    // A '>' at a key position is taken as the closing ">>". The clamp stops the
                    // position from running past the data when only one '>' is left.
                    if (data[position] == '>') { position = Math.Min(data.Length, position + 2); return dictionary; }
                    var key = ReadValue(data, ref position, out _);
                    SkipSpace(data, ref position);
                    if (position >= data.Length) return dictionary;
                    var entry = ReadValue(data, ref position, out _);
                    // An entry whose key is not a name is read and then discarded.
                    if (key is ContentName name) dictionary[name.Value] = entry;
                }
            case (byte)'<':
                return ReadHex(data, ref position);
            case (byte)'(':
                return ReadLiteral(data, ref position);
            case (byte)'/':
                position++;
                return new ContentName(ReadName(data, ref position));
        }
        int start = position;
        // A lone delimiter is consumed by itself so the position always advances. Otherwise a
        // stray ')' or ']' would yield an empty word forever.
        if (IsDelimiter(b)) position++;
        else
            while (position < data.Length && !IsSpace(data[position]) && !IsDelimiter(data[position])) position++;
        string word = Encoding.Latin1.GetString(data, start, position - start);
        // A token that starts with a digit, sign or dot is a number. One that does not parse, such
        // as "1.2.3", reads as 0.
        if (word.Length > 0 && (char.IsAsciiDigit(word[0]) || word[0] is '+' or '-' or '.'))
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : 0d;
        switch (word)
        {
            case "true": return true;
            case "false": return false;
            case "null": return null;
        }
        keyword = word;
        return null;
    }

    private static string ReadName(byte[] data, ref int position)
    {
        var name = new List<byte>();
        while (position < data.Length && !IsSpace(data[position]) && !IsDelimiter(data[position]))
        {
            // An escape needs two hex digits. Otherwise the '#' is kept as a plain byte.
            if (data[position] == '#' && position + 2 < data.Length
                && byte.TryParse(Encoding.ASCII.GetString(data, position + 1, 2), NumberStyles.HexNumber, null, out byte escaped))
            {
                name.Add(escaped);
                position += 3;
            }
            else name.Add(data[position++]);
        }
        return Encoding.Latin1.GetString([.. name]);
    }

    private static byte[] ReadHex(byte[] data, ref int position)
    {
        position++;
        var bytes = new List<byte>();
        int high = -1;
        while (position < data.Length && data[position] != '>')
        {
            // Characters that are not hex digits, such as white space, are skipped.
            int digit = HexDigit(data[position++]);
            if (digit < 0) continue;
            if (high < 0) high = digit;
            else { bytes.Add((byte)(high * 16 + digit)); high = -1; }
        }
        // An odd digit count pads the last digit with 0, so "<ABC>" gives the bytes AB C0.
        if (high >= 0) bytes.Add((byte)(high * 16));
        position++;
        return [.. bytes];
    }

    private static int HexDigit(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        _ => -1,
    };

    private static byte[] ReadLiteral(byte[] data, ref int position)
    {
        position++;
        var bytes = new List<byte>();
        int depth = 1;
        while (position < data.Length)
        {
            byte b = data[position++];
            // Unescaped balanced parentheses stay in the string. Only the ')' that closes depth 1
            // ends it, and that ')' is not kept.
            if (b == '(') depth++;
            else if (b == ')' && --depth == 0) break;
            else if (b == '\r')
            {
                // An unescaped end of line reads as one line feed.
                if (position < data.Length && data[position] == '\n') position++;
                b = (byte)'\n';
            }
            else if (b == '\\' && position < data.Length)
            {
                // Any escaped byte not listed below, such as '(' or a backslash, is kept as
                // itself.
                b = data[position++];
                switch (b)
                {
                    case (byte)'n': b = 10; break;
                    case (byte)'r': b = 13; break;
                    case (byte)'t': b = 9; break;
                    case (byte)'b': b = 8; break;
                    case (byte)'f': b = 12; break;
                    // A backslash before an end of line continues the string and adds nothing.
                    case (byte)'\r':
                        if (position < data.Length && data[position] == '\n') position++;
                        continue;
                    case (byte)'\n':
                        continue;
                    // Reads up to three octal digits, and values over 255 keep their low byte:
                    // "\101" gives 65 and "\777" gives 255.
                    case >= (byte)'0' and <= (byte)'7':
                        int code = b - '0';
                        for (int i = 0; i < 2 && position < data.Length && data[position] is >= (byte)'0' and <= (byte)'7'; i++)
                            code = code * 8 + data[position++] - '0';
                        b = (byte)code;
                        break;
                }
            }
            bytes.Add(b);
        }
        return [.. bytes];
    }

    /// <summary>Reads an inline image's dictionary up to ID and skips its data up to the EI that
    /// ends it (EI with white space on both sides).</summary>
    private static Dictionary<string, object?> ReadInlineImage(byte[] data, ref int position)
    {
        var dictionary = new Dictionary<string, object?>();
        while (true)
        {
            SkipSpace(data, ref position);
            if (position >= data.Length) return dictionary;
            var key = ReadValue(data, ref position, out string? keyword);
            // The dictionary ends at the ID keyword. Keys are kept as written, abbreviations
            // included.
            if (keyword == "ID") break;
            SkipSpace(data, ref position);
            if (position >= data.Length) return dictionary;
            var value = ReadValue(data, ref position, out _);
            if (key is ContentName name) dictionary[name.Value] = value;
        }
        // Skips the single white-space byte that follows ID.
        position++;
        // EI counts only with white space before it and white space or the end of data after it.
        // This makes those bytes less likely to end the image early when they occur inside image
        // data.
        for (; position + 1 < data.Length; position++)
            if (data[position] == 'E' && data[position + 1] == 'I' && IsSpace(data[position - 1])
                && (position + 2 == data.Length || IsSpace(data[position + 2])))
            {
                position += 2;
                return dictionary;
            }
        // With no EI, the rest of the data is taken as image data.
        position = data.Length;
        return dictionary;
    }
}
