/*
 * Builds a layered preview of one PDF page. WriteLayers splits the page into two throwaway files:
 * a page-layer file with the saved Highlight annotations and any pending highlighter marks, and a
 * markup-layer file whose page content is emptied so only the other saved and pending annotations
 * remain. RenderLayer turns each file into a frozen Bgra32 bitmap. Stack then places the page
 * frame, stamps and markup in one host panel. The page is found by walking the page tree from the
 * catalog, and the annotation lists are rewritten through incremental updates of the source bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;

namespace KillerPDF.Services;

internal static class StampPreviewMarkup
{
    /// <summary>Stacks page frame, stamps and markup in one host, bottom to top.</summary>
    internal static void Stack(System.Windows.Controls.Panel host, System.Windows.UIElement page, System.Windows.UIElement stamps, System.Windows.UIElement markup)
    {
        // A panel draws later children over earlier ones, so this order puts the page frame at the
        // bottom and the markup on top.
        host.Children.Add(page);
        host.Children.Add(stamps);
        host.Children.Add(markup);
    }

    /// <summary>
    /// Only highlighter marks stay in the page layer; every other annotation
    /// goes to the markup layer.
    /// </summary>
    internal static bool StaysInPage(PageAnnotation annotation)
        => annotation is HighlightAnnotation highlight && PdfBurn.IsHighlighterMark(highlight);

    /// <summary>
    /// Page and markup as distinct page objects in one throwaway file, so
    /// the decoder reports markup in its own layer. The common case — no
    /// markup — writes nothing and returns false.
    /// </summary>
    internal static bool WriteLayers(
        string clean, string pageLayer, string markupLayer,
        int pageIndex,
        IReadOnlyDictionary<int, List<PageAnnotation>> annotations,
        IReadOnlyDictionary<int, (int W, int H)> renderDims,
        IReadOnlyDictionary<int, int> rotations)
    {
        // A page with no pending annotations counts as an empty list, so only its saved
        // annotations decide whether layers are written.
        var all = annotations.TryGetValue(pageIndex, out var page) ? page : [];
        var document = PdfDocument.Open(File.ReadAllBytes(clean));
        var (reference, dictionary) = Page(document, pageIndex);
        List<PdfObject> existing = dictionary.TryGetValue(AnnotsName, out var value)
            && Resolve(document, value) is PdfArray array
                ? array.ToList()
                : [];
        // When nothing is saved and nothing is pending, neither file is written.
        if (existing.Count == 0 && all.Count == 0)
            return false;
        // Saved highlights stay with the page layer; every other saved
        // annotation moves to the markup layer.
        List<PdfObject> typed = existing.Where(annotation => IsSavedHighlight(document, annotation)).ToList();
        List<PdfObject> saved = existing.Where(annotation => !IsSavedHighlight(document, annotation)).ToList();
        // The page layer keeps only the saved highlights. If there are none, WithAnnotations
        // removes the Annots entry entirely.
        File.WriteAllBytes(pageLayer, WithAnnotations(document, reference, dictionary, typed));
        List<PageAnnotation> pageMarks = all.Where(StaysInPage).ToList();
        if (pageMarks.Count > 0)
            PdfEngineBurn.Burn(
                pageLayer,
                new Dictionary<int, List<PageAnnotation>> { [pageIndex] = pageMarks },
                renderDims, null, pageIndex, rotations: rotations, baseColors: false);
        byte[] clearedDocument = WithAnnotations(document, reference, dictionary, saved);
        // The markup copy is reopened from the cleared bytes and its page content is set to empty.
        // This keeps the page drawing out of the markup layer, so it does not appear twice in the
        // stack.
        File.WriteAllBytes(markupLayer, new PdfIncrementalPageEditor(PdfDocument.Open(clearedDocument)).SetPageContent(pageIndex, ReadOnlyMemory<byte>.Empty).Build());
        List<PageAnnotation> others = all.Where(annotation => !StaysInPage(annotation)).ToList();
        if (others.Count > 0)
        {
            // Pending annotations that are not highlighter marks are burned into the markup file
            // only.
            PdfEngineBurn.Burn(
                markupLayer,
                new Dictionary<int, List<PageAnnotation>> { [pageIndex] = others },
                renderDims, null, pageIndex, marks: true, rotations: rotations);
        }
        return true;
    }

    internal static System.Windows.Media.Imaging.BitmapSource RenderLayer(string path, int pageIndex, int maximumPixels, int rotation)
    {
        using var session = PdfPageRenderSession.OpenEngineFirst(path, maximumPixels, maximumPixels);
        var rendered = session.RenderPage(pageIndex, keepAnnotations: true, pageContentOnly: true);
        byte[] pixels = rendered.Pixels;
        int width = rendered.Width, height = rendered.Height;
        // Rotations of 0, 360 or -360 skip the rotate step. Other rotations, such as 90, go
        // through RotateBitmap, which also returns the swapped width and height.
        if (rotation % 360 != 0)
            (pixels, width, height) = BitmapHelpers.RotateBitmap(pixels, width, height, rotation);
        // The stride is four bytes per Bgra32 pixel, so a width of 1000 gives 4000. The checked
        // multiply throws on overflow instead of wrapping.
        var image = System.Windows.Media.Imaging.BitmapSource.Create(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, checked(width * 4));
        image.Freeze();
        return image;
    }

    private static bool IsSavedHighlight(PdfDocument document, PdfObject annotation)
        => Resolve(document, annotation) is PdfDictionary dictionary
           && dictionary.TryGetValue(SubtypeName, out var subtype)
           && Resolve(document, subtype) is PdfName name
           && name.ValueAsLatin1() == "Highlight";

    private static byte[] WithAnnotations(
        PdfDocument document, PdfIndirectReference reference, PdfDictionary page, List<PdfObject> keep)
    {
        // Every page entry except Annots is kept, and Annots is added back only when the list is
        // non-empty. The new dictionary replaces the page's own object number, so existing
        // references still reach it.
        var entries = page.Where(entry => !entry.Key.Equals(AnnotsName));
        if (keep.Count > 0) entries = entries.Append(new KeyValuePair<PdfName, PdfObject>(AnnotsName, new PdfArray(keep)));
        return new PdfIncrementalUpdateBuilder(document).ReplaceObject(reference.ObjectNumber, new PdfDictionary(entries)).Build();
    }

    private static (PdfIndirectReference Reference, PdfDictionary Dictionary) Page(PdfDocument document, int pageIndex)
    {
        if (!document.CrossReferences.TryGetTrailerValue(RootName, out var root) || Resolve(document, root) is not PdfDictionary catalog || !catalog.TryGetValue(PagesName, out var first))
            throw new InvalidDataException("The PDF has no page tree.");
        // remaining counts down across leaves in tree order; for example, pageIndex 2 skips two
        // leaves and takes the third. The active set holds the current recursion path, so a cycle
        // in Kids throws. visited and depth put limits on hostile trees.
        int remaining = pageIndex, visited = 0;
        var active = new HashSet<int>();
        (PdfIndirectReference Reference, PdfDictionary Dictionary)? found = null;
        bool Visit(PdfObject node, int depth)
        {
            // Every node must be an indirect reference that resolves to a dictionary, or the whole
            // tree is rejected.
            if (depth > 256 || ++visited > 1_000_000 || node is not PdfIndirectReference reference || !active.Add(reference.ObjectNumber) || document.Resolve(reference) is not PdfDictionary page)
                throw new InvalidDataException("The page tree is invalid.");
            try
            {
                if (page.TryGetValue(KidsName, out var kids))
                {
                    if (Resolve(document, kids) is not PdfArray items) throw new InvalidDataException("The page tree is invalid.");
                    foreach (var item in items) if (Visit(item, depth + 1)) return true;
                    return false;
                }
                // Any node without Kids counts as a leaf page.
                if (remaining-- > 0) return false;
                found = (reference, page);
                return true;
            }
            finally { active.Remove(reference.ObjectNumber); }
        }
        // If the tree has fewer than pageIndex + 1 leaves, Visit returns false and the index is
        // reported as out of range.
        return Visit(first, 0) && found is { } value
            ? value
            : throw new ArgumentOutOfRangeException(nameof(pageIndex));
    }

    private static PdfObject Resolve(PdfDocument document, PdfObject value) => value is PdfIndirectReference reference ? document.Resolve(reference) : value;
    private static readonly PdfName AnnotsName = new("Annots"u8);
    private static readonly PdfName SubtypeName = new("Subtype"u8);
    private static readonly PdfName KidsName = new("Kids"u8);
    private static readonly PdfName PagesName = new("Pages"u8);
    private static readonly PdfName RootName = new("Root"u8);
}
