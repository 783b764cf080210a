using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Media = System.Windows.Media;
using KillerPDF.Presentation;

namespace KillerPDF.Controls;

/// <summary>
/// Hosts a tool-options bar above a document. Docked, the bar sits on top and the
/// document fills the rest; floating, the bar is drawn over the document as a draggable
/// chip with a grip, which can collapse to a thin strip.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(Document))]
public sealed class ToolOptionsDock : FrameworkElement
{
    /// <summary>The bar's opacity while dimmed.</summary>
    public const double InactiveOpacity = 0.55;

    /// <summary>Gap between the floating bar and the right edge while no position is set.</summary>
    public const double FloatingGap = 8d;

    /// <summary>The always-there strip's height; the only thing left in the dock when hidden.</summary>
    public const double MinimizedHeight = 10d;

    /// <summary>The floating bar's default bottom corner radius.</summary>
    public const double FloatingCornerRadius = 6d;

    /// <summary>The collapsed strip's corners: enough to read as one piece with the pane, small enough not to bulge toward it.</summary>
    public const double MinimizedCornerRadius = 3d;

    /// <summary>Width of the drag grip; the floating bar's left padding grows by it. The collapsed strip carries no grip at all.</summary>
    public const double GripWidth = 12d;

    private const string OverflowId = "ToolOptionsMore";

    private UIElement _bar, _document;
    private Border _strip;
    private Border _grip;
    private TopCorners _corners;
    private bool _sealsTop;
    private (Border border, Thickness thickness, CornerRadius corners, Thickness padding)? _plainChrome;
    private bool _dimmed;
    private bool _floating;
    private bool _minimized;
    private double? _centerFraction;
    public event EventHandler FloatingStateChanged;

    private readonly List<UIElement> _attached = new();
    private double _cornerRadius = FloatingCornerRadius;

