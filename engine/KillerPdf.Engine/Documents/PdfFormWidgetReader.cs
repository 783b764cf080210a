using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A form field's widget on a page: the field's full name (its /T and its parents', joined with
/// dots), its /MaxLen (0 when it has none), its place in the page's /Annots and its /Rect in the
/// page's user space.
/// </summary>
public sealed record PdfFormWidgetInfo(string FieldName, int MaximumLength, int AnnotationIndex, double Left, double Bottom, double Right, double Top)
{
    /// <summary>The field's /FT (Tx, Btn, Ch, Sig), inherited; null when no level states it.</summary>
    public string? FieldType { get; init; }

    /// <summary>A text field whose /Ff asks for one character a cell (the comb flag).</summary>
    public bool Comb { get; init; }

    /// <summary>The widget's object number; null when /Annots holds it directly.</summary>
    public int? ObjectNumber { get; init; }

    /// <summary>The field's /DA, inherited; null when no level states one.</summary>
    public string? DefaultAppearance { get; init; }

    /// <summary>The widget's border: its /BS /S name (without the slash) and /W, null where unstated.</summary>
    public string? BorderStyle { get; init; }

    public double? BorderWidth { get; init; }

    /// <summary>The widget's /MK border (/BC) and background (/BG) colours; null where unstated or empty.</summary>
    public PdfRgbColor? BorderColor { get; init; }

    public PdfRgbColor? FillColor { get; init; }
}

/// <summary>Reads the form widgets of a document's pages; one reader serves every page.</summary>
public sealed class PdfFormWidgetReader(PdfDocument document)
{
    private readonly PageAnnotations _pages = new(document ?? throw new ArgumentNullException(nameof(document)));

    /// <summary>The page's widgets that have a /Rect, in /Annots order; none when its /Annots cannot be read.</summary>
    public IEnumerable<PdfFormWidgetInfo> Read(int pageIndex)
    {
        foreach (var (index, number, annotation) in _pages.Read(pageIndex) ?? [])
        {
            if (annotation is null || _pages.Deref(annotation.Get("Subtype")) is not PdfName subtype
                || subtype.ValueAsLatin1() != "Widget" || _pages.Rect(annotation) is not { } rect)
                continue;
            var names = new List<string>();
            int maximum = 0;
            bool limited = false;
            string? type = null, appearance = null;
            long? flags = null;
            // /MaxLen, /FT and /Ff are inherited: the nearest level that states one wins.
            for (var (node, depth) = (annotation, 0); node is not null && depth < 64; node = _pages.Deref(node.Get("Parent")) as PdfDictionary, depth++)
            {
                if (_pages.Text(node, "T") is { } name) names.Insert(0, name);
                if (!limited && _pages.Deref(node.Get("MaxLen")) is PdfInteger length)
                    (maximum, limited) = ((int)Math.Clamp(length.Value, 0, int.MaxValue), true);
                type ??= (_pages.Deref(node.Get("FT")) as PdfName)?.ValueAsLatin1();
                flags ??= (_pages.Deref(node.Get("Ff")) as PdfInteger)?.Value;
                appearance ??= _pages.Text(node, "DA");
            }
            var border = _pages.Deref(annotation.Get("BS")) as PdfDictionary;
            var look = _pages.Deref(annotation.Get("MK")) as PdfDictionary;
            yield return new(string.Join('.', names), maximum, index, rect.Left, rect.Bottom, rect.Right, rect.Top)
            {
                FieldType = type,
                Comb = type == "Tx" && ((flags ?? 0) & FormWriter.Comb) != 0,
                ObjectNumber = number,
                DefaultAppearance = appearance,
                BorderStyle = (_pages.Deref(border?.Get("S")) as PdfName)?.ValueAsLatin1(),
                BorderWidth = Number(border?.Get("W")),
                BorderColor = Color(look?.Get("BC")),
                FillColor = Color(look?.Get("BG")),
            };
        }
    }

    private double? Number(PdfObject? value) => _pages.Deref(value) switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    /// <summary>A gray, RGB or CMYK colour array as RGB (CMYK by the simple subtraction).</summary>
    private PdfRgbColor? Color(PdfObject? value) => _pages.Deref(value) is PdfArray array && array.Select(item => Number(item) ?? 0).ToArray() is var c
        ? c.Length switch
        {
            1 => new(c[0], c[0], c[0]),
            3 => new(c[0], c[1], c[2]),
            4 => new((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3])),
            _ => null,
        }
        : null;

    /// <inheritdoc cref="Read"/>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfFormWidgetInfo> ReadPage(PdfDocument document, int pageIndex) => [.. new PdfFormWidgetReader(document).Read(pageIndex)];
}

/// <summary>A document's form fields with their values.</summary>
public sealed record PdfFormData(IReadOnlyList<PdfFormFieldData> Fields);

/// <summary>
/// One field that holds a value: its full name and its /V as text (a text or choice value, a
/// button's state name, several choices joined by line breaks); null when it has none.
/// </summary>
public sealed record PdfFormFieldData(string Name, string? Value);

/// <summary>Lists the fields of a document's AcroForm.</summary>
public static class PdfFormDataExporter
{
    /// <summary>
    /// The value-holding fields (text, check box, radio and choice fields; not push buttons or
    /// signatures) in the order of the form's field tree; empty when the document has no form.
    /// </summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfFormData Export(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var fields = new List<PdfFormFieldData>();
        var seen = new HashSet<int>();
        if (document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root)
            && Deref(root) is PdfDictionary catalog && Deref(catalog.Get("AcroForm")) is PdfDictionary form
            && Deref(form.Get("Fields")) is PdfArray top)
            Walk(top, null, null, 0, 0);
        return new(fields);

        void Walk(PdfArray kids, string? parentName, string? parentType, int parentFlags, int depth)
        {
            foreach (var kid in kids)
            {
                if (depth > 32 || kid is PdfIndirectReference reference && !seen.Add(reference.ObjectNumber)
                    || Deref(kid) is not PdfDictionary field)
                    continue;
                string? partial = (Deref(field.Get("T")) as PdfString)?.Text;
                // A kid without /T is a widget of its parent, not a field.
                if (partial is null && parentName is not null) continue;
                string name = parentName is null ? partial ?? "" : parentName + "." + partial;
                string? type = (Deref(field.Get("FT")) as PdfName)?.ValueAsLatin1() ?? parentType;
                int flags = Deref(field.Get("Ff")) is PdfInteger ff ? (int)ff.Value : parentFlags;
                if (Deref(field.Get("Kids")) is PdfArray children && children.Any(child => Deref(child) is PdfDictionary c && c.Get("T") is not null))
                {
                    Walk(children, name, type, flags, depth + 1);
                    continue;
                }
                // Push buttons (flag bit 17) and signatures hold no value.
                if (type is "Sig" || type is "Btn" && (flags & FormWriter.PushButton) != 0) continue;
                fields.Add(new(name, Value(Deref(field.Get("V")))));
            }
        }

        string? Value(PdfObject? value) => value switch
        {
            PdfString text => text.Text,
            PdfName name => name.ValueAsLatin1(),
            PdfArray array => string.Join('\n', array.Select(item => Value(Deref(item))).OfType<string>()),
            _ => null,
        };

        PdfObject? Deref(PdfObject? value) => value is PdfIndirectReference reference ? document.Resolve(reference) : value;
    }
}
