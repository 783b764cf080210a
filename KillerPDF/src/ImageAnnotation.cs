using System.Text.Json.Serialization;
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
    /// <summary>
    /// True for a picture lifted out of the document's own content. Left out of the stored model
    /// while false, so an overlay without such a picture keeps its version 1 shape.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SourcePdfImage { get; set; }
}
