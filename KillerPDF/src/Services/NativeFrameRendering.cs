using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using KillerPdf.Engine.ColorManagement;

namespace KillerPDF.Services;

/// <summary>
/// The one way a native revision turns a page into pixels: the frame is
/// fitted to the caller's bounds, rendered under a lease rented from the
/// revision, and returned with its gamut warnings marked.
/// </summary>
internal static class NativeFrameRendering
{
    /// <summary>One page frame, shell-fitted, on the caller's deadline.</summary>
    internal static PdfRenderedFrame Render(
        PdfCapturedReadRevision revision,
        int page,
        int maximumWidth,
        int maximumHeight,
        CancellationToken cancellationToken,
        PdfDocumentProofSettings? proof = null)
    {
        (int width, int height) = FittedSize(revision.GetPageGeometry(page), maximumWidth, maximumHeight);
        // The render's memory budget, doubled while proofing is on.
        int quotaMebibytes = proof?.Enabled == true ? 256 : 128;
        using PdfCapturedReadRevision.Lease lease = revision.Rent(cancellationToken);
        // Proofing doubles the memory budget: 128 MiB becomes 256, shifted into bytes, so 128 <<
        // 20 is 134,217,728.
        return lease.RenderFrame(
            page,
            new PdfRenderOptions(
                width,
                height,
                false,
                true,
                true,
                (long)quotaMebibytes << 20)
            {
                Proof = proof,
            }).WithGamutWarningsMarked(cancellationToken);
    }

    /// <summary>
    /// What one page occupies within a bound it must stay below - the
    /// viewer's fit rule, so an export sized to the screen keeps the page's
    /// aspect rather than stretching across it.
    /// </summary>
    internal static (int Width, int Height) FittedSize(
        PdfPageInformation geometry,
        int maximumWidth,
        int maximumHeight)
    {
        double width = geometry.Width;
        double height = geometry.Height;
        // Only exact 90 and 270 swap the sides; any other rotation value is laid out as upright.
        if (geometry.Rotation is 90 or 270)
        {
            // A page turned onto its side occupies the box with its sides
            // transposed.
            (width, height) = (height, width);
        }

        // The smaller ratio wins so both sides stay inside the bound. Example: a 600x800 page in
        // 300x300 scales by 0.375 to 225x300.
        double scale = Math.Min(maximumWidth / width, maximumHeight / height);
        // The clamp keeps each side at least 1 pixel and never above the bound, even after
        // rounding up; a zero-sized page or bound would reach this with infinite or NaN scale.
        return (
            Math.Clamp((int)Math.Round(width * scale), 1, maximumWidth),
            Math.Clamp((int)Math.Round(height * scale), 1, maximumHeight));
    }
}
