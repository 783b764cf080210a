using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Documents;

/// <summary>Writes a document's outline (bookmarks) tree back in a new order.</summary>
public static class PdfBookmarkWriter
{
    /// <summary>
    /// The file with its outline items linked as <paramref name="items"/> orders and nests them
    /// (/Parent, /First, /Last, /Next, /Prev and /Count), appended as an incremental update. The
    /// items are those <see cref="PdfBookmarkReader.Read"/> gave for this document, rearranged; each
    /// keeps the rest of its dictionary (title, destination, style).
    /// </summary>
    /// <exception cref="InvalidOperationException">The document has no outline dictionary of its own to relink.</exception>
    public static byte[] Write(PdfDocument document, IReadOnlyList<PdfBookmarkInfo> items)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root)
            || (root is PdfIndirectReference at ? document.Resolve(at) : root) is not PdfDictionary catalog
            || catalog.Get("Outlines") is not PdfIndirectReference outlines
            || document.Resolve(outlines) is not PdfDictionary top)
            throw new InvalidOperationException("The document has no outline to write.");
        var update = new PdfIncrementalUpdateBuilder(document);
        update.ReplaceObject(outlines.ObjectNumber, Link(top, outlines, items, Visible(items)));
        return update.Build();

        // Links one level under its parent and returns the parent pointing at it.
        PdfDictionary Link(PdfDictionary parent, PdfIndirectReference self, IReadOnlyList<PdfBookmarkInfo> children, int? count)
        {
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                var reference = Reference(child);
                // A closed item counts its descendants as negative: those it would show when opened.
                int? shown = child.Children.Count == 0 ? null : (child.IsOpen ? 1 : -1) * Visible(child.Children);
                update.ReplaceObject(child.ObjectNumber, Link((PdfDictionary)document.Resolve(reference), reference, child.Children, shown)
                    .With("Parent", self)
                    .With("Prev", i > 0 ? Reference(children[i - 1]) : null)
                    .With("Next", i + 1 < children.Count ? Reference(children[i + 1]) : null));
            }
            return parent.With("First", children.Count > 0 ? Reference(children[0]) : null)
                .With("Last", children.Count > 0 ? Reference(children[^1]) : null)
                .With("Count", count is int value ? new PdfInteger(value) : null);
        }
    }

    /// <summary>The items shown at every level: each one, and the descendants of the open ones.</summary>
    private static int Visible(IReadOnlyList<PdfBookmarkInfo> items)
        => items.Sum(item => 1 + (item.IsOpen ? Visible(item.Children) : 0));

    private static PdfIndirectReference Reference(PdfBookmarkInfo item) => new(item.ObjectNumber, item.Generation);
}
