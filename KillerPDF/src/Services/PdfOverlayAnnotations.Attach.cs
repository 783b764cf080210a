namespace KillerPDF.Services;

public static partial class PdfOverlayAnnotations
{
    /// <summary>
    /// A picture lifted out of the document's own content. Overlays holding one are written as
    /// version 2, which readers that do not know the mark skip.
    /// </summary>
    internal static bool IsSourcePdfImage(PageAnnotation annotation)
        => annotation is ImageAnnotation { SourcePdfImage: true };
}
