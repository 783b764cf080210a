using System.Runtime.InteropServices;

namespace KillerPDF.Services;

/// <summary>
/// Whole-bitmap steps on packed 32-bit BGRA pixels (four bytes a pixel, rows without padding), as
/// the page renders deliver them.
/// </summary>
internal static class BitmapHelpers
{
    /// <summary>
    /// A rectangle as fractions of a bitmap's size: 0 is its left or top edge, 1 its right or
    /// bottom edge.
    /// </summary>
    internal readonly record struct FracRect(double Left, double Top, double Right, double Bottom);

    /// <summary>
    /// Turns a bitmap clockwise by whole quarter turns, the way a page's /Rotate does: 450 turns
    /// like 90, and -90 like 270. No turn hands back the same array.
    /// </summary>
    internal static (byte[] Pixels, int Width, int Height) RotateBitmap(byte[] bgra, int width, int height, int rotation)
    {
        int quarter = (rotation / 90 % 4 + 4) % 4;
        if (quarter == 0)
            return (bgra, width, height);
        int count = checked(width * height);
        var rotated = new byte[count * 4];
        ReadOnlySpan<uint> source = MemoryMarshal.Cast<byte, uint>(bgra.AsSpan(0, count * 4));
        Span<uint> target = MemoryMarshal.Cast<byte, uint>(rotated.AsSpan());
        // A quarter turn swaps the sides: the new width is the old height.
        int turnedWidth = quarter == 2 ? width : height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                (int tx, int ty) = quarter switch
                {
                    1 => (height - 1 - y, x),
                    2 => (width - 1 - x, height - 1 - y),
                    _ => (y, width - 1 - x),
                };
                target[ty * turnedWidth + tx] = source[y * width + x];
            }
        return (rotated, turnedWidth, quarter == 2 ? height : width);
    }

    /// <summary>
    /// Inverts the colour of every pixel outside the kept areas (the pictures on a page, which a
    /// dark reading mode leaves as they are). Alpha is kept; the pixels are straight, not
    /// premultiplied.
    /// </summary>
    internal static void InvertBgraInPlaceExcept(byte[] bgra, int width, int height, FracRect[] keep)
    {
        // Each kept area becomes whole pixels, widened outwards so no edge of a picture is inverted.
        var areas = keep.Select(area => (
                Left: Math.Clamp((int)Math.Floor(area.Left * width), 0, width),
                Top: Math.Clamp((int)Math.Floor(area.Top * height), 0, height),
                Right: Math.Clamp((int)Math.Ceiling(area.Right * width), 0, width),
                Bottom: Math.Clamp((int)Math.Ceiling(area.Bottom * height), 0, height)))
            .Where(area => area.Right > area.Left && area.Bottom > area.Top)
            .ToArray();
        var kept = new bool[width];
        for (int y = 0; y < height; y++)
        {
            Array.Clear(kept);
            foreach (var area in areas)
                if (y >= area.Top && y < area.Bottom)
                    kept.AsSpan(area.Left, area.Right - area.Left).Fill(true);
            int row = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                if (kept[x])
                    continue;
                int p = row + x * 4;
                bgra[p] = (byte)(255 - bgra[p]);
                bgra[p + 1] = (byte)(255 - bgra[p + 1]);
                bgra[p + 2] = (byte)(255 - bgra[p + 2]);
            }
        }
    }
}
