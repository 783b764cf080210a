using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace KillerPDF;

/// <summary>
/// A picture-like annotation: a source box of SourceWidth × SourceHeight drawn at Scale with its
/// top-left corner at Position, so its footprint on the page is the source size times Scale.
/// </summary>
public abstract class PlacedAnnotation : PageAnnotation
{
    public Point Position { get; set; }
    public double Scale { get; set; } = 1;
    public double SourceWidth { get; set; }
    public double SourceHeight { get; set; }

    /// <summary>
    /// The decoded picture, kept only for drawing. Turns and edits set it to null so it is rebuilt
    /// from the stored data; it never goes into the saved overlay.
    /// </summary>
    [JsonIgnore]
    public BitmapSource? CachedBitmap { get; set; }
}
