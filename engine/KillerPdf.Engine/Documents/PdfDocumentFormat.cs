namespace KillerPdf.Engine.Documents;

/// <summary>The kind of file a document was read from. <see cref="DjVu"/> is the same value as
/// <see cref="Djvu"/>: callers spell it both ways.</summary>
public enum PdfDocumentFormat
{
    Pdf,
    Epub,
    Xps,
    Djvu,
    DjVu = Djvu,
}
