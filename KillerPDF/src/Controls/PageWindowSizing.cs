/*
 * Computes minimum sizes for page windows that place an options area beside a preview, and clamps
 * an opening size to the work area. It also saves and restores window placement through
 * WindowPlacement, under setting keys scoped by window type and a layout generation tag. Each
 * scale argument multiplies a fixed floor, and a non-positive scale counts as 1. Restore and Save
 * only find each other's values when given the same windowType.
 */
using System;
using System.Windows;

namespace KillerPDF.Controls;

/// <summary>Minimum sizes and saved placement for page windows.</summary>
internal static class PageWindowSizing
{
    public const double PreviewFloor = 282;
    public const double OptionsFloor = 160;
    /// <summary>
    /// Part of every setting key, so changing it makes placements saved under the old value
    /// unreachable.
    /// </summary>
    internal const string LayoutGeneration = "L2";

    public static Size Minimum(Size optionsOnly, double previewFloor, double scale)
    {
        double factor = scale > 0 ? scale : 1;
        // Width adds the scaled preview floor beside the options area, and height is the options
        // height alone. For example, options 300 wide with floor 282 at scale 1.5 gives ceil(300 +
        // 423) = 723.
        return new Size(Math.Ceiling(optionsOnly.Width + previewFloor * factor), Math.Ceiling(optionsOnly.Height));
    }

    public static double MinimumHeight(double framedHeight, double optionsHeight, double scale)
    {
        // NaN, infinite, non-positive or taller-than-frame options heights cannot be shrunk, so
        // the whole framed height is the minimum.
        if (!double.IsFinite(optionsHeight) || optionsHeight <= 0 || optionsHeight > framedHeight)
            return Math.Ceiling(framedHeight);
        double floor = OptionsFloor * (scale > 0 ? scale : 1);
        // Lets the options area shrink to its scaled floor while the rest of the frame stays. For
        // example, framed 600 with options 400 at scale 1 gives 600 - 400 + 160 = 360, and options
        // already below the floor keep their own height.
        return Math.Ceiling(framedHeight - optionsHeight + Math.Min(optionsHeight, floor));
    }

    public static Size OpeningMinimum(Size opening, Size declared, Size workArea)
    {
        static double Side(double open, double floor, double area)
        {
            // Takes a finite, positive opening size but never below the declared floor, and
            // otherwise takes the floor. A finite, positive work area then caps it, so the cap
            // wins over the floor.
            double value = double.IsFinite(open) && open > 0 ? Math.Max(open, floor) : floor;
            if (!double.IsFinite(area) || !(area > 0))
                return value;
            return Math.Min(value, area);
        }

        return new Size(Side(opening.Width, declared.Width, workArea.Width),
                        Side(opening.Height, declared.Height, workArea.Height));
    }

    public static string SettingKey(string windowType, string key) =>
        "PageWin." + windowType + "." + LayoutGeneration + "." + key;

    /// <summary>Restores the saved placement; returns true when a placement was applied.</summary>
    public static bool Restore(Window window, string windowType, Func<string, string> getSetting)
    {
        WindowStartupLocation previous = window.WindowStartupLocation;
        // A restore is detected by the location becoming Manual, so presetting CenterOwner ensures
        // a Manual value can only come from WindowPlacement.Restore.
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowPlacement.Restore(window, k => getSetting(SettingKey(windowType, k)));
        bool restored = window.WindowStartupLocation == WindowStartupLocation.Manual;
        if (!restored)
            window.WindowStartupLocation = previous;
        return restored;
    }

    /// <summary>
    /// Rounds to whole units. For example, a 300-wide window in an area at left 0 and 1000 wide
    /// gets x = 350.
    /// </summary>
    public static Point CenteredIn(Rect area, Size size) =>
        new Point(Math.Round(area.Left + (area.Width - size.Width) / 2),
                  Math.Round(area.Top + (area.Height - size.Height) / 2));

    /// <summary>
    /// False for an empty or zero-sized pane, or for a non-finite or non-positive size; otherwise
    /// both sides must fit within the pane.
    /// </summary>
    public static bool FitsOnPane(Rect pane, Size size) =>
        !pane.IsEmpty && pane.Width > 0 && pane.Height > 0
        && double.IsFinite(size.Width) && double.IsFinite(size.Height)
        && size.Width > 0 && size.Height > 0
        && size.Width <= pane.Width && size.Height <= pane.Height;

    public static void Save(Window window, string windowType, Action<string, string> setSetting)
    {
        WindowPlacement.Save(window, (k, v) => setSetting(SettingKey(windowType, k), v));
    }
}
