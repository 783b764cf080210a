namespace KillerPDF.Features;

/// <summary>The read-once form boxes for an Export OCR text pass: one read for the whole
/// range, each page from memory on demand, an unreadable file giving none rather than
/// failing the export.</summary>
internal sealed class OcrFormHints(Func<IReadOnlyList<IReadOnlyList<KillerPdf.Engine.Documents.PdfFormWidgetInfo>>> readAll)
{
    private readonly Func<IReadOnlyList<IReadOnlyList<KillerPdf.Engine.Documents.PdfFormWidgetInfo>>> _readAll = readAll;
    private IReadOnlyList<IReadOnlyList<KillerPdf.Engine.Documents.PdfFormWidgetInfo>>? _pages;

    internal IReadOnlyList<KillerPdf.Engine.Documents.PdfFormWidgetInfo> ForPage(int pageIndex)
    {
        // The first call pays for the read and any later call reuses it, even when the read failed
        // and left an empty list.
        _pages ??= Read();
        // A negative index becomes a huge unsigned value, so one comparison rejects both ends and
        // an out-of-range page gets no boxes.
        return (uint)pageIndex < (uint)_pages.Count ? _pages[pageIndex] : [];
    }

    private IReadOnlyList<IReadOnlyList<KillerPdf.Engine.Documents.PdfFormWidgetInfo>> Read()
    {
        try { return _readAll(); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            return [];
        }
    }
}
