/*
 * WPF panel that places children left to right in one or two equal columns split by a fixed
 * gutter. Each row is as tall as its tallest child. Slots gives measure and arrange the same row
 * and column for each child. A spanning child, or every child when only one column is in effect,
 * starts a fresh row and fills it. When the available width is unbounded, the row width comes from
 * PageWindowLayout.ContentWidth.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace KillerPDF.Controls;

/// <summary>
/// Lays children into one or two equal columns, row by row. A child with
/// <see cref="SpanProperty"/> takes the whole row.
/// </summary>
internal sealed class TwoColumnPanel : Panel
{
    private const double Gutter = 12;

    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.RegisterAttached("Columns", typeof(int), typeof(TwoColumnPanel),
            new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty SpanProperty =
        DependencyProperty.RegisterAttached("Span", typeof(bool), typeof(TwoColumnPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static int GetColumns(DependencyObject d) => (int)d.GetValue(ColumnsProperty);
    public static void SetColumns(DependencyObject d, int value) => d.SetValue(ColumnsProperty, value);
    public static bool GetSpan(DependencyObject d) => (bool)d.GetValue(SpanProperty);
    public static void SetSpan(DependencyObject d, bool value) => d.SetValue(SpanProperty, value);

    /// <summary>
    /// Any value of 2 or more gives two columns, and anything else gives one.
    /// </summary>
    private int ColumnCount => GetColumns(this) >= 2 ? 2 : 1;

    /// <summary>(row, column, spans) per child. A spanning child gets its own row.</summary>
    private (int Row, int Column, bool Span)[] Slots()
    {
        int columns = ColumnCount;
        var slots = new (int, int, bool)[InternalChildren.Count];
        int row = 0, column = 0;
        for (int i = 0; i < slots.Length; i++)
        {
            bool span = columns == 1 || GetSpan(InternalChildren[i]);
            if (span)
            {
                // A half-filled row is closed first, leaving its right cell empty. For example,
                // children A, B (span), C land at row 0 column 0, row 1, and row 2 column 0.
                if (column != 0) { row++; column = 0; }
                slots[i] = (row, 0, true);
                row++;
                continue;
            }
            slots[i] = (row, column, false);
            if (++column == columns) { row++; column = 0; }
        }
        return slots;
    }

    private double RowWidth(Size available, out double column)
    {
        int columns = ColumnCount;
        double width = double.IsInfinity(available.Width) || double.IsNaN(available.Width)
            ? PageWindowLayout.ContentWidth(columns)
            : available.Width;
        // For example, a width of 500 gives columns of (500 - 12) / 2 = 244.
        column = columns == 2 ? Math.Max(0, (width - Gutter) / 2) : width;
        return width;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = RowWidth(availableSize, out double column);
        var slots = Slots();
        // Rows only increase, so the last slot's row plus one is the row count.
        var heights = new double[slots.Length == 0 ? 0 : slots[^1].Row + 1];
        for (int i = 0; i < slots.Length; i++)
        {
            var child = InternalChildren[i];
            // Unbounded height so each child reports its natural height.
            child.Measure(new Size(slots[i].Span ? width : column, double.PositiveInfinity));
            heights[slots[i].Row] = Math.Max(heights[slots[i].Row], child.DesiredSize.Height);
        }
        double total = 0;
        foreach (double h in heights) total += h;
        // The desired width is the full row width, even when the children are narrower.
        return new Size(width, total);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double width = RowWidth(finalSize, out double column);
        var slots = Slots();
        var heights = new double[slots.Length == 0 ? 0 : slots[^1].Row + 1];
        // Row heights come from the DesiredSize values of the last measure pass.
        for (int i = 0; i < slots.Length; i++)
            heights[slots[i].Row] = Math.Max(heights[slots[i].Row], InternalChildren[i].DesiredSize.Height);
        var offsets = new double[heights.Length];
        // Running sums give each row's top edge.
        for (int i = 1; i < heights.Length; i++) offsets[i] = offsets[i - 1] + heights[i - 1];

        for (int i = 0; i < slots.Length; i++)
        {
            var child = InternalChildren[i];
            // The right column starts at column + Gutter, for example 244 + 12 = 256.
            double x = slots[i].Span ? 0 : slots[i].Column * (column + Gutter);
            // Each child gets its own desired height rather than the row height, so shorter
            // children sit at the top of their row.
            child.Arrange(new Rect(x, offsets[slots[i].Row], slots[i].Span ? width : column, child.DesiredSize.Height));
        }
        return finalSize;
    }
}
