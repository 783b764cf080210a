/*
 * Places a text-edit box so its content lines up with source text. The left edge is found by
 * subtracting the border inset and padding from the glyph origin, and the top by subtracting the
 * font-size-scaled baseline and the inset from the baseline. Any non-finite input, or a negative
 * or zero size where one is required, returns the caller's fallback instead.
 */
namespace KillerPDF.Services;

internal static class PdfTextEditPlacement
{
    public static double LeftFromOrigin(
        double sourceOrigin,
        double borderInset,
        double paddingLeft,
        double fallbackLeft)
    {
        if (!double.IsFinite(sourceOrigin) || !double.IsFinite(borderInset) || borderInset < 0
            || !double.IsFinite(paddingLeft) || paddingLeft < 0)
        {
            return fallbackLeft;
        }
        return sourceOrigin - borderInset - paddingLeft;
    }

    public static double TopFromBaseline(
        double sourceBaseline,
        double normalizedFontBaseline,
        double fontSize,
        double borderInset,
        double fallbackTop)
    {
        if (!double.IsFinite(sourceBaseline) || !double.IsFinite(normalizedFontBaseline)
            || normalizedFontBaseline <= 0 || !double.IsFinite(fontSize) || fontSize <= 0
            || !double.IsFinite(borderInset) || borderInset < 0)
        {
            return fallbackTop;
        }
        // For example, a baseline of 700, a normalized baseline of 0.8, a font size of 12 and an
        // inset of 1 give 700 - 9.6 - 1 = 689.4.
        return sourceBaseline - normalizedFontBaseline * fontSize - borderInset;
    }
}
