using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Editing;

/// <summary>
/// Changes a document's pages by an incremental update: pages imported from another document,
/// content replaced, rotation set, thumbnails dropped. Page indices count the pages as the edits
/// so far leave them.
/// </summary>
public sealed class PdfIncrementalPageEditor(PdfDocument document)
{
    private readonly PdfIncrementalUpdateBuilder _update = new(document);
    private (int Root, List<(int Page, int Parent)> Pages)? _tree;

    /// <summary>
    /// Copies the pages <paramref name="pageIndices"/> of <paramref name="source"/>, with what they
    /// use, in to stand before page <paramref name="insertAt"/> (at the end when it equals the page
    /// count). Only the parent node that takes them and its ancestors change in the page tree.
    /// </summary>
    public PdfIncrementalPageEditor InsertImportedPages(int insertAt, PdfDocument source, IReadOnlyList<int> pageIndices)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(pageIndices);
        var (root, pages) = Tree();
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)insertAt, (uint)pages.Count, nameof(insertAt));
        var sourcePages = PdfPageTree.Read(source.CrossReferences.Trailer, source.Resolve).Pages;

        // The new pages join the parent of the page they go before, or of the last page.
        var neighbour = pages.Count == 0 ? ((int Page, int Parent)?)null : pages[Math.Min(insertAt, pages.Count - 1)];
        int parent = neighbour?.Parent ?? root;
        var node = (PdfDictionary)_update.Current(parent);
        var kids = (_update.Current(node.Get("Kids")) as PdfArray ?? new PdfArray([])).ToList();
        int at = neighbour is { } next
            ? kids.FindIndex(kid => kid is PdfIndirectReference reference && reference.ObjectNumber == next.Page) + (insertAt == pages.Count ? 1 : 0)
            : kids.Count;

        // Every imported page has its number first, so links and annotations between them stay joined.
        var imported = new Dictionary<int, int>();
        var numbers = pageIndices.Select(index =>
        {
            int page = sourcePages[index].Page, number = _update.Writer.Reserve();
            imported.TryAdd(page, number);
            return (Source: page, Number: number);
        }).ToList();
        var copier = new PdfObjectCopier(source.Resolve, _update.Writer.Reserve, (number, value) => _update.ReplaceObject(number, value)) { Pages = imported };
        foreach (var (page, number) in numbers)
            _update.ReplaceObject(number, ((PdfDictionary)copier.Copy(PdfPageTree.Detached(page, source.Resolve)))
                .With("Parent", new PdfIndirectReference(parent, 0)));
        copier.Finish();

        kids.InsertRange(at, numbers.Select(page => new PdfIndirectReference(page.Number, 0)));
        _update.ReplaceObject(parent, node.With("Kids", new PdfArray(kids)));
        // The parent and every ancestor count the new pages.
        var seen = new HashSet<int>();
        for (int current = parent; current > 0 && seen.Add(current);)
        {
            var dictionary = (PdfDictionary)_update.Current(current);
            long count = _update.Current(dictionary.Get("Count")) is PdfInteger counted ? counted.Value : 0;
            _update.ReplaceObject(current, dictionary.With("Count", new PdfInteger(count + numbers.Count)));
            current = dictionary.Get("Parent") is PdfIndirectReference up ? up.ObjectNumber : 0;
        }
        _tree = null;
        return this;
    }

    /// <summary>Replaces the page's content with <paramref name="content"/> (its resources stay).</summary>
    public PdfIncrementalPageEditor SetPageContent(int pageIndex, ReadOnlyMemory<byte> content)
    {
        var stream = content.IsEmpty
            ? new PdfStream(new PdfDictionary([]), ReadOnlyMemory<byte>.Empty)
            : new PdfStream(new PdfDictionary([new(PdfIncrementalUpdateBuilder.Name("Filter"), PdfIncrementalUpdateBuilder.Name("FlateDecode"))]),
                PdfObjectWriter.Deflate(content.Span));
        return Change(pageIndex, page => page.With("Contents", new PdfIndirectReference(_update.Add(stream), 0)));
    }

    /// <summary>Drops the page's thumbnail image, which would no longer show the page.</summary>
    public PdfIncrementalPageEditor ClearPageThumbnail(int pageIndex) => Change(pageIndex, page => page.With("Thumb", null));

    /// <summary>Sets the page's /Rotate to <paramref name="degrees"/>, a multiple of 90, as a value from 0 to 270.</summary>
    public PdfIncrementalPageEditor SetRotation(int pageIndex, int degrees)
        => Change(pageIndex, page => page.With("Rotate", new PdfInteger((degrees % 360 + 360) % 360)));

    /// <summary>Sets the page's /CropBox to the rectangle (<paramref name="left"/>, <paramref name="bottom"/>,
    /// <paramref name="right"/>, <paramref name="top"/>) of its user space.</summary>
    public PdfIncrementalPageEditor SetCropBox(int pageIndex, double left, double bottom, double right, double top)
        => Change(pageIndex, page => page.With("CropBox", new PdfArray([new PdfReal(left), new PdfReal(bottom), new PdfReal(right), new PdfReal(top)])));

    public byte[] Build() => _update.Build();

    private PdfIncrementalPageEditor Change(int pageIndex, Func<PdfDictionary, PdfDictionary> change)
    {
        int page = Tree().Pages[pageIndex].Page;
        _update.ReplaceObject(page, change((PdfDictionary)_update.Current(page)));
        return this;
    }

    private (int Root, List<(int Page, int Parent)> Pages) Tree() => _tree ??= _update.PageTree();
}
