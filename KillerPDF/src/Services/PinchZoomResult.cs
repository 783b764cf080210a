using System.Windows;

namespace KillerPDF.Services;

/// <summary>What a pinch changed, as the numbers the host shell writes back.</summary>
///
/// <param name="Zoom">The new zoom factor.</param>
/// <param name="HorizontalOffset">The new horizontal scroll position.</param>
/// <param name="VerticalOffset">The new vertical scroll position.</param>
internal readonly record struct PinchZoomResult(double Zoom, double HorizontalOffset, double VerticalOffset);
