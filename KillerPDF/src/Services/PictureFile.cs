namespace KillerPDF.Services;

/// <summary>
/// Deciding what the bytes of a picture to be placed on a page are.
///
/// The decision is keyed on the bytes' signature rather than on a file extension: a known raster
/// format is kept as it is, and anything else is handed on to be rendered as a PDF.
/// </summary>
internal static class PictureFile
{
    /// <summary>
    /// Decodes the base64 payload and settles what its bytes are.
    ///
    /// <para>Bytes that start like a PNG, JPEG, GIF, BMP or TIFF are returned with that extension.
    /// All other bytes are passed to <paramref name="renderPdfToPng"/> and returned as a PNG.</para>
    /// </summary>
    internal static (byte[] Bytes, string Extension) Bytes(
        string base64, Func<byte[], byte[]> renderPdfToPng)
    {
        // Invalid base64 throws FormatException before any signature check.
        var bytes = Convert.FromBase64String(base64);
        var extension = ImageExtension(bytes);
        if (extension is not null) return (bytes, extension);
        // Not a known raster: treat it as a PDF and render it to PNG.
        return (renderPdfToPng(bytes), ".png");
    }

    /// <summary>
    /// Prefix matches only. Empty or too-short data matches nothing and is sent to the PDF
    /// renderer.
    /// </summary>
    private static string? ImageExtension(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G'])) return ".png";
        if (data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]))                      return ".jpg";
        if (data.StartsWith("GIF8"u8))                                return ".gif";
        if (data.StartsWith("BM"u8))                                  return ".bmp";
        // Both TIFF byte orders are accepted.
        if (data.StartsWith((ReadOnlySpan<byte>)[0x49, 0x49, 0x2A, 0x00])
            || data.StartsWith((ReadOnlySpan<byte>)[0x4D, 0x4D, 0x00, 0x2A]))             return ".tif";
        return null;
    }
}
