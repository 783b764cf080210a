using static KillerPdf.Engine.Diagnostics.SharpRead;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// One widget of a form field on a page: the field's fully qualified name, its /MaxLen (0 when it
/// sets none), the widget's index in the page's /Annots and its rectangle in page space.
/// </summary>
public sealed record PdfFormWidgetInfo(string FieldName, int MaximumLength, int AnnotationIndex,
    double Left, double Bottom, double Right, double Top);

/// <summary>Reads the form field widgets of a document's pages; the field tree is read once.</summary>
/// <exception cref="InvalidOperationException">The document is still locked.</exception>
public sealed class PdfFormWidgetReader(PdfDocument document)
{
    private readonly ILookup<int, PdfFormWidgetInfo> _pages = ReadAll(document);

    /// <summary>The widgets on page <paramref name="pageIndex"/>, in /Annots order.</summary>
    public IEnumerable<PdfFormWidgetInfo> Read(int pageIndex) => _pages[pageIndex];

    public static IReadOnlyList<PdfFormWidgetInfo> ReadPage(PdfDocument document, int pageIndex) =>
        [.. new PdfFormWidgetReader(document).Read(pageIndex)];

    private static ILookup<int, PdfFormWidgetInfo> ReadAll(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var annotations = Annotations(document.Sharp);
        var widgets = new List<(int Page, PdfFormWidgetInfo Info)>();
        foreach (var (field, name) in Fields(document.Sharp))
        {
            // /MaxLen is inheritable, so a widget kid takes its field's limit.
            int maximum = (int)(Number(field, "/MaxLen") ?? 0);
            foreach (var widget in Widgets(field))
            {
                var placed = annotations.FirstOrDefault(item => ReferenceEquals(item.Annotation, widget));
                if (placed.Annotation is null || Array(widget, "/Rect") is not { Elements.Count: 4 } rect) continue;
                double[] corners = [.. rect.Elements.Select(item => Number(item) ?? 0)];
                widgets.Add((placed.Page, new PdfFormWidgetInfo(name, maximum, placed.Index,
                    Math.Min(corners[0], corners[2]), Math.Min(corners[1], corners[3]),
                    Math.Max(corners[0], corners[2]), Math.Max(corners[1], corners[3]))));
            }
        }
        return widgets.OrderBy(item => item.Info.AnnotationIndex).ToLookup(item => item.Page, item => item.Info);
    }
}
