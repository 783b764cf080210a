/*
 * Turns DPI scale and zoom into integer pixel sizes for page renders, each kept within fixed
 * bounds.
 */
namespace KillerPDF.Services;

internal static class ViewerRenderResolution
{
    /// <summary>
    /// Example: DPI 1.5 at zoom 2 gives 2048 × 1.5 × 2 = 6144, the cap; a zoom below 1 counts as 1.
    /// </summary>
    internal static int Primary(double dpiScaleX, double dpiScaleY, double zoomLevel)
        => (int)Math.Min(6144d,
            2048d * Math.Max(dpiScaleX, dpiScaleY) * Math.Max(1d, zoomLevel));

    /// <summary>
    /// The tiny subtraction stops float noise from pushing an exact size such as 512 up to 513.
    /// </summary>
    internal static int GridTile(
        double longestDip,
        double dpiScaleX,
        double dpiScaleY,
        double zoomLevel)
        => (int)Math.Clamp(
            Math.Ceiling(longestDip * zoomLevel * Math.Max(dpiScaleX, dpiScaleY) - 0.000000001),
            64,
            4096);

    internal static int ContinuousWidth(
        double pageWidthDip,
        double dpiScaleX,
        double dpiScaleY,
        double zoomLevel)
    {
        int fitDevice = Math.Max(800, Math.Min(2048, (int)(pageWidthDip * 2)));
        // At zoom 1 or more, DPI is ignored: a 600 DIP page gives 1200.
        if (zoomLevel >= 1d)
            return fitDevice;
        double requested = 2d * pageWidthDip * zoomLevel * Math.Max(dpiScaleX, dpiScaleY);
        return Math.Min(fitDevice, Math.Max(256,
            (int)Math.Ceiling(requested - 0.000000001)));
    }

    internal static int Secondary(
        bool twoPage,
        double dpiScaleX,
        double dpiScaleY,
        double zoomLevel)
        => twoPage
            ? Primary(dpiScaleX, dpiScaleY, zoomLevel)
            : (int)Math.Min(3072d, 1536d * Math.Max(1d, Math.Max(dpiScaleX, dpiScaleY)));
}
