namespace KillerPdf.Engine.Writing;

/// <summary>
/// What reducing a file's size does to its images: with <see cref="Downsample"/>, an image drawn at
/// more than <see cref="Dpi"/> pixels per inch is resampled to that resolution and stored as JPEG
/// at <see cref="Quality"/> (1 to 100), where that comes out smaller.
/// </summary>
public sealed record PdfImageDownsampleOptions(bool Downsample, double Dpi, int Quality);
