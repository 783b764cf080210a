using System.Windows;
using System.Windows.Media;

namespace KillerPDF;

/// <summary>A freehand stroke or drawn shape, as a polyline in page (canvas) coordinates.</summary>
public class InkAnnotation : PageAnnotation
{
    public List<Point> Points { get; set; } = new();
    public double StrokeWidth { get; set; } = 2;
    /// <summary>Filled ink is closed from its last point back to its first.</summary>
    public bool HasFill { get; set; }
    /// <summary>Square caps and mitred joins, for straight lines and shapes.</summary>
    public bool SquareEnds { get; set; }
    /// <summary>
    /// Stroke colour; opaque black by default.
    /// </summary>
    public byte ColorR { get; set; }
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    public byte ColorA { get; set; } = 255;
    public byte FillR { get; set; }
    public byte FillG { get; set; }
    public byte FillB { get; set; }
    public byte FillA { get; set; } = 255;

    public Color GetColor() => Color.FromArgb(ColorA, ColorR, ColorG, ColorB);
    public Color GetFillColor() => Color.FromArgb(FillA, FillR, FillG, FillB);
}
