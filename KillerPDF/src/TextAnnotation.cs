using System.Windows;
using System.Windows.Media;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// A text box on a page. Width and Height are the box in its own reading direction; Rotation turns
/// it about the centre of its footprint.
/// </summary>
public class TextAnnotation : PageAnnotation
{
    public Point Position { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Content { get; set; } = "";
    public string FontName { get; set; } = "Arial";
    public double FontSize { get; set; } = 14;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double LetterSpacing { get; set; }
    public double BlurRadius { get; set; }
    public int Rotation { get; set; }   // 0/90/180/270
    public bool HasFill { get; set; }
    /// <summary>
    /// Text colour; opaque black by default.
    /// </summary>
    public byte ColorR { get; set; }
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    public byte ColorA { get; set; } = 255;
    /// <summary>
    /// Box fill, drawn only when HasFill is set; opaque white by default.
    /// </summary>
    public byte FillR { get; set; } = 255;
    public byte FillG { get; set; } = 255;
    public byte FillB { get; set; } = 255;
    public byte FillA { get; set; } = 255;

    /// <summary>The page area the box covers: width and height swap on a quarter turn.</summary>
    public Size FootprintSize => TextTurn.Footprint(Rotation, Width, Height);

    public Color GetColor() => Color.FromArgb(ColorA, ColorR, ColorG, ColorB);
    public Color GetFill() => Color.FromArgb(FillA, FillR, FillG, FillB);
}
