using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;

namespace KillerPDF;

/// <summary>A highlight eraser stroke: a circular brush of the given radius along a list of points.</summary>
public sealed class HighlightErase
{
    /// <summary>
    /// One radius applies to every point of the stroke.
    /// </summary>
    public double Radius { get; set; }
    public List<Point> Points { get; set; } = new();
}
