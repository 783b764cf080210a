namespace KillerPDF.Services;

/// <summary>
/// Decides whether a document is printed in landscape. The current page settles it when its
/// size is valid; otherwise the first page with a valid size does.
/// </summary>
internal static class PrintOrientationPolicy
{
    public static bool IsLandscape(double[] pageWidths, double[] pageHeights, int currentPageIndex)
    {
        ArgumentNullException.ThrowIfNull(pageWidths);
        ArgumentNullException.ThrowIfNull(pageHeights);

        // Only indexes present in both arrays are considered, so arrays of unequal length never
        // index past the shorter one.
        var count = Math.Min(pageWidths.Length, pageHeights.Length);
        if (currentPageIndex >= 0 && currentPageIndex < count && HasValidDimensions(pageWidths[currentPageIndex], pageHeights[currentPageIndex]))
            return pageWidths[currentPageIndex] > pageHeights[currentPageIndex];

        // Falls back to the first valid page in order; a square page counts as portrait here.
        for (var pageIndex = 0; pageIndex < count; pageIndex++)
        {
            if (HasValidDimensions(pageWidths[pageIndex], pageHeights[pageIndex]))
                return pageWidths[pageIndex] > pageHeights[pageIndex];
        }

        // No page has a finite positive size, including empty arrays, so portrait is assumed.
        return false;
    }

    private static bool HasValidDimensions(double width, double height) =>
        double.IsFinite(width) && double.IsFinite(height) && width > 0 && height > 0;
}
