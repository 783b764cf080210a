using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TorriTor.Theming;

/// <summary>
/// The raised look of accent headings: an edge below and right of the glyphs, scaled to the type,
/// dark under light text and light under dark text.
/// </summary>
internal static class Bevel
{
    /// <summary>Null for type too small to carry an edge.</summary>
    internal static Effect? For(TextBlock text, double fontSize) => fontSize < 10 ? null : new DropShadowEffect
    {
        Color = text.Foreground is SolidColorBrush { Color: var ink } && ink.R * 0.2126 + ink.G * 0.7152 + ink.B * 0.0722 < 96
            ? Colors.White : Colors.Black,
        Direction = 315, ShadowDepth = Math.Max(1, fontSize / 24),
        BlurRadius = fontSize / 12, Opacity = 0.55, RenderingBias = RenderingBias.Quality,
    };
}
