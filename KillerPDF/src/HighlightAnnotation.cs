using System.Windows;
using System.Windows.Media;

namespace KillerPDF;

/// <summary>
/// How a highlight marks its box: the text markup kinds, and Surface for an opaque cover.
/// </summary>
public enum HighlightStyle { Highlight, Underline, Strikethrough, Squiggly, Surface }

/// <summary>A marked box on a page, with the eraser strokes taken out of it.</summary>
public class HighlightAnnotation : PageAnnotation
{
    public Rect Bounds { get; set; }
    public HighlightStyle Style { get; set; }
    /// <summary>
    /// Translucent yellow by default, so the text under a highlight stays readable.
    /// </summary>
    public byte ColorR { get; set; } = 255;
    public byte ColorG { get; set; } = 235;
    public byte ColorB { get; set; } = 59;
    public byte ColorA { get; set; } = 96;
    /// <summary>
    /// Null means nothing was erased, which is not the same as an empty list.
    /// </summary>
    public List<HighlightErase>? Erases { get; set; }

    public Color GetColor() => Color.FromArgb(ColorA, ColorR, ColorG, ColorB);

    /// <summary>
    /// The area the mark paints: the whole box for a highlight or a surface, a band along the
    /// bottom for underline and squiggly, and one through the middle for strikethrough.
    /// </summary>
    public Rect DrawRect()
    {
        Rect box = Bounds;
        if (box.IsEmpty || Style is HighlightStyle.Highlight or HighlightStyle.Surface) return box;
        // The band is a twelfth of the box height, never thinner than one unit.
        double band = Math.Min(box.Height, Math.Max(1, box.Height / 12));
        double top = Style == HighlightStyle.Strikethrough ? box.Y + (box.Height - band) / 2 : box.Bottom - band;
        return new Rect(box.X, top, box.Width, band);
    }
}

/// <summary>
/// An opaque box hiding what is under it, such as the text a replacement covers. Its opacity and
/// style are fixed: a cover with any other alpha or style is rejected when stored.
/// </summary>
public class CoverAnnotation : HighlightAnnotation
{
    public CoverAnnotation()
    {
        Style = HighlightStyle.Surface;
        ColorR = ColorG = ColorB = ColorA = 255;
    }
}
