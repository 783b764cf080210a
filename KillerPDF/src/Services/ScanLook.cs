namespace KillerPDF.Services;

/// <summary>
/// The optional effects applied to a rendered scan page, before OCR.
/// </summary>
internal sealed record ScanLookOptions(
    bool Tilt = false,
    bool PaperTone = false,
    bool Grain = false,
    bool SoftFocus = false,
    bool EdgeShadow = false)
{
    /// <summary>
    /// Whether any effect is requested.
    /// </summary>
    internal bool Any => Tilt || PaperTone || Grain || SoftFocus || EdgeShadow;
}

/// <summary>
/// The paper-like effects that turn a rendered scan into something that looks scanned.
/// </summary>
/// <remarks>
/// Everything here works against one page's pixels and is deterministic: the grain and the tilt
/// depend on the page number rather than on a clock or an unseeded generator, so the same page
/// rendered twice looks the same.
/// </remarks>
internal static class ScanLook
{
    // A note of custard in the white, the way an old page looks under lamp light.
    private const byte PaperBlue = 222;
    private const byte PaperGreen = 240;
    private const byte PaperRed = 248;

    /// <summary>
    /// The tilt applied to one page, in degrees.
    /// </summary>
    /// <remarks>
    /// Always a little, and never zero.
    /// </remarks>
    internal static double TiltFor(int pageIndex)
    {
        // The seed depends only on the page index, so a page tilts the same way every time it is
        // rendered.
        var random = new Random(pageIndex * 7919 + 17);
        var degrees = 0.35 + random.NextDouble() * 1.1;

        // The magnitude lies between 0.35 and 1.45 degrees, and a coin flip from the same
        // generator picks the sign, so the result is never zero.
        return random.Next(2) != 0 ? degrees : -degrees;
    }

    /// <summary>
    /// Returns the page with the requested effects applied.
    /// </summary>
    internal static byte[] Apply(byte[] bgra, int width, int height, double dpi, ScanLookOptions options, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentNullException.ThrowIfNull(options);

        // The buffer must hold exactly four bytes per pixel; a mismatched length would let the
        // loops below run past the array or leave pixels untouched.
        if (bgra.Length != width * height * 4)
        {
            throw new ArgumentException("The BGRA image length or dimensions are invalid.", nameof(bgra));
        }

        if (!options.Any)
        {
            // With no effect requested the caller's own array comes back, not a copy.
            return bgra;
        }

        // Every effect writes in place, so the work happens on a clone and the caller's pixels
        // stay unchanged.
        var page = (byte[])bgra.Clone();

        // The effects are tuned at 150 dpi; at another resolution they would otherwise change their
        // proportion of the page rather than their look.
        var scale = Math.Max(0.25, dpi / 150d);

        if (options.PaperTone)
        {
            TonePaper(page);
        }

        if (options.SoftFocus)
        {
            BoxBlur(page, width, height, Math.Max(1, (int)Math.Round(scale)));
        }

        if (options.Tilt)
        {
            // Rotation runs after the tone and blur so the fill corners are not blurred or toned
            // twice; the fill matches the toned white when paper tone is on.
            page = Rotate(page, width, height, TiltFor(pageIndex),
                options.PaperTone ? (PaperBlue, PaperGreen, PaperRed) : ((byte)255, (byte)255, (byte)255));
        }

        if (options.EdgeShadow)
        {
            ShadeEdge(page, width, height);
        }

        if (options.Grain)
        {
            // Grain comes last so the noise is not smoothed away by the blur or stretched by the
            // rotation.
            AddGrain(page, pageIndex, scale);
        }

        return page;
    }

    /// <summary>
    /// Warms the white towards old paper.
    /// </summary>
    private static void TonePaper(byte[] page)
    {
        for (var i = 0; i < page.Length; i += 4)
        {
            // BGRA: the blue is scaled down most and the red least, which keeps dark ink dark.
            page[i] = (byte)(page[i] * PaperBlue / 255);
            // The multiply happens in int before the divide, so 255 * 248 / 255 gives 248 with no
            // overflow of the byte.
            page[i + 1] = (byte)(page[i + 1] * PaperGreen / 255);
            page[i + 2] = (byte)(page[i + 2] * PaperRed / 255);
        }
    }

    /// <summary>
    /// Softens the page with a two-pass box blur, which a scan gets from the lens and the resample.
    /// </summary>
    private static void BoxBlur(byte[] page, int width, int height, int radius)
    {
        // One buffer sized for the longer side serves both the row pass and the column pass.
        var buffer = new byte[Math.Max(width, height) * 4];

        for (var y = 0; y < height; y++)
        {
            BlurRun(page, y * width * 4, 4, width, radius, buffer);
        }

        for (var x = 0; x < width; x++)
        {
            BlurRun(page, x * 4, width * 4, height, radius, buffer);
        }
    }

