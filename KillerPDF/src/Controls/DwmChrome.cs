using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>
/// Paints the frame Windows draws around a window (its border, caption and caption text) in the
/// theme's colours, and asks for the dark frame when the theme is dark. Older Windows versions
/// ignore the attributes they do not know.
/// </summary>
internal static partial class DwmChrome
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_BORDER_COLOR = 34, DWMWA_CAPTION_COLOR = 35, DWMWA_TEXT_COLOR = 36;

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Before the window has a handle, the colours are set once it gets one.</summary>
    internal static void SetThemeBorder(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        if (handle == 0)
        {
            window.SourceInitialized += (_, _) => SetThemeBorder(window);
            return;
        }
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return;
        Color background = Solid(window, "BackgroundBrush") ?? Colors.Black;
        int dark = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) < 128 ? 1 : 0;
        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        Set(handle, DWMWA_BORDER_COLOR, Solid(window, "PaneBorderBrush"));
        Set(handle, DWMWA_CAPTION_COLOR, Solid(window, "TitleBarBrush"));
        Set(handle, DWMWA_TEXT_COLOR, Solid(window, "TextBrush"));
    }

    private static Color? Solid(Window window, string key) => (window.TryFindResource(key) as SolidColorBrush)?.Color;

    /// <summary>COLORREF is 0x00BBGGRR.</summary>
    private static void Set(nint handle, int attribute, Color? color)
    {
        if (color is not { } c) return;
        int value = c.R | c.G << 8 | c.B << 16;
        DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int));
    }
}
