/*
 * Lays its visible children top to bottom and starts a new column whenever the next child would
 * overflow the column height, so the content fills the height and then spills sideways. A panel
 * measured with a finite height fixes that height and a shared column width taken from the widest
 * tree row. A panel measured with infinite height instead inherits both from the nearest ancestor
 * panel whose height is finite, less the header heights and child indents of the TreeViewItems in
 * between. When the shared width or height changes, the outer panel invalidates every nested panel
 * so they read the new values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF.Controls;

internal sealed class ColumnFlowPanel : Panel
{
    internal const double ColumnGap = 12;
    internal const double MaxColumnWidth = 320;

    /// <summary>
    /// Stays infinite until a finite height arrives, either directly in measure or through Inherit;
    /// Inherit tests this for infinity, so a panel that has no height yet is passed over as an
    /// ancestor.
    /// </summary>
    private double _columnHeight = double.PositiveInfinity;
    private double _rootColumnWidth;
    private double _columnWidth;
    private double _indent;

    /// <summary>
    /// Widening the gap by the indent keeps the column pitch equal across nesting levels: with
    /// shared width 200 and indent 19, a nested column is 181 wide with a gap of 31, so each step
    /// is 212, the same as the outer panel's 200 + 12.
    /// </summary>
    private double Gap => ColumnGap + _indent;

    internal double Indent => _indent;

    protected override Size MeasureOverride(Size availableSize)
    {
        var root = !double.IsInfinity(availableSize.Height);
        // Compared before _columnHeight is overwritten; a new height alone leaves the width
        // unchanged but still changes what nested panels inherit.
        var heightChanged = root && availableSize.Height != _columnHeight;
        if (root)
        {
            _columnHeight = availableSize.Height;
            _columnWidth = _rootColumnWidth;
            _indent = 0;
        }
        else
        {
            Inherit();
        }

        // Children get unlimited width so their natural widths can be read; arrange then forces
        // each one to its column's width.
        var unbounded = new Size(double.PositiveInfinity, _columnHeight);
        foreach (UIElement item in InternalChildren)
        {
            item.Measure(unbounded);
        }

        if (root)
        {
            var width = WidestRow();
            // The 0.5 tolerance keeps sub-pixel changes in header widths from invalidating every
            // nested panel on each pass.
            if (Math.Abs(width - _rootColumnWidth) > 0.5)
            {
                _rootColumnWidth = _columnWidth = width;
                InvalidateNestedPanels(this);
            }
            else if (heightChanged)
            {
                InvalidateNestedPanels(this);
            }
        }

        double totalWidth = 0, height = 0;
        foreach (var column in Columns())
        {
            totalWidth += (totalWidth > 0 ? Gap : 0) + column.Width;
            height = Math.Max(height, column.Height);
        }

        return new Size(totalWidth, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double left = 0;
        foreach (var column in Columns())
        {
            double top = 0;
            foreach (var item in column.Children)
            {
                item.Arrange(new Rect(left, top, column.Width, item.DesiredSize.Height));
                top += item.DesiredSize.Height;
            }

            left += column.Width + Gap;
        }

        return finalSize;
    }

    private sealed class Column
    {
        internal double Width;
        internal double Height;
        internal readonly List<UIElement> Children = new();
    }

    private List<Column> Columns()
    {
        var columns = new List<Column>();
        Column? current = null;
        foreach (UIElement item in InternalChildren)
        {
            if (item.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            var size = item.DesiredSize;
            // A column always takes its first child, so a child taller than the column height sits
            // alone; with height 100, children of 40, 40 and 40 form columns of 80 and 40.
            if (current is null || (current.Children.Count > 0 && current.Height + size.Height > _columnHeight))
            {
                current = new Column { Width = _columnWidth };
                columns.Add(current);
            }

            current.Children.Add(item);
            current.Height += size.Height;
            current.Width = Math.Max(current.Width, size.Width);
        }

        return columns;
    }

    private void Inherit()
    {
        double ownedHeight = 0, ownedIndent = 0;
        // Climbs the visual parents, adding each TreeViewItem's header height and indent, and
        // stops at the first panel with a finite height, which can itself be a nested panel that
        // has already inherited.
        for (var node = VisualTreeHelper.GetParent(this); node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is TreeViewItem item)
            {
                ownedHeight += HeaderHeight(item);
                ownedIndent += ChildIndent(item);
                continue;
            }

            if (node is ColumnFlowPanel panel && !double.IsInfinity(panel._columnHeight))
            {
                _columnHeight = Math.Max(panel._columnHeight - ownedHeight, 0);
                _columnWidth = Math.Max(panel._columnWidth - ownedIndent, 0);
                _indent = panel._indent + ownedIndent;
                return;
            }
        }

        _columnHeight = double.PositiveInfinity;
        _columnWidth = 0;
        _indent = 0;
    }

    // The widest row below this panel: each header's own width plus the indent that ancestors
    // add.
    private double WidestRow()
    {
        double widest = 0;
        void Walk(DependencyObject node, double indent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is UIElement collapsed && collapsed.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                if (child is TreeViewItem item)
                {
                    if (Header(item) is FrameworkElement header)
                    {
                        widest = Math.Max(widest, indent + header.DesiredSize.Width);
                    }

                    Walk(item, indent + ChildIndent(item));
                    continue;
                }

                Walk(child, indent);
            }
        }

        Walk(this, 0);
        // The cap stops one long header from widening every column; a wider child still widens the
        // single column that holds it.
        return Math.Min(widest, MaxColumnWidth);
    }

    /// <summary>
    /// Recurses through the whole subtree, including panels inside nested panels, because each
    /// nested panel copies its values during its own measure and would otherwise keep the old ones.
    /// </summary>
    private static void InvalidateNestedPanels(DependencyObject node)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is ColumnFlowPanel panel)
            {
                panel.InvalidateMeasure();
            }

            InvalidateNestedPanels(child);
        }
    }

    private static FrameworkElement? Header(TreeViewItem item)
    {
        // Tries the template parts "Bd" and then "PART_Header"; with neither, HeaderHeight counts
        // 0 and WidestRow skips the header.
        foreach (var name in new[] { "Bd", "PART_Header" })
        {
            if (item.Template?.FindName(name, item) is FrameworkElement element)
            {
                return element;
            }
        }

        return null;
    }

    private static double HeaderHeight(TreeViewItem item) => Header(item)?.DesiredSize.Height ?? 0;

    private static double ChildIndent(TreeViewItem item)
    {
        if (item.Template?.FindName("ItemsHost", item) is not FrameworkElement host)
        {
            return 0;
        }

        // Left margin of the ItemsHost plus every grid column before its own: fixed columns by
        // their set width, others by ActualWidth, so a 19-wide fixed first column with no margin
        // gives 19.
        var width = host.Margin.Left;
        if (VisualTreeHelper.GetParent(host) is Grid grid)
        {
            for (var column = 0; column < Grid.GetColumn(host) && column < grid.ColumnDefinitions.Count; column++)
            {
                var length = grid.ColumnDefinitions[column].Width;
                width += length.IsAbsolute ? length.Value : grid.ColumnDefinitions[column].ActualWidth;
            }
        }

        return width;
    }
}
