/*
 * Turns the visible fraction of a page, as shown after rotation, into a pixel rectangle in the
 * unrotated rendered bitmap. Create normalizes the rotation, scales the fractional edges onto the
 * displayed size, maps that box back through the rotation into bitmap pixels, and also keeps the
 * displayed box.
 */
namespace KillerPDF.Services;

internal readonly record struct VisibleRenderRegion(
    int Left,
    int Top,
    int Width,
    int Height,
    int DisplayLeft,
    int DisplayTop,
    int DisplayWidth,
    int DisplayHeight)
{
    internal static VisibleRenderRegion? Create(
        int width,
        int height,
        int rotation,
        double left,
        double top,
        double right,
        double bottom)
    {
        // Brings any angle into 0..359, so -90 becomes 270 and 450 becomes 90.
        rotation = ((rotation % 360) + 360) % 360;
        // Adding the four edges gives a non-finite sum if any edge is NaN or infinite, so one
        // check covers all of them.
        if (width <= 0
            || height <= 0
            || rotation % 90 != 0
            || !double.IsFinite(left + top + right + bottom))
        {
            return null;
        }

        var displayWidth = rotation is 90 or 270 ? height : width;
        var displayHeight = rotation is 90 or 270 ? width : height;
        // Left and top are floored and right and bottom are ceiled, so partly covered pixels are
        // kept; for example, left 0.25 of width 101 gives floor(25.25) = 25.
        var unrotatedLeft = Math.Clamp(
            (int)Math.Floor(Math.Clamp(left, 0, 1) * displayWidth),
            0,
            displayWidth);
        var unrotatedTop = Math.Clamp(
            (int)Math.Floor(Math.Clamp(top, 0, 1) * displayHeight),
            0,
            displayHeight);
        var unrotatedRight = Math.Clamp(
            (int)Math.Ceiling(Math.Clamp(right, 0, 1) * displayWidth),
            0,
            displayWidth);
        var unrotatedBottom = Math.Clamp(
            (int)Math.Ceiling(Math.Clamp(bottom, 0, 1) * displayHeight),
            0,
            displayHeight);
        // A box that is empty after rounding, such as left at or past right, yields null.
        if (unrotatedRight <= unrotatedLeft || unrotatedBottom <= unrotatedTop)
            return null;

        // Example: a rotation of 90 on a 100x200 bitmap shows as 200x100, and the displayed box x
        // 0..50, y 10..20 maps to pixel left 10, top 200-50=150, right 20, bottom 200.
        var (pixelLeft, pixelTop, pixelRight, pixelBottom) = rotation switch
        {
            90 => (
                unrotatedTop,
                height - unrotatedRight,
                unrotatedBottom,
                height - unrotatedLeft),
            180 => (
                width - unrotatedRight,
                height - unrotatedBottom,
                width - unrotatedLeft,
                height - unrotatedTop),
            270 => (
                width - unrotatedBottom,
                unrotatedLeft,
                width - unrotatedTop,
                unrotatedRight),
            _ => (
                unrotatedLeft,
                unrotatedTop,
                unrotatedRight,
                unrotatedBottom),
        };
        return new VisibleRenderRegion(
            pixelLeft,
            pixelTop,
            pixelRight - pixelLeft,
            pixelBottom - pixelTop,
            unrotatedLeft,
            unrotatedTop,
            displayWidth,
            displayHeight);
    }
}
