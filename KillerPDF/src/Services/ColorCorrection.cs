/*
 * Rebuilds a bitmap with exposure, white-balance and saturation changes worked out in linear
 * light. Apply converts the settings into one gain per channel and, when automatic modes are on,
 * multiplies in gains that AutomaticGains estimates from sampled pixels. Each pixel is then
 * decoded through the shared Linear table, scaled, pushed toward or away from its luma, and
 * re-encoded through Encode and the shared Encoded table. Alpha bytes are never changed, and the
 * returned bitmap is frozen.
 */
namespace KillerPDF.Services;

using System.Windows.Media.Imaging;

/// <summary>An enhancement control's display-pixel transformation.</summary>
internal static class ColorCorrection
{
    /// <summary>
    /// Decodes every 8-bit sRGB value to linear light with the sRGB transfer curve, so per-pixel
    /// decoding is a single lookup.
    /// </summary>
    private static readonly double[] Linear = Enumerable.Range(0, 256).Select(i =>
    {
        var value = i / 255d;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }).ToArray();
    /// <summary>
    /// The inverse sRGB curve sampled at 65536 steps, so a linear value quantized to 16 bits maps
    /// straight back to an 8-bit byte; index 65535 gives 255.
    /// </summary>
    private static readonly byte[] Encoded = Enumerable.Range(0, 65536).Select(i =>
    {
        var value = i / 65535d;
        return (byte)Math.Round(255 * (value <= 0.0031308
            ? 12.92 * value
            : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055));
    }).ToArray();

