/*
 * Renders a tab in one of three modes, chosen in OnRender. With RetroBottomEdges set, a
 * Win95-style bevel is painted over the stock Border output. When the corner radii round only the
 * top, a custom top-rounded ring is drawn with stepped bottom flares. Otherwise plain Border
 * rendering is used. DrawRoundedTop and ArrangeOverride test the same corner and thickness
 * conditions, so the child's clip matches the drawn shape, and TopRounded builds the outline for
 * both. All custom drawing rounds the render size and paints one-pixel rectangles, so it works in
 * whole device-independent pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>
/// Border that can draw the classic Win95 edge treatment for folder-style
/// tabs: a crisp vertical drop at both ends and a two-pixel inset shelf
/// parallel to the content edge (dark shadow plus highlight). Tabs without
/// the treatment draw top-only rounded corners when configured, and fall back
/// to ordinary WPF border rendering otherwise.
/// </summary>
public sealed class RetroTabBorder : Border
{
    /// <summary>Draw the flat, bevelled Windows 95 tab edges.</summary>
    public static readonly DependencyProperty RetroBottomEdgesProperty =
        DependencyProperty.Register(nameof(RetroBottomEdges), typeof(bool),
            typeof(RetroTabBorder), new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Off by default, and AffectsRender makes a change repaint the tab. When true, the rounded-top
    /// path is skipped in both OnRender and ArrangeOverride.
    /// </summary>
    public bool RetroBottomEdges
    {
        get => (bool)GetValue(RetroBottomEdgesProperty);
        set => SetValue(RetroBottomEdgesProperty, value);
    }

    /// <summary>Fills the side borders below the rounded corners when the border
    /// brush is not a solid colour. Null skips this fill.</summary>
    public static readonly DependencyProperty DividerBrushProperty =
        DependencyProperty.Register(nameof(DividerBrush), typeof(Brush),
            typeof(RetroTabBorder), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Only DrawRoundedTop reads this, and only when BorderBrush is not a SolidColorBrush.
    /// </summary>
    public Brush? DividerBrush
    {
        get => (Brush?)GetValue(DividerBrushProperty);
        set => SetValue(DividerBrushProperty, value);
    }

    /// <summary>Stepped flares at the tab's outer bottom corners, joining the
    /// tab to the pane face.</summary>
    public static readonly DependencyProperty FlareLeftProperty =
        DependencyProperty.Register(nameof(FlareLeft), typeof(bool),
            typeof(RetroTabBorder), new FrameworkPropertyMetadata(true,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>See <see cref="FlareLeftProperty"/>.</summary>
    public static readonly DependencyProperty FlareRightProperty =
        DependencyProperty.Register(nameof(FlareRight), typeof(bool),
            typeof(RetroTabBorder), new FrameworkPropertyMetadata(true,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Both flares default to true. They are drawn only on the rounded-top path, so they have no
    /// effect when RetroBottomEdges is set or the corners do not qualify.
    /// </summary>
    public bool FlareLeft
    {
        get => (bool)GetValue(FlareLeftProperty);
        set => SetValue(FlareLeftProperty, value);
    }

    public bool FlareRight
    {
        get => (bool)GetValue(FlareRightProperty);
        set => SetValue(FlareRightProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // DrawRoundedTop returns false when its shape does not apply, and then the stock Border
        // rendering runs. On success, base rendering is skipped entirely so the stock border
        // cannot draw over the custom ring.
        if (!RetroBottomEdges && DrawRoundedTop(drawingContext))
        {
            return;
        }
        base.OnRender(drawingContext);
        // The bevel is painted after base rendering so its pixels overwrite the stock border's
        // bottom corners and edges.
        if (RetroBottomEdges)
        {
            DrawRetroBottomEdges(drawingContext);
        }
    }

    /// <summary>Draws the selected tab's top-only corners. A ring geometry carries
    /// border and fill together, so Border cannot fill the base tabs and leave the
    /// selected top open. This adds only the topology Border omits for four equal corners.</summary>
    private bool DrawRoundedTop(DrawingContext dc)
    {
        var corners = CornerRadius;
        var border = BorderThickness;
        // The shape qualifies only with at least one rounded top corner, two square bottom corners
        // and a visible top border. Any other combination is left to Border.
        if (corners.TopLeft <= 0 && corners.TopRight <= 0
            || corners.BottomLeft > 0 || corners.BottomRight > 0 || border.Top <= 0)
        {
            return false;
        }
        var outer = new Rect(RenderSize);
        // Rejects sizes where the borders leave no interior, which would give the inner rectangle
        // a zero or negative extent.
        if (outer.Width <= border.Left + border.Right || outer.Height <= border.Top + border.Bottom)
        {
            return false;
        }
        var inner = new Rect(border.Left, border.Top,
            outer.Width - border.Left - border.Right,
            outer.Height - border.Top - border.Bottom);
        var body = TopRounded(outer, corners.TopLeft, corners.TopRight);
        // The inner radii are one less than the outer ones, floored at 0, whatever the actual
        // border thickness. ArrangeOverride applies the same reduction to the child clip.
        var innerBody = TopRounded(inner, Math.Max(0, corners.TopLeft - 1), Math.Max(0, corners.TopRight - 1));
        var divider = DividerBrush;
        // With a solid border brush the ring alone covers the sides. Otherwise the side strips,
        // from the bottom of each corner arc down to the bottom edge, are first filled with the
        // divider brush beneath the ring.
        if (divider is not null && BorderBrush is not SolidColorBrush)
        {
            if (border.Left > 0)
            {
                dc.DrawRectangle(divider, null, new Rect(0, corners.TopLeft, border.Left, outer.Height - corners.TopLeft));
            }
            if (border.Right > 0)
            {
                dc.DrawRectangle(divider, null, new Rect(outer.Width - border.Right, corners.TopRight, border.Right, outer.Height - corners.TopRight));
            }
        }
        if (BorderBrush is not null)
        {
            // Xor keeps only the area inside the outer outline and outside the inner one, which is
            // the border ring. Its bottom band is BorderThickness.Bottom thick, so a zero bottom
            // thickness leaves the ring open at the bottom.
            dc.DrawGeometry(BorderBrush, null, new CombinedGeometry(GeometryCombineMode.Xor, body, innerBody));
        }
        if (Background is not null)
        {
            // The background fills only the inner shape, so it never covers the ring.
            dc.DrawGeometry(Background, null, innerBody);
        }
        // The flares are drawn last because they overwrite the bottom rows of the side borders.
        DrawFlare(dc, outer, border);
        return true;
    }

    /// <summary>Clips the child to the same top-rounded shape as the border, so
    /// content does not overdraw the rounded corners.</summary>
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var size = base.ArrangeOverride(arrangeSize);
        if (Child is { } child)
        {
            var corners = CornerRadius;
            var border = BorderThickness;
            var pad = Padding;
            // This must match the test in DrawRoundedTop, or the clip and the drawn corners would
            // disagree.
            bool rounded =
                !RetroBottomEdges
                && (corners.TopLeft > 0 || corners.TopRight > 0)
                && corners.BottomLeft <= 0 && corners.BottomRight <= 0
                && border.Top > 0;
            var w = size.Width - border.Left - border.Right;
            var h = size.Height - border.Top - border.Bottom;
            // The child sits inside the border and padding, so offsetting the clip by minus the
            // padding puts its origin on the inner border edge. With the border-reduced size and
            // radii minus one, it traces innerBody. In every other case the clip is cleared,
            // removing any earlier one.
            child.Clip = rounded && w > 0 && h > 0
                ? TopRounded(
                    new Rect(-pad.Left, -pad.Top, w, h),
                    Math.Max(0, corners.TopLeft - 1),
                    Math.Max(0, corners.TopRight - 1))
                : null;
        }
        return size;
    }

    private void DrawFlare(DrawingContext dc, Rect outer, Thickness b)
    {
        int w = (int)Math.Round(outer.Width);
        int h = (int)Math.Round(outer.Height);
        // Flares need a height of at least 12, a width of at least 24, a border brush and both
        // side borders; otherwise nothing is drawn.
        if (h < 12 || w < 24 || BorderBrush is not { } border || b.Left <= 0 || b.Right <= 0)
        {
            return;
        }
        (int Inset, int Width, int Extend)[] rungs =
        [
            (5, 6, 4), (3, 4, 2), (2, 2, 1), (1, 1, 0)
        ];
        // This is the colour painted just outside the tab. It is Background when solid, else the
        // ContentPaneBrush resource if that is a SolidColorBrush, else Background again. If that
        // is null, the canvas rows are skipped.
        Brush? canvas = Background is SolidColorBrush ? Background
            : TryFindResource("ContentPaneBrush") as SolidColorBrush
              ?? Background;
        void Row(Brush brush, int x, int y, int cw = 1) =>
            dc.DrawRectangle(brush, null, new Rect(x, y, cw, 1));
        // Each rung paints one of the bottom four rows, starting at the bottom, outside the
        // element's bounds. On the left, the bottom row (5, 6, 4) gets canvas at x -4 to -1 and
        // border at x -6 and -5. The rows above get border at -4 and -3, then -2, then -1, a
        // stepped curve narrowing upwards. The right side mirrors this, with pixel -1 mapping to
        // w, so the bottom border lands on w+4 and w+5.
        for (int i = 0; i < rungs.Length; i++)
        {
            int y = h - 1 - i;
            var (inset, narrow, extend) = rungs[i];
            if (FlareLeft)
            {
                // Paints over the side border pixel at x 0 with the background, so the flare
                // replaces the straight side in these rows.
                if (Background is not null) { Row(Background, 0, y); }
                if (canvas is not null && extend > 0) { Row(canvas, -extend, y, extend); }
                // The border run is narrow - inset + 1 wide: 2 pixels in the bottom two rows and 1
                // pixel in the upper two.
                Row(border, -narrow, y, narrow - inset + 1);
            }
            if (FlareRight)
            {
                if (Background is not null) { Row(Background, w - 1, y); }
                if (canvas is not null && extend > 0) { Row(canvas, w, y, extend); }
                Row(border, w - 1 + inset, y, narrow - inset + 1);
            }
        }
    }

    /// <summary>Top-only corners that render cleanly at any size: primitive arcs with
    /// radii clamped to the rectangle, straight vertical sides, and an open well bottom.</summary>
    private static Geometry TopRounded(Rect rect, double left, double right)
    {
        // Each radius is capped at half the width and at the full height. For a 30 by 20 rectangle
        // a radius of 25 becomes 15, so the two arcs can meet but never overlap.
        left = Math.Min(left, Math.Min(rect.Width / 2, rect.Height));
        right = Math.Min(right, Math.Min(rect.Width / 2, rect.Height));
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The figure is filled and closed, so the closing segment from the bottom-right back
            // to this start point forms the bottom edge. Both arcs sweep clockwise, giving the
            // usual outward-bulging rounded corner.
            ctx.BeginFigure(new Point(rect.Left, rect.Bottom), true, true);
            ctx.LineTo(new Point(rect.Left, rect.Top + left), true, false);
            if (left > 0)
            {
                ctx.ArcTo(
                    new Point(rect.Left + left, rect.Top),
                    new Size(left, left), 0,
                    false, SweepDirection.Clockwise, true, false);
            }
            ctx.LineTo(new Point(rect.Right - right, rect.Top), true, false);
            if (right > 0)
            {
                ctx.ArcTo(
                    new Point(rect.Right, rect.Top + right),
                    new Size(right, right), 0,
                    false, SweepDirection.Clockwise, true, false);
            }
            ctx.LineTo(new Point(rect.Right, rect.Bottom), true, false);
        }
        // Freezing makes the geometry read-only before it is drawn or used as a clip.
        g.Freeze();
        return g;
    }

    private void DrawRetroBottomEdges(DrawingContext dc)
    {
        // Sizes are rounded to whole pixels. Below 6 by 4, the pattern's fixed offsets would
        // overlap, so nothing is painted.
        int w = (int)Math.Round(RenderSize.Width);
        int h = (int)Math.Round(RenderSize.Height);
        if (w < 6 || h < 4)
        {
            return;
        }

        // Each brush comes from the resource tree when present, with a fixed system brush as
        // fallback, so the bevel still draws without a theme.
        Brush light = TryFindResource("BevelLightBrush") as Brush ?? Brushes.White;
        Brush dark = TryFindResource("BevelDarkBrush") as Brush ?? Brushes.Gray;
        Brush darkOuter = TryFindResource("BevelOuterDarkBrush") as Brush ?? Brushes.Black;
        Brush face = TryFindResource("BackgroundBrush") as Brush ?? Brushes.Silver;

        static void Row(DrawingContext dc, Brush brush, int x, int y, int cw = 1, int ch = 1) =>
            dc.DrawRectangle(brush, null, new Rect(x, y, cw, ch));

        // Later rectangles overwrite earlier ones, so the order matters. First the two bottom
        // pixels of each outer column, and the pixel beside them in the last row, take the face
        // colour, erasing the stock border's corners.
        Row(dc, face, 0, h - 2, 1, 2);
        Row(dc, face, 1, h - 1);
        Row(dc, face, w - 1, h - 2, 1, 2);
        Row(dc, face, w - 2, h - 1);
        // The light left edge and the double dark right edge stop two rows above the bottom. For w
        // 10 and h 8, light fills x 0 for y 0 to 5, dark fills x 8 and the outer dark fills x 9
        // for the same rows.
        Row(dc, light, 0, 0, 1, h - 2);
        Row(dc, light, 1, h - 2);
        Row(dc, dark, w - 2, 0, 1, h - 2);
        Row(dc, darkOuter, w - 1, 0, 1, h - 2);
        // The bottom shelf spans x 2 to w-3, dark on the second-last row and outer dark on the
        // last. With w 10 that is x 2 to 7.
        Row(dc, dark, 2, h - 2, w - 4);
        Row(dc, darkOuter, 2, h - 1, w - 4);
        // Closes the inner corner at (w-2, h-2), which the dark shelf row stops short of.
        Row(dc, darkOuter, w - 2, h - 2);
    }
}
