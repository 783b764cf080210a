using System;

namespace KillerPDF.Services;

/// <summary>
/// The shortcut card's width and height are each a fixed fraction of their
/// <i>own</i> viewport with a pixel floor and a pixel ceiling.
/// <code>
///   width  = clamp(round(viewportWidth  * 0.85), MinWidth,  MaxWidth)
///   height = clamp(round(viewportHeight * 0.85), MinHeight, MaxHeight)
/// </code>
/// </summary>
internal static class ShortcutCardSize
{
    internal const double MinWidth = 920d;
    internal const double MinHeight = 620d;
    internal const double MaxWidth = 1240d;
    internal const double MaxHeight = 900d;
    private const double Share = 0.85d;

    internal static (double Width, double Height) Caps(double viewportWidth, double viewportHeight)
    {
        // Rounding comes before clamping. For 1920×1080: 1632 is capped to 1240, and 918 to 900.
        // For 800×600: 680 rises to 920 and 510 to 620, so the card can exceed a small viewport.
        double width = Math.Clamp(Math.Round(viewportWidth * Share), MinWidth, MaxWidth);
        double height = Math.Clamp(Math.Round(viewportHeight * Share), MinHeight, MaxHeight);
        return (width, height);
    }
}
