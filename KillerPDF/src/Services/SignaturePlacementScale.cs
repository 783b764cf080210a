using System;

namespace KillerPDF.Services;

/// <summary>
/// Which scale the next sign-here stamp lands at, and how one mouse-wheel notch steps it — pure math,
/// kept out of window code so it can be covered without a live WPF window.
/// </summary>
internal static class SignaturePlacementScale
{
    internal const double Minimum = 0.05, Maximum = 3;
    private const double NotchFactor = 1.1, WheelNotch = 120;

    /// <summary>
    /// Initials start smaller than full signatures.
    /// </summary>
    internal static double Default(bool initials) => initials ? 0.3 : 0.5;

    /// <remarks>
    /// One full wheel notch (120 units) scales by 10%; smaller deltas from high-resolution devices step
    /// proportionally. The result is clamped to <see cref="Minimum"/>..<see cref="Maximum"/>.
    /// </remarks>
    internal static double Step(double scale, int wheelDelta)
    {
        // A fractional exponent lets partial deltas scale proportionally. A delta of -120 divides
        // by 1.1, and a delta of 60 multiplies by about 1.049.
        var stepped = scale * Math.Pow(NotchFactor, wheelDelta / WheelNotch);
        return Math.Clamp(stepped, Minimum, Maximum);
    }

    /// <summary>The stepped scale — but only while the stamp is actually on this page.</summary>
    /// <remarks>
    /// Returning <see langword="null"/> when the stamp isn't shown leaves the current scale untouched, so the
    /// wheel never resizes a stamp that isn't there.
    /// </remarks>
    internal static double? StepWhileShown(double scale, int wheelDelta, bool shownOnPage)
        => shownOnPage ? Step(scale, wheelDelta) : null;
}
