using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// One annotation of a page that is neither a link, a form widget nor a redaction mark: notes,
/// markup, free text, stamps, drawings and their popups. <see cref="AnnotationIndex"/> is its place
/// in the page's /Annots; <see cref="Bounds"/> is its /Rect in the page's user space.
/// </summary>
public sealed record PdfCommentInfo(
    int PageIndex,
    int AnnotationIndex,
    int? ObjectNumber,
    string Subtype,
    string? Name,
    string? Contents,
    string? Author,
    PdfContentBounds? Bounds)
{
    /// <summary>The object number of the comment this one answers (/IRT); null when it answers none.</summary>
    internal int? InReplyTo { get; init; }
}

/// <summary>A comment and the comments that answer it through /IRT, in page and /Annots order.</summary>
public sealed record PdfCommentThread(PdfCommentInfo Comment, IReadOnlyList<PdfCommentThread> Replies)
{
    /// <summary>
    /// Groups what <see cref="PdfCommentReader.Read"/> returned into threads. A reply whose comment is
    /// not among them (removed, or on a page that could not be read) starts a thread of its own, and
    /// so does each comment of an /IRT loop.
    /// </summary>
    public static IReadOnlyList<PdfCommentThread> Group(IReadOnlyList<PdfCommentInfo> comments)
    {
        ArgumentNullException.ThrowIfNull(comments);
        var numbers = comments.Where(c => c.ObjectNumber is not null).Select(c => c.ObjectNumber!.Value).ToHashSet();
        var replies = comments.Where(c => c.InReplyTo is { } parent && parent != c.ObjectNumber && numbers.Contains(parent))
            .ToLookup(c => c.InReplyTo!.Value);
        var placed = new HashSet<PdfCommentInfo>(ReferenceEqualityComparer.Instance);
        var threads = comments.Where(c => c.InReplyTo is not { } parent || parent == c.ObjectNumber || !numbers.Contains(parent))
            .Select(Build).ToList();
        // What no root reached hangs in an /IRT loop; each such comment opens its own thread.
        threads.AddRange(comments.Where(c => !placed.Contains(c)).Select(Build));
        return threads;

        PdfCommentThread Build(PdfCommentInfo comment)
        {
            placed.Add(comment);
            var answers = comment.ObjectNumber is { } number
                ? replies[number].Where(reply => !placed.Contains(reply)).ToList()
                : [];
            placed.UnionWith(answers);
            return new(comment, [.. answers.Select(Build)]);
        }
    }
}

/// <summary>Reads the comments of a document's pages.</summary>
public static class PdfCommentReader
{
    /// <summary>
    /// Every comment of every page, in page and /Annots order. A page whose /Annots, or one of its
    /// entries, cannot be read is added to <paramref name="unreadablePages"/> with the comments that
    /// could be read from it; unless <paramref name="skipUnreadablePages"/>, it throws instead.
    /// </summary>
    /// <exception cref="InvalidDataException">A page's annotations cannot be read and
    /// <paramref name="skipUnreadablePages"/> is false.</exception>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfCommentInfo> Read(PdfDocument document, bool skipUnreadablePages, ICollection<int> unreadablePages)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(unreadablePages);
        var pages = new PageAnnotations(document);
        var comments = new List<PdfCommentInfo>();
        for (int pageIndex = 0; pageIndex < pages.PageCount; pageIndex++)
        {
            var annotations = pages.Read(pageIndex);
            bool unreadable = annotations is null;
            foreach (var (index, number, annotation) in annotations ?? [])
            {
                if (annotation is null || pages.Deref(annotation.Get("Subtype")) is not PdfName subtype)
                {
                    unreadable = true;
                    continue;
                }
                if (subtype.ValueAsLatin1() is "Link" or "Widget" or "Redact") continue;
                comments.Add(new(pageIndex, index, number, subtype.ValueAsLatin1(),
                    pages.Text(annotation, "NM"), pages.Text(annotation, "Contents"), pages.Text(annotation, "T"), pages.Rect(annotation))
                {
                    InReplyTo = (annotation.Get("IRT") as PdfIndirectReference)?.ObjectNumber,
                });
            }
            if (!unreadable) continue;
            if (!skipUnreadablePages) throw new InvalidDataException($"The annotations of page {pageIndex + 1} could not be read.");
            unreadablePages.Add(pageIndex);
        }
        return comments;
    }

    /// <summary>The length of each page's /Annots (0 when it has none or it cannot be read), by page.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<int> ReadPageAnnotationCounts(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = new PageAnnotations(document);
        return [.. Enumerable.Range(0, pages.PageCount).Select(page => pages.Read(page)?.Count ?? 0)];
    }
}

/// <summary>The /Annots of a document's pages, read through <see cref="PdfDocument.Resolve(int)"/>.</summary>
internal sealed class PageAnnotations(PdfDocument document)
{
    private readonly IReadOnlyList<int> _pages = document.PageObjectNumbers();

    internal int PageCount => _pages.Count;

    /// <summary>
    /// Each /Annots entry with its index, its object number (null when written directly) and its
    /// dictionary (null when the entry is none); null when the page or its /Annots cannot be read.
    /// </summary>
    internal IReadOnlyList<(int Index, int? ObjectNumber, PdfDictionary? Annotation)>? Read(int pageIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, _pages.Count);
        try
        {
            if (document.Resolve(_pages[pageIndex]) is not PdfDictionary page) return null;
            return Deref(page.Get("Annots")) switch
            {
                null or PdfNull => [],
                PdfArray array => [.. array.Select((item, index) =>
                    (index, (item as PdfIndirectReference)?.ObjectNumber, Deref(item) as PdfDictionary))],
                _ => null,
            };
        }
        catch (Exception error) when (error is NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }

    internal PdfObject? Deref(PdfObject? value) => value is PdfIndirectReference reference ? document.Resolve(reference) : value;

    internal string? Text(PdfDictionary dictionary, string key) => (Deref(dictionary.Get(key)) as PdfString)?.Text;

    /// <summary>The /Rect with its corners ordered; null when it is not four numbers.</summary>
    internal PdfContentBounds? Rect(PdfDictionary dictionary)
    {
        if (Deref(dictionary.Get("Rect")) is not PdfArray { Count: 4 } array) return null;
        double[] n = [.. array.Select(item => Deref(item) switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => double.NaN })];
        return n.All(double.IsFinite)
            ? new(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]))
            : null;
    }
}