    public ToolOptionsDock()
    {
        PreviewMouseLeftButtonDown += OnPressed;
        PreviewMouseMove += OnMoved;
        PreviewMouseLeftButtonUp += OnReleased;
        // Only the dock's own capture loss ends the drag. Capture changes that bubble up from
        // children are ignored.
        LostMouseCapture += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) _drag = null; };
    }

    public UIElement Document
    {
        get => _document;
        set => Swap(ref _document, value);
    }

    public UIElement Bar
    {
        get => _bar;
        set
        {
            if (ReferenceEquals(_bar, value))
                return;

            // Remember which element had keyboard focus so it can be restored on the new bar.
            string focusedId = _bar is { IsKeyboardFocusWithin: true }
                               && InputManager.Current.MostRecentInputDevice is KeyboardDevice
                               && Keyboard.FocusedElement is DependencyObject focused
                ? FocusIdFor(focused) : null;

            if (_bar != null)
            {
                // The outgoing bar is left visible and unclipped, because collapse state would
                // otherwise persist on an element that may be shown elsewhere.
                _bar.Visibility = Visibility.Visible;
                _bar.Clip = null;
            }

            (_bar as ToolOptionsBar)?.Retire();
            Swap(ref _bar, value);
            if (value != null)
                ViewportOcclusion.SetOccludes(value, true);
            if (value != null)
                value.Opacity = _dimmed ? InactiveOpacity : 1;

            // Restore focus once the new bar is loaded, falling back to its overflow button.
            if (!string.IsNullOrEmpty(focusedId) && value is FrameworkElement bar)
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    (FindById(bar, focusedId) ?? FindById(bar, OverflowId))?.Focus();
                });
        }
    }

    public bool Dimmed
    {
        get => _dimmed;
        set
        {
            _dimmed = value;
            if (_bar != null)
                _bar.Opacity = value ? InactiveOpacity : 1;
            // The corner overlay fades with the bar.
            if (_corners != null)
                _corners.Opacity = value ? InactiveOpacity : 1;
        }
    }

    /// <summary>Whether the floating bar's top edge meets the frame, so its top corners are cut where it sits under <see cref="OpenSpan"/>.</summary>
    public bool SealsTop
    {
        get => _sealsTop;
        set
        {
            if (_sealsTop == value)
                return;
            _sealsTop = value;
            SyncBarVisibility();
            ReattachInDrawingOrder();
            InvalidateMeasure();
        }
    }

    /// <summary>The horizontal span under which the floating bar's top corners are cut; null keeps them uncut.</summary>
    internal (double Left, double Right)? OpenSpan
    {
        get => _openSpan;
        set
        {
            if (_openSpan == value) return;
            _openSpan = value;
            InvalidateArrange();
        }
    }
    private (double Left, double Right)? _openSpan;

    /// <summary>The floating bar's top edge span, dock-local, less any cut corners; null while not sealed or not floating.</summary>
    internal (double Left, double Right)? TopSeal { get; private set; }
    public event EventHandler TopSealChanged;

    private bool ShowsCorners =>
        _floating && _bar != null && _sealsTop && _cornerRadius > 0;


    private void SetTopSeal((double Left, double Right)? seal)
    {
        if (TopSeal == seal)
            return;
        TopSeal = seal;
        TopSealChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Floating over the document instead of docked above it; the bar keeps its own width and can be dragged sideways.</summary>
    public bool Floating
    {
        get => _floating;
        set
        {
            if (_floating == value)
                return;
            _floating = value;
            SyncBarVisibility();
            ReattachInDrawingOrder();
            InvalidateMeasure();
        }
    }

    /// <summary>Collapsed to the thin strip; only in effect while floating. The bar's content is hidden and the strip is shown instead.</summary>
    public bool Minimized
    {
        get => _floating && _minimized;
        set
        {
            if (_minimized == value)
                return;
            _minimized = value;
            SyncBarVisibility();
            ReattachInDrawingOrder();
            InvalidateMeasure();
        }
    }

    /// <summary>The floating bar's center as a fraction of the dock's width; null right-aligns it.</summary>
    public double? CenterFraction
    {
        get => _centerFraction;
        set
        {
            _centerFraction = value is double v ? Math.Clamp(v, 0, 1) : null;
            InvalidateArrange();
        }
    }

    /// <summary>The floating bar's bottom corner radius.</summary>
    public double CornerRadius
    {
        get => _cornerRadius;
        set
        {
            if (_cornerRadius == value) return;
            _cornerRadius = value;
            if (_plainChrome is var (border, _, _, _))
                border.CornerRadius = new CornerRadius(0, 0, value, value);
            SyncBarVisibility();
            ReattachInDrawingOrder();
            InvalidateMeasure();
        }
    }

    /// <summary>The collapsed strip's corner radius; square when the floating bar is.</summary>
    private double StripRadius => _cornerRadius > 0 ? MinimizedCornerRadius : 0;

    /// <summary>The collapsed strip, while it is shown.</summary>
    internal UIElement MinimizedStrip => ShowsStrip ? _strip : null;

    private bool ShowsStrip => _bar != null && Minimized;

    /// <summary>Double-click's verb: the collapse, and its restore.</summary>
    internal void ToggleMinimized()
    {
        if (!_floating) return;
        Minimized = !_minimized;
        FloatingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void SlideTo(double left)
    {
        if (!_floating || _bar == null) return;
        double barW = BarWidth(ActualWidth), areaW = ActualWidth;
        // An unlaid-out dock has zero width, and dividing by it would store NaN or Infinity.
        if (areaW <= 0) return;
        double clampedLeft = Math.Clamp(left, 0, Math.Max(0, areaW - barW));
        // The offset is stored as a center fraction so the bar keeps its relative place when the
        // dock is resized. For example, left 150 with a bar 100 wide in an area of 400 gives (150
        // + 50) / 400 = 0.5.
        CenterFraction = (clampedLeft + barW / 2) / areaW;
    }

    /// <summary>The drag grip, while it is shown.</summary>
    internal UIElement Grip => ShowsGrip ? _grip : null;
    private bool ShowsGrip => _floating && _bar != null && !Minimized;


    private void SyncChrome()
    {
        // The bar's original border, corners and padding are captured once on entering floating
        // mode. They are restored when the dock stops floating or the bar is replaced, so floating
        // chrome never leaks onto a docked or retired bar.
        if (_plainChrome is var (plainBar, thickness, corners, padding))
        {
            if (!_floating || !ReferenceEquals(plainBar, _bar))
            {
                plainBar.BorderThickness = thickness;
                plainBar.CornerRadius = corners;
                plainBar.Padding = padding;
                plainBar.Clip = null;
                _plainChrome = null;
            }
        }
        if (_floating)
        {
            if (_bar is Border floatingBar && _plainChrome == null)
            {
                _plainChrome = (floatingBar, floatingBar.BorderThickness, floatingBar.CornerRadius, floatingBar.Padding);
                // Open top edge, rounded bottom, and room for the grip at the left.
                floatingBar.BorderThickness = new Thickness(1, 0, 1, 1);
                floatingBar.CornerRadius = new CornerRadius(0, 0, _cornerRadius, _cornerRadius);
                // The left padding grows by GripWidth, making room for the grip drawn over the
                // bar's left edge. This is undone through the saved padding.
                floatingBar.Padding = new Thickness(floatingBar.Padding.Left + GripWidth,
                    floatingBar.Padding.Top, floatingBar.Padding.Right, floatingBar.Padding.Bottom);
            }
        }
        if (ShowsGrip && _grip == null)
        {
            _grip = NewGrip();
            ViewportOcclusion.SetOccludes(_grip, true);
        }
        if (ShowsCorners && _corners == null)
        {
            _corners = new TopCorners
            {
                IsHitTestVisible = false,
                Opacity = _dimmed ? InactiveOpacity : 1,
            };
            ViewportOcclusion.SetOccludes(_corners, true);
            _corners.SetResourceReference(TopCorners.EdgeProperty, "PaneBorderBrush");
        }
    }

    /// <summary>
    /// This is a rectangle with a two-pixel-by-three-pixel stair cut from each chosen top corner.
    /// The cut matches the pixels TopCorners draws, so its notch shows through.
    /// </summary>
    private static Media.Geometry CornerCut(double width, double height,
        bool left, bool right)
    {
        var hole = new Media.GeometryGroup();
        if (left)
        {
            hole.Children.Add(new Media.RectangleGeometry(new Rect(0, 0, 2, 1)));
            hole.Children.Add(new Media.RectangleGeometry(new Rect(0, 1, 1, 2)));
        }
        if (right)
        {
            hole.Children.Add(new Media.RectangleGeometry(
                new Rect(width - 2, 0, 2, 1)));
            hole.Children.Add(new Media.RectangleGeometry(
                new Rect(width - 1, 1, 1, 2)));
        }
        var shape = new Media.CombinedGeometry(Media.GeometryCombineMode.Exclude,
            new Media.RectangleGeometry(new Rect(0, 0, width, height)), hole);
        shape.Freeze();
        return shape;
    }

    private static Border NewGrip()
    {
        var dots = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2),
            IsHitTestVisible = false,
        };
        for (int i = 0; i < 3; i++)
        {
            var dot = new Ellipse
            {
                Width = 3, Height = 3,
                Margin = new Thickness(0, 1.5, 0, 1.5),
            };
            dot.SetResourceReference(Shape.FillProperty, "MutedTextBrush");
            dots.Children.Add(dot);
        }
        return new Border
        {
            Child = dots,
            // Transparent so the whole grip area answers the hit test.
            Background = Media.Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>
    /// SyncChrome runs first so the grip, corners and strip exist before the caller rebuilds the
    /// visual children.
    /// </summary>
    private void SyncBarVisibility()
    {
        SyncChrome();
        if (_bar == null)
            return;
        _bar.Visibility = Visibility.Visible;
        // The bar's content is hidden through the child's opacity and hit testing rather than
        // Visibility, so focus state and layout survive collapse. Only Decorator bars can hide
        // their content this way.
        bool hiding = ShowsStrip;
        if (_bar is Decorator { Child: { } child })
        {
            // While collapsed the bar's content stays alive but invisible and inert.
            child.Opacity = hiding ? 0 : 1;
            child.IsHitTestVisible = !hiding;
        }
        if (!hiding)
            _bar.Clip = null;
        if (hiding && _strip == null)
        {
            _strip = NewStrip();
            ViewportOcclusion.SetOccludes(_strip, true);
        }
    }

    private Border NewStrip()
    {
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        for (int i = 0; i < 6; i++)
        {
            var dot = new Ellipse
            {
                Width = 3, Height = 3,
                Margin = new Thickness(2, 0, 2, 0),
            };
            dot.SetResourceReference(Shape.FillProperty, "MutedTextBrush");
            dots.Children.Add(dot);
        }
        return new Border
        {
            Child = dots,
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// Nonzero fill unions the parts, so the top stays square, the bottom corners round, and a
    /// half-width rectangle squares one side's corner.
    /// </summary>
    private static Media.Geometry BottomRounded(double width, double height, double radius,
        bool squareLeft = false, bool squareRight = false)
    {
        // A rectangle with rounded bottom corners; a squared half stands in for each
        // corner that should stay square.
        var shape = new Media.GeometryGroup { FillRule = Media.FillRule.Nonzero };
        shape.Children.Add(new Media.RectangleGeometry(
            new Rect(0, 0, width, Math.Max(0, height - radius))));
        shape.Children.Add(new Media.RectangleGeometry(
            new Rect(0, 0, width, height), radius, radius));
        if (squareLeft)
            shape.Children.Add(new Media.RectangleGeometry(
                new Rect(0, 0, width / 2, height)));
        if (squareRight)
            shape.Children.Add(new Media.RectangleGeometry(
                new Rect(width / 2, 0, width / 2, height)));
        shape.Freeze();
        return shape;
    }

    private static Media.Geometry Frozen(Media.Geometry shape)
    {
        shape.Freeze();
        return shape;
    }

    /// <summary>The bar's desired width, limited to the area.</summary>
    private double BarWidth(double area)
    {
        return _bar != null ? Math.Min(_bar.DesiredSize.Width, area) : 0;
    }

    /// <summary>The floating bar's offset from the dock's left edge: from the center fraction, clamped to the area; right-aligned with a gap while no fraction is set.</summary>
    private double FloatingLeft(double area)
    {
        // The offset is clamped so the bar never leaves the dock, even when it is wider than the
        // area. For example, with an area of 400, a bar 100 wide and a fraction of 0.9, 360 − 50 =
        // 310 is clamped to 300.
        double barW = BarWidth(area), maxLeft = Math.Max(0, area - barW);
        return _centerFraction is double fraction
            ? Math.Clamp(fraction * area - barW / 2, 0, maxLeft)
            : Math.Max(0, area - barW - FloatingGap);
    }

    /// <summary>The automation id to restore focus by: a containing popup's placement target's, else the focused element's own.</summary>
    internal static string FocusIdFor(DependencyObject focused)
    {
        // A control inside a popup is restored through the popup's placement target, because the
        // popup is closed by the time the new bar exists.
        for (var node = focused; node != null; node = (node is Media.Visual ? Media.VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node))
        {
            if (node is Popup { PlacementTarget: { } target })
                return AutomationProperties.GetAutomationId(target);
        }
        return AutomationProperties.GetAutomationId(focused);
    }

    /// <summary>Depth-first over `root`'s visual tree for the first focusable element wearing the id.</summary>
    private static UIElement FindById(DependencyObject root, string id)
    {
        for (int i = 0; i < Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = Media.VisualTreeHelper.GetChild(root, i);
            // A match must also be focusable. A non-focusable element with the id is passed over
            // and its subtree is still searched.
            if (child is UIElement element
                && AutomationProperties.GetAutomationId(element) == id
                && element.Focusable)
                return element;
            if (FindById(child, id) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>Whether a press on `source` drags the floating bar: the strip, the grip and the bar's own background do; interactive controls and popups inside the bar do not.</summary>
    private bool IsHandle(object source)
    {
        if (!_floating || source is not DependencyObject chrome) return false;
        // The walk climbs the visual parent, falling back to the logical parent, so elements in
        // popups and non-visual content still reach their owner.
        for (var node = chrome; node != null; node = (node is Media.Visual ? Media.VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, _strip))
                return ShowsStrip;
            if (ReferenceEquals(node, _grip))
                return ShowsGrip;
            // A descendant's dropdown reads as the child.
            if (node is Popup)
                return false;
            if (ReferenceEquals(node, _bar))
                return true;
            // Interactive controls keep their own clicks. Only plain areas of the bar, such as its
            // background and labels, act as a handle.
            if (node is ButtonBase or RangeBase or Selector or TextBoxBase or Thumb)
                return false;
            if (ReferenceEquals(node, this))
                break;
        }
        return false;
    }

    private void OnPressed(object sender, MouseButtonEventArgs e)
    {
        if (!IsHandle(e.OriginalSource))
            return;
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            // A double-click toggles collapse and must not leave a half-started drag behind from
            // its first press.
            _drag = null;
            ToggleMinimized();
            return;
        }
        // The press point and the bar's current left are stored as the drag origin. Despite its
        // field names, _drag holds pressX and startLeft, not a span.
        _drag = (e.GetPosition(this).X, FloatingLeft(ActualWidth));
        CaptureMouse();
    }

    private void OnMoved(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless this dock still holds capture, so a capture stolen mid-drag
        // stops the slide.
        if (_drag is not var (pressX, startLeft) || !IsMouseCaptured) return;
        SlideTo(startLeft + e.GetPosition(this).X - pressX);
    }

    private void OnReleased(object sender, MouseButtonEventArgs e)
    {
        if (_drag is not var (pressX, startLeft)) return;
        SlideTo(startLeft + e.GetPosition(this).X - pressX);
        _drag = null;
        ReleaseMouseCapture();
        FloatingStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private (double Left, double Right)? _drag;

    private void Swap(ref UIElement slot, UIElement value)
    {
        if (ReferenceEquals(slot, value))
            return;

        if (slot != null)
            RemoveLogicalChild(slot);
        slot = value;
        if (value != null)
            AddLogicalChild(value);
        SyncBarVisibility();
        ReattachInDrawingOrder();
        InvalidateMeasure();
    }

    /// <summary>
    /// Docked, the bar is drawn before the document. Floating, the document is drawn first, so the
    /// bar, strip, grip and corner overlay sit above it in that order, and the overlay ends up
    /// topmost.
    /// </summary>
    private IEnumerable<UIElement> InDrawingOrder()
    {
        if (!_floating)
        {
            if (_bar != null) yield return _bar;
            if (_document != null) yield return _document;
            yield break;
        }
        if (_document != null)
            yield return _document;
        if (_bar != null)
            yield return _bar;
        if (ShowsStrip && _strip != null)
            yield return _strip;
        if (ShowsGrip && _grip != null)
            yield return _grip;
        if (ShowsCorners && _corners != null)
            yield return _corners;
    }

    /// <summary>
    /// The visual children are all detached and reattached on every state change, because the
    /// drawing order flips between docked and floating.
    /// </summary>
    private void ReattachInDrawingOrder()
    {
        foreach (var child in _attached) RemoveVisualChild(child);
        _attached.Clear();
        foreach (var child in InDrawingOrder())
        {
            AddVisualChild(child);
            _attached.Add(child);
        }
    }

    protected override int VisualChildrenCount => _attached.Count;

    protected override Media.Visual GetVisualChild(int index)
    {
        if (index < 0 || index >= _attached.Count) throw new ArgumentOutOfRangeException(nameof(index));
        return _attached[index];
    }

    /// <summary>
    /// Only the bar and the document are logical children. The strip, grip and overlay are
    /// visual-only chrome.
    /// </summary>
    protected override IEnumerator LogicalChildren
        => new[] { _bar, _document }.Where(e => e != null).GetEnumerator();

    protected override Size MeasureOverride(Size available)
    {
        // Both children share the width; docked, the document gets what the bar leaves.
        double barHeight = 0;
        if (_bar != null)
        {
            _bar.Measure(new Size(available.Width, double.PositiveInfinity));
            barHeight = _bar.DesiredSize.Height;
        }
        if (ShowsStrip)
            _strip.Measure(new Size(available.Width, MinimizedHeight));
        if (ShowsGrip)
            _grip.Measure(new Size(GripWidth, barHeight));
        if (ShowsCorners)
            _corners.Measure(new Size(available.Width, TopCornerInset));
        // The floating bar takes no room from the document, so its height is zeroed only after the
        // grip has been measured against it.
        if (_floating) barHeight = 0;
        // An unbounded height is passed through unchanged, because subtracting from infinity would
        // still give infinity and Math.Max is not needed there.
        double remaining = double.IsInfinity(available.Height)
            ? available.Height
            : Math.Max(0, available.Height - barHeight);
        _document?.Measure(new Size(available.Width, remaining));

        // The dock fills any finite space it is given. Only an infinite axis falls back to the
        // children's desired size.
        double width = !double.IsInfinity(available.Width) ? available.Width
            : Math.Max(_bar?.DesiredSize.Width ?? 0, _document?.DesiredSize.Width ?? 0);
        double height = !double.IsInfinity(available.Height) ? available.Height
            : barHeight + (_document?.DesiredSize.Height ?? 0);
        return new Size(width, height);
    }

    /// <summary>
    /// Docked, the bar takes its desired height at full width and the document gets the rest.
    /// Floating, the document fills the dock and the bar, strip, grip and corner overlay are laid
    /// over it at the bar's own width. TopSeal is published on every pass, and is null unless
    /// floating with a bar and sealed.
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        bool UnderOpen(double x) => _openSpan is var (l, r) && x >= l && x <= r;

        double barHeight = _bar?.DesiredSize.Height ?? 0;
        if (_floating)
        {
            // The document fills the whole dock; the bar rides on top at its own width.
            _document?.Arrange(new Rect(0, 0, final.Width, final.Height));
            if (_bar != null)
            {
                double left = FloatingLeft(final.Width);
                double barWidth = BarWidth(final.Width);
                // Ends flush with the dock's edges drop their border and rounding.
                double right = left + barWidth;
                // An end within half a pixel of the dock's edge counts as flush, so sub-pixel
                // layout rounding does not bring back a one-pixel border or a rounded corner
                // there.
                bool squareLeft = left < 0.5, squareRight = right > final.Width - 0.5;
                // Border and corners are only rewritten when they differ, since setting them again
                // would invalidate layout from inside this arrange pass.
                if (_plainChrome is var (bar, _, _, _) && ReferenceEquals(bar, _bar))
                {
                    var thickness = new Thickness(squareLeft ? 0 : 1, 0, squareRight ? 0 : 1, 1);
                    if (bar.BorderThickness != thickness) bar.BorderThickness = thickness;
                    // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the
                    // right end drives the third value and the left end the fourth.
                    var corners = new CornerRadius(0, 0, squareRight ? 0 : _cornerRadius, squareLeft ? 0 : _cornerRadius);
                    if (bar.CornerRadius != corners) bar.CornerRadius = corners;
                }
                // A corner is cut only where the overlay is shown, the end is not flush, and the
                // end lies within OpenSpan. The cut is what leaves room for the notch the overlay
                // draws there.
                bool cutLeft = ShowsCorners && !squareLeft && UnderOpen(left);
                bool cutRight = ShowsCorners && !squareRight && UnderOpen(right);
                var roundedEnds = cutLeft || cutRight
                    ? CornerCut(barWidth, ShowsStrip ? MinimizedHeight : barHeight, cutLeft, cutRight)
                    : null;
                if (ShowsStrip)
                {
                    // Collapsed: the bar is clipped to the strip's rounded shape, and the
                    // strip takes the bar's border brush.
                    var shape = BottomRounded(barWidth, MinimizedHeight, StripRadius, squareLeft, squareRight);
                    // With a cut, the bar's clip is the intersection of the rounded strip shape
                    // and the notched rectangle, so both the rounding and the notch hold.
                    _bar.Clip = roundedEnds == null ? shape
                        : Frozen(new Media.CombinedGeometry(Media.GeometryCombineMode.Intersect, shape, roundedEnds));
                    if (_bar is Border field)
                    {
                        _strip.BorderBrush = field.BorderBrush;
                        _strip.BorderThickness = new Thickness(squareLeft ? 0 : 1, 0, squareRight ? 0 : 1, 1);
                        _strip.CornerRadius = new CornerRadius(0, 0, squareRight ? 0 : StripRadius, squareLeft ? 0 : StripRadius);
                    }
                    _strip.Clip = roundedEnds;
                    _strip.Arrange(new Rect(left, 0, barWidth, MinimizedHeight));
                }
                else
                    _bar.Clip = roundedEnds;
                // The bar is still arranged at full height while collapsed. Only its clip and its
                // hidden child make it read as the strip, so expanding needs no new measure of the
                // content.
                _bar.Arrange(new Rect(left, 0, barWidth, barHeight));
                if (ShowsGrip)
                    // The grip sits just inside the bar's left border.
                    _grip.Arrange(new Rect(left + 1, 0, GripWidth, Math.Max(0, barHeight - 1)));
                if (ShowsCorners)
                {
                    _corners.SetSides(cutLeft, cutRight);
                    _corners.Arrange(new Rect(left, 0, barWidth, TopCornerInset));
                }

                // Each cut corner takes TopCornerInset off its end of the seal. For example, a bar
                // at left 100 and 200 wide with only the left end cut seals from 104 to 300.
                SetTopSeal(_sealsTop ? (left + (cutLeft ? TopCornerInset : 0),
                    left + barWidth - (cutRight ? TopCornerInset : 0)) : null);
            }
            else
                SetTopSeal(null);
            return final;
        }

        SetTopSeal(null);
        _bar?.Arrange(new Rect(0, 0, final.Width, barHeight));
        _document?.Arrange(new Rect(0, barHeight, final.Width, Math.Max(0, final.Height - barHeight)));
        return final;
    }

    /// <summary>The height of the corner overlay and the width each cut corner takes off the top seal.</summary>
    public const int TopCornerInset = 4;

    /// <summary>Draws the small corner notches where the floating bar's top edge meets the frame.</summary>
    private sealed class TopCorners : FrameworkElement
    {
        public static readonly DependencyProperty EdgeProperty =
            DependencyProperty.Register(nameof(Edge), typeof(Media.Brush), typeof(TopCorners),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>The same edge brush the floating bar's field strokes.</summary>
        public Media.Brush Edge
        {
            get => (Media.Brush)GetValue(EdgeProperty);
            set => SetValue(EdgeProperty, value);
        }

        /// <summary>Which corners get a notch.</summary>
        public void SetSides(bool left, bool right)
        {
            if (_left == left && _right == right) return;
            _left = left;
            _right = right;
            InvalidateVisual();
        }

        protected override void OnRender(Media.DrawingContext dc)
        {
            if (Edge is not { } edge)
                return;
            // Width is rounded to whole pixels so the notch rectangles land on pixel boundaries.
            int width = (int)Math.Round(RenderSize.Width);
            // Too narrow a width would make the two notches overlap, so nothing is drawn below 10
            // pixels.
            if (width < TopCornerInset * 2 + 2)
                return;
            if (_left)
            {
                Pixel(2, 0, 2);
                Pixel(1, 1);
                Pixel(1, 2);
            }
            if (_right)
            {
                // This mirrors the left notch. Its two-pixel row starts at width − 4 and its
                // column sits at width − 2, inside the bar's one-pixel right border.
                Pixel(width - 4, 0, 2);
                Pixel(width - 2, 1);
                Pixel(width - 2, 2);
            }
            void Pixel(int x, int y, int cw = 1)
                => dc.DrawRectangle(edge, null, new Rect(x, y, cw, 1));
        }

        private bool _left, _right;
    }
}
