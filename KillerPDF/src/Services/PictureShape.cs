namespace KillerPDF.Services;

/// <summary>
/// The behaviour behind the picture handles, as pure functions.
///
/// Kept apart from the editor: the editor is what applies these, but what they <i>mean</i> — when
/// a picture counts as out of shape, what its height must then be, and how a flip and a
/// quarter-turn combine — can be tested without driving a canvas.
///
/// Out of shape is judged on the <i>ratio</i>: a relative difference between a width/height
/// quotient and a pixel quotient is the same at either end of the scale.
/// </summary>
internal static class PictureShape
{
    /// <summary>
    /// Whether a frame's two edges have come to describe different pictures.
    ///
    /// <para>Judged as a relative difference of the aspect ratios, so 0.5% of drift reads as 0.5%
    /// at any size.</para>
    /// </summary>
    /// <returns>
    /// <see langword="false"/> for a picture that names no shape: missing pixel dimensions cannot
    /// reveal a transform, and silently resizing that object would be the wrong repair.
    /// </returns>
    internal static bool OutOfShape(double width, double height, int pixelWidth, int pixelHeight)
        => width > 0 && height > 0 && pixelWidth > 0 && pixelHeight > 0
            && Math.Abs(width / height / ((double)pixelWidth / pixelHeight) - 1) > ToleranceOutOfShape;

    /// <summary>0.5%. Past this the frame no longer shows the picture's own shape.</summary>
    internal const double ToleranceOutOfShape = 0.005;

    /// <summary>
    /// The height a frame of this width must have to hold the picture's shape.
    ///
    /// <para>Callers are expected to pass a positive pixel width.</para>
    /// </summary>
    internal static double HeightFor(double width, int pixelWidth, int pixelHeight)
        => width * pixelHeight / pixelWidth;

    /// <summary>A horizontal flip or an odd quarter-turn alone crosses the pixels; both together cancel.</summary>
    internal static bool FlipsAcrossPixels(bool horizontal, int rotation)
        => horizontal ^ ((rotation % 360 + 360) % 180 != 0);
}
