namespace System.Windows;

// Test build only: the points and rectangles of WPF's WindowsBase, which does not run here, with
// the members the linked geometry (crop boxes, find and replace) uses and WPF's meaning for each.

internal readonly record struct Point(double X, double Y);

internal struct Rect(double x, double y, double width, double height)
{
    public static Rect Empty => new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

    public double X { get; private set; } = x;
    public double Y { get; private set; } = y;
    public double Width { get; private set; } = width;
    public double Height { get; private set; } = height;
    public readonly bool IsEmpty => Width < 0;
    public readonly double Left => X;
    public readonly double Top => Y;
    public readonly double Right => IsEmpty ? double.NegativeInfinity : X + Width;
    public readonly double Bottom => IsEmpty ? double.NegativeInfinity : Y + Height;

    public void Union(Rect other)
    {
        if (other.IsEmpty) return;
        if (IsEmpty)
        {
            this = other;
            return;
        }
        double left = Math.Min(Left, other.Left), top = Math.Min(Top, other.Top);
        (Width, Height) = (Math.Max(Right, other.Right) - left, Math.Max(Bottom, other.Bottom) - top);
        (X, Y) = (left, top);
    }
}
