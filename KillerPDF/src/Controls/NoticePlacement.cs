using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>
/// Where the panel's notices sit and how much room their message gets.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="TopClearOf"/> moves a notice below a visible floating element that shares
/// its visual parent and overlaps it.
/// </para>
/// <para>
/// <see cref="FitScale"/> shrinks a notice that cannot fit its pane at the application
/// scale, so that its message keeps at least <see cref="MessageMinimum"/> units.
/// </para>
/// </remarks>
internal static class NoticePlacement
{
    // Between the notice and the element it is clearing.
    internal const double Gap = 6;

    // The width the message is given when working out a notice's minimum width.
    internal const double MessageMinimum = 120;

    /// <summary>
    /// Example: appScale 1.5, minimum 300 and pane 400 need 450, which is too wide, so the scale
    /// becomes 400/300 ≈ 1.33. A pane that is not laid out yet (width 0) keeps appScale.
    /// </summary>
    internal static double FitScale(double appScale, double paneWidth, double minimumWidth)
        => paneWidth > 0 && minimumWidth > 0 && minimumWidth * appScale > paneWidth
            ? paneWidth / minimumWidth
            : appScale;

    // Measure the notice's child, which sits free of the scale, never the notice itself:
    // its own LayoutTransform is in its measure.
    internal static double MinimumWidth(Border notice, FrameworkElement message)
    {
        if (notice.Child is not { } content)
        {
            return 0;
        }

        // Measured with unlimited room so the message's natural width is known.
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var border = notice.BorderThickness;
        var padding = notice.Padding;
        // Swaps the message's natural width for MessageMinimum. For example, content 380 wide with
        // a message of 250 gives 250, plus border and padding.
        return content.DesiredSize.Width - message.DesiredSize.Width + MessageMinimum
            + border.Left + border.Right + padding.Left + padding.Right;
    }

    // An unchanged scale is not rewritten: a rewrite of the same number is a layout pass.
    internal static void Fit(Border notice, FrameworkElement message, double appScale)
    {
        double scale = appScale;
        if (notice.Parent is FrameworkElement host)
        {
            scale = FitScale(appScale, host.ActualWidth, MinimumWidth(notice, message));
        }

        // A notice with no ScaleTransform counts as scale 1.
        if (Math.Abs(((notice.LayoutTransform as ScaleTransform)?.ScaleX ?? 1) - scale) > 0.0005)
        {
            notice.LayoutTransform = scale == 1
                ? Transform.Identity
                : new ScaleTransform(scale, scale);
        }
    }

    // The margin is only rewritten when the clearance changes by more than half a unit.
    internal static void Place(FrameworkElement notice, FrameworkElement? floating)
    {
        var clear = TopClearOf(notice, floating);
        if (Math.Abs(notice.Margin.Top - clear) > 0.5)
        {
            notice.Margin = new Thickness(0, clear, 0, 0);
        }
    }

    internal static double TopClearOf(FrameworkElement notice, FrameworkElement? floating)
    {
        // Clearance applies only between visible siblings under the same visual parent; anything
        // else answers 0.
        if (floating is not { Visibility: Visibility.Visible }
            || notice.Visibility != Visibility.Visible
            || VisualTreeHelper.GetParent(notice) is not Visual root
            || VisualTreeHelper.GetParent(floating) != root)
        {
            return 0;
        }

        var drain = floating.TransformToAncestor(root).TransformBounds(
            new Rect(floating.RenderSize));

        // The notice's natural slot, Margin.Top left out: a shift already taken otherwise
        // counts towards its own overlap, and Place would oscillate between two layout passes.
        var notional = notice.TransformToAncestor(root).TransformBounds(
            new Rect(notice.RenderSize));
        notional.Offset(0, -notice.Margin.Top);
        // The comparisons use >=, so rectangles that only touch at an edge do not count as
        // overlapping.
        if (notional.Left >= drain.Right || drain.Left >= notional.Right
            || notional.Top >= drain.Bottom || drain.Top >= notional.Bottom)
        {
            return 0;
        }

        // This is a top margin in the parent's coordinates. For example, a floating element whose
        // bottom is at 48 gives 54.
        return drain.Bottom + Gap;
    }
}
