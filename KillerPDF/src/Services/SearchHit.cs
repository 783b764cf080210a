using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// One find, with the position of the text it matched and the character run it covers.
/// </summary>
/// <remarks>
/// A hit with no geometry is found, and it sorts with the rest, but it cannot be marked or drawn.
/// </remarks>
internal sealed record SearchHit(int page, double left, double bottom, double right, double top, int Start, int Length)
{
    /// <summary>
    /// No initializer is given, so a hit built without one carries the enum's default source.
    /// </summary>
    internal SearchTextSource Source { get; init; }

    /// <summary>
    /// Whether a rectangle could be resolved for this hit.
    /// </summary>
    internal bool HasGeometry { get; init; } = true;

    /// <summary>
    /// Whether a rendered match was anchored against the stored word stream.
    /// </summary>
    internal bool Located { get; init; } = true;

    /// <summary>
    /// The match's glyph rectangles in content-stream order. Masking several runs of one match
    /// with a single rectangle would blank every word between them; the enclosing rectangle
    /// survives only as the bounding box.
    /// </summary>
    internal IReadOnlyList<PdfContentBounds> Areas { get; init; } = Array.Empty<PdfContentBounds>();

    /// <summary>
    /// The on-page rectangle of this hit.
    /// </summary>
    /// <remarks>
    /// A pure function of the hit, kept here so the viewer's outline, the find-bar marker and a
    /// redaction cannot each maintain their own copy of the arithmetic.
    /// </remarks>
    internal (int Page, double Left, double Bottom, double Right, double Top) Rectangle =>
        (page, left, bottom, right, top);
}
