using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TorriTor.Windowing;

/// <summary>Keeps a window inside the work area of the monitor it is on: shrunk to fit, then moved in.</summary>
internal static partial class WorkAreaFit
{
    /// <summary>
    /// A window off every monitor is matched to the nearest one.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// Must hold the struct's size before GetMonitorInfo is called.
        /// </summary>
        public int Size;
        public int MonitorLeft, MonitorTop, MonitorRight, MonitorBottom;
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint Flags;
    }

    [LibraryImport("user32.dll")]
    private static partial nint MonitorFromWindow(nint window, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    internal static void Fit(Window window)
    {
        Rect area = WorkArea(window);
        if (window.ActualWidth > area.Width) window.Width = area.Width;
        if (window.ActualHeight > area.Height) window.Height = area.Height;
        // ActualWidth does not change until the next layout, so the width is capped at the area
        // here too. For an area 0..1920, a width of 800 and Left 1500, Left becomes 1120.
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - Math.Min(window.ActualWidth, area.Width)));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - Math.Min(window.ActualHeight, area.Height)));
    }

    /// <summary>In device-independent units; the primary work area before the window has a monitor.</summary>
    private static Rect WorkArea(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // The handle is 0 until the window's native window exists, and then the system work area
        // is used.
        if (handle == 0 || !GetMonitorInfo(MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST), ref info)
            || PresentationSource.FromVisual(window)?.CompositionTarget is not { } target)
            return SystemParameters.WorkArea;
        // The monitor rectangle is in device pixels. At 150% scaling, 1920 pixels become 1280
        // units.
        Point topLeft = target.TransformFromDevice.Transform(new Point(info.WorkLeft, info.WorkTop));
        Point bottomRight = target.TransformFromDevice.Transform(new Point(info.WorkRight, info.WorkBottom));
        return new Rect(topLeft, bottomRight);
    }
}
