using System.Globalization;
using System.Windows;
using KillerPDF.Services;

namespace KillerPDF.Controls;

/// <summary>
/// Saves a window's bounds and state under the keys <see cref="StartupWindowPlacement"/> reads
/// (WindowWidth, WindowHeight, WindowTop, WindowLeft, WindowState) and restores them by its rules.
/// </summary>
internal static class WindowPlacement
{
    /// <summary>
    /// A saved position that is still on screen moves the window there and sets its start
    /// location to Manual, which is how callers tell that a placement was applied.
    /// </summary>
    internal static void Restore(Window window, Func<string, string> getSetting)
    {
        StartupWindowPlacement placement = StartupWindowPlacement.Decide(getSetting, window.Width, window.Height,
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight, tornOut: false);
        if (placement.Width is double width && placement.Height is double height)
        {
            window.Width = width;
            window.Height = height;
        }
        if (placement.Left is double left && placement.Top is double top)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
        }
        if (placement.Maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>A maximised or minimised window saves the bounds it returns to.</summary>
    internal static void Save(Window window, Action<string, string> setSetting)
    {
        Rect bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (bounds.IsEmpty) return;
        setSetting("WindowWidth", Whole(bounds.Width));
        setSetting("WindowHeight", Whole(bounds.Height));
        setSetting("WindowTop", Whole(bounds.Top));
        setSetting("WindowLeft", Whole(bounds.Left));
        // A minimised window reopens normal rather than minimised.
        setSetting("WindowState", (window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal).ToString());
    }

    /// <summary>Whole numbers, as Decide reads them back.</summary>
    private static string Whole(double value) => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
}
