/*
 * Splits a width into equal comb cells and converts between a cell index and its left edge, or
 * from an x position to the cell under it.
 */
namespace KillerPDF.Services;

internal static class CombFieldLayout
{
    internal static double CellLeft(double width, int cellCount, int index)
    {
        if (!double.IsFinite(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cellCount);
        // The unsigned cast rejects negative indexes and indexes at or past cellCount in one
        // comparison.
        if ((uint)index >= (uint)cellCount) throw new ArgumentOutOfRangeException(nameof(index));
        return width / cellCount * index;
    }

    internal static int CellIndexAt(double x, double width, int cellCount)
    {
        if (!double.IsFinite(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cellCount);
        if (!double.IsFinite(x)) throw new ArgumentOutOfRangeException(nameof(x));
        // Width 100 with 4 cells and x 60 gives floor(60/25) = 2; positions outside the width
        // clamp to the first or last cell.
        return Math.Clamp((int)Math.Floor(x / (width / cellCount)), 0, cellCount - 1);
    }
}
