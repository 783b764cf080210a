using KillerPdf.Engine.Formats.Djvu;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A page's text with where it stands: each region covers <c>Length</c> characters of
/// <see cref="Text"/> from <c>Start</c>, its box relative to the page's lower-left corner, in
/// points. The diagnostics tell what of the page's text could not be read.
/// </summary>
public sealed record PdfReadTextPage(string Text, IReadOnlyList<PdfReadTextRegion> Regions, IReadOnlyList<DjvuDiagnostic> Diagnostics);

public sealed record PdfReadTextRegion(int Start, int Length, PdfContentBounds Bounds);
