using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KillerPDF.Services
{
    /// <summary>
    /// Makes a drawn signature sit on a page the way a Sharpie stroke reads on paper (Epic-4 visible
    /// signature). Freehand strokes are lossy - sparse sample points, a fixed compositing alpha, and
    /// mid-tone stroke edges that threshold into a grey halo - so this re-rasterizes them at high
    /// resolution and post-processes the alpha channel into crisp, strongly opaque ink.
    /// </summary>
    internal static class SignatureInk
    {
        internal const double MinSensitivity = 0;
        internal const double MaxSensitivity = 100;
        internal const double DefaultSensitivity = 50;
        private const double Softness = 0.2; // alpha roll-off between the strongest and faintest stroke
        internal const double MinWeight = -3;
        internal const double MaxWeight = 3;
        internal const double MinFeather = 0;
        internal const double MaxFeather = 6;

        /// <summary>Turns a scanned or drawn image into ink: luma decides each pixel's alpha and the colour channels
        /// are pushed toward black (<c>sensitivity</c> 0-100; higher values keep lighter pixels as ink and deepen
        /// the ink more).</summary>
        internal static byte[] Apply(byte[] bgra, double sensitivity)
        {
            // Sensitivity is clamped to 0..100 and mapped to t in 0..1, so out-of-range slider
            // values behave like the nearest end.
            double t = Math.Clamp(sensitivity, MinSensitivity, MaxSensitivity) / MaxSensitivity;
            // At t = 0 alpha is zero from luma 0.45 upward; at t = 1 only luma of 0.95 or more
            // goes fully transparent, so lighter pixels stay as ink.
            double hi = 0.45 + 0.5 * t; // luma at/above which alpha reaches zero
            double blackPoint = 0.4 * t; // luma pushed fully black (0)
            byte[] outPx = new byte[bgra.Length];
            // The loop stops at the last whole 4-byte pixel; trailing bytes of a length not
            // divisible by 4 stay zero in the output.
            for (int i = 0; i + 3 < bgra.Length; i += 4)
            {
                double b = bgra[i] / 255.0, g = bgra[i + 1] / 255.0, r = bgra[i + 2] / 255.0;
                // Rec. 709 luma weights on straight (non-premultiplied) channels; the input must
                // already be BGRA in that byte order.
                double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                // Alpha ramps linearly over a luma band Softness wide below hi. With t = 0.5 (hi =
                // 0.7), luma 0.6 gives (0.7 - 0.6) / 0.2 = 0.5.
                double a = Math.Clamp((hi - luma) / Softness, 0, 1);
                outPx[i] = Deepen(b, blackPoint);
                outPx[i + 1] = Deepen(g, blackPoint);
                outPx[i + 2] = Deepen(r, blackPoint);
                // The source alpha is scaled rather than replaced, so pixels that were already
                // transparent stay transparent.
                outPx[i + 3] = (byte)Math.Round(bgra[i + 3] * a);
            }
            return outPx;
        }

        /// <summary>
        /// Channels at or below blackPoint go to 0, and the rest are stretched back to 0..255. With
        /// blackPoint 0.2, a channel of 0.6 becomes 0.5, which rounds to 128. blackPoint is at most
        /// 0.4, so the divisor never reaches zero.
        /// </summary>
        private static byte Deepen(double channel, double blackPoint)
            => (byte)Math.Round(Math.Clamp((channel - blackPoint) / (1 - blackPoint), 0, 1) * 255);

        /// <summary>BGRA pixels of <paramref name="source"/> (converted to the straight 32-bit BGRA form the ink math assumes).</summary>
        internal static byte[] ReadPixels(BitmapSource source, out int width, out int height)
        {
            // Formats other than Bgra32 are converted first. Premultiplied Bgra32 is a distinct
            // format, so it is converted too and never reaches the straight-alpha math.
            var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            width = bgra.PixelWidth;
            height = bgra.PixelHeight;
            var pixels = new byte[width * height * 4];
            // The stride is width * 4 because Bgra32 rows are packed with no padding.
            bgra.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }

        internal static BitmapSource ToBitmap(byte[] bgra, int width, int height)
        {
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
            // Frozen so the bitmap can be handed across threads and bound without being copied.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>Scales <paramref name="source"/> down to fit within <paramref name="maxEdge"/> on its longest edge, or returns it unchanged when
        /// it already fits.</summary>
        internal static BitmapSource PreviewSource(BitmapSource source, int maxEdge)
        {
            var longest = Math.Max(source.PixelWidth, source.PixelHeight);
            if (longest <= maxEdge)
                return source;
            // The longest edge lands exactly on maxEdge. A 1000 x 400 source with maxEdge 250
            // scales by 0.25 to 250 x 100.
            var scale = (double)maxEdge / longest;
            var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            scaled.Freeze();
            return scaled;
        }

        /// <summary>The alpha half of <see cref="Apply"/>: sets each pixel's alpha from its luma with the same ramp,
        /// leaving the colour channels as they are.</summary>
        internal static byte[] ThresholdAlpha(byte[] bgra, double sensitivity)
        {
            double t = Math.Clamp(sensitivity, MinSensitivity, MaxSensitivity) / MaxSensitivity;
            double hi = 0.45 + 0.5 * t;
            // The buffer is cloned so the colour channels pass through untouched while only alpha
            // is rewritten.
            var outPx = (byte[])bgra.Clone();
            for (int i = 0; i + 3 < bgra.Length; i += 4)
            {
                // Same luma and ramp as Apply, computed from bytes. Keep the two in step, or the
                // RawScan and non-RawScan paths will threshold differently.
                double luma = (0.2126 * bgra[i + 2] + 0.7152 * bgra[i + 1] + 0.0722 * bgra[i]) / 255.0;
                double a = Math.Clamp((hi - luma) / Softness, 0, 1);
                outPx[i + 3] = (byte)Math.Round(bgra[i + 3] * a);
            }
            return outPx;
        }

        /// <summary>Grows (positive) or erodes (negative) an ink layer's coverage by <paramref name="radius"/>
        /// physical pixels - 0 returns the input unchanged. Growing takes the nearby pixel with the densest
        /// coverage and takes over that pixel's colour outright (a thickened stroke keeps its colour instead of
        /// a muddy average); eroding keeps each pixel's own RGB and only lets coverage fall away.
        /// Column/row separable - see <see cref="WeightPass"/>.</summary>
        internal static byte[] Weight(byte[] bgra, int width, int height, int radius)
        {
            // Degenerate sizes return a copy rather than the input, so callers can always mutate
            // the result.
            if (radius == 0 || width <= 0 || height <= 0)
                return (byte[])bgra.Clone();
            bool grow = radius > 0;
            int r = Math.Abs(radius);
            // Running a row pass and then a column pass of radius r equals a square (2r+1) window
            // of max or min, at O(r) per pixel instead of O(r²).
            return WeightPass(WeightPass(bgra, width, height, r, grow, horizontal: true), width, height, r, grow, horizontal: false);
        }

        /// <summary>One 1-D pass of <see cref="Weight"/> - <c>horizontal</c> scans along each row, otherwise along
        /// each column - taking the max (grow) or min (erode) alpha within <paramref name="r"/> pixels; pixels
        /// outside the image count as empty, and ties keep the first pixel found in the window.</summary>
        private static byte[] WeightPass(byte[] src, int width, int height, int r, bool grow, bool horizontal)
        {
            // Maps a line/position pair to a byte offset. Rows are lines when horizontal;
            // otherwise columns are lines and rows are positions.
            int Idx(int line, int pos) => (horizontal ? line * width + pos : pos * width + line) * 4;
            var output = new byte[src.Length];
            int lines = horizontal ? height : width, positions = horizontal ? width : height;
            for (int line = 0; line < lines; line++)
                for (int pos = 0; pos < positions; pos++)
                {
                    // The sentinels lie outside 0..255, so the first window pixel always wins. The
                    // strict comparison below keeps the earliest pixel on ties.
                    int bestIndex = -1, bestAlpha = grow ? -1 : 256;
                    for (int p = pos - r; p <= pos + r; p++)
                    {
                        int index = p < 0 || p >= positions ? -1 : Idx(line, p);
                        // Off-image pixels read as alpha 0. Erosion therefore eats into ink at the
                        // image border, and growth never picks an off-image pixel over real ink.
                        int alpha = index < 0 ? 0 : src[index + 3];
                        if (grow ? alpha > bestAlpha : alpha < bestAlpha)
                        {
                            bestAlpha = alpha;
                            bestIndex = index < 0 ? -1 : Idx(line, p);
                        }
                    }
                    // Only growth borrows RGB from the winning pixel. If only off-image pixels won
                    // (bestIndex -1), the centre's own RGB is kept.
                    int center = Idx(line, pos), rgbFrom = grow && bestIndex >= 0 ? bestIndex : center;
                    output[center] = src[rgbFrom];
                    output[center + 1] = src[rgbFrom + 1];
                    output[center + 2] = src[rgbFrom + 2];
                    // Guards against a negative value, though bestAlpha is always overwritten by
                    // at least one window pixel.
                    output[center + 3] = (byte)Math.Max(0, bestAlpha);
                }
            return output;
        }

        /// <summary>Paints every pixel of an ink layer in <paramref name="argb"/>'s colour, scaling each pixel's
        /// alpha by <paramref name="argb"/>'s own alpha.</summary>
        internal static byte[] Recolor(byte[] bgra, uint argb)
        {
            // The colour is ARGB packed with alpha in the top byte; it is written in BGRA order
            // below.
            byte a = (byte)(argb >> 24);
            byte r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
            var outPx = new byte[bgra.Length];
            for (int i = 0; i + 3 < bgra.Length; i += 4)
            {
                outPx[i] = b;
                outPx[i + 1] = g;
                outPx[i + 2] = r;
                // Coverage is multiplied by the colour's alpha, so 0x80-alpha ink halves every
                // pixel's opacity. The original RGB is discarded.
                outPx[i + 3] = (byte)Math.Round(bgra[i + 3] * a / 255.0);
            }
            return outPx;
        }

        /// <summary>Feathers an ink layer's edge: pixels with alpha of at least 128 count as ink, a distance
        /// transform measures each pixel's distance from the ink boundary, and alpha is rebuilt as a linear ramp
        /// across a band of about <paramref name="radius"/> pixels centred on that boundary. Below 0.5 the input
        /// is returned unchanged. A feathered pixel outside the ink takes the colour of its nearest ink pixel,
        /// so the edge reads as the same ink fading out rather than a grey halo.</summary>
        internal static byte[] Feather(byte[] bgra, int width, int height, double radius)
        {
            if (radius < 0.5 || width <= 0 || height <= 0)
                return (byte[])bgra.Clone();
            int count = width * height;
            var ink = new bool[count];
            bool any = false;
            for (int i = 0, j = 0; i < count; i++, j += 4)
                any |= ink[i] = bgra[j + 3] >= 128;
            // With no ink pixel there is no boundary to ramp across, and every pixel would be
            // skipped as sourceless.
            if (!any)
                return (byte[])bgra.Clone();
            // Distance from each ink pixel to the background, or to the image edge, which counts
            // as background.
            var distance = Distance(ink, width, height, toInk: false, out _);
            // Distance from each background pixel to ink, plus the index of that ink pixel so the
            // fringe can borrow its colour.
            var fromInk = Distance(ink, width, height, toInk: true, out var nearestInk);
            var halfRadius = radius / 2.0;
            var reach = Math.Max(1, (int)Math.Ceiling(radius));
            // nearestDist is the largest inside-distance within reach. Thin strokes have small
            // values here, so the span below shrinks and fine lines are not faded away entirely.
            var nearestDist = MaxFilter(distance, width, height, reach);
            var outPx = new byte[bgra.Length];
            for (int i = 0, j = 0; i < count; i++, j += 4)
            {
                double alpha = bgra[j + 3] / 255.0;
                // A signed distance to the boundary, positive inside the ink. The original alpha
                // nudges it by up to one pixel, keeping the anti-aliased sub-pixel edge position.
                double signed = ink[i] ? distance[i] - 1.5 + alpha : alpha + 0.5 - fromInk[i];
                // Half-width of the ramp: halfRadius, capped by the local stroke thickness, and
                // never below 0.5 pixel.
                var span = Math.Clamp(Math.Min(halfRadius, nearestDist[i] - 0.5), 0.5, Math.Max(0.5, halfRadius));
                // A linear ramp centred on the boundary. signed = 0 gives alpha 0.5, and |signed|
                // ≥ span is fully ink or fully clear.
                var outAlpha = Math.Clamp(0.5 + signed / (2 * span), 0, 1);
                int source = ink[i] ? i : nearestInk[i];
                // Pixels left fully clear keep the zero-initialised output, which is transparent
                // black.
                if (outAlpha <= 0 || source < 0)
                    continue;
                int k = source * 4;
                outPx[j] = bgra[k];
                outPx[j + 1] = bgra[k + 1];
                outPx[j + 2] = bgra[k + 2];
                outPx[j + 3] = (byte)Math.Round(outAlpha * 255.0);
            }
            return outPx;
        }

        /// <summary>Two-pass chamfer distance transform over a boolean mask: each pixel's distance to the nearest
        /// pixel whose mask value equals <c>toInk</c>, plus (into <paramref name="nearest"/>) that pixel's linear
        /// index. Axial steps cost 1, diagonal steps √2; when measuring to background, the image edge counts as
        /// background too.</summary>
        private static float[] Distance(bool[] ink, int width, int height, bool toInk, out int[] nearest)
        {
            int count = width * height;
            var distance = new float[count];
            nearest = new int[count];
            for (int i = 0; i < count; i++)
            {
                bool seed = ink[i] == toInk;
                // Seeds start at 0 and everything else at MaxValue. The additions in Relax then
                // saturate to infinity, so they never wrap.
                distance[i] = seed ? 0 : float.MaxValue;
                nearest[i] = seed ? i : -1;
            }
            var near = nearest;
            void Relax(int index, int x, int y, int dx, int dy, float step)
            {
                int nx = x + dx, ny = y + dy;
                if ((uint)nx >= (uint)width || (uint)ny >= (uint)height)
                {
                    // When measuring to background, stepping off the image counts as reaching
                    // background one step away, so ink touching the border fades at the edge too.
                    if (!toInk && distance[index] > step)
                        distance[index] = step;
                    return;
                }
                var neighbor = ny * width + nx;
                if (distance[neighbor] + step < distance[index])
                {
                    distance[index] = distance[neighbor] + step;
                    // The nearest-seed index travels with the shorter path. It goes through a
                    // local copy because lambdas cannot capture out parameters.
                    near[index] = near[neighbor];
                }
            }
            const float axial = 1;
            // √2 for diagonal steps. Results are chamfer approximations of Euclidean distance, not
            // exact values.
            const float diagonal = 1.41421356f;
            // The forward pass looks only at neighbours already visited above and to the left; the
            // backward pass below covers the rest. Both are needed for a full 8-neighbour chamfer.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    if (distance[index] == 0)
                        continue;
                    Relax(index, x, y, -1, 0, axial);
                    Relax(index, x, y, 0, -1, axial);
                    Relax(index, x, y, -1, -1, diagonal);
                    Relax(index, x, y, 1, -1, diagonal);
                }
            for (int y = height - 1; y >= 0; y--)
                for (int x = width - 1; x >= 0; x--)
                {
                    int index = y * width + x;
                    if (distance[index] == 0)
                        continue;
                    Relax(index, x, y, 1, 0, axial);
                    Relax(index, x, y, 0, 1, axial);
                    Relax(index, x, y, 1, 1, diagonal);
                    Relax(index, x, y, -1, 1, diagonal);
                }
            return distance;
        }

        /// <summary>Separable max filter: the max of <paramref name="src"/> over a <c>(2 × reach + 1)</c>-wide square window
        /// around each pixel.</summary>
        private static float[] MaxFilter(float[] src, int width, int height, int reach)
        {
            var tmp = new float[src.Length];
            var dst = new float[src.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Starts at 0, which is correct because every distance is non-negative.
                    float best = 0;
                    for (int xx = Math.Max(0, x - reach); xx <= Math.Min(width - 1, x + reach); xx++)
                        best = Math.Max(best, src[y * width + xx]);
                    tmp[y * width + x] = best;
                }
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                {
                    float best = 0;
                    for (int yy = Math.Max(0, y - reach); yy <= Math.Min(height - 1, y + reach); yy++)
                        best = Math.Max(best, tmp[yy * width + x]);
                    dst[y * width + x] = best;
                }
            return dst;
        }

        private const double DotLength = 0.01;

        /// <summary>Closes one drawn stroke: null for an empty one, and a single tap gets a second point a hair to
        /// its right so it still draws as a dot.</summary>
        internal static List<Point>? FinishStroke(List<Point> points)
        {
            if (points is null || points.Count == 0)
                return null;
            // This mutates the caller's list in place and returns that same list.
            if (points.Count == 1)
                // A one-point stroke has no segment to draw - pad it so it reads as a round dot.
                points.Add(new Point(points[0].X + DotLength, points[0].Y));
            return points;
        }

        /// <summary>Rasterises drawn strokes into an anti-aliased ink coverage layer at <paramref name="scale"/>
        /// pixels per stroke unit. Each polyline is thickened to a ~<paramref name="strokeWidth"/>-wide stroke:
        /// every pixel near a segment gets coverage from its distance to that segment (with a 1px anti-aliasing
        /// band), written into alpha only - the colour stays black. Overlapping segments keep the highest
        /// coverage rather than stacking.</summary>
        internal static byte[] RasterizeStrokes(IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes, double strokeWidth, int width, int height, double scale)
        {
            var outPx = new byte[width * height * 4];
            // The half-width is at least 0.5 pixel, so very thin or zero-width strokes still leave
            // a one-pixel line.
            var halfWidth = Math.Max(0.5, strokeWidth * scale / 2);
            foreach (var stroke in strokes)
            {
                if (stroke.Count == 0)
                    continue;
                // A single-point stroke is drawn as a zero-length segment from the point to
                // itself, giving a round dot. Otherwise each leg joins points leg-1 and leg.
                for (int leg = stroke.Count == 1 ? 0 : 1; leg < stroke.Count; leg++)
                {
                    var (ax, ay) = stroke[Math.Max(0, leg - 1)];
                    var (bx, by) = stroke[leg];
                    var x0 = ax * scale;
                    var y0 = ay * scale;
                    var x1 = bx * scale;
                    var y1 = by * scale;
                    // The pixel box is padded by the half-width plus 1 pixel for anti-aliasing,
                    // then clipped to the image. Segments fully off the image yield an empty loop.
                    var minX = Math.Max(0, (int)Math.Floor(Math.Min(x0, x1) - halfWidth - 1));
                    var maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(x0, x1) + halfWidth + 1));
                    var minY = Math.Max(0, (int)Math.Floor(Math.Min(y0, y1) - halfWidth - 1));
                    var maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(y0, y1) + halfWidth + 1));
                    for (int py = minY; py <= maxY; py++)
                        for (int px = minX; px <= maxX; px++)
                        {
                            var distance = DistanceToSegment(px + 0.5, py + 0.5, x0, y0, x1, y1);
                            // Distance is measured from pixel centres. Coverage is full within
                            // halfWidth - 0.5 and falls to zero by halfWidth + 0.5.
                            var coverage = Math.Clamp(halfWidth + 0.5 - distance, 0, 1);
                            if (coverage <= 0)
                                continue;
                            var index = (py * width + px) * 4;
                            var value = (byte)Math.Round(coverage * 255);
                            // Taking the max instead of adding keeps joints and crossings from
                            // getting darker than a single stroke.
                            if (value > outPx[index + 3])
                                outPx[index + 3] = value;
                        }
                }
            }
            return outPx;
        }

        /// <summary>Perpendicular distance from (<paramref name="px"/>, <paramref name="py"/>) to segment
        /// (<paramref name="x0"/>,<paramref name="y0"/>)-(<paramref name="x1"/>,<paramref name="y1"/>) - clamped to the
        /// segment's own endpoints, never its infinite line.</summary>
        private static double DistanceToSegment(double px, double py, double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0, dy = y1 - y0;
            double lengthSq = dx * dx + dy * dy;
            // A near-zero length makes the segment a point, which avoids dividing by zero for
            // dots.
            double t = lengthSq <= 1e-12 ? 0 : Math.Clamp(((px - x0) * dx + (py - y0) * dy) / lengthSq, 0, 1);
            double cx = x0 + t * dx - px, cy = y0 + t * dy - py;
            return Math.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>Runs the whole ink pipeline for one ink layer: threshold (only when
        /// <see cref="SignatureLook.Threshold"/> is set; <see cref="SignatureLook.RawScan"/> picks <see cref="Apply"/>
        /// over <see cref="ThresholdAlpha"/>), weight, colour (only when <see cref="SignatureLook.InkColor"/> is set),
        /// feather, in that order. Weight and feather are slider units, turned into pixels by
        /// <paramref name="pixelsPerUnit"/>.</summary>
        internal static byte[] Process(byte[] bgra, int width, int height, SignatureLook look, double pixelsPerUnit)
        {
            var outPx = bgra;
            // With no threshold the input array flows on unchanged. Weight always returns a new
            // array, so the caller's buffer is never modified.
            if (look.Threshold is { } sensitivity)
                outPx = look.RawScan ? Apply(bgra, sensitivity) : ThresholdAlpha(bgra, sensitivity);
            // Weight is clamped to -3..3 slider units and then rounded to whole pixels. With 2.5
            // pixels per unit, weight 1 gives radius 3.
            var weightRadius = (int)Math.Round(Math.Clamp(look.Weight, MinWeight, MaxWeight) * pixelsPerUnit);
            outPx = Weight(outPx, width, height, weightRadius);
            if (look.InkColor is { } color)
                outPx = Recolor(outPx, color);
            return Feather(outPx, width, height, Math.Clamp(look.Feather, MinFeather, MaxFeather) * pixelsPerUnit);
        }

        internal static byte[] EncodePng(BitmapSource bitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
    }
}
