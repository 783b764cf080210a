using System.Windows.Media.Imaging;

namespace KillerPDF.Services;

/// <summary>
/// Sizes and lays out a PDF page for printing, and renders it for that.
/// </summary>
internal static class PrintPagePlacement
{
    internal const int FitToPage = 0;
    internal const int ActualSize = 1;
    internal const int CustomScale = 2;
    internal const int ShrinkOversized = 3;

    /// <summary>
    /// The printed size of a page. It is turned a quarter only when auto-rotation is on, the page
    /// is fitted to the printable area and the page and the area differ in orientation.
    /// </summary>
    internal static Placement Place(
        double pageWidth,
        double pageHeight,
        double areaWidth,
        double areaHeight,
        int scaleMode,
        double customPercent,
        bool autoRotate)
    {
        // A page without a usable size fills the printable area, at least one unit each way,
        // unrotated.
        if (!Valid(pageWidth, pageHeight))
            return new Placement(Math.Max(1, areaWidth), Math.Max(1, areaHeight), false);

        // Square pages or square areas have no orientation, so they are never rotated.
        var rotated = autoRotate
            && scaleMode == FitToPage
            && pageWidth != pageHeight
            && areaWidth != areaHeight
            && (pageWidth > pageHeight) != (areaWidth > areaHeight);

        if (rotated)
            (pageWidth, pageHeight) = (pageHeight, pageWidth);

        // Despite the name this is the uniform fit factor for both sides. For example, a 612 by
        // 792 page into a 500 by 700 area gives min(0.817, 0.884) = 0.817.
        var fittedWidth = Math.Min(
            Math.Max(1, areaWidth) / pageWidth,
            Math.Max(1, areaHeight) / pageHeight);
        var scale = scaleMode switch
        {
            ActualSize => 1.0,
            CustomScale => customPercent / 100.0,
            ShrinkOversized => Math.Min(1.0, fittedWidth),
            _ => fittedWidth,
        };

        return new Placement(pageWidth * scale, pageHeight * scale, rotated);
    }

    /// <summary>
    /// The box a raster of the page is drawn into, in device pixels at the given resolution.
    /// The page is never enlarged beyond its own size to fill the placement.
    /// </summary>
    internal static (int Width, int Height) RasterBox(
        double pageWidth,
        double pageHeight,
        Placement placement,
        double dpi)
    {
        // Placement sizes are in 1/96-inch units, so this turns them into device pixels; 300 dpi
        // gives 3.125 pixels per unit.
        var pointsPerPixel = dpi / 96.0;
        if (!Valid(pageWidth, pageHeight))
        {
            return WithinRenderLimit(
                ProjectedPixels(placement.Width * pointsPerPixel),
                ProjectedPixels(placement.Height * pointsPerPixel));
        }

        // The page is measured unrotated, so a rotated placement's sides are swapped back before
        // fitting.
        var (maxWidth, maxHeight) = placement.Rotated
            ? (placement.Height, placement.Width)
            : (placement.Width, placement.Height);
        // Capped at 1 so the raster never exceeds the page's own size at this resolution.
        var fit = Math.Min(1, Math.Min(maxWidth / pageWidth, maxHeight / pageHeight));
        return WithinRenderLimit(
            ProjectedPixels(pageWidth * fit * pointsPerPixel),
            ProjectedPixels(pageHeight * fit * pointsPerPixel));
    }

    internal static (int Width, int Height) WithinRenderLimit(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Limits the raster to 128 mebipixels in total and 32768 pixels on each side.
        const double maxPixelCount = 128d * 1024 * 1024;
        var scale = Math.Min(
            1,
            Math.Min(
                Math.Sqrt(maxPixelCount / ((double)width * height)),
                32768d / Math.Max(width, height)));
        // Rounding down after scaling can still leave the area above the limit, so height is
        // trimmed until 4 bytes per pixel fit in 512 MiB.
        if (scale >= 1)
            return (width, height);

        width = Math.Max(1, (int)(width * scale));
        height = Math.Max(1, (int)(height * scale));
        while ((long)width * height * 4 > 536870912L)
            height--;

        return (Math.Min(width, 32768), Math.Min(height, 32768));
    }

    /// <summary>
    /// NaN and infinities become one pixel, and huge values saturate rather than overflow the cast.
    /// </summary>
    private static int ProjectedPixels(double value) =>
        !double.IsFinite(value) ? 1 : (int)Math.Clamp(value, 1, int.MaxValue);

    /// <summary>
    /// One page rendered into its raster box for handing to a print queue. When a complete
    /// render is required, the rendered page is checked for completeness.
    /// </summary>
    internal static PdfRenderedPage Render(
        PdfPageRenderSession session,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        Placement placement,
        double dpi,
        bool requireComplete,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        var (fitWidth, fitHeight) = RasterBox(pageWidth, pageHeight, placement, dpi);
        var rendered = session.RenderFittedPage(pageIndex, fitWidth, fitHeight, exact: true, cancellationToken);
        if (requireComplete)
            rendered.RequireComplete(pageIndex);

        return rendered;
    }

    /// <summary>
    /// The page turned a quarter. A bitmap owned by another thread is first frozen as a copy on
    /// that thread, and an unfrozen one is frozen as a copy, so the result can be used anywhere.
    /// </summary>
    internal static BitmapSource Turn(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A bitmap bound to another dispatcher can only be copied on that thread; freezing makes
        // it usable on any thread.
        if (!source.CheckAccess())
            source = source.Dispatcher.Invoke(() => Frozen(source));
        else if (!source.IsFrozen)
            source = Frozen(source);

        // A 270-degree rotation is a quarter turn counterclockwise.
        var turned = new TransformedBitmap(source, new System.Windows.Media.RotateTransform(270));
        turned.Freeze();
        return turned;
    }

    private static BitmapSource Frozen(BitmapSource page)
    {
        if (page.CanFreeze)
        {
            var frozen = page.Clone();
            frozen.Freeze();
            return frozen;
        }

        // Bitmaps that cannot be frozen are copied into a writeable bitmap, which can be.
        var copy = new WriteableBitmap(page);
        copy.Freeze();
        return copy;
    }

    private static bool Valid(double width, double height) =>
        double.IsFinite(width) && double.IsFinite(height) && width > 0 && height > 0;

    internal readonly record struct Placement(double Width, double Height, bool Rotated = false);
}
