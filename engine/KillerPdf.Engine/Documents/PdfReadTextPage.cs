using KillerPdf.Engine.Formats.Djvu;

namespace KillerPdf.Engine.Documents;

/// <summary>The text of one page of a native document (EPUB, DjVu) with the boxes of its runs and
/// what could not be read as it is.</summary>
public sealed record PdfReadTextPage(string Text, IReadOnlyList<PdfReadTextRegion> Regions, IReadOnlyList<DjvuDiagnostic> Diagnostics);

/// <summary>The run of <see cref="PdfReadTextPage.Text"/> from <paramref name="Start"/> for
/// <paramref name="Length"/> characters and its box, in points relative to the page's lower-left
/// corner.</summary>
public sealed record PdfReadTextRegion(int Start, int Length, PdfContentBounds Bounds);
