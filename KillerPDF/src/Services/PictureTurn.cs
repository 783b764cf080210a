using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// The picture turn as a single primitive: rotate the picture by quarter turns and keep its own
/// shape.
///
/// The anchor is the picture's centre. On a quarter turn the two source dimensions swap, and the
/// top-left <c>Position</c> is moved so that the centre stays where it was.
/// </summary>
internal static class PictureTurn
{
    internal static void Turn(ImageAnnotation picture, int degrees)
    {
        // Negative turns are folded into 0–359, so -90 becomes 270.
        var normalised = ((degrees % 360) + 360) % 360;
        if (normalised % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(degrees),
                "Pictures turn in quarter turns.");
        picture.Rotation = (picture.Rotation + normalised) % 360;
        // Example: a 100×50 picture at (0,0) has its centre at (50,25). After the turn it is
        // 50×100 and sits at (25,-25), with the centre unchanged.
        if (normalised % 180 != 0)
        {
            var (width, height) = (picture.SourceWidth * picture.Scale, picture.SourceHeight * picture.Scale);
            var (centreX, centreY) = (picture.Position.X + width / 2,  picture.Position.Y + height / 2);
            (picture.SourceWidth, picture.SourceHeight) = (picture.SourceHeight, picture.SourceWidth);
            picture.Position = new(centreX - height / 2, centreY - width / 2);
        }
        // Cleared so the bitmap is rebuilt for the new rotation and dimensions.
        picture.CachedBitmap = null;
    }
}
