using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>A link annotation: its place in the page's /Annots and its /Rect in the page's user space.</summary>
public sealed record PdfLinkInfo(int AnnotationIndex, double Left, double Bottom, double Right, double Top)
{
    /// <summary>The page its destination (or GoTo action) points to; null when none in this file.</summary>
    public int? PageIndex { get; init; }

    /// <summary>The address of its URI action; null when it has none.</summary>
    public string? Uri { get; init; }
}

/// <summary>Reads the link annotations of a page.</summary>
public static class PdfLinkReader
{
    /// <summary>The page's links that have a /Rect, in /Annots order; none when its /Annots cannot be read.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfLinkInfo> ReadPage(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = new PageAnnotations(document);
        var links = new List<PdfLinkInfo>();
        var numbers = new Dictionary<int, int>();
        foreach (int number in document.PageObjectNumbers())
            numbers.TryAdd(number, numbers.Count);
        document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root);
        var catalog = pages.Deref(root) as PdfDictionary ?? new PdfDictionary([]);
        foreach (var (index, _, annotation) in pages.Read(pageIndex) ?? [])
            if (annotation is not null && pages.Deref(annotation.Get("Subtype")) is PdfName subtype
                && subtype.ValueAsLatin1() == "Link" && pages.Rect(annotation) is { } rect)
                links.Add(new(index, rect.Left, rect.Bottom, rect.Right, rect.Top)
                {
                    PageIndex = PdfBookmarkReader.Target(document, catalog, annotation, numbers),
                    Uri = pages.Deref(annotation.Get("A")) is PdfDictionary action ? pages.Text(action, "URI") : null,
                });
        return links;
    }
}