    private static void BlurRun(byte[] page, int start, int step, int count, int radius, byte[] line)
    {
        for (var i = 0; i < count; i++)
        {
            // The run is copied out first because the sliding sum reads neighbours that the loop
            // below has already overwritten.
            System.Buffer.BlockCopy(page, start + i * step, line, i * 4, 4);
        }

        // Only the three colour channels are blurred; alpha is left as it was.
        for (var channel = 0; channel < 3; channel++)
        {
            var total = 0;
            var samples = 0;
            // The window starts centred on index zero, so near an edge it averages fewer samples
            // instead of padding with zeros.
            for (var i = -radius; i <= radius; i++)
            {
                if (i >= 0 && i < count)
                {
                    total += line[i * 4 + channel];
                    samples++;
                }
            }

            for (var i = 0; i < count; i++)
            {
                // For example with radius 1 and values 0, 30, 60, the first output is (0 + 30) / 2
                // = 15.
                page[start + i * step + channel] = (byte)(total / samples);

                var leaving = i - radius;
                var arriving = i + radius + 1;
                if (leaving >= 0)
                {
                    total -= line[leaving * 4 + channel];
                    samples--;
                }

                if (arriving < count)
                {
                    total += line[arriving * 4 + channel];
                    samples++;
                }
            }
        }
    }

    /// <summary>
    /// Rotates the page about its centre, keeping its size and filling the corners with paper.
    /// </summary>
    private static byte[] Rotate(byte[] page, int width, int height, double degrees, (byte Blue, byte Green, byte Red) fill)
    {
        var result = new byte[page.Length];
        var radians = degrees * Math.PI / 180d;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var centerX = (width - 1) / 2d;
        var centerY = (height - 1) / 2d;

        for (var y = 0; y < height; y++)
        {
            var dy = y - centerY;
            for (var x = 0; x < width; x++)
            {
                var dx = x - centerX;

                // The source point a destination pixel came from.
                var sourceX = centerX + cos * dx + sin * dy;
                // This is the inverse rotation, mapping each destination pixel back so that every
                // output pixel gets exactly one value and no holes appear.
                var sourceY = centerY - sin * dx + cos * dy;

                var offset = (y * width + x) * 4;
                var left = (int)Math.Floor(sourceX);
                var top = (int)Math.Floor(sourceY);

                // The last row and column count as outside because bilinear sampling needs the
                // pixel to the right and below.
                if (left < 0 || top < 0 || left >= width - 1 || top >= height - 1)
                {
                    result[offset] = fill.Blue;
                    result[offset + 1] = fill.Green;
                    result[offset + 2] = fill.Red;
                    result[offset + 3] = 255;
                    continue;
                }

                // Bilinear: a straight line across the page would otherwise step at every pixel.
                var fx = sourceX - left;
                var fy = sourceY - top;
                var at = (top * width + left) * 4;
                var right = at + 4;
                var below = at + width * 4;
                var belowRight = below + 4;

                // Alpha is interpolated too, and inside the page it stays 255 when every source
                // alpha is 255.
                for (var channel = 0; channel < 4; channel++)
                {
                    var upper = page[at + channel] + (page[right + channel] - page[at + channel]) * fx;
                    var lower = page[below + channel] + (page[belowRight + channel] - page[below + channel]) * fx;
                    result[offset + channel] = (byte)Math.Round(upper + (lower - upper) * fy);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Darkens a band down the binding side and a thin one along every edge, which is where a lid, a
    /// hand and the scanner's own glass each leave a shadow on the page.
    /// </summary>
    private static void ShadeEdge(byte[] page, int width, int height)
    {
        // At a width of 1200 the binding band is 54 pixels and the margin 36 on a page at least
        // that tall; small pages keep a 4-pixel minimum.
        var band = Math.Max(4d, width * 0.045);
        var margin = Math.Max(4d, Math.Min(width, height) * 0.03);

        for (var y = 0; y < height; y++)
        {
            var toTopOrBottom = Math.Min(y, height - 1 - y);
            for (var x = 0; x < width; x++)
            {
                // Only the left side gets the deep band, falling off quadratically from 38% at the
                // edge to nothing at the band's end.
                var underGap = x < band ? Math.Pow(1 - x / band, 2) * 0.38 : 0d;
                var toAnEdge = Math.Min(toTopOrBottom, Math.Min(x, width - 1 - x));
                var atMargin = toAnEdge < margin ? (1 - toAnEdge / margin) * 0.1 : 0d;
                // Darkening is capped at 60% where the band and margin overlap, so the corner
                // never goes near black.
                var shade = 1 - Math.Min(0.6, underGap + atMargin);

                if (shade >= 1)
                {
                    // Pixels outside both shadows are skipped to avoid rewriting them unchanged.
                    continue;
                }

                var offset = (y * width + x) * 4;
                page[offset] = (byte)(page[offset] * shade);
                page[offset + 1] = (byte)(page[offset + 1] * shade);
                page[offset + 2] = (byte)(page[offset + 2] * shade);
            }
        }
    }

    /// <summary>
    /// Adds a little fine noise to every pixel, seeded by the page number.
    /// </summary>
    private static void AddGrain(byte[] page, int pageIndex, double scale)
    {
        var random = new Random(pageIndex * 104729 + 3);
        // At 150 dpi scale is 1 and the amplitude is 12; at 600 dpi it is 8, since finer pixels
        // need less noise per pixel.
        var amplitude = (int)Math.Round(9 / Math.Sqrt(scale)) + 3;

        for (var i = 0; i < page.Length; i += 4)
        {
            // The same offset goes on all three channels, so grain brightens or darkens a pixel
            // without tinting it.
            var noise = random.Next(-amplitude, amplitude + 1);
            page[i] = (byte)Math.Clamp(page[i] + noise, 0, 255);
            page[i + 1] = (byte)Math.Clamp(page[i + 1] + noise, 0, 255);
            page[i + 2] = (byte)Math.Clamp(page[i + 2] + noise, 0, 255);
        }
    }
}
