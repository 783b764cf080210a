using System;

namespace KillerPDF.Services;

/// <summary>
/// The blur tool's slider scale, kept pure so the transform is testable without the window. Slider
/// position 0..1 maps along an exponential curve onto the point range 0..<see cref="MaximumPoints"/>,
/// and <see cref="ToSlider"/> is its exact inverse.
/// </summary>
internal static class BlurSliderScale
{
    /// <summary>The point ceiling the slider reaches.</summary>
    internal const double MaximumPoints = 2;

    /// <summary>Controls how sharply the curve bends.</summary>
    private const double Steepness = 4;

    /// <summary>
    /// Dividing by e⁴ − 1 (about 53.6) makes slider 1 land exactly on MaximumPoints. Slider 0.5
    /// gives 2 × (e² − 1) / 53.6, about 0.24 points.
    /// </summary>
    private static readonly double Span = Math.Exp(Steepness) - 1;

    internal static double ToPoints(double slider) =>
        MaximumPoints * (Math.Exp(Steepness * Math.Clamp(slider, 0, 1)) - 1) / Span;

    /// <summary>
    /// Points outside 0..MaximumPoints are clamped first, so the result always stays within 0..1.
    /// </summary>
    internal static double ToSlider(double points) =>
        Math.Log(1 + Math.Clamp(points, 0, MaximumPoints) / MaximumPoints * Span) / Steepness;
}
