namespace KillerPDF.Services;

/// <summary>
/// The page sidebar's natural width: one thumbnail of <see cref="ThumbnailCap"/>,
/// or two side by side for facing pages, plus <see cref="Chrome"/>.
/// </summary>
internal static class SidebarPageWidth
{
    internal const double ThumbnailCap = 200d;
    private const double Chrome = 34d;       // tile border + padding + slot margin

    /// <summary>Maximum natural width. It is a CEILING, not a promise.</summary>
    internal static double Max(bool paired) => (paired ? 2 : 1) * ThumbnailCap + Chrome;
}
