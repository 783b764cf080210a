namespace KillerPDF.Services;

/// <summary>
/// The size to render a page at for OCR, and the geometry of a stored scan, so the two never
/// disagree about the coordinate space the words are measured in.
/// </summary>
internal static class ScanPixels
{
    /// <summary>
    /// The size to render at, given the size recorded when the image was OCRed and the longest edge
    /// PDFium will render.
    /// </summary>
    /// <remarks>
    /// Rendering at anything else draws past the page edge in an arbitrary coordinate space, and every
    /// match against the text is then a region of the page that was never drawn.
    /// </remarks>
    internal static (int Width, int Height)? RenderSize((int Width, int Height)? scan, int ocrSize, int limit)
    {
        // With no recorded scan size there is nothing to match, and the caller renders at its own
        // choice.
        if (scan is not { } recorded) return null;

        var longest = Math.Max(recorded.Width, recorded.Height);
        if (longest < ocrSize) return null;

        // OCR only runs word detection over an image whose longest edge reaches ocrSize; below
        // that the geometry is a coarse estimate, and pairing it with a much larger stored size
        // would key it to window sizes the search can never request.
        if (longest <= limit) return recorded;

        // For example a 5000 by 4000 scan with a limit of 4000 renders at 4000 by 3200, keeping
        // the aspect ratio.
        var ratio = (double)limit / longest;
        // Each side is kept at least 1 so a very thin recording never yields a zero-sized render.
        return (Math.Max(1, (int)Math.Round(recorded.Width * ratio)),
            Math.Max(1, (int)Math.Round(recorded.Height * ratio)));
    }

    /// <summary>
    /// The size an OCR scan was rendered at.
    /// </summary>
    /// <remarks>
    /// A recorded size is used only when its longest side is smaller than the image's; otherwise the
    /// image's own size is returned.
    /// </remarks>
    internal static (int Width, int Height) StoredSize(int width, int height, (int Width, int Height)? scan)
    {
        // When the sizes tie, the image's own size wins.
        return scan is { } recorded && Math.Max(recorded.Width, recorded.Height) < Math.Max(width, height)
            ? recorded
            : (width, height);
    }

    /// <summary>
    /// Reduces a page image by averaging.
    /// </summary>
    /// <remarks>
    /// Linear resizing would throw away the one pixel in twenty that is ink, and the search would
    /// then find nothing on a page that plainly contains the word.
    /// </remarks>
    internal static byte[] Shrink(byte[] bgra, int width, int height, int newWidth, int newHeight)
    {
        var result = new byte[newWidth * newHeight * 4];

        for (var y = 0; y < newHeight; y++)
        {
            // Integer division spreads the source rows across the output; the Max below guarantees
            // each output pixel averages at least one source pixel, which matters when enlarging.
            var sourceTop = y * height / newHeight;
            var sourceBottom = Math.Max(sourceTop + 1, (y + 1) * height / newHeight);

            for (var x = 0; x < newWidth; x++)
            {
                var sourceLeft = x * width / newWidth;
                var sourceRight = Math.Max(sourceLeft + 1, (x + 1) * width / newWidth);

                var blue = 0;
                var green = 0;
                var red = 0;
                var samples = (sourceBottom - sourceTop) * (sourceRight - sourceLeft);

                for (var sy = sourceTop; sy < sourceBottom; sy++)
                {
                    for (var sx = sourceLeft; sx < sourceRight; sx++)
                    {
                        var offset = (sy * width + sx) * 4;
                        blue += bgra[offset];
                        green += bgra[offset + 1];
                        red += bgra[offset + 2];
                    }
                }

                var destination = (y * newWidth + x) * 4;
                // Adding half the sample count before dividing rounds to nearest instead of
                // truncating, so averaged pages do not drift darker.
                result[destination] = (byte)((blue + samples / 2) / samples);
                result[destination + 1] = (byte)((green + samples / 2) / samples);
                result[destination + 2] = (byte)((red + samples / 2) / samples);
                // Alpha is always written opaque, whatever the source held.
                result[destination + 3] = 255;
            }
        }

        return result;
    }
}
