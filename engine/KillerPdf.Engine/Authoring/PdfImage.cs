using System.IO.Compression;

namespace KillerPdf.Engine.Authoring;

/// <summary>
/// An image ready to be written as an image XObject: JPEG data kept as it is (DCTDecode), or
/// 8-bit RGB pixels compressed with Flate, with the alpha channel as a soft mask. Written once per
/// file however often it is drawn.
/// </summary>
public sealed class PdfImage
{
    private readonly string _format;
    private readonly byte[] _data;
    private readonly byte[]? _alpha;

    private PdfImage(int width, int height, string format, byte[] data, byte[]? alpha)
    {
        Width = width;
        Height = height;
        _format = format;
        _data = data;
        _alpha = alpha;
    }

    /// <summary>Width in pixels.</summary>
    public int Width { get; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; }

    /// <summary>
    /// Keeps a baseline or progressive JPEG as it is, reading only its frame header for the size
    /// and colour space. Throws <see cref="InvalidDataException"/> for data that is not a JPEG and
    /// <see cref="NotSupportedException"/> for JPEG kinds a PDF reader need not decode (lossless,
    /// arithmetic coding) or for unusual component counts.
    /// </summary>
    public static PdfImage FromJpeg(byte[] jpeg)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new InvalidDataException("The data is not a JPEG image.");
        bool adobe = false;
        for (int i = 2; i + 4 <= jpeg.Length;)
        {
            if (jpeg[i] != 0xFF) throw new InvalidDataException("The JPEG markers are damaged.");
            byte marker = jpeg[i + 1];
            // 0xFF before a marker is fill.
            if (marker == 0xFF) { i++; continue; }
            // An APP14 "Adobe" segment marks CMYK data as stored inverted.
            adobe |= marker == 0xEE;
            if (marker is 0xC0 or 0xC1 or 0xC2)
            {
                if (i + 10 > jpeg.Length) break;
                int height = (jpeg[i + 5] << 8) | jpeg[i + 6], width = (jpeg[i + 7] << 8) | jpeg[i + 8];
                string space = jpeg[i + 9] switch
                {
                    1 => "/DeviceGray",
                    3 => "/DeviceRGB",
                    4 => adobe ? "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]" : "/DeviceCMYK",
                    _ => throw new NotSupportedException("JPEG images with " + jpeg[i + 9] + " components are not supported."),
                };
                if (width == 0 || height == 0) throw new InvalidDataException("The JPEG frame has no size.");
                return new PdfImage(width, height, "/ColorSpace " + space + " /BitsPerComponent 8 /Filter /DCTDecode", jpeg, null);
            }
            if (marker is >= 0xC3 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                throw new NotSupportedException("Lossless and arithmetic-coded JPEG images are not supported.");
            i += 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
        }
        throw new InvalidDataException("The JPEG image has no frame header.");
    }

    /// <summary>Rows of RGBA bytes, top row first; the alpha channel becomes the soft mask.</summary>
    public static PdfImage FromRgba(int width, int height, byte[] rgba, CompressionLevel level)
    {
        int pixels = PixelCount(width, height, rgba, 4);
        var rgb = new byte[pixels * 3];
        var alpha = new byte[pixels];
        for (int p = 0; p < pixels; p++)
        {
            rgb[p * 3] = rgba[p * 4];
            rgb[p * 3 + 1] = rgba[p * 4 + 1];
            rgb[p * 3 + 2] = rgba[p * 4 + 2];
            alpha[p] = rgba[p * 4 + 3];
        }
        return new PdfImage(width, height, RgbFormat, PdfObjectWriter.Deflate(rgb, level), PdfObjectWriter.Deflate(alpha, level));
    }

    /// <summary>Rows of RGB bytes, top row first.</summary>
    public static PdfImage FromRgb(int width, int height, byte[] rgb, CompressionLevel level)
    {
        PixelCount(width, height, rgb, 3);
        return new PdfImage(width, height, RgbFormat, PdfObjectWriter.Deflate(rgb, level), null);
    }

    private const string RgbFormat = "/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode";

    /// <summary>The image XObject (and its soft mask), written once per writer.</summary>
    internal int Write(PdfObjectWriter writer) => writer.Shared(this, () =>
    {
        string image = "<< /Type /XObject /Subtype /Image /Width " + Width + " /Height " + Height + " ";
        string mask = _alpha is null ? "" : " /SMask " + writer.Add(image + "/ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode >>", _alpha) + " 0 R";
        return writer.Add(image + _format + mask + " >>", _data);
    });

    private static int PixelCount(int width, int height, byte[] pixels, int bytesPerPixel)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (width <= 0 || height <= 0 || pixels.Length != (long)width * height * bytesPerPixel)
            throw new ArgumentException("The pixel buffer does not match " + width + " by " + height + " pixels.", nameof(pixels));
        return width * height;
    }
}
