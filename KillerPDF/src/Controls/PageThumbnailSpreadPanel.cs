/*
 * Lays out an items control's containers two per row, with an option to put the first item alone,
 * centred, in row zero. It generates containers only for rows near the viewport and implements
 * vertical scrolling itself. Measured row heights are stored in a dictionary. A Fenwick tree holds
 * each row's difference from a fixed estimate, so a row's top is found in logarithmic time.
 * Measure realizes rows around the offset, records their heights and recycles containers outside
 * that window. Arrange then places children from the same row tops. Scroll calls and
 * bring-into-view requests only change the offset or a pending index and invalidate measure.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace KillerPDF.Controls;

internal sealed class PageThumbnailSpreadPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Height assumed for any row not yet measured; offsets of unmeasured rows are computed from
    /// it.
    /// </summary>
    private const double EstimatedRowHeight = 160;
    private double _width;
    /// <summary>
    /// Item index waiting to be scrolled to on the next measure; measure clears it after use.
    /// </summary>
    private int? _bringIndex;
    private readonly Dictionary<int, double> _rowHeights = new();
    /// <summary>
    /// Maps each realized container to its item index, for arranging and recycling.
    /// </summary>
    private readonly Dictionary<UIElement, int> _indices = new();
    /// <summary>
    /// Fenwick array where slot row+1 holds that row's measured height minus the estimate; slot 0
    /// is unused.
    /// </summary>
    private double[] _tree = new double[1];
    /// <summary>
    /// Counters raised on each RowTop call and on each tree step it takes.
    /// </summary>
    internal long RowTopCalls;
    internal long RowTopSteps;
    /// <summary>
    /// Changing the pairing shifts which items share a row, so stored heights are dropped and
    /// measure runs again.
    /// </summary>
    public static readonly DependencyProperty FirstPageAloneProperty = DependencyProperty.Register(
        nameof(FirstPageAlone), typeof(bool), typeof(PageThumbnailSpreadPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure,
            static (sender, _) => ((PageThumbnailSpreadPanel)sender).ClearRowHeights()));

    public bool FirstPageAlone { get => (bool)GetValue(FirstPageAloneProperty); set => SetValue(FirstPageAloneProperty, value); }

    /// <summary>
    /// Items were added, removed or moved, so row heights and a pending bring are discarded.
    /// Children the generator no longer maps to an item are removed, and the rest get their indices
    /// refreshed.
    /// </summary>
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        base.OnItemsChanged(sender, args);
        ClearRowHeights();
        _bringIndex = null;
        var owner = ItemsControl.GetItemsOwner(this);
        _indices.Clear();
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            var child = InternalChildren[i];
            int itemIndex = owner?.ItemContainerGenerator.IndexFromContainer(child) ?? -1;
            if (itemIndex < 0) RemoveInternalChildRange(i, 1);
            else _indices[child] = itemIndex;
        }
        InvalidateMeasure();
    }

    private int RowCount
    {
        get
        {
            var count = ItemsControl.GetItemsOwner(this)?.Items.Count;
            // With five items, first alone gives (5+2)/2 = 3 rows, [0], [1,2] and [3,4]; paired
            // gives (5+1)/2 = 3 rows, [0,1], [2,3] and [4].
            return count is > 0 ? (count.Value + (FirstPageAlone ? 2 : 1)) / 2 : 0;
        }
    }
    /// <summary>
    /// With first alone, item 3 maps to (3+1)/2 = row 2, whose FirstIndex is 3.
    /// </summary>
    private int RowFor(int index) => FirstPageAlone ? (index + 1) / 2 : index / 2;
    private int FirstIndex(int row) => FirstPageAlone ? Math.Max(0, row * 2 - 1) : row * 2;
    /// <summary>
    /// Exclusive end of the row's item range; row 0 holds only item 0 when the first item is alone.
    /// </summary>
    private int EndIndex(int row) => FirstPageAlone && row == 0 ? 1 : FirstIndex(row) + 2;
    // Fenwick tree over estimated row heights keeps exact offsets without walking every row.
    private double RowTop(int row)
    {
        // Starts from the estimate for every row above, then adds the summed deltas of rows
        // 0..row-1 from the tree. For example, row 3 with only row 1 measured at 200 gives 480 +
        // 40 = 520.
        double top = row * EstimatedRowHeight;
        RowTopCalls++;
        // Capping the index at the array end keeps RowTop(RowCount) valid when the tree is shorter
        // than the row count.
        for (int i = Math.Min(row, _tree.Length - 1); i > 0; i -= i & -i) { RowTopSteps++; top += _tree[i]; }
        return top;
    }
    private void SetRowHeight(int row, double height)
    {
        int rows = RowCount;
        // The tree is resized lazily when the item count has changed, replaying the stored
        // heights.
        if (_tree.Length != rows + 1) RebuildTree(rows);
        // The delta is taken against the row's previous height, so re-measuring an unchanged row
        // leaves the tree untouched.
        double delta = height - (_rowHeights.TryGetValue(row, out var previous) ? previous : EstimatedRowHeight);
        _rowHeights[row] = height;
        if (delta == 0) return;
        for (int i = row + 1; i < _tree.Length; i += i & -i) _tree[i] += delta;
    }
    /// <summary>
    /// Resets every row to the estimate without resizing the tree.
    /// </summary>
    private void ClearRowHeights() { _rowHeights.Clear(); Array.Clear(_tree); }
    private void RebuildTree(int rows)
    {
        _tree = new double[rows + 1];
        // Heights for rows past the new count are kept in the dictionary but left out of the tree.
        foreach (var (row, height) in _rowHeights)
            if (row < rows)
                for (int i = row + 1; i < _tree.Length; i += i & -i) _tree[i] += height - EstimatedRowHeight;
    }
    private int RowAt(double offset)
    {
        int low = 0, high = Math.Max(0, RowCount - 1);
        // Binary search for the last row whose top is at or above offset. Rounding mid up keeps
        // the loop finishing when low and high differ by one.
        while (low < high) { int mid = (low + high + 1) / 2; if (RowTop(mid) <= offset) low = mid; else high = mid - 1; }
        return low;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Reading InternalChildren first makes sure the generator is hooked up before it is used
        // below.
        _ = InternalChildren;
        int itemCount = ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
        // Children are measured at half the width, so any width change makes all stored heights
        // stale.
        if (_width != availableSize.Width) { ClearRowHeights(); _width = availableSize.Width; }
        ViewportWidth = double.IsFinite(availableSize.Width) ? availableSize.Width : Math.Max(1, ActualWidth);
        ViewportHeight = double.IsFinite(availableSize.Height) ? availableSize.Height : Math.Max(1, ActualHeight);
        // Taken before heights change, so a view already scrolled to the end stays pinned there as
        // the extent grows.
        bool atBottom = VerticalOffset > 0 && VerticalOffset >= Math.Max(0, ExtentHeight - ViewportHeight);
        var generator = ItemContainerGenerator;
        var realized = new HashSet<UIElement>();
        ExtentHeight = RowTop(RowCount);
        if (_bringIndex is int bring) VerticalOffset = RowTop(RowFor(bring));
        VerticalOffset = Math.Clamp(VerticalOffset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        // Filling may replace estimates with measured rows; repeat until the window is stable.
        int first, last;
        do
        {
            // One row above the first visible row is realized too, and the loop runs through one
            // row past the last visible row.
            first = Math.Max(0, RowAt(VerticalOffset) - 1);
            int realize = RowAt(VerticalOffset + ViewportHeight);
            for (int row = first; FirstIndex(row) < itemCount && (RowTop(row) <= VerticalOffset + ViewportHeight || row <= realize + 1); row++)
            {
                double height = 0;
                for (int item = FirstIndex(row); item < Math.Min(itemCount, EndIndex(row)); item++)
                {
                    var position = generator.GeneratorPositionFromIndex(item);
                    using (generator.StartAt(position, GeneratorDirection.Forward, true))
                    {
                        var child = (UIElement)generator.GenerateNext(out bool added);
                        if (added || !InternalChildren.Contains(child))
                        {
                            // An offset of 0 means the position points at an already realized
                            // container, so the new one goes at that index; otherwise it goes
                            // after it.
                            int insertAt = position.Offset == 0 ? position.Index : position.Index + 1;
                            InsertInternalChild(insertAt, child);
                            generator.PrepareItemContainer(child);
                        }
                        _indices[child] = item;
                        realized.Add(child);
                        // Each item gets half the viewport width and unlimited height; the row
                        // takes its tallest item's height, with a minimum of 1.
                        child.Measure(new Size(ViewportWidth / 2, double.PositiveInfinity));
                        height = Math.Max(height, child.DesiredSize.Height);
                    }
                }
                SetRowHeight(row, Math.Max(1, height));
            }
            ExtentHeight = RowTop(RowCount);
            // After new heights land, the offset is moved again: to a pending item's row, to the
            // new bottom if pinned, or clamped. If that shifts the first row, the pass repeats
            // with the new window.
            VerticalOffset = _bringIndex is int target ? Math.Clamp(RowTop(RowFor(target)), 0, Math.Max(0, ExtentHeight - ViewportHeight))
                : atBottom ? Math.Max(0, ExtentHeight - ViewportHeight) : Math.Clamp(VerticalOffset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        } while (first != Math.Max(0, RowAt(VerticalOffset) - 1));
        _bringIndex = null;

        first = Math.Max(0, RowAt(VerticalOffset) - 1);
        int end = Math.Min(RowCount - 1, RowAt(VerticalOffset + ViewportHeight) + 1);
        // Containers not touched in this measure, or outside the rows first through end, are
        // recycled when the generator supports it and removed otherwise.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            var child = InternalChildren[i];
            if (!realized.Contains(child) || RowFor(_indices[child]) < first || RowFor(_indices[child]) > end)
            {
                var position = generator.GeneratorPositionFromIndex(_indices[child]);
                if (generator is IRecyclingItemContainerGenerator recycling) recycling.Recycle(position, 1);
                else generator.Remove(position, 1);
                _indices.Remove(child);
                RemoveInternalChildRange(i, 1);
            }
        }
        ScrollOwner?.InvalidateScrollInfo();
        // Asks for no more height than the content needs when the content is shorter than the
        // viewport.
        return new Size(ViewportWidth, Math.Min(ViewportHeight, ExtentHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement child in InternalChildren)
        {
            int i = _indices[child];
            int row = RowFor(i);
            double y = RowTop(row) - VerticalOffset;
            // The lone first item sits centred at a quarter of the width; other items take the
            // left or right half by their position within the row.
            double x = FirstPageAlone && i == 0 ? finalSize.Width / 4 : (i - FirstIndex(row)) * finalSize.Width / 2;
            // Every child left after measure belongs to a row that measure sized, so the row
            // height is present here.
            child.Arrange(new Rect(x, y, finalSize.Width / 2, _rowHeights[row]));
        }
        return finalSize;
    }

    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth => ViewportWidth;
    public double ExtentHeight { get; private set; }
    public double ViewportWidth { get; private set; }
    public double ViewportHeight { get; private set; }
    public double HorizontalOffset => 0;
    public double VerticalOffset { get; private set; }
    public ScrollViewer? ScrollOwner { get; set; }
    public void SetHorizontalOffset(double offset) { }
    /// <summary>
    /// The offset is clamped to the scrollable range. Unchanged or NaN values cause no re-measure.
    /// </summary>
    public void SetVerticalOffset(double offset)
    {
        if (double.IsNaN(offset)) return;
        double clamped = Math.Clamp(offset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        if (clamped == VerticalOffset) return;
        VerticalOffset = clamped;
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }
    public void LineUp() => SetVerticalOffset(VerticalOffset - 16);
    public void LineDown() => SetVerticalOffset(VerticalOffset + 16);
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - 48);
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + 48);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    /// <summary>
    /// The rectangle is mapped into panel space and then into extent space. The view scrolls so its
    /// top shows if it is above the viewport or taller than it, or so its bottom shows if it is
    /// below.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (visual is null || rectangle.IsEmpty || !IsAncestorOf(visual)) return Rect.Empty;
        var rect = visual.TransformToAncestor(this).TransformBounds(rectangle);
        var top = rect.Top + VerticalOffset;
        var bottom = rect.Bottom + VerticalOffset;
        if (rect.Height > ViewportHeight || top < VerticalOffset) SetVerticalOffset(top);
        else if (bottom > VerticalOffset + ViewportHeight) SetVerticalOffset(bottom - ViewportHeight);
        // SetVerticalOffset has already updated VerticalOffset, so this yields the rectangle's
        // position after scrolling, clipped to the viewport.
        rect.Y = top - VerticalOffset;
        rect.Intersect(new Rect(0, 0, ViewportWidth, ViewportHeight));
        return rect;
    }
    /// <summary>
    /// The scroll is deferred to measure, which sets the offset to the item's row top once heights
    /// near it are known.
    /// </summary>
    protected override void BringIndexIntoView(int index)
    {
        int itemCount = ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
        if (index < 0 || index >= itemCount) return;
        _bringIndex = index;
        InvalidateMeasure();
    }
}
