/*
 * Turns embedded Office image bytes into a PdfImage, or returns null when the bytes cannot be
 * decoded or the image is too large. JPEG data is passed through unchanged when PdfImage accepts
 * it. Anything else is decoded with WPF, converted to 32-bit BGRA, and handed over as RGBA, or as
 * RGB when every pixel is fully opaque.
 */
using KillerPdf.Engine.Authoring;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KillerPDF.Services;

internal static class OfficeImages
{
    private const long MaximumPixels = 40000000;
    internal static PdfImage Decode(byte[] bytes)
    {
        // A leading FF D8 marks JPEG data; if FromJpeg rejects it, decoding falls through to the
        // WPF path below.
        if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            try { return PdfImage.FromJpeg(bytes); }
            catch (Exception exception) when (exception is FormatException or ArgumentException or NotSupportedException or InvalidDataException or InvalidOperationException) { }
        try
        {
            using var stream = new MemoryStream(bytes, false);
            // OnLoad reads all pixels immediately, so the stream can be disposed at the end of the
            // block.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            BitmapSource frame = decoder.Frames[0];
            int width = frame.PixelWidth, height = frame.PixelHeight;
            // Multiplying as long avoids int overflow: 8000 by 5000 is exactly the limit and
            // passes, while 8001 by 5000 returns null. The cap also keeps the buffer below, at
            // most 160,000,000 bytes, within int range.
            if (width <= 0 || height <= 0 || (long)width * height > MaximumPixels) return null;
            var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            var bgra = new byte[width * height * 4];
            converted.CopyPixels(bgra, width * 4, 0);
            bool opaque = true;
            for (int offset = 0; offset < bgra.Length; offset += 4)
            {
                (bgra[offset], bgra[offset + 2]) = (bgra[offset + 2], bgra[offset]);
                if (bgra[offset + 3] != 255) opaque = false;
            }
            if (!opaque) return PdfImage.FromRgba(width, height, bgra, System.IO.Compression.CompressionLevel.Optimal);
            var rgb = new byte[width * height * 3];
            int target = 0;
            // Drops the alpha byte, so each pixel shrinks from 4 bytes to 3.
            for (int source = 0; source < bgra.Length; source += 4) { rgb[target++] = bgra[source]; rgb[target++] = bgra[source + 1]; rgb[target++] = bgra[source + 2]; }
            return PdfImage.FromRgb(width, height, rgb, System.IO.Compression.CompressionLevel.Optimal);
        }
        catch (Exception exception) when (exception is NotSupportedException or System.IO.FileFormatException or System.IO.IOException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException or OverflowException)
        { return null; }
    }
}
