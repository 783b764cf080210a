using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Writing;

/// <summary>
/// The page tree read through a resolver, so that an editor sees its own pending changes and a
/// rewrite the source as it is.
/// </summary>
internal static class PdfPageTree
{
    /// <summary>The attributes a page takes from its ancestors when it lacks them (ISO 32000-1 7.7.3.4).</summary>
    private static readonly string[] Inheritable = ["Resources", "MediaBox", "CropBox", "Rotate"];

    /// <summary>The root Pages node and every leaf page with its parent node, in page order.</summary>
    /// <exception cref="InvalidDataException">There is no page tree, or it loops or nests past 256 levels.</exception>
    internal static (int Root, List<(int Page, int Parent)> Pages) Read(PdfDictionary trailer, Func<int, PdfObject> resolve)
    {
        if (Resolve(trailer.Get("Root"), resolve) is not PdfDictionary catalog || catalog.Get("Pages") is not PdfIndirectReference root)
            throw new InvalidDataException("The PDF has no page tree.");
        var pages = new List<(int Page, int Parent)>();
        var active = new HashSet<int>();
        void Visit(int node, int parent, int depth)
        {
            if (depth > 256 || !active.Add(node)) throw new InvalidDataException("The page tree is invalid.");
            if (resolve(node) is PdfDictionary dictionary)
            {
                // A node with Kids is an inner node, whatever its Type says; any other is a page.
                if (dictionary.Get("Kids") is { } kids)
                {
                    foreach (var kid in Resolve(kids, resolve) as PdfArray ?? new PdfArray([]))
                        if (kid is PdfIndirectReference reference) Visit(reference.ObjectNumber, node, depth + 1);
                }
                else pages.Add((node, parent));
            }
            active.Remove(node);
        }
        Visit(root.ObjectNumber, 0, 0);
        return (root.ObjectNumber, pages);
    }

    /// <summary>The page dictionary without its /Parent and with the attributes it inherits written
    /// into it, so it stays the same page under another parent.</summary>
    internal static PdfDictionary Detached(int page, Func<int, PdfObject> resolve)
    {
        var dictionary = resolve(page) as PdfDictionary ?? throw new InvalidDataException("A page is not a dictionary.");
        var detached = dictionary.With("Parent", null);
        foreach (string key in Inheritable)
            if (detached.Get(key) is null && Inherited(dictionary, key, resolve) is { } value)
                detached = detached.With(key, value);
        return detached;
    }

    /// <summary>The value of <paramref name="key"/> on the page or its nearest ancestor that has it.</summary>
    internal static PdfObject? Inherited(PdfDictionary page, string key, Func<int, PdfObject> resolve)
    {
        PdfDictionary? node = page;
        for (int depth = 0; node is not null && depth < 256; depth++)
        {
            if (node.Get(key) is { } value) return value;
            node = Resolve(node.Get("Parent"), resolve) as PdfDictionary;
        }
        return null;
    }

    internal static PdfObject Resolve(PdfObject? value, Func<int, PdfObject> resolve)
        => value is PdfIndirectReference reference ? resolve(reference.ObjectNumber) : value ?? PdfNull.Instance;
}
