using System;
using System.Windows;
using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>Tiny shared "bigger dialog" helper.
///
/// A single <c>ScaleTransform</c> on the content root grows painting uniformly
/// (fonts, chrome, controls) with no per-control math.
/// <c>Width</c>/<c>MinWidth</c>/<c>MaxWidth</c> are widened, but ONLY when a
/// finite or positive value exists, and min/max widths are never grown past the
/// work area.</summary>
internal static class DialogScale
{
    internal static void Apply(Window dialog, FrameworkElement content, double scale)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(content);
        // A non-finite, zero or negative scale, or exactly 1, leaves the dialog untouched.
        if (!double.IsFinite(scale) || scale <= 0 || scale == 1)
            return;

        content.LayoutTransform = new ScaleTransform(scale, scale);

        double workWidth = SystemParameters.WorkArea.Width;

        // Width is NaN when the dialog sizes itself, so only an explicit width is scaled.
        if (double.IsFinite(dialog.Width))
            dialog.Width *= scale;
        if (dialog.MinWidth > 0)
            dialog.MinWidth = Math.Min(dialog.MinWidth * scale, workWidth);
        // MaxWidth defaults to infinity; a finite 600 at scale 1.5 becomes 900, or the work-area
        // width if that is smaller.
        if (double.IsFinite(dialog.MaxWidth))
            dialog.MaxWidth = Math.Min(dialog.MaxWidth * scale, workWidth);
    }
}
