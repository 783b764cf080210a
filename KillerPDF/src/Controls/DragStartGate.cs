/*
 * Decides whether a pointer press has moved far enough to count as a drag, and whether an active
 * gesture should be dropped because its canvas is no longer connected to a presentation source.
 * StillAClick converts the current point to screen pixels and compares it with the system drag
 * distances scaled by the element's DPI.
 */
using System.Windows;
using System.Windows.Media;

namespace KillerPDF.Controls;

internal static class DragStartGate
{
    /// <summary>
    /// Movement on either axis is enough, and the comparison is inclusive: with a minimum of 4, a
    /// move of exactly 4 counts as travel.
    /// </summary>
    internal static bool HasTravelled(
        Point pressOnScreen,
        Point nowOnScreen,
        double minimumX,
        double minimumY) =>
        Math.Abs(nowOnScreen.X - pressOnScreen.X) >= minimumX
        || Math.Abs(nowOnScreen.Y - pressOnScreen.Y) >= minimumY;

    internal static bool StillAClick(
        UIElement relativeTo,
        Point onScreenPress,
        Point pageNow)
    {
        // An element that is not connected to a presentation source cannot be mapped to screen
        // coordinates, so the press is still treated as a click.
        if (PresentationSource
                .FromVisual(
                    relativeTo) == null)
        {
            return true;
        }

        // The system drag distances are in device-independent units while the points are screen
        // pixels, so each distance is scaled by the DPI factor; at 1.5 scale, a distance of 4
        // becomes 6 pixels.
        DpiScale dpi =
            VisualTreeHelper.GetDpi(
                relativeTo);

        return !HasTravelled(
            onScreenPress,
            relativeTo.PointToScreen(
                pageNow),
            SystemParameters
                .MinimumHorizontalDragDistance
            * dpi.DpiScaleX,
            SystemParameters
                .MinimumVerticalDragDistance
            * dpi.DpiScaleY);
    }

    internal static bool ShouldAbandonDrag(
        UIElement? gestureCanvas) =>
        gestureCanvas == null
        || PresentationSource
               .FromVisual(
                   gestureCanvas) == null;

    /// <summary>
    /// A disconnected canvas abandons the gesture only while an annotation move, a resize or a
    /// text-edit handle drag is in progress.
    /// </summary>
    internal static bool ShouldAbandonGesture(
        UIElement? gestureCanvas,
        bool movingAnnotation,
        bool resizing,
        bool draggingTextEditHandle) =>
        (movingAnnotation
         || resizing
         || draggingTextEditHandle)
        && ShouldAbandonDrag(gestureCanvas);

    internal static bool IsUntravelledPress(
        bool movingAnnotation,
        Point? pressOnScreen) =>
        movingAnnotation
        && pressOnScreen.HasValue;
}
