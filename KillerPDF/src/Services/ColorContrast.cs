using System.Windows;
using System.Windows.Media;

namespace KillerPDF.Services;

/// <summary>
/// WCAG contrast for the themes' shared menu controls.
///
/// Every theme dictionary ships the same handful of brushes, but which
/// pairings are readable is theme policy; keep contrast policy here rather
/// than in theme data.
/// </summary>
internal static class ColorContrast
{
    /// <summary>
    /// The caption menu's track label. A theme that sets UseDialogCaption gets
    /// the shared ComboHighlightTextBrush; otherwise the menu text colour is
    /// made readable on the menu hover colour. Without both solid brushes the
    /// shared brush is used as well.
    /// </summary>
    internal static Brush MenuTrackText(ResourceDictionary theme)
    {
        // A missing key or a value that is not a bool falls through to the computed colour.
        if (theme.Contains("UseDialogCaption")
            && theme["UseDialogCaption"] is bool useCaption
            && useCaption)
        {
            return (Brush)theme["ComboHighlightTextBrush"];
        }

        // Gradient or other non-solid brushes cannot be measured, so they fall back to the shared
        // brush.
        if (theme["MenuTextBrush"] is SolidColorBrush text
            && theme["MenuHoverBrush"] is SolidColorBrush hover)
        {
            var brush = new SolidColorBrush(ReadableOn(text.Color, hover.Color, 4.5));
            // Freezing the brush makes it immutable and usable from any thread.
            brush.Freeze();
            return brush;
        }
        return (Brush)theme["ComboHighlightTextBrush"];
    }

    /// <summary>WCAG relative contrast: 1 is none, 21 is black on white.</summary>
    internal static double Contrast(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 offsets keep pure black from dividing by zero: black on white gives 1.05 / 0.05
        // = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    internal static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            // This is the sRGB linearisation; 0.04045 is the breakpoint between its linear and
            // power segments.
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// <summary>
    /// Keeps the theme's colour when it clears the ratio; otherwise moves the
    /// foreground toward the readable pole until it does. WCAG's normal-text
    /// threshold is 4.5; large bold text may use 3. Caption tracks use the
    /// full normal-text threshold because their labels are ordinary menu
    /// labels.
    /// </summary>
    internal static Color ReadableOn(Color color, Color background, double ratio)
    {
        if (Contrast(color, background) >= ratio) return color;

        // Blending goes toward white on dark backgrounds and toward black on light ones, in 5%
        // steps up to 95%.
        var pole = Luminance(background) < 0.5 ? Colors.White : Colors.Black;
        for (double t = .05; t < 1; t += .05)
        {
            var candidate = Mix(color, pole, t);
            if (Contrast(candidate, background) >= ratio) return candidate;
        }

        // Even the pole cannot reach `ratio`: a mid-luminance background
        // admits neither white nor black at 4.5. Return whichever extreme
        // contrasts more, so the label fails toward legibility.
        var opposite = pole == Colors.White ? Colors.Black : Colors.White;
        return Contrast(pole, background) >= Contrast(opposite, background)
            ? pole : opposite;
    }

    /// <summary>
    /// The result is always opaque, whatever the alpha of the inputs.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(255,
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
}
