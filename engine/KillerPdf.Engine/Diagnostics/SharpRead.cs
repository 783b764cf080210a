using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpName = PdfSharp.Pdf.PdfName;
using SharpString = PdfSharp.Pdf.PdfString;

namespace KillerPdf.Engine.Diagnostics;

/// <summary>
/// Small readers over a PDFsharp parse that the checks share. Every getter follows references and
/// gives null for a missing entry or one of another type, so a damaged file reads as absent values
/// rather than throwing.
/// </summary>
internal static class SharpRead
{
    internal static PdfItem? Value(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    internal static PdfItem? Get(SharpDictionary? dictionary, string key)
        => dictionary is null ? null : Value(dictionary.Elements[key]);

    internal static SharpDictionary? Dict(SharpDictionary? dictionary, string key) => Get(dictionary, key) as SharpDictionary;

    internal static SharpArray? Array(SharpDictionary? dictionary, string key) => Get(dictionary, key) as SharpArray;

    /// <summary>A name without its slash.</summary>
    internal static string? Name(PdfItem? item) => Value(item) switch
    {
        SharpName name => name.Value.TrimStart('/'),
        PdfNameObject name => name.Value.TrimStart('/'),
        _ => null,
    };

    internal static string? Name(SharpDictionary? dictionary, string key) => Name(Get(dictionary, key));

    internal static string? Text(PdfItem? item) => Value(item) switch
    {
        SharpString text => text.Value,
        PdfStringObject text => text.Value,
        _ => null,
    };

    internal static string? Text(SharpDictionary? dictionary, string key) => Text(Get(dictionary, key));

    internal static double? Number(PdfItem? item) => Value(item) switch
    {
        PdfInteger number => number.Value,
        PdfIntegerObject number => number.Value,
        PdfLongInteger number => number.Value,
        PdfLongIntegerObject number => number.Value,
        PdfReal number => number.Value,
        PdfRealObject number => number.Value,
        _ => null,
    };

    internal static double? Number(SharpDictionary? dictionary, string key) => Number(Get(dictionary, key));

    internal static bool? Bool(SharpDictionary? dictionary, string key) => Get(dictionary, key) switch
    {
        PdfBoolean value => value.Value,
        PdfBooleanObject value => value.Value,
        _ => null,
    };

    /// <summary>The items of an array with references followed, or the one value that stands in
    /// for a one-item array.</summary>
    internal static IEnumerable<PdfItem> Items(PdfItem? item) => Value(item) switch
    {
        null or PdfNull or PdfNullObject => [],
        SharpArray array => array.Elements.Select(element => Value(element)!).Where(element => element is not null),
        var single => [single],
    };

    /// <summary>The entries of an array as written, references not followed; none for anything else.</summary>
    internal static IEnumerable<PdfItem> Entries(PdfItem? array) => Value(array) is SharpArray items ? items.Elements : [];

    /// <summary>The object number of an indirect object (or of the reference to it); null for a direct one.</summary>
    internal static int? ObjectNumber(PdfItem? item) => item switch
    {
        PdfReference reference => reference.ObjectNumber,
        PdfObject { Reference: { } reference } => reference.ObjectNumber,
        _ => null,
    };

    internal static int Generation(PdfItem? item) => item switch
    {
        PdfReference reference => reference.GenerationNumber,
        PdfObject { Reference: { } reference } => reference.GenerationNumber,
        _ => 0,
    };

    internal static SharpDictionary Catalog(SharpDocument document) => document.Internals.Catalog;

    /// <summary>Page object number → page index; a page met twice keeps its first index.</summary>
    internal static Dictionary<int, int> PageIndexes(SharpDocument document)
    {
        var pages = new Dictionary<int, int>();
        for (int i = 0; i < document.Pages.Count; i++)
            if (document.Pages[i].Reference is { } reference)
                pages.TryAdd(reference.ObjectNumber, i);
        return pages;
    }

    /// <summary>The page an item names (a page reference or, in a remote sense, a page number), or null.</summary>
    internal static int? PageOf(PdfItem? item, Dictionary<int, int> pages)
        => ObjectNumber(item) is int number && pages.TryGetValue(number, out int index) ? index : null;

    /// <summary>The decoded data of a stream; null when it has none or its filter cannot be undone.</summary>
    internal static byte[]? Data(SharpDictionary? stream)
    {
        if (stream?.Stream is not { } data) return null;
        try
        {
            return data.UnfilteredValue;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>The leaves of a name tree in key order (or in the order met when a tree is unsorted).
    /// Loops end at the first node met again.</summary>
    internal static List<(string Key, PdfItem Value, SharpArray Holder, int Index)> NameTree(SharpDictionary? root)
    {
        var leaves = new List<(string, PdfItem, SharpArray, int)>();
        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        Visit(root, 0);
        return leaves;

        void Visit(SharpDictionary? node, int depth)
        {
            if (node is null || depth > 32 || !seen.Add(node)) return;
            if (Array(node, "/Names") is { } names)
                for (int i = 0; i + 1 < names.Elements.Count; i += 2)
                    if (Text(names.Elements[i]) is { } key && Value(names.Elements[i + 1]) is { } value)
                        leaves.Add((key, value, names, i));
            foreach (var kid in Items(Get(node, "/Kids")))
                Visit(kid as SharpDictionary, depth + 1);
        }
    }

    /// <summary>Each terminal form field with its fully qualified name (partial names joined with dots).</summary>
    internal static List<(SharpDictionary Field, string Name)> Fields(SharpDocument document)
    {
        var fields = new List<(SharpDictionary, string)>();
        var seen = new HashSet<SharpDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var field in Items(Get(Dict(Catalog(document), "/AcroForm"), "/Fields")))
            Visit(field as SharpDictionary, null, 0);
        return fields;

        void Visit(SharpDictionary? field, string? parent, int depth)
        {
            if (field is null || depth > 32 || !seen.Add(field)) return;
            string? partial = Text(field, "/T");
            string? name = partial is null ? parent : parent is null ? partial : parent + "." + partial;
            // Kids with a partial name of their own are fields; nameless kids are this field's widgets.
            var children = Items(Get(field, "/Kids")).OfType<SharpDictionary>().Where(kid => kid.Elements.ContainsKey("/T")).ToList();
            if (children.Count == 0)
            {
                if (name is not null) fields.Add((field, name));
                return;
            }
            foreach (var child in children) Visit(child, name, depth + 1);
        }
    }

    /// <summary>The widget annotations of a terminal field: the field itself when merged with its
    /// widget, otherwise its kids.</summary>
    internal static IEnumerable<SharpDictionary> Widgets(SharpDictionary field)
        => Name(field, "/Subtype") == "Widget" ? [field] : Items(Get(field, "/Kids")).OfType<SharpDictionary>();

    /// <summary>Every annotation on every page: its dictionary, page and index in /Annots.</summary>
    internal static List<(SharpDictionary Annotation, int Page, int Index, PdfItem Entry)> Annotations(SharpDocument document)
    {
        var annotations = new List<(SharpDictionary, int, int, PdfItem)>();
        for (int page = 0; page < document.Pages.Count; page++)
            if (Array(document.Pages[page], "/Annots") is { } array)
                for (int i = 0; i < array.Elements.Count; i++)
                    if (Value(array.Elements[i]) is SharpDictionary annotation)
                        annotations.Add((annotation, page, i, array.Elements[i]));
        return annotations;
    }

    /// <summary>The catalog's XMP metadata packet; Error says why it could not be read, both null when
    /// the document has none.</summary>
    internal static (XDocument? Packet, string? Error) Metadata(SharpDocument document)
    {
        var stream = Dict(Catalog(document), "/Metadata");
        if (stream is null) return (null, null);
        if (Data(stream) is not { } data) return (null, "The metadata stream cannot be decoded.");
        try
        {
            string text = System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            int start = text.IndexOf("<x:xmpmeta", StringComparison.Ordinal);
            if (start < 0) start = text.IndexOf("<rdf:RDF", StringComparison.Ordinal);
            int end = text.LastIndexOf("</x:xmpmeta>", StringComparison.Ordinal);
            if (end >= 0) text = text[start..(end + "</x:xmpmeta>".Length)];
            else if (start >= 0) text = text[start..(text.LastIndexOf("</rdf:RDF>", StringComparison.Ordinal) + "</rdf:RDF>".Length)];
            return (XDocument.Parse(text), null);
        }
        catch (Exception error) when (error is System.Xml.XmlException or ArgumentOutOfRangeException)
        {
            return (null, "The metadata is not well-formed XMP: " + error.Message);
        }
    }

    /// <summary>An XMP property, written as an attribute of rdf:Description or as an element; for a
    /// language alternative or a list, its first item.</summary>
    internal static string? Xmp(XDocument? packet, string space, string name)
    {
        if (packet is null) return null;
        XName key = XName.Get(name, space);
        foreach (var element in packet.Descendants())
        {
            if (element.Attribute(key) is { } attribute) return attribute.Value.Trim();
            if (element.Name == key)
                return (element.Descendants().FirstOrDefault(item => item.Name.LocalName == "li") ?? element).Value.Trim();
        }
        return null;
    }

    internal const string PdfUaSpace = "http://www.aiim.org/pdfua/ns/id/";
    internal const string PdfASpace = "http://www.aiim.org/pdfa/ns/id/";
    internal const string DublinCoreSpace = "http://purl.org/dc/elements/1.1/";
}
