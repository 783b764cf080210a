namespace KillerPDF.Services;

/// <summary>
/// The arrow-key delta that keeps every reachable annotation on the page.
///
/// Boxes are in PDF points with a top-left origin; empty boxes and pages without
/// a size impose no constraint.
/// </summary>
internal static class AnnotationNudge
{
    /// <summary>
    /// One candidate box and the page it lives on.
    /// </summary>
    internal readonly record struct Constraint(System.Windows.Rect Bounds, System.Windows.Size PageSize);

    /// <summary>
    /// The delta that keeps every constrained box inside its page. Each axis is
    /// clamped independently; a request already in bounds passes through unchanged.
    /// Without any usable constraint the delta is zero.
    /// </summary>
    internal static System.Windows.Vector ClampDelta(
        System.Collections.Generic.IEnumerable<Constraint> constraints,
        System.Windows.Vector requested)
    {
        // Each bound starts unbounded and only tightens, so the result fits every box at once.
        var lowX = double.NegativeInfinity;
        var highX = double.PositiveInfinity;
        var lowY = double.NegativeInfinity;
        var highY = double.PositiveInfinity;
        var any = false;
        foreach (var (bounds, size) in constraints)
        {
            // An empty box or a page with no size cannot say where the page edge lies, so it is
            // skipped.
            if (bounds.IsEmpty || size.Width <= 0 || size.Height <= 0)
            {
                continue;
            }

            any = true;
            lowX = Math.Max(lowX, Math.Min(0, -bounds.Left));
            // Floored at zero, so a box already past the right edge can still move left but is not
            // forced back. Example: a page 600 wide and a box ending at 610 give an upper bound of
            // 0, not -10.
            highX = Math.Min(highX, Math.Max(0, size.Width - bounds.Right));
            lowY = Math.Max(lowY, Math.Min(0, -bounds.Top));
            highY = Math.Min(highY, Math.Max(0, size.Height - bounds.Bottom));
        }

        // Math.Clamp throws when low exceeds high. That never happens, because every low bound is
        // capped at 0 and every high bound is floored at 0.
        return any
            ? new System.Windows.Vector(
                Math.Clamp(requested.X, lowX, highX),
                Math.Clamp(requested.Y, lowY, highY))
            : default;
    }
}
