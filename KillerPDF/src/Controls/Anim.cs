using System.Windows;
using System.Windows.Media.Animation;

namespace KillerPDF.Controls;

/// <summary>The short animations the UI shares, timed like <see cref="WindowFx"/>.</summary>
internal static class Anim
{
    internal static void FadeIn(UIElement element) =>
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(WindowFx.FadeMs)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
}
