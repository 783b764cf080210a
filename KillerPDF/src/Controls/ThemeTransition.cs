using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace KillerPDF.Controls;

/// <summary>
/// Softens a theme change: a picture of the content as it was lies over it while the change is
/// applied underneath, then fades away.
/// </summary>
internal static class ThemeTransition
{
    internal const int FadeMs = 220;

    /// <summary>Runs <paramref name="apply"/> in any case; without visible content it simply runs it.</summary>
    internal static void CrossFade(FrameworkElement? content, Action apply)
    {
        AdornerLayer? layer = content is { IsVisible: true, ActualWidth: > 0, ActualHeight: > 0 } ? AdornerLayer.GetAdornerLayer(content) : null;
        if (layer is null)
        {
            apply();
            return;
        }
        DpiScale dpi = VisualTreeHelper.GetDpi(content!);
        var picture = new RenderTargetBitmap((int)Math.Ceiling(content!.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        picture.Render(content);
        picture.Freeze();
        var snapshot = new Snapshot(content, picture) { IsHitTestVisible = false };
        layer.Add(snapshot);
        try { apply(); }
        finally
        {
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(FadeMs)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            fade.Completed += (_, _) => layer.Remove(snapshot);
            snapshot.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>The old look, drawn over the element.</summary>
    private sealed class Snapshot(UIElement element, ImageSource picture) : Adorner(element)
    {
        protected override void OnRender(DrawingContext context) =>
            context.DrawImage(picture, new Rect(AdornedElement.RenderSize));
    }
}
