using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// One outline item and its children. The object and generation numbers name the item's own
/// dictionary; the page is where its destination points, null when it points nowhere in the file.
/// </summary>
public sealed record PdfBookmarkInfo
{
    public int ObjectNumber { get; init; }

    public int Generation { get; init; }

    public string Title { get; init; } = string.Empty;

    public int? PageIndex { get; init; }

    /// <summary>Whether the item shows its children (/Count above zero).</summary>
    public bool IsOpen { get; init; }

    public IReadOnlyList<PdfBookmarkInfo> Children { get; init; } = [];
}

/// <summary>Reads a document's outline (bookmarks) tree.</summary>
public static class PdfBookmarkReader
{
    /// <summary>The top-level outline items with their subtrees; empty when the file has no outline.
    /// A loop in the outline ends at the first item met again.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfBookmarkInfo> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = new Dictionary<int, int>();
        foreach (int number in document.PageObjectNumbers())
            pages.TryAdd(number, pages.Count);
        if (!document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root)
            || Deref(document, root) is not PdfDictionary catalog
            || Deref(document, catalog.Get("Outlines")) is not PdfDictionary outlines)
            return [];
        var seen = new HashSet<int>();
        return Items(outlines.Get("First"), 0);

        IReadOnlyList<PdfBookmarkInfo> Items(PdfObject? next, int depth)
        {
            var items = new List<PdfBookmarkInfo>();
            while (depth < 64 && next is PdfIndirectReference reference && seen.Add(reference.ObjectNumber)
                && document.Resolve(reference) is PdfDictionary item)
            {
                items.Add(new PdfBookmarkInfo
                {
                    ObjectNumber = reference.ObjectNumber,
                    Generation = reference.Generation,
                    Title = (Deref(document, item.Get("Title")) as PdfString)?.Text ?? string.Empty,
                    PageIndex = Target(document, catalog, item, pages),
                    IsOpen = Deref(document, item.Get("Count")) is PdfInteger { Value: > 0 },
                    Children = Items(item.Get("First"), depth + 1),
                });
                next = item.Get("Next");
            }
            return items;
        }
    }

    /// <summary>The page of the item's /Dest, or of its GoTo action's /D; named destinations are
    /// looked up in the catalog's /Dests and in its /Names /Dests tree.</summary>
    internal static int? Target(PdfDocument document, PdfDictionary catalog, PdfDictionary item, Dictionary<int, int> pages)
    {
        PdfObject? destination = Deref(document, item.Get("Dest"));
        if (destination is null && Deref(document, item.Get("A")) is PdfDictionary action
            && Deref(document, action.Get("S")) is PdfName { } kind && kind.ValueAsLatin1() == "GoTo")
            destination = Deref(document, action.Get("D"));
        if (destination is PdfName or PdfString)
        {
            byte[] key = destination is PdfName name ? name.Bytes.ToArray() : ((PdfString)destination).Bytes.ToArray();
            destination = Deref(document, Deref(document, catalog.Get("Dests")) is PdfDictionary dests
                    ? dests.FirstOrDefault(entry => entry.Key.Bytes.SequenceEqual(key)).Value : null)
                ?? Find(document, Deref(document, (Deref(document, catalog.Get("Names")) as PdfDictionary)?.Get("Dests")), key, 0);
        }
        if (destination is PdfDictionary wrapped) destination = Deref(document, wrapped.Get("D"));
        return destination is PdfArray { Count: > 0 } array
            ? array[0] switch
            {
                PdfIndirectReference page => pages.TryGetValue(page.ObjectNumber, out int index) ? index : null,
                PdfInteger number when number.Value >= 0 && number.Value < pages.Count => (int)number.Value,
                _ => null,
            }
            : null;
    }

    /// <summary>Looks <paramref name="key"/> up in a name tree.</summary>
    private static PdfObject? Find(PdfDocument document, PdfObject? node, byte[] key, int depth)
    {
        if (depth > 32 || node is not PdfDictionary tree) return null;
        if (Deref(document, tree.Get("Names")) is PdfArray names)
            for (int i = 0; i + 1 < names.Count; i += 2)
                if (Deref(document, names[i]) is PdfString name && name.Bytes.Span.SequenceEqual(key))
                    return Deref(document, names[i + 1]);
        if (Deref(document, tree.Get("Kids")) is PdfArray kids)
            foreach (var kid in kids)
                if (Find(document, Deref(document, kid), key, depth + 1) is { } found)
                    return found;
        return null;
    }

    private static PdfObject? Deref(PdfDocument document, PdfObject? value)
        => value is PdfIndirectReference reference ? document.Resolve(reference) : value;
}
