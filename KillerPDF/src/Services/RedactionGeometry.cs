/*
 * Converts between canvas coordinates (origin top-left, y downward) and PDF page coordinates
 * (origin bottom-left, y upward) for a page shown at a quarter-turn rotation. CanvasToPage and
 * CanvasPointToPage go from canvas to page, and PageToCanvas reverses CanvasToPage branch for
 * branch. Every method normalizes the rotation first, so -90 and 270 select the same case. Any
 * angle that is not 90, 180 or 270 after normalization uses the unrotated branch.
 */
namespace KillerPDF.Services;

using System;
using System.Windows;

/// <summary>
/// Exact inverse of the viewer's display geometry.
/// </summary>
static class RedactionGeometry
{
    /// <summary>
    /// The second modulo is needed because C# % keeps the dividend's sign: -90 gives
    /// ((-90)+360)%360 = 270, and 450 gives 90.
    /// </summary>
    public static int NormalizeRotation(int rotation) => ((rotation % 360) + 360) % 360;

    public static (double Left, double Bottom, double Right, double Top) CanvasToPage(
        Rect canvasRect, double pageWidth, double pageHeight,
        double canvasWidth, double canvasHeight, int rotation)
    {
        double x = canvasRect.X, y = canvasRect.Y,
            width = canvasRect.Width, height = canvasRect.Height;
        // At 90 and 270 the canvas x axis spans the page height and the canvas y axis spans the
        // page width. Unrotated example: a 612x792 page on a 306x396 canvas with rect
        // (30,40,60,20) gives left 60, bottom 792-60*2 = 672, right 180, top 792-40*2 = 712.
        var (left, bottom, right, top) = NormalizeRotation(rotation) switch
        {
            90 => (y * pageWidth / canvasHeight, x * pageHeight / canvasWidth,
                (y + height) * pageWidth / canvasHeight, (x + width) * pageHeight / canvasWidth),
            180 => (pageWidth - (x + width) * pageWidth / canvasWidth, y * pageHeight / canvasHeight,
                pageWidth - x * pageWidth / canvasWidth, (y + height) * pageHeight / canvasHeight),
            270 => (pageWidth - (y + height) * pageWidth / canvasHeight,
                pageHeight - (x + width) * pageHeight / canvasWidth,
                pageWidth - y * pageWidth / canvasHeight, pageHeight - x * pageHeight / canvasWidth),
            _ => (x * pageWidth / canvasWidth, pageHeight - (y + height) * pageHeight / canvasHeight,
                (x + width) * pageWidth / canvasWidth, pageHeight - y * pageHeight / canvasHeight)
        };
        // A selection dragged past the canvas edge is cut to the page box, so a rect lying wholly
        // outside collapses to zero width or height along that edge.
        return (Math.Clamp(left, 0, pageWidth), Math.Clamp(bottom, 0, pageHeight),
            Math.Clamp(right, 0, pageWidth), Math.Clamp(top, 0, pageHeight));
    }

    /// <summary>The same affine map for an individual point, not its bounds.</summary>
    public static (double X, double Y) CanvasPointToPage(
        Point point, double pageWidth, double pageHeight,
        double canvasWidth, double canvasHeight, int rotation)
    {
        double x = point.X, y = point.Y;
        // Uses the same formulas as the rect corners without the size terms and without clamping,
        // so a point off the canvas maps off the page.
        return NormalizeRotation(rotation) switch
        {
            90 => (y * pageWidth / canvasHeight, x * pageHeight / canvasWidth),
            180 => (pageWidth - x * pageWidth / canvasWidth, y * pageHeight / canvasHeight),
            270 => (pageWidth - y * pageWidth / canvasHeight,
                pageHeight - x * pageHeight / canvasWidth),
            _ => (x * pageWidth / canvasWidth, pageHeight - y * pageHeight / canvasHeight)
        };
    }

    public static Rect PageToCanvas(
        double left, double bottom, double right, double top,
        double pageWidth, double pageHeight, double canvasWidth, double canvasHeight, int rotation)
    {
        // The swaps keep widths and heights non-negative, because the WPF Rect constructor throws
        // on a negative size.
        if (left > right) (left, right) = (right, left);
        if (bottom > top) (bottom, top) = (top, bottom);
        // Unrotated check against the CanvasToPage example: (60,672,180,712) gives x 60*0.5 = 30,
        // y (792-712)*0.5 = 40, width 60 and height 20, which is the original rect.
        return NormalizeRotation(rotation) switch
        {
            90 => new Rect(bottom * canvasWidth / pageHeight, left * canvasHeight / pageWidth,
                (top - bottom) * canvasWidth / pageHeight, (right - left) * canvasHeight / pageWidth),
            180 => new Rect((pageWidth - right) * canvasWidth / pageWidth,
                bottom * canvasHeight / pageHeight,
                (right - left) * canvasWidth / pageWidth, (top - bottom) * canvasHeight / pageHeight),
            270 => new Rect((pageHeight - top) * canvasWidth / pageHeight,
                (pageWidth - right) * canvasHeight / pageWidth,
                (top - bottom) * canvasWidth / pageHeight, (right - left) * canvasHeight / pageWidth),
            _ => new Rect(left * canvasWidth / pageWidth, (pageHeight - top) * canvasHeight / pageHeight,
                (right - left) * canvasWidth / pageWidth, (top - bottom) * canvasHeight / pageHeight)
        };
    }

    /// <summary>PDF points represented by one canvas unit; zero when the canvas
    /// has no height.</summary>
    public static double PointsPerCanvasUnit(
        double pageWidth, double pageHeight, double canvasHeight, int rotation)
    {
        if (canvasHeight <= 0)
            return 0;
        // When rotated a quarter turn, the canvas height spans the page width. A 612x792 page on a
        // canvas 396 high gives 2.0 at 0 degrees and about 1.545 at 90.
        int normalized = NormalizeRotation(rotation);
        bool rotated = normalized == 90 || normalized == 270;
        return (rotated ? pageWidth : pageHeight) / canvasHeight;
    }

    /// <summary>
    /// The strict comparisons mean rects that only share an edge do not overlap, and an empty rect
    /// never overlaps anything.
    /// </summary>
    public static bool Overlaps(Rect a, Rect b) =>
        !a.IsEmpty && !b.IsEmpty && a.Right > b.Left && a.Left < b.Right
        && a.Bottom > b.Top && a.Top < b.Bottom;
}
