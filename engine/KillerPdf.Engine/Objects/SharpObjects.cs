using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Objects;

/// <summary>
/// Turns the items of a document PDFsharp parsed into the engine's object model. Only the value
/// handed in is turned; references inside it stay references.
/// </summary>
internal static class SharpObjects
{
    internal static PdfObject Convert(PdfItem? item, bool outer = true)
    {
        // An indirect object met inside another stays a reference, as it is written in the file.
        if (!outer && item is PdfSharp.Pdf.PdfObject { Reference: { } inner })
            return new PdfIndirectReference(inner.ObjectNumber, inner.GenerationNumber);
        return item switch
        {
            null or PdfSharp.Pdf.PdfNull or PdfNullObject => PdfNull.Instance,
            PdfReference reference => new PdfIndirectReference(reference.ObjectNumber, reference.GenerationNumber),
            PdfSharp.Pdf.PdfBoolean boolean => new PdfBoolean(boolean.Value),
            PdfBooleanObject boolean => new PdfBoolean(boolean.Value),
            PdfSharp.Pdf.PdfInteger integer => new PdfInteger(integer.Value),
            PdfIntegerObject integer => new PdfInteger(integer.Value),
            PdfLongInteger integer => new PdfInteger(integer.Value),
            PdfLongIntegerObject integer => new PdfInteger(integer.Value),
            PdfSharp.Pdf.PdfReal real => new PdfReal(real.Value),
            PdfRealObject real => new PdfReal(real.Value),
            PdfSharp.Pdf.PdfName name => Name(name.Value),
            PdfNameObject name => Name(name.Value),
            PdfSharp.Pdf.PdfString text => String(text.Value, text.Encoding),
            PdfStringObject text => String(text.Value, text.Encoding),
            // PDFsharp turns a box array into a rectangle when one of its own page members reads it.
            PdfRectangle box => new PdfArray([new PdfReal(box.X1), new PdfReal(box.Y1), new PdfReal(box.X2), new PdfReal(box.Y2)]),
            SharpArray array => new PdfArray(array.Elements.Select(element => Convert(element, false))),
            SharpDictionary dictionary => Dictionary(dictionary),
            _ => throw new NotSupportedException($"Unsupported PDF item {item.GetType().Name}."),
        };
    }

    private static PdfObject Dictionary(SharpDictionary dictionary)
    {
        var converted = new PdfDictionary(dictionary.Elements.Select(entry =>
            new KeyValuePair<PdfName, PdfObject>(Name(entry.Key), Convert(entry.Value, false))));
        return dictionary.Stream is { } stream ? new PdfStream(converted, stream.Value) : converted;
    }

    private static PdfName Name(string value)
    {
        string bare = value.StartsWith('/') ? value[1..] : value;
        return new PdfName(bare.All(c => c < 256) ? Encoding.Latin1.GetBytes(bare) : Encoding.UTF8.GetBytes(bare));
    }

    /// <summary>
    /// PDFsharp keeps byte strings one byte to a character and decodes strings that start with a
    /// byte order mark; those go back out as UTF-16BE with its mark.
    /// </summary>
    private static PdfString String(string value, PdfStringEncoding encoding)
        => encoding == PdfStringEncoding.Unicode || value.Any(c => c > 255)
            ? new PdfString((byte[])[0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(value)])
            : new PdfString(Encoding.Latin1.GetBytes(value));
}
