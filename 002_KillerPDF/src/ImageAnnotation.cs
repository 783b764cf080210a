using System.Windows;
using System.Windows.Media.Imaging;

namespace KillerPDF;

public class ImageAnnotation : PlacedAnnotation
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string ImageData { get; set; } = "";
    public int Rotation { get; set; }   // 0/90/180/270
}
