namespace KillerPDF.Services;

/// <summary>
/// Projects the exact lifted native picture bounds into the established image
/// annotation model.
/// </summary>
internal static class LiftedPicture
{
    internal static ImageAnnotation Copy(int page, System.Windows.Rect bounds, int pageRotation) =>
        new()
        {
            PageIndex = page,
            Position = bounds.TopLeft,
            Scale = 1,
            SourceWidth = bounds.Width,
            SourceHeight = bounds.Height,
            Rotation = ((pageRotation % 360) + 360) % 360,
            SourcePdfImage = true
        };
}
