using System.Windows;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Rendering;
using KillerPDF.Presentation;

namespace KillerPDF.Services;

/// <summary>The JPEG-free replacement for one visual cell inside an existing whole-page paint.</summary>
internal static class VisibleDetail
{
    internal const int MaximumSize = 6144;

    internal readonly record struct Tile(byte[] Pixels, int Width, int Height, VisibleRenderRegion Region,
        PdfViewingPixels Viewing);

    /// <summary>Where a visible tile belongs inside the existing whole-page image.</summary>
    internal readonly record struct TilePlacement(Rect Box, bool OneToOne);

    /// <summary>The larger whole-page size the queued detail may use. Null when the request is no
    /// more detailed than the current raster, which therefore already shows it.</summary>
    internal static int? DetailMaximum(double deviceWidth, double deviceHeight,
        int baseWidth, int baseHeight)
    {
        // Target long edge is rounded up and held to 1..6144.
        int maximum = Math.Clamp((int)Math.Ceiling(Math.Max(deviceWidth, deviceHeight)),
            1, MaximumSize);
        // A difference of one pixel counts as the same size, so rounding noise does not queue a
        // redundant render.
        return Math.Abs(maximum - Math.Max(baseWidth, baseHeight)) <= 1 ? null : maximum;
    }

    /// <summary>Where the sharp tile belongs within the existing page raster, in DIPs.
    /// After a size refresh the engine leaves rounding to the client, so the tile is
    /// scaled back with the raster's own factors and only snapped back to whole device
    /// cells. The raster is therefore never trusted to be pixel-exact, and the draw can
    /// neither stretch most of a tile by a device pixel nor smear two cells sharing a seam.</summary>
    internal static TilePlacement Placement(System.Windows.Point imageScreenOrigin,
        double deviceWidth, double deviceHeight, double imageWidth, double imageHeight,
        VisibleRenderRegion region, int pixelWidth, int pixelHeight)
    {
        // More than two device pixels of disagreement means the layout is mid-resize.
        if (Math.Abs(region.DisplayWidth - deviceWidth) > 2
            || Math.Abs(region.DisplayHeight - deviceHeight) > 2)
        {
            // The pending size refresh will replace this frame. Keep its scale, then
            // cover the old raster's exact tile instead of inventing centimetres of
            // slack: a model/layout disagreement paints, it does not burn a margin.
            return new TilePlacement(new Rect(
                imageWidth * region.DisplayLeft / region.DisplayWidth,
                imageHeight * region.DisplayTop / region.DisplayHeight,
                imageWidth * pixelWidth / region.DisplayWidth,
                imageHeight * pixelHeight / region.DisplayHeight), false);
        }

        double xScale = deviceWidth / imageWidth;
        double yScale = deviceHeight / imageHeight;
        double rawLeft = imageScreenOrigin.X + deviceWidth * region.DisplayLeft / region.DisplayWidth;
        double rawTop = imageScreenOrigin.Y + deviceHeight * region.DisplayTop / region.DisplayHeight;
        // Only the tile origin is snapped to whole device pixels; the size keeps its exact scale
        // so neighbouring tiles meet at a shared seam.
        double left = Math.Round(rawLeft) - imageScreenOrigin.X;
        double top = Math.Round(rawTop) - imageScreenOrigin.Y;
        return new TilePlacement(new Rect(left / xScale, top / yScale,
            pixelWidth / xScale, pixelHeight / yScale), true);
    }

    /// <summary>Renders the already-packaged NDC cell under the exact active transform. Returns null
    /// when the request is no more detailed than the current raster.</summary>
    internal static Tile? TryRender(IVisibleRegionSource source, int page,
        double deviceWidth, double deviceHeight, int baseWidth, int baseHeight,
        int rotation, double left, double top, double right, double bottom,
        PdfDocumentProofSettings? proof,
        PdfSdrDisplayConverter monitor, Func<(int W, int H), VisibleRenderRegion, BitmapHelpers.FracRect[]>? invertKeep,
        CancellationToken cancellationToken)
    {
        if (DetailMaximum(deviceWidth, deviceHeight, baseWidth, baseHeight) is not int maximum)
            return null;

        return Render(source, page, maximum, rotation,
            left, top, right, bottom, proof, monitor, invertKeep, cancellationToken);
    }

    /// <summary>Renders a visible region without consulting the NDC845 scale policy. This is both
    /// the zoom detail path and the independent proof underneath a preview seam sample.</summary>
    internal static Tile Render(IVisibleRegionSource source, int page, int maximum, int rotation,
        double left, double top, double right, double bottom,
        PdfDocumentProofSettings? proof, PdfSdrDisplayConverter monitor,
        Func<(int W, int H), VisibleRenderRegion, BitmapHelpers.FracRect[]>? invertKeep,
        CancellationToken cancellationToken)
    {
        using var lease = source.RentRegion(cancellationToken);
        var (pageWidth, pageHeight) = lease.Dimensions(page, maximum, maximum);
        VisibleRenderRegion? maybeRegion = VisibleRenderRegion.Create(pageWidth, pageHeight,
            rotation, left, top, right, bottom);
        // An empty or unusable region yields no tile, and is reported as cancellation so callers
        // treat it like a superseded request.
        if (maybeRegion is not { } region)
            throw new OperationCanceledException();

        var viewing = PdfViewingFrameConversion.Render(
            requested => lease.RenderFrameRegion(page, maximum, maximum, region,
                cancellationToken, requested),
            // Pdfium cannot prepare this request; ordinary SDR is the explicit fallback.
            () => lease.RenderRegion(page, maximum, maximum, region.Left,
                region.Top, region.Width, region.Height, cancellationToken),
            proof, monitor, cancellationToken);
        byte[] pixels = viewing.Pixels;
        int width = region.Width;
        int height = region.Height;
        if (invertKeep is not null)
            BitmapHelpers.InvertBgraInPlaceExcept(pixels, width, height, invertKeep((pageWidth, pageHeight), region));
        // The draw transform is Rotate then Scale: the transpose applies to the image
        // itself. The page frame stays unrotated, so the horizontal scalar factor
        // belongs to width and the vertical one belongs to height after this point.
        if (rotation != 0)
        {
            (pixels, width, height) = BitmapHelpers.RotateBitmap(pixels, width, height, rotation);
        }

        return new Tile(pixels, width, height, region, viewing);
    }
}
