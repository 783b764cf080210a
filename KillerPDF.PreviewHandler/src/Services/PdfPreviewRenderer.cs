using System.Buffers;
using System.Diagnostics.Tracing;
using KillerPdf.Engine;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Services;

/// <summary>
/// Outcomes of looking up a proof profile.
/// </summary>
public enum ProofProfileResolutionKind { Matched, Missing, Changed, NotSelected, Invalid, Unreadable }
/// <summary>
/// Severity classes for diagnostics reported during rendering.
/// </summary>
internal enum PdfRenderDiagnosticKind { Information, Recovery, Degraded, OmittedContent }

/// <summary>
/// The preview pane's view of one file: opened once from the bytes Explorer handed over, then asked
/// for page sizes and for pages rendered at the pane's pixel size. Each render's diagnostics are
/// classified as the program classifies them, so a page the program would refuse to publish shows
/// as incomplete here too.
/// </summary>
internal sealed class PdfPreviewRenderer
{
    private readonly PdfPageRenderer? _renderer;

    private PdfPreviewRenderer(PdfDocument? document, bool isProtected)
    {
        IsProtected = isProtected;
        if (document is null) return;
        _renderer = new PdfPageRenderer(document);
        // Sizes are as the page is seen: PDFium draws a page turned by its /Rotate.
        Pages = [.. PdfPageInformation.Read(document).Select(page => page.Rotation is 90 or 270
            ? (page.Height * page.UserUnit, page.Width * page.UserUnit)
            : (page.Width * page.UserUnit, page.Height * page.UserUnit))];
    }

    /// <summary>The file needs a password to be read.</summary>
    internal bool IsProtected { get; }

    /// <summary>No bytes, bytes that are no readable PDF, or a PDF without pages.</summary>
    internal bool Failed => !IsProtected && Pages.Count == 0;

    /// <summary>Each page's visible size in points, rotation applied, in page order.</summary>
    internal IReadOnlyList<(double Width, double Height)> Pages { get; } = [];

    /// <summary>
    /// Never throws: the preview has nothing to show for a file it cannot read, whatever the
    /// reason, and says so through <see cref="Failed"/>.
    /// </summary>
    internal static PdfPreviewRenderer Open(byte[] data)
    {
        if (data.Length == 0) return new(null, false);
        try
        {
            var document = PdfDocument.OpenWithCompatibilityRecovery(data);
            return document.CanReadPageContent ? new(document, false) : new(null, true);
        }
        catch (Exception)
        {
            return new(null, false);
        }
    }

    /// <summary>
    /// One page as opaque BGRA pixels of exactly <paramref name="width"/> by
    /// <paramref name="height"/>; Complete is false when a diagnostic blocks publication.
    /// </summary>
    internal (PdfRenderedFrame Frame, bool Complete) Render(int pageIndex, int width, int height, CancellationToken cancellationToken)
    {
        var frame = (_renderer ?? throw new InvalidOperationException("The file has no pages to render."))
            .Render(pageIndex, new PdfRenderOptions(width, height), cancellationToken);
        return (frame, !PdfRenderCompleteness.Classify(frame.Diagnostics).Any(item => item.BlocksPublication));
    }
}
