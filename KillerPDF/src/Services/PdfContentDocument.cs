using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// A PDF's pages as text with letter boxes, for search and redaction. Pages are read one at a
/// time, so one page that cannot be read leaves the others readable.
/// </summary>
internal sealed class PdfContentDocument : IDisposable
{
    private readonly PdfDocument _document;

    private PdfContentDocument(PdfDocument document)
    {
        _document = document;
        NumberOfPages = PdfPageInformation.Read(document).Count;
    }

    /// <exception cref="InvalidOperationException">The file stays locked.</exception>
    internal static PdfContentDocument Open(byte[] source, OpenedProtection? protection = null)
        => new(PdfEngineIntegration.OpenForReading(source, protection));

    internal static PdfContentDocument Open(string path) => Open(File.ReadAllBytes(path));

    internal int NumberOfPages { get; }

    /// <param name="pageNumber">1-based.</param>
    internal PdfPageContent GetPage(int pageNumber) => PdfPageContent.Read(_document, pageNumber - 1);

    /// <summary>The parsed document holds nothing but memory; each page's text is read under its own PDFium handle.</summary>
    public void Dispose()
    {
    }
}
