using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorriTor.Controls;

/// Decides how far a mouse-wheel notch scrolls a ScrollViewer.
public static class WheelScroll
{
    /// Pixels scrolled per wheel line.
    public const double PerLine = 40;

    /// Registers the class handler for ScrollViewer wheel events once.
    public static void Register()
    {
        // The guard stops repeat calls from adding the class handler twice, which would scroll two
        // steps per notch.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.MouseWheelEvent,
            new MouseWheelEventHandler(OnWheel));
    }

    /// The scroll distance for a wheel delta: <see cref="PerLine"/> per configured line,
    /// or nearly a whole viewport when the system scrolls by page (negative lines);
    /// zero lines scroll nothing.
    public static double Step(int delta, int wheelLines, double viewport)
    {
        if (wheelLines == 0) return 0;
        // Negative lines means page scrolling: one viewport minus a line of overlap, at least one
        // line. For example, a 500 px viewport gives 460 px per notch.
        double per = wheelLines < 0 ? Math.Max(PerLine, viewport - PerLine) : PerLine * wheelLines;
        // One notch is delta 120, so with 3 lines a notch moves 120 px; high-resolution wheels
        // send a share of that.
        return delta / 120.0 * per;
    }

    // Whether the host scrolls by item: content scrolling through a StackPanel, or a
    // VirtualizingStackPanel whose scroll unit is not Pixel.
    private static bool ScrollsByItem(ScrollViewer sv)
    {
        if (!sv.CanContentScroll) return false;
        // ScrollInfo is read by reflection. If the property cannot be found, the panel is null and
        // the host counts as pixel-scrolled.
        var panel = ScrollInfo?.GetValue(sv);
        if (panel is StackPanel) return true;
        if (panel is not VirtualizingStackPanel vsp) return false;
        // The scroll unit is read from the owning ItemsControl when there is one, and from the
        // panel itself otherwise.
        var owner = ItemsControl.GetItemsOwner(vsp) as DependencyObject ?? vsp;
        return VirtualizingPanel.GetScrollUnit(owner) is not ScrollUnit.Pixel;
    }

    private static readonly PropertyInfo? HandlesWheel = typeof(ScrollViewer).GetProperty(
        "HandlesMouseWheelScrolling",
        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

    private static readonly PropertyInfo? ScrollInfo = typeof(ScrollViewer).GetProperty(
        "ScrollInfo",
        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

    private static bool _registered;

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0 || sender is not ScrollViewer sv) return;
        // Notches with any modifier held are left to other gestures.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt))
            != ModifierKeys.None) return;

        // Respects a viewer that has turned wheel handling off. If the reflected property is
        // missing, the check is skipped.
        if (HandlesWheel?.GetValue(sv) is bool takes && !takes) return;

        // Hosts that scroll by item keep their own wheel handling.
        if (ScrollsByItem(sv)) return;

        // Scroll vertically when there is vertical overflow; otherwise scroll horizontally
        // when the vertical bar is disabled and there is horizontal overflow.
        bool vertical = sv.ScrollableHeight > 0;
        bool horizontal = !vertical && sv.ScrollableWidth > 0
            && sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled;

        if (!vertical && !horizontal) return;
        double step = Step(e.Delta, SystemParameters.WheelScrollLines,
            vertical ? sv.ViewportHeight : sv.ViewportWidth);
        if (vertical) sv.ScrollToVerticalOffset(sv.VerticalOffset - step);
        else sv.ScrollToHorizontalOffset(sv.HorizontalOffset - step);
        // Marking the event handled stops enclosing viewers from scrolling the same notch again.
        e.Handled = true;
    }
}
