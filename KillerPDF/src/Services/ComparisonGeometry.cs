/*
 * Decides whether two pages appear the same size once their rotations are applied, allowing up to
 * half a point of difference per side.
 */
namespace KillerPDF.Services;

internal static class ComparisonGeometry
{
    internal const double TolerancePoints = 0.5;

    internal static bool SameDisplayedSize(
        double leftWidth,
        double leftHeight,
        int leftRotation,
        double rightWidth,
        double rightHeight,
        int rightRotation)
    {
        (var leftShownWidth, var leftShownHeight) = Displayed(leftWidth, leftHeight, leftRotation);
        (var rightShownWidth, var rightShownHeight) = Displayed(rightWidth, rightHeight, rightRotation);
        return Math.Abs(leftShownWidth - rightShownWidth) <= TolerancePoints
            && Math.Abs(leftShownHeight - rightShownHeight) <= TolerancePoints;
    }

    private static (double Width, double Height) Displayed(
        double width,
        double height,
        int rotation)
    {
        // Brings any rotation into 0–359, so -90 becomes 270 and swaps width and height; angles
        // other than 90 and 270 keep the original orientation.
        var normalized = ((rotation % 360) + 360) % 360;
        return normalized is 90 or 270 ? (height, width) : (width, height);
    }
}
