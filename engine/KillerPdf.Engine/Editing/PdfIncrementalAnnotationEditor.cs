using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Editing;

/// <summary>Removes annotations from pages by an incremental update.</summary>
public sealed class PdfIncrementalAnnotationEditor(PdfDocument document)
{
    private readonly PdfIncrementalUpdateBuilder _update = new(document);
    private List<(int Page, int Parent)>? _pages;

    /// <summary>
    /// Takes entry <paramref name="annotationIndex"/> out of the page's /Annots as the edits so far
    /// leave it, so callers remove from the highest index down. The annotation object stays in the
    /// file, unreferenced.
    /// </summary>
    public void RemoveAnnotationAt(int pageIndex, int annotationIndex)
    {
        int page = (_pages ??= _update.PageTree().Pages)[pageIndex].Page;
        var dictionary = (PdfDictionary)_update.Current(page);
        var annotations = (_update.Current(dictionary.Get("Annots")) as PdfArray)?.ToList() ?? [];
        annotations.RemoveAt(annotationIndex);
        _update.ReplaceObject(page, dictionary.With("Annots", annotations.Count == 0 ? null : new PdfArray(annotations)));
    }

    public byte[] Build() => _update.Build();
}
