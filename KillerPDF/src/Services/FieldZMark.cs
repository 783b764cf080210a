using System.Windows;

namespace KillerPDF.Services;

/// <summary>The Z-shaped strike mark that fills the unused part of a field.</summary>
internal static class FieldZMark
{
    // Bar thickness relative to the marked area and diagonal thickness relative
    // to the bar; the mark scales linearly with the page.
    internal const double BarPerHeight = 0.10477657935285054;
    internal const double BarPerWidth = 0.136;
    internal const double DiagonalPerBar = 1.3235294117647058;
    internal const double StrokePoints = 0.25;
    // Lower bound for the bar, before the quarter-height cap.
    internal const double MinBarPoints = 2.0;
    internal const double InsetPoints = 4.0;
    // The strike starts below any existing text instead of drawing through it.
    internal const double GapPoints = 2.0;
    internal const double MinWidthPoints = 24.0;
    internal const double MinHeightPoints = 12.0;

    /// <summary>
    /// The closed outline of the Z, starting and ending at its top-left corner, or
    /// null when there is nothing left to mark. usedBottom is the bottom edge of
    /// existing text within the field (0 when there is none); scale converts points
    /// to the caller's own units.
    /// </summary>
    internal static IReadOnlyList<Point>? Points(Rect field, double usedBottom, double scale)
    {
        if (field.IsEmpty || double.IsNaN(usedBottom) || double.IsInfinity(usedBottom)
            || !(scale > 0)) return null;

        double inset = InsetPoints * scale;
        // Text in the field moves the top of the mark to below its bottom edge plus the gap.
        double top = usedBottom > 0 ? field.Top + usedBottom + GapPoints * scale : field.Top;
        double width = field.Width - 2 * inset;
        double height = field.Bottom - top - 2 * inset;
        // Minimum sizes are checked after the inset, so a field must be at least 24 by 12 points
        // at scale 1.
        if (width <= 0 || height <= 0
            || width < MinWidthPoints * scale - 2 * inset
            || height < MinHeightPoints * scale - 2 * inset) return null;

        double left = field.Left + inset, right = left + width, y = top + inset, lower = y + height;
        // The bars never take more than a quarter of the height, so the
        // diagonal keeps its room.
        double bar = Math.Min(height * BarPerHeight, width * BarPerWidth);
        // The minimum is applied first and the quarter cap last, so in very short areas the cap
        // wins.
        bar = Math.Min(Math.Max(bar, MinBarPoints * scale), height / 4);
        double diagonal = bar * DiagonalPerBar;
        double innerLeft = diagonal, rise = height - 2 * bar;
        // Fixed-point iteration: the horizontal offset of the diagonal depends on its own slope;
        // eight passes settle it, capped at half the width.
        for (int pass = 0; pass < 8; pass++)
            innerLeft = Math.Min(width / 2, diagonal * Math.Sqrt(rise * rise
                + (width - innerLeft) * (width - innerLeft)) / rise);
        Point topLeft = new(left, y);
        return
        [
            topLeft, new Point(right, y), new Point(right, y + bar),
            new Point(left + innerLeft, lower - bar), new Point(right, lower - bar),
            new Point(right, lower), new Point(left, lower), new Point(left, lower - bar),
            new Point(right - innerLeft, y + bar), new Point(left, y + bar), topLeft,
        ];
    }
}
