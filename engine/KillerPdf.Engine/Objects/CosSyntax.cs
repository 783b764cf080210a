using System.Globalization;
using System.Text;

namespace KillerPdf.Engine.Objects;

/// <summary>
/// Reads and writes direct objects in the file's own syntax. PDFsharp parses whole documents; this
/// serves the few places that read a trailer straight from the bytes or write one.
/// </summary>
internal static class CosSyntax
{
    /// <summary>Reads the direct object at <paramref name="position"/> and moves past it.</summary>
    /// <exception cref="FormatException">The bytes there are no object.</exception>
    internal static PdfObject Read(ReadOnlySpan<byte> data, ref int position, int depth = 0)
    {
        // Caps nesting, so deeply nested input ends in a FormatException rather than exhausting
        // the stack.
        if (depth > 64) throw new FormatException("Objects nest too deeply.");
        SkipSpace(data, ref position);
        if (position >= data.Length) throw new FormatException("Unexpected end of data.");
        byte b = data[position];
        // Checked before the single '<', so a dictionary is not taken for a hex string.
        if (b == '<' && position + 1 < data.Length && data[position + 1] == '<')
        {
            position += 2;
            var entries = new List<KeyValuePair<PdfName, PdfObject>>();
            while (true)
            {
                SkipSpace(data, ref position);
                // Running out of data inside the dictionary makes the nested Read throw, so this
                // loop always ends.
                if (position + 1 < data.Length && data[position] == '>' && data[position + 1] == '>')
                {
                    position += 2;
                    return new PdfDictionary(entries);
                }
                // Repeated keys are all kept, in file order.
                if (Read(data, ref position, depth + 1) is not PdfName key) throw new FormatException("A dictionary key is not a name.");
                entries.Add(new(key, Read(data, ref position, depth + 1)));
            }
        }
        if (b == '[')
        {
            position++;
            var items = new List<PdfObject>();
            while (true)
            {
                SkipSpace(data, ref position);
                // An unterminated array ends when the nested Read throws at the end of the data.
                if (position < data.Length && data[position] == ']')
                {
                    position++;
                    return new PdfArray(items);
                }
                items.Add(Read(data, ref position, depth + 1));
            }
        }
        if (b == '/')
        {
            var name = new List<byte>();
            for (position++; position < data.Length && !IsDelimiterOrSpace(data[position]); position++)
            {
                // A #xx escape gives one byte, so /A#20B reads as "A B". A '#' without two hex
                // digits after it stays literal.
                if (data[position] == '#' && position + 2 < data.Length
                    && byte.TryParse(data.Slice(position + 1, 2), NumberStyles.HexNumber, null, out byte escaped))
                {
                    name.Add(escaped);
                    position += 2;
                }
                else name.Add(data[position]);
            }
            return new PdfName([.. name]);
        }
        if (b == '(') return new PdfString(ReadLiteral(data, ref position));
        if (b == '<')
        {
            // The string ends at the first '>'. An odd digit count is padded with 0, so <ABC>
            // gives AB C0. Non-hex bytes make FromHexString throw FormatException.
            int end = data[position..].IndexOf((byte)'>');
            if (end < 0) throw new FormatException("Unterminated hex string.");
            var hex = new StringBuilder();
            foreach (byte c in data.Slice(position + 1, end - 1))
                if (!IsSpace(c)) hex.Append((char)c);
            if (hex.Length % 2 == 1) hex.Append('0');
            position += end + 1;
            return new PdfString(Convert.FromHexString(hex.ToString()));
        }
        int start = position;
        while (position < data.Length && !IsDelimiterOrSpace(data[position])) position++;
        string token = Encoding.Latin1.GetString(data[start..position]);
        switch (token)
        {
            case "true": return new PdfBoolean(true);
            case "false": return new PdfBoolean(false);
            case "null": return PdfNull.Instance;
        }
        // Numbers too large for a long fall through to the real parse below.
        if (long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
        {
            // "n g R" is a reference; anything else leaves the integer alone.
            int after = position;
            // The lookahead works on a copy, so "12 0 obj" returns the integer 12 with the
            // position just after it. Only "12 0 R" moves past all three tokens.
            if (integer is >= 0 and <= int.MaxValue && TryReadInteger(data, ref after, out long generation)
                && generation is >= 0 and <= 65535)
            {
                SkipSpace(data, ref after);
                // The R must stand alone: "1 0 RG" does not make a reference.
                if (after < data.Length && data[after] == 'R' && (after + 1 == data.Length || IsDelimiterOrSpace(data[after + 1])))
                {
                    position = after + 1;
                    return new PdfIndirectReference((int)integer, (int)generation);
                }
            }
            return new PdfInteger(integer);
        }
        // No exponent is accepted, so "1e5" fails here and throws below.
        if (double.TryParse(token, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double real))
            return new PdfReal(real);
        throw new FormatException($"Unexpected token '{token}'.");
    }

    /// <summary>
    /// Unsigned digits only. No digits at all returns false.
    /// </summary>
    private static bool TryReadInteger(ReadOnlySpan<byte> data, ref int position, out long value)
    {
        SkipSpace(data, ref position);
        int start = position;
        while (position < data.Length && char.IsAsciiDigit((char)data[position])) position++;
        return long.TryParse(data[start..position], NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Unescaped parentheses nest, so (a(b)c) reads as a(b)c. Escaped ones do not count.
    /// </summary>
    private static byte[] ReadLiteral(ReadOnlySpan<byte> data, ref int position)
    {
        var bytes = new List<byte>();
        int nesting = 0;
        for (position++; position < data.Length; position++)
        {
            byte c = data[position];
            if (c == '(') nesting++;
            else if (c == ')' && nesting-- == 0)
            {
                position++;
                return [.. bytes];
            }
            else if (c == '\\' && position + 1 < data.Length)
            {
                byte e = data[++position];
                // Up to three octal digits, so \101 gives 65. \777 (511) keeps only its low byte,
                // 255.
                if (e is >= (byte)'0' and <= (byte)'7')
                {
                    int value = 0;
                    for (int digits = 0; digits < 3 && position < data.Length && data[position] is >= (byte)'0' and <= (byte)'7'; digits++)
                        value = value * 8 + data[position++] - '0';
                    // Steps back onto the last digit, since the for loop advances once more.
                    position--;
                    bytes.Add((byte)value);
                    continue;
                }
                // A backslash before a line end continues the string on the next line.
                if (e == '\r')
                {
                    if (position + 1 < data.Length && data[position + 1] == '\n') position++;
                    continue;
                }
                if (e == '\n') continue;
                // An unknown escape keeps the byte and drops the backslash. This also covers \\,
                // \( and \).
                bytes.Add(e switch { (byte)'n' => (byte)'\n', (byte)'r' => (byte)'\r', (byte)'t' => (byte)'\t', (byte)'b' => (byte)'\b', (byte)'f' => (byte)'\f', _ => e });
                continue;
            }
            bytes.Add(c);
        }
        throw new FormatException("Unterminated string.");
    }

    /// <summary>
    /// Comments count as space: a % runs to the line end, which the next pass skips.
    /// </summary>
    internal static void SkipSpace(ReadOnlySpan<byte> data, ref int position)
    {
        while (position < data.Length)
        {
            if (IsSpace(data[position])) position++;
            else if (data[position] == '%')
                while (position < data.Length && data[position] is not ((byte)'\r' or (byte)'\n')) position++;
            else return;
        }
    }

    private static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDelimiterOrSpace(byte b) => IsSpace(b) || b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
        or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>Writes <paramref name="value"/> in file syntax; strings go out as hex.</summary>
    internal static void Write(Stream output, PdfObject value)
    {
        switch (value)
        {
            case PdfNull: Ascii(output, "null"); break;
            case PdfBoolean boolean: Ascii(output, boolean.Value ? "true" : "false"); break;
            case PdfInteger integer: Ascii(output, integer.Value.ToString(CultureInfo.InvariantCulture)); break;
            // Fixed point with no exponent and at most ten decimals, so 2.0 writes as 2.
            case PdfReal real: Ascii(output, real.Value.ToString("0.##########", CultureInfo.InvariantCulture)); break;
            case PdfIndirectReference reference: Ascii(output, reference.ToString()); break;
            // Hex needs no escaping of parentheses or backslashes.
            case PdfString text: Ascii(output, "<" + Convert.ToHexString(text.Bytes.Span) + ">"); break;
            case PdfName name:
                output.WriteByte((byte)'/');
                foreach (byte b in name.Bytes)
                    if (b is > 32 and < 127 and not (byte)'#' && !IsDelimiterOrSpace(b)) output.WriteByte(b);
                    else Ascii(output, "#" + b.ToString("X2", CultureInfo.InvariantCulture));
                break;
            case PdfArray array:
                output.WriteByte((byte)'[');
                foreach (var item in array)
                {
                    Write(output, item);
                    // A space after every item, the last one too, keeps adjacent numbers and
                    // references apart.
                    output.WriteByte((byte)' ');
                }
                output.WriteByte((byte)']');
                break;
            case PdfDictionary dictionary:
                Ascii(output, "<<");
                foreach (var (key, item) in dictionary)
                {
                    Write(output, key);
                    output.WriteByte((byte)' ');
                    Write(output, item);
                    output.WriteByte((byte)'\n');
                }
                Ascii(output, ">>");
                break;
            case PdfStream stream:
                // The length is always the data's own, whatever the dictionary said.
                var lengthName = new PdfName("Length"u8);
                // The new /Length goes last, after the other entries in their order.
                Write(output, new PdfDictionary(stream.Dictionary.Where(entry => !entry.Key.Equals(lengthName))
                    .Append(new(lengthName, new PdfInteger(stream.EncodedData.Length)))));
                Ascii(output, "\nstream\n");
                output.Write(stream.EncodedData.Span);
                Ascii(output, "\nendstream");
                break;
            default: throw new NotSupportedException($"Cannot write {value.GetType().Name}.");
        }
    }

    /// <summary>
    /// Callers pass only ASCII here; Encoding.ASCII would turn anything else into '?'.
    /// </summary>
    internal static void Ascii(Stream output, string text) => output.Write(Encoding.ASCII.GetBytes(text));
}
