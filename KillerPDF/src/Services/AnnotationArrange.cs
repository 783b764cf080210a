namespace KillerPDF.Services;

/// <summary>
/// Pure geometry of the arrange bar: how a set of selected annotation rectangles
/// is aligned, distributed, spaced, and resized against each other.
///
/// Every operation returns NEW rectangles in the same order as the input and leaves
/// anything it cannot legally apply untouched. No PDFium, no annotation model, no
/// WPF state, so every rule can be proven at the input, the output, and the seam.
/// </summary>
internal static class AnnotationArrange
{
    /// <summary>
    /// One press of "more/less space" grows or closes the gap between neighbours
    /// by this much, in PDF points.
    /// </summary>
    internal const double SpacingStep = 4.0;

    /// <summary>
    /// The arrange bar's actions, one per button.
    /// </summary>
    internal enum Action
    {
        AlignLeft,
        AlignCenter,
        AlignRight,
        AlignTop,
        AlignMiddle,
        AlignBottom,
        DistributeHorizontally,
        DistributeVertically,
        MoreHorizontalSpace,
        LessHorizontalSpace,
        MoreVerticalSpace,
        LessVerticalSpace,
        SameWidth,
        SameHeight,
        SameSize,
        FitWidth,
        FitHeight,
        FitSize,
    }

    /// <summary>Fit actions resize to content; the others align, distribute, space or match sizes.</summary>
    internal static bool IsFit(Action action) =>
        action is Action.FitWidth or Action.FitHeight or Action.FitSize;

    /// <summary>
    /// Whether an action legally applies to <paramref name="count"/> selected items.
    /// Distribute needs 3 items, because two points are always spaced perfectly;
    /// every other action needs 2. Fit actions need only 1, because scaling one item
    /// to its own content is valid.
    /// </summary>
    internal static bool Applies(Action action, int count) =>
        count >= (IsFit(action) ? 1 : action is Action.DistributeHorizontally
            or Action.DistributeVertically ? 3 : 2);

