using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

internal static class ReadOnlyOriginal
{
    internal static (PdfWorkingDocument Document, OpenedProtection Protection) Open(
        string path,
        OpenedProtection known)
    {
        return (PdfWorkingDocument.Open(path, known, true), known);
    }

    internal static (PdfWorkingDocument Document, OpenedProtection Protection) Restore(
        string path,
        OpenedProtection tabProtection)
    {
        return Open(path, tabProtection);
    }
}