    /// <summary>Applies exposure, white balance, and saturation in linear light.</summary>
    public static BitmapSource Apply(BitmapSource source, ColorCorrectionSettings settings)
    {
        // Neutral settings return the same instance, skipping the conversion and copy entirely.
        if (settings.IsIdentity) return source;
        // NaN or infinite inputs are rejected before any clamping or Math.Pow work uses them.
        if (!double.IsFinite(settings.Exposure) || !double.IsFinite(settings.Saturation)
            || !double.IsFinite(settings.Warmth) || !double.IsFinite(settings.Tint))
            throw new ArgumentOutOfRangeException(nameof(settings));
        // Exposure is in stops, clamped to ±3 and turned into a multiplier, so 1.5 gives about
        // 2.83; auto exposure ignores the manual value here.
        var exposure = settings.AutoExposure ? 1d
            : Math.Pow(2, Math.Clamp(settings.Exposure, -3d, 3d));
        var saturation = Math.Clamp(settings.Saturation, 0d, 2d);
        var warmth = settings.AutoWhiteBalance ? 0d : Math.Clamp(settings.Warmth, -100d, 100d) / 100d;
        var tint = settings.AutoWhiteBalance ? 0d : Math.Clamp(settings.Tint, -100d, 100d) / 100d;
        // Warmth shifts red up and blue down by up to half a stop; tint lowers green by up to half
        // a stop and lifts red and blue by a quarter. Warmth 100, tint 0 gives red about 1.41,
        // green 1, blue about 0.71, times exposure.
        var red = exposure * Math.Pow(2, warmth * 0.5 + tint * 0.25);
        var green = exposure * Math.Pow(2, -tint * 0.5);
        var blue = exposure * Math.Pow(2, -warmth * 0.5 + tint * 0.25);
        var bgra = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Checked arithmetic makes oversized images throw instead of wrapping to an undersized
        // buffer.
        var stride = checked(bgra.PixelWidth * 4);
        var pixels = new byte[checked(stride * bgra.PixelHeight)];
        bgra.CopyPixels(pixels, stride, 0);
        // Automatic gains are measured on the unmodified pixels and multiply into the manual
        // gains, whose automatic parts were left neutral above.
        if (settings.AutoWhiteBalance || settings.AutoExposure)
        {
            (var balanceRed, var balanceGreen, var balanceBlue) = AutomaticGains(pixels, settings.AutoWhiteBalance, settings.AutoExposure);
            red *= balanceRed;
            green *= balanceGreen;
            blue *= balanceBlue;
        }

        const int maxSamples = 262144;
        for (var index = 0; index < pixels.Length; index += 4)
        {
            var sourceRed = Linear[pixels[index + 2]] * red;
            var sourceGreen = Linear[pixels[index + 1]] * green;
            var sourceBlue = Linear[pixels[index]] * blue;
            // Rec. 709 luma; saturation scales each channel's distance from it, so 0 gives gray
            // and 1 leaves the colour unchanged.
            var luma = 0.2126 * sourceRed + 0.7152 * sourceGreen + 0.0722 * sourceBlue;
            // Bgra32 byte order: index+2 is red, index is blue, index+3 alpha is left alone.
            pixels[index + 2] = Encode(luma + (sourceRed - luma) * saturation);
            pixels[index + 1] = Encode(luma + (sourceGreen - luma) * saturation);
            pixels[index] = Encode(luma + (sourceBlue - luma) * saturation);
        }
        var result = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight,
            bgra.DpiX, bgra.DpiY, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;

        // Estimate gains from sparse samples in linear RGB.
        // Extremely bright or dark pixels do not skew the illuminant estimate.
        static (double Red, double Green, double Blue) AutomaticGains(byte[] pixels, bool estimateWhiteBalance, bool estimateExposure)
        {
            var red = 1d;
            var green = 1d;
            var blue = 1d;
            // Samples at most about maxSamples pixels: a 4000×3000 image has 12,000,000 pixels,
            // 12,000,000/262144 is 45, so every 45th pixel is read (step 180 bytes).
            var step = Math.Max(1, pixels.Length / 4 / maxSamples) * 4;
            if (estimateWhiteBalance)
            {
                var sumRed = 0d;
                var sumGreen = 0d;
                var sumBlue = 0d;
                var samples = 0;
                for (var index = 0; index < pixels.Length; index += step)
                {
                    // Mostly transparent pixels are ignored.
                    if (pixels[index + 3] < 128) continue;
                    var sampleRed = Linear[pixels[index + 2]];
                    var sampleGreen = Linear[pixels[index + 1]];
                    var sampleBlue = Linear[pixels[index]];
                    // Near-clipped highlights and near-black pixels are excluded from the
                    // white-balance sums.
                    if (Math.Max(sampleRed, Math.Max(sampleGreen, sampleBlue)) >= 0.98) continue;
                    if (Math.Min(sampleRed, Math.Min(sampleGreen, sampleBlue)) <= 0.005) continue;
                    sumRed += sampleRed;
                    sumGreen += sampleGreen;
                    sumBlue += sampleBlue;
                    samples++;
                }
                if (samples > 0)
                {
                    // Gray-world balance: each gain brings its channel sum to the mean of the
                    // three. Sums 30, 20, 10 give target 20 and gains 0.67, 1, 2.
                    var target = (sumRed + sumGreen + sumBlue) / 3;
                    red = Math.Clamp(target / sumRed, 0.5, 2);
                    green = Math.Clamp(target / sumGreen, 0.5, 2);
                    blue = Math.Clamp(target / sumBlue, 0.5, 2);
                }
            }

            if (estimateExposure)
            {
                const int buckets = 4096;
                var histogram = new int[buckets];
                var samples = 0;
                for (var index = 0; index < pixels.Length; index += step)
                {
                    if (pixels[index + 3] < 128) continue;
                    // Luminance uses the white-balance gains just found, so exposure is judged on
                    // the balanced image.
                    var luminance = 0.2126 * Linear[pixels[index + 2]] * red
                        + 0.7152 * Linear[pixels[index + 1]] * green
                        + 0.0722 * Linear[pixels[index]] * blue;
                    histogram[(int)Math.Round(Math.Clamp(luminance, 0d, 1d) * (buckets - 1))]++;
                    samples++;
                }
                var cumulative = 0;
                for (var bucket = 0; samples > 0 && bucket < buckets; bucket++)
                {
                    cumulative += histogram[bucket];
                    // Stops at the first bucket where the running count reaches 95% of the
                    // samples.
                    if (cumulative < Math.Ceiling(samples * 0.95)) continue;
                    var percentile = bucket / (double)(buckets - 1);
                    // Maps that 95th percentile to 0.8 linear, so 0.2 gives gain 4; gains stay
                    // within ±3 stops, and nearly black or nearly clipped percentiles leave
                    // exposure at 1.
                    var exposureGain = percentile is <= 0.001 or >= 0.98
                        ? 1
                        : Math.Clamp(0.8 / percentile, 0.125, 8);
                    red *= exposureGain;
                    green *= exposureGain;
                    blue *= exposureGain;
                    break;
                }
            }
            return (red, green, blue);
        }
    }

    /// <summary>
    /// Clamps to 0..1 and rounds to one of 65536 table indices.
    /// </summary>
    private static byte Encode(double value) =>
        Encoded[(int)Math.Round(Math.Clamp(value, 0d, 1d) * 65535)];
}
