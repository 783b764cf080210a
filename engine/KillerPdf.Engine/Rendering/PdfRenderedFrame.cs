using KillerPdf.Engine.ColorManagement;

namespace KillerPdf.Engine.Rendering;

/// <summary>How a frame's pixel values are to be read.</summary>
public enum PdfFrameColorEncoding
{
    /// <summary>Eight-bit sRGB, as PDFium renders.</summary>
    Srgb,
    LinearSrgbD65
}

/// <summary>
/// A rendered page: BGRA32 pixels, premultiplied, in sRGB, with the renderer's diagnostics (the
/// messages <c>PdfRenderCompleteness</c> classifies).
/// </summary>
public sealed class PdfRenderedFrame
{
    private static readonly float[] Linear = [.. Enumerable.Range(0, 256).Select(value => (float)ToLinear(value / 255.0))];

    public PdfRenderedFrame(int width, int height, ReadOnlyMemory<byte> pixels, IReadOnlyList<string>? diagnostics = null)
    {
        if (width <= 0 || height <= 0 || pixels.Length != (long)width * height * 4)
            throw new ArgumentException("A frame needs four bytes for each of its pixels.", nameof(pixels));
        (Width, Height, Pixels, Diagnostics) = (width, height, pixels, diagnostics ?? []);
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>BGRA32, premultiplied, rows top to bottom.</summary>
    public ReadOnlyMemory<byte> Pixels { get; }

    public IReadOnlyList<string> Diagnostics { get; }

    /// <summary>Always sRGB: no frame here is rendered in linear light.</summary>
    public PdfFrameColorEncoding ColorEncoding => PdfFrameColorEncoding.Srgb;

    /// <summary>The frame itself: proofing is refused before a frame exists, so nothing in one lies
    /// outside a printer's gamut.</summary>
    public PdfRenderedFrame WithGamutWarningsMarked(CancellationToken cancellationToken) => this;

    public byte[] ToSrgbBgra32(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Pixels.ToArray();
    }

    /// <summary>Stand-in: conversion through a monitor profile needs an ICC colour engine, which no
    /// served library provides; callers show sRGB and say the conversion is unavailable.</summary>
    /// <exception cref="NotSupportedException">Always.</exception>
    public byte[] ToDisplayBgra32(PdfColorProfile monitorProfile, CancellationToken cancellationToken, long maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(monitorProfile);
        throw new NotSupportedException("Conversion through a monitor ICC profile is not available.");
    }

    /// <summary>
    /// RGBA half floats in linear light, premultiplied, with sRGB white at
    /// <paramref name="referenceWhiteScale"/>, for a compositor that takes scene-referred frames.
    /// </summary>
    public Half[] ToPremultipliedLinearHalfRgba(double referenceWhiteScale, long maximumBytes, CancellationToken cancellationToken)
    {
        if (!double.IsFinite(referenceWhiteScale) || referenceWhiteScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(referenceWhiteScale), "Reference white must be finite and positive.");
        long count = (long)Width * Height * 4;
        if (count * sizeof(ushort) > maximumBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes), "The linear frame exceeds its memory limit.");
        var output = new Half[count];
        var source = Pixels.Span;
        for (int row = 0; row < Height; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int index = row * Width * 4, end = index + Width * 4; index < end; index += 4)
            {
                byte alpha = source[index + 3];
                if (alpha == 0) continue;
                // Premultiplied values are divided by alpha before the sRGB curve, which applies to
                // the colour alone, and multiplied by it again in linear light.
                output[index] = Channel(source[index + 2], alpha, referenceWhiteScale);
                output[index + 1] = Channel(source[index + 1], alpha, referenceWhiteScale);
                output[index + 2] = Channel(source[index], alpha, referenceWhiteScale);
                output[index + 3] = (Half)(alpha / 255.0);
            }
        }
        return output;
    }

    private static Half Channel(byte value, byte alpha, double scale)
        => (Half)(scale * alpha / 255.0 * (alpha == 255 ? Linear[value] : ToLinear(Math.Min(1, value / (double)alpha))));

    private static double ToLinear(double value)
        => value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
}
