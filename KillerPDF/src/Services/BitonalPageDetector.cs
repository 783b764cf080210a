namespace KillerPDF.Services;

/// <summary>
/// Classifies rendered page pixels (Int32 BGRA) for the optimizer's bitonal choice.
/// </summary>
internal static class BitonalPageDetector
{
    /// <summary>
    /// True when every pixel is opaque and gray (R == G == B). A pixel that is not fully opaque does
    /// not qualify, so a page with transparent regions is never treated as bitonal.
    /// </summary>
    internal static bool IsOpaqueGrayscaleBgra(System.ReadOnlySpan<byte> pixels, int width, int height)
    {
        // The buffer must hold exactly four bytes per pixel with no row padding, so a 2×3 page
        // needs 24 bytes. The checked product throws on overflow instead of wrapping.
        if (width <= 0 || height <= 0 || pixels.Length != checked(width * height * 4))
            return false;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            byte blue = pixels[offset], green = pixels[offset + 1], red = pixels[offset + 2];
            if (pixels[offset + 3] != 255 || blue != green || green != red)
                return false;
        }
        return true;
    }
}
