using System.Globalization;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Editing;

/// <summary>Adds and removes annotations on pages by an incremental update.</summary>
public sealed class PdfIncrementalAnnotationEditor(PdfDocument document)
{
    private readonly PdfIncrementalUpdateBuilder _update = new(document);
    private List<(int Page, int Parent)>? _pages;
    private IReadOnlyList<PdfPageInformation>? _boxes;

    /// <summary>
    /// Appends a printable annotation of <paramref name="subtype"/> (Stamp, FreeText, ...) to the
    /// page's /Annots, drawn by <paramref name="appearance"/> as its normal appearance. As for an
    /// editable overlay, the appearance draws the page as shown, turned by
    /// <paramref name="rotation"/> with the origin at the shown lower-left corner;
    /// (<paramref name="left"/>, <paramref name="bottom"/>, <paramref name="right"/>,
    /// <paramref name="top"/>) is the area it covers there, and the annotation's /Rect is that area
    /// on the page. Returns the annotation's object number.
    /// </summary>
    public int AddAnnotation(int pageIndex, string subtype, PdfContentStreamBuilder appearance,
        double left, double bottom, double right, double top, int rotation, string? contents = null)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        int page = (_pages ??= _update.PageTree().Pages)[pageIndex].Page;
        var box = (_boxes ??= PdfPageInformation.Read(document))[pageIndex];
        double w = box.Width, h = box.Height;
        // The shown space back onto the unrotated box, as PdfEditablePageOverlayEditor turns it.
        var (a, b, c, d, e, f) = ((rotation % 360 + 360) % 360) switch
        {
            90 => (0.0, 1.0, -1.0, 0.0, w, 0.0),
            180 => (-1.0, 0.0, 0.0, -1.0, w, h),
            270 => (0.0, -1.0, 1.0, 0.0, 0.0, h),
            _ => (1.0, 0.0, 0.0, 1.0, 0.0, 0.0),
        };
        double[] xs = [a * left + c * bottom + e, a * right + c * bottom + e, a * left + c * top + e, a * right + c * top + e];
        double[] ys = [b * left + d * bottom + f, b * right + d * bottom + f, b * left + d * top + f, b * right + d * top + f];
        string resources = appearance.WriteResources(_update.Writer);
        int form = _update.Writer.Add("<< /Type /XObject /Subtype /Form /BBox [" + N(left, bottom, right, top) + "] /Matrix [" + N(a, b, c, d, e, f) +
            "] /Resources " + resources + " /Filter /FlateDecode >>", PdfObjectWriter.Deflate(appearance.Content));
        string text = contents is null ? "" : " /Contents " + PdfIncrementalUpdateBuilder.Text(new PdfString((byte[])[0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(contents)]));
        // A free-text annotation must say how a reader that redraws it sets its text.
        string defaults = subtype == "FreeText" ? " /DA (/Helv 12 Tf 0 g)" : "";
        int annotation = _update.Writer.Add("<< /Type /Annot /Subtype /" + subtype + " /Rect [" +
            N(box.Left + xs.Min(), box.Bottom + ys.Min(), box.Left + xs.Max(), box.Bottom + ys.Max()) + "] /F 4 /P " + page + " 0 R /AP << /N " + form +
            " 0 R >>" + text + defaults + " >>");
        var dictionary = (PdfDictionary)_update.Current(page);
        var annotations = (_update.Current(dictionary.Get("Annots")) as PdfArray)?.ToList() ?? [];
        annotations.Add(new PdfIndirectReference(annotation, 0));
        _update.ReplaceObject(page, dictionary.With("Annots", new PdfArray(annotations)));
        return annotation;
    }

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

    private static string N(params double[] values) => string.Join(" ", values.Select(value => value.ToString("0.#####", CultureInfo.InvariantCulture)));
}
