/*
 * Converts page box coordinates from double to float through their decimal digits. These values
 * are used to recompute a page's width and height in single precision when the page matches its
 * effective crop box.
 */
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

internal static class PdfLegacyPageGeometry
{
    /// <summary>
    /// The round-trip text of the value is parsed as decimal and rebuilt digit by digit in float
    /// arithmetic, keeping at most 11 fractional digits, so each step rounds in single precision.
    /// Example: 612.5 gives 612 plus 0.1f × 5. NaN, infinities and magnitudes beyond decimal's
    /// range fail to parse and fall back to a plain cast.
    /// </summary>
    internal static float Coordinate(
        double number)
    {
        if (!decimal.TryParse(
                number.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal exact))
            return (float)number;
        string text = Math.Abs(exact)
            .ToString("0.############################",
                System.Globalization.CultureInfo.InvariantCulture);
        ReadOnlySpan<float> digitScales = [
            0.1f, 0.01f, 0.001f, 0.0001f, 0.00001f, 0.000001f,
            0.0000001f, 0.00000001f, 0.000000001f, 0.0000000001f,
            0.00000000001f];
        float converted = 0f;
        int i = 0;
        while (i < text.Length && text[i] != '.')
            converted = converted * 10f + (text[i++] - '0');
        int place = 0;
        while (++i < text.Length && place < digitScales.Length)
        {
            converted += digitScales[place] * (text[i] - '0');
            ++place;
        }
        return number < 0 ? -converted : converted;
    }

    /// <summary>
    /// When the page matches the intersection of its CropBox and MediaBox
    /// (or the CropBox alone if they do not overlap), its size is recomputed
    /// from single-precision coordinates.
    /// </summary>
    internal static PdfPageInformation Size(
        PdfPageInformation page, PdfPageBoxInformation boxes)
    {
        PdfPageBoxBounds media = boxes.MediaBox;
        PdfPageBoxBounds crop = boxes.CropBox;
        double left = Math.Max(crop.Left, media.Left);
        double bottom = Math.Max(crop.Bottom, media.Bottom);
        double right = Math.Min(crop.Right, media.Right);
        double top = Math.Min(crop.Top, media.Top);
        // An empty or inverted intersection falls back to the crop box alone.
        if (right <= left || top <= bottom)
        {
            left = crop.Left;
            bottom = crop.Bottom;
            right = crop.Right;
            top = crop.Top;
        }
        // An exact double comparison: a page whose stored box differs from this box in any way is
        // returned unchanged.
        if (left != page.Left || bottom != page.Bottom
            || right - left != page.Width || top - bottom != page.Height)
            return page;
        // Left and bottom keep their values; only width and height are replaced.
        float width = Coordinate(right) - Coordinate(left);
        float height = Coordinate(top) - Coordinate(bottom);
        if (!float.IsFinite(width)
            || !float.IsFinite(height)
            || width <= 0
            || height <= 0)
            return page;
        return page with { Width = width, Height = height };
    }
}
