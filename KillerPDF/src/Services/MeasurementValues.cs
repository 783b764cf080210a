using System.Windows;

namespace KillerPDF.Services;

/// <summary>The authoritative snapshot copied onto the annotation. Every value is complete and
/// non-null when the record is created; a zero render dimension is rejected. The millimetre
/// conversion is a fixed constant (exactly 25.4 mm/inch), so no UI culture can alter the
/// persisted truth.</summary>
internal readonly record struct MeasurementValues(
    double Points,
    double Inches,
    double Millimetres,
    double PageWidthPoints,
    double PageHeightPoints);

/// <summary>Converts a canvas-space drag into PDF points, scaling each axis by its own
/// page-to-render ratio and swapping the page axes for a quarter-turn rotation.</summary>
internal static class MeasurementCalculator
{
    internal static MeasurementValues Calculate(
        double pageWidthPoints,
        double pageHeightPoints,
        int rotation,
        double renderWidth,
        double renderHeight,
        double canvasDx,
        double canvasDy)
    {
        // All four sizes must be positive, because render sizes are divisors and page sizes are
        // the reported extents.
        if (pageWidthPoints <= 0d || pageHeightPoints <= 0d || renderWidth <= 0d || renderHeight <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(renderWidth));
        }

        // Only exactly 90 or 270 swap the axes; any other value keeps the page orientation.
        bool quarterTurn = rotation is 90 or 270;
        double width = quarterTurn ? pageHeightPoints : pageWidthPoints;
        double height = quarterTurn ? pageWidthPoints : pageHeightPoints;
        // Example: a 612×792 page rendered at 306×396 with a drag of (30, 40) scales to (60, 80),
        // giving 100 points.
        double points = Math.Sqrt(
            Math.Pow(canvasDx * width / renderWidth, 2) +
            Math.Pow(canvasDy * height / renderHeight, 2));

        // There are 72 points per inch, so 100 points is about 1.389 in, which is 35.28 mm.
        double inches = points / 72.0;
        return new MeasurementValues(
            points,
            inches,
            inches * 25.4,
            width,
            height);
    }
}