    /// <summary>
    /// Resizes each box toward its natural content size as reported by
    /// <paramref name="fitted"/>; a box without a fitted size stays untouched.
    /// </summary>
    internal static System.Windows.Rect[] Fit(
        System.Collections.Generic.IReadOnlyList<System.Windows.Rect> boxes,
        Action action,
        System.Func<int, double?, System.Windows.Size?> fitted)
    {
        // Copied first, so a box whose fitted size is null keeps its original rectangle at the
        // same index.
        var result = boxes.ToArray();
        for (var index = 0; index < result.Length; index++)
        {
            var box = result[index];
            switch (action)
            {
                case Action.FitWidth:
                {
                    // Width fitting asks for an unconstrained size (null) and keeps the box's
                    // current height.
                    if (fitted(index, null) is not { } size)
                    {
                        continue;
                    }

                    result[index] = box with { Width = size.Width };
                    break;
                }
                case Action.FitHeight:
                {
                    // Height fitting passes the current width so content can wrap to it; only the
                    // returned height is taken.
                    if (fitted(index, box.Width) is not { } size)
                    {
                        continue;
                    }

                    result[index] = box with { Height = size.Height };
                    break;
                }
                case Action.FitSize:
                {
                    if (fitted(index, null) is not { } size)
                    {
                        continue;
                    }

                    // The location stays fixed, so a fitted box grows or shrinks from its top-left
                    // corner.
                    result[index] = new System.Windows.Rect(box.Location, size);
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a copy in input order. With too few boxes for the action, the copy comes back
    /// unchanged.
    /// </summary>
    internal static System.Windows.Rect[] Apply(System.Collections.Generic.IReadOnlyList<System.Windows.Rect> boxes, Action action)
    {
        var result = boxes.ToArray();
        if (!Applies(action, result.Length))
        {
            return result;
        }

        // The bounds come from the original boxes, so every box aligns to the same selection
        // envelope and not to boxes already moved in this loop.
        var left = boxes.Min(box => box.Left);
        var right = boxes.Max(box => box.Right);
        var top = boxes.Min(box => box.Top);
        var bottom = boxes.Max(box => box.Bottom);

        for (var index = 0; index < result.Length; index++)
        {
            var box = result[index];
            // Distribute and spacing fall through to the box unchanged here and are applied after
            // the loop.
            result[index] = action switch
            {
                Action.AlignLeft => box with { X = left },
                Action.AlignCenter => box with { X = (left + right - box.Width) / 2.0 },
                Action.AlignRight => box with { X = right - box.Width },
                Action.AlignTop => box with { Y = top },
                Action.AlignMiddle => box with { Y = (top + bottom - box.Height) / 2.0 },
                Action.AlignBottom => box with { Y = bottom - box.Height },
                Action.SameWidth => box with { Width = boxes.Max(item => item.Width) },
                Action.SameHeight => box with { Height = boxes.Max(item => item.Height) },
                Action.SameSize => new System.Windows.Rect(
                    box.Location,
                    new System.Windows.Size(boxes.Max(item => item.Width), boxes.Max(item => item.Height))),
                _ => box,
            };
        }

        // Runs on the copied array, which Distribute and Space rewrite in place.
        return action switch
        {
            Action.DistributeHorizontally => Distribute(result, horizontal: true),
            Action.DistributeVertically => Distribute(result, horizontal: false),
            Action.MoreHorizontalSpace => Space(result, horizontal: true, SpacingStep),
            Action.LessHorizontalSpace => Space(result, horizontal: true, -SpacingStep),
            Action.MoreVerticalSpace => Space(result, horizontal: false, SpacingStep),
            Action.LessVerticalSpace => Space(result, horizontal: false, -SpacingStep),
            _ => result,
        };
    }

    /// <summary>
    /// Equal GAPS between the outermost boxes, because outlines differ in size; equal
    /// CENTERS only when the content area leaves a negative gap. Original positions
    /// break ties so a repeated press never reorders a visually-left-to-right row.
    /// </summary>
    private static System.Windows.Rect[] Distribute(System.Windows.Rect[] boxes, bool horizontal)
    {
        // Sorts by start, so the leftmost and rightmost boxes keep their places and only the inner
        // ones move.
        var ordered = Order(boxes, horizontal);
        var first = boxes[ordered[0]];
        var last = boxes[ordered[^1]];
        var span = horizontal ? last.Right - first.Left : last.Bottom - first.Top;
        // Example: boxes at 0..10, 15..25 and 40..60 span 60 with 40 of content, so each of the
        // two gaps is 10. Count is at least 3 here, so the divisor is never zero.
        var gap = (span - ordered.Sum(i => Length(boxes[i], horizontal))) / (ordered.Length - 1);
        // A negative gap means the boxes overlap more than the span allows, and equal gaps would
        // pull them outside the outer edges.
        if (gap < 0)
        {
            return DistributeCenters(boxes, horizontal);
        }

        var start = Start(first, horizontal);
        foreach (var index in ordered)
        {
            boxes[index] = Moved(boxes[index], horizontal, start);
            // Uses the box's own length, so gaps stay equal even when sizes differ.
            start += Length(boxes[index], horizontal) + gap;
        }

        return boxes;
    }

    private static System.Windows.Rect[] DistributeCenters(System.Windows.Rect[] boxes, bool horizontal)
    {
        double Center(System.Windows.Rect box) => Start(box, horizontal) + (Length(box, horizontal) / 2.0);

        // Sorted by center rather than start, because overlapping boxes may have a different order
        // by start.
        var ordered = Enumerable.Range(0, boxes.Length).OrderBy(i => Center(boxes[i])).ToArray();
        var first = Center(boxes[ordered[0]]);
        var step = (Center(boxes[ordered[^1]]) - first) / (ordered.Length - 1);
        // The first and last boxes by center stay put; only the ones between move.
        for (var position = 1; position < ordered.Length - 1; position++)
        {
            var box = boxes[ordered[position]];
            boxes[ordered[position]] = Moved(box, horizontal, first + (step * position) - (Length(box, horizontal) / 2.0));
        }

        return boxes;
    }

    /// <summary>
    /// Each box moves by the step plus every shift applied to the boxes before it, so the whole row
    /// fans out from the first box, which never moves.
    /// </summary>
    private static System.Windows.Rect[] Space(System.Windows.Rect[] boxes, bool horizontal, double step)
    {
        var ordered = Order(boxes, horizontal);
        var shift = 0.0;
        for (var position = 1; position < ordered.Length; position++)
        {
            var previous = boxes[ordered[position - 1]];
            var current = boxes[ordered[position]];
            // Takes back the shift already applied to the previous box to recover where it ended
            // before this press.
            var previousOldEnd = Start(previous, horizontal) - shift + Length(previous, horizontal);
            // The original gap between the neighbours. It is negative when they overlap.
            var originalGap = Start(current, horizontal) - previousOldEnd;
            // A negative step closes at most the existing gap, never below zero. Example: with a
            // gap of 3 and a step of -4, the shift is only -3, so the boxes touch but do not
            // overlap.
            shift += step < 0 ? -Math.Min(-step, Math.Max(0, originalGap)) : step;
            boxes[ordered[position]] = Moved(current, horizontal, Start(current, horizontal) + shift);
        }

        return boxes;
    }

    /// <summary>
    /// Index breaks ties, so boxes that start at the same place keep their input order on every
    /// press.
    /// </summary>
    private static int[] Order(System.Windows.Rect[] boxes, bool horizontal) =>
        Enumerable.Range(0, boxes.Length).OrderBy(i => Start(boxes[i], horizontal)).ThenBy(i => i).ToArray();

    private static double Start(System.Windows.Rect box, bool horizontal) => horizontal ? box.X : box.Y;

    private static double Length(System.Windows.Rect box, bool horizontal) => horizontal ? box.Width : box.Height;

    private static System.Windows.Rect Moved(System.Windows.Rect box, bool horizontal, double start) =>
        horizontal ? box with { X = start } : box with { Y = start };
}
