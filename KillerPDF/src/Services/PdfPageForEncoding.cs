/*
 * Carries a page's pixel size, pixel bytes and diagnostic messages together.
 */
namespace KillerPDF.Services;

internal readonly record struct PdfPageForEncoding(
    int Width,
    int Height,
    ReadOnlyMemory<byte> Pixels,
    IReadOnlyList<string> Diagnostics);
