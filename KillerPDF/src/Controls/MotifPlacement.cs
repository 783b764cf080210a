using System.Windows;
using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>
/// The two placement facts every overlay on the tile shares: an element's place in
/// window coordinates, and whether a flipped tile mirrored it.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="PlaceInWindow"/> derives the rect and the transform together from one
/// transform to the root.
/// </para>
/// <para>
/// The returned transform only carries the reflection, centred on the element; it is
/// null when nothing is mirrored.
/// </para>
/// </remarks>
internal static class MotifPlacement
{
    internal static (Rect Bounds, Transform? LayoutTransform) PlaceInWindow(
        FrameworkElement element, Visual root)
    {
        var local = new Rect(0, 0, element.ActualWidth, element.ActualHeight);
        var transform = element.TransformToAncestor(root);
        var bounds = transform.TransformBounds(local);
        var origin = transform.Transform(new Point(0, 0));
        // A unit step along X that lands left of the mapped origin means the chain mirrors
        // horizontally. The Y test works the same way vertically.
        var flipsX = transform.Transform(new Point(1, 0)).X < origin.X ? -1.0 : 1.0;
        var flipsY = transform.Transform(new Point(0, 1)).Y < origin.Y ? -1.0 : 1.0;
        if (flipsX > 0 && flipsY > 0)
        {
            return (bounds, null);
        }

        // Centred on the element's local centre so the element flips in place; for example, a
        // 200×40 element flips about (100, 20).
        var scale = new ScaleTransform(flipsX, flipsY, local.Width / 2, local.Height / 2);
        scale.Freeze();
        return (bounds, scale);
    }
}
