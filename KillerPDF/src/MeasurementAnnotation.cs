/*
 * Stores one page measurement as a point list with its kind, closed flag, label position and size,
 * and the scale that turns page distances into units. Colour is kept as four separate bytes that
 * default to opaque red, and is read or written as a WPF Color.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace KillerPDF;

/// <summary>A measurement drawn on a page, with its scale, unit, label and colour.</summary>
public class MeasurementAnnotation : PageAnnotation
{
    public Rect LabelBounds;

    /// <summary>False when the Hidden (2) or NoView (32) annotation flag is set.</summary>
    [JsonIgnore]
    public bool IsVisibleOnScreen => (AnnotationFlags & 34L) == 0;

    public MeasurementKind Kind { get; set; }
    public bool Closed { get; set; }
    public Point? LabelCenter { get; set; }
    /// <summary>
    /// The default of 4 sets neither bit 2 nor bit 32, so IsVisibleOnScreen starts true.
    /// </summary>
    public long AnnotationFlags { get; set; } = 4;
    public List<Point> Points { get; set; } = new();
    public double LabelSize { get; set; } = 26;
    public double StrokeWidth { get; set; } = 2;
    public byte ColorR { get; set; } = 255;
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    public byte ColorA { get; set; } = 255;
    public string ScaleName { get; set; } = "1 in = 1 in";
    /// <summary>
    /// At 1/72 unit per point, 72 points measure 1 in, which matches the default scale name.
    /// </summary>
    public double UnitsPerPoint { get; set; } = 1.0 / 72;
    public string Unit { get; set; } = "in";
    public int Precision { get; set; } = 2;

    public Color GetColor() => Color.FromArgb(ColorA, ColorR, ColorG, ColorB);

    public void SetColor(Color c)
    {
        ColorR = c.R;
        ColorG = c.G;
        ColorB = c.B;
        ColorA = c.A;
    }
}
