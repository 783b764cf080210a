using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace KillerPDF.Controls;

/// <summary>
/// Places the themed flyout menus (theme picker, languages) under the button that opens them,
/// kept inside the content pane named by <see cref="UsePane"/>.
/// </summary>
internal static class FlyoutPlacement
{
    private static FrameworkElement? _pane;

    /// <summary>The pane the next flyouts stay inside; null lets them go where the screen allows.</summary>
    internal static void UsePane(FrameworkElement? pane) => _pane = pane;

    /// <summary>
    /// Opens below <paramref name="anchor"/>, else below the menu's placement target, shifted left
    /// as far as needed to keep its right edge inside the pane. Without either it opens at the pointer.
    /// </summary>
    internal static void Attach(ContextMenu menu, UIElement? anchor = null)
    {
        if (anchor is not null) menu.PlacementTarget = anchor;
        if (menu.PlacementTarget is not FrameworkElement target)
        {
            menu.Placement = PlacementMode.MousePoint;
            return;
        }
        FrameworkElement? pane = _pane;
        menu.Placement = PlacementMode.Custom;
        menu.HorizontalOffset = menu.VerticalOffset = 0;
        menu.CustomPopupPlacementCallback = (popup, _, _) =>
        {
            // Sizes arrive in device pixels; the pane's edge is measured in the target's units.
            double scale = PresentationSource.FromVisual(target)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            double x = 0;
            if (pane is not null && pane.IsVisible && target.IsDescendantOf(pane))
            {
                double right = pane.TranslatePoint(new Point(pane.ActualWidth, 0), target).X * scale;
                x = Math.Max(Math.Min(0, right - popup.Width), pane.TranslatePoint(default, target).X * scale);
            }
            return [new CustomPopupPlacement(new Point(x, target.ActualHeight * scale), PopupPrimaryAxis.Horizontal)];
        };
    }
}
