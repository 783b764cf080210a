using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Services;
using Microsoft.Win32;
using Key = KillerPDF.PreviewHandler.PreviewStrings.Key;

namespace KillerPDF.PreviewHandler;

/// <summary>
/// The preview Explorer shows: a child window under Explorer's, with a toolbar over the document's
/// pages. It lives on the PreviewUiThread; opening and rendering run on the thread pool and post
/// their results back, so a large file never holds up Explorer.
/// </summary>
internal sealed partial class PreviewPane : IDisposable
{
    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000;
    private const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;

    /// <summary>Device-independent pixels per point at 100 %.</summary>
    private const double PointScale = 96.0 / 72;

    private const double Gap = 8, MinimumZoom = 0.1, MaximumZoom = 4, ZoomStep = 1.25;

    private readonly HwndSource _source;
    private readonly byte[] _data;
    private readonly string _name;
    private readonly Brush _text;
    private readonly ScrollViewer _scroller;
    private readonly StackPanel _pages = new() { Margin = new Thickness(Gap, Gap, Gap, 0) };
    private readonly StackPanel _zoomButtons = new() { Orientation = Orientation.Horizontal, IsEnabled = false };
    private readonly List<PageSlot> _slots = [];
    private PdfPreviewRenderer? _renderer;
    private CancellationTokenSource _rendering = new();

    /// <summary>Null while a fit rules; otherwise the zoom the user chose, 1 being 100 %.</summary>
    private double? _zoom;

    private bool _fitPage, _disposed;

    /// <summary>
    /// <paramref name="bounds"/> are device pixels in <paramref name="parent"/>'s client area; the
    /// colours are COLORREF values (0x00BBGGRR), null where Explorer gave none.
    /// </summary>
    internal PreviewPane(nint parent, NativeRect bounds, byte[] data, string name, uint? background, uint? text)
    {
        (_data, _name) = (data, name);
        _text = Colour(text) ?? SystemColors.WindowTextBrush;
        _zoomButtons.Children.Add(Button(Key.FitWidth, () => Fit(page: false)));
        _zoomButtons.Children.Add(Button(Key.FitPage, () => Fit(page: true)));
        _zoomButtons.Children.Add(Button(Key.ZoomOut, () => Zoom(1 / ZoomStep)));
        _zoomButtons.Children.Add(Button(Key.ZoomIn, () => Zoom(ZoomStep)));
        var open = Button(Key.Open, OpenInApp);
        open.IsEnabled = data.Length > 0;
        var toolbar = new WrapPanel { Margin = new Thickness(Gap, Gap, Gap, 0), Children = { _zoomButtons, open } };
        DockPanel.SetDock(toolbar, Dock.Top);
        _scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _pages
        };
        _scroller.SizeChanged += (_, _) => Layout();
        _scroller.ScrollChanged += (_, _) => RenderVisible();
        var root = new DockPanel { Background = Colour(background) ?? SystemColors.WindowBrush, UseLayoutRounding = true, Children = { toolbar, _scroller } };
        _source = new HwndSource(new HwndSourceParameters("KillerPDF preview", Width(bounds), Height(bounds))
        {
            ParentWindow = parent,
            WindowStyle = WsChild | WsVisible | WsClipChildren,
            PositionX = bounds.Left,
            PositionY = bounds.Top
        }) { RootVisual = root };
        var dispatcher = _source.Dispatcher;
        _ = Task.Run(() =>
        {
            var renderer = PdfPreviewRenderer.Open(data);
            _ = dispatcher.InvokeAsync(() => Opened(renderer));
        });
    }

    internal nint Handle => _source.Handle;

    internal void Reparent(nint parent, NativeRect bounds)
    {
        SetParent(Handle, parent);
        Resize(bounds);
    }

    internal void Resize(NativeRect bounds)
        => SetWindowPos(Handle, 0, bounds.Left, bounds.Top, Width(bounds), Height(bounds), SwpNoZOrder | SwpNoActivate);

    /// <summary>Explorer hands the keyboard over: focus goes to the first control that takes it.</summary>
    internal void FocusFirst() => ((IKeyboardInputSink)_source).TabInto(new TraversalRequest(FocusNavigationDirection.First));

    public void Dispose()
    {
        _disposed = true;
        _rendering.Cancel();
        _source.Dispose();
    }

    private void Opened(PdfPreviewRenderer renderer)
    {
        if (_disposed) return;
        if (renderer.Failed || renderer.IsProtected)
        {
            _scroller.Content = new TextBlock
            {
                Text = PreviewStrings.Get(renderer.IsProtected ? Key.Protected : Key.Failed),
                Foreground = _text,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16)
            };
            return;
        }
        _renderer = renderer;
        foreach (var _ in renderer.Pages)
        {
            PageSlot slot = null!;
            slot = new PageSlot(Button(Key.Retry, () => Retry(slot)));
            _slots.Add(slot);
            _pages.Children.Add(slot.Frame);
        }
        _zoomButtons.IsEnabled = true;
        Layout();
    }

    private void Fit(bool page)
    {
        (_zoom, _fitPage) = (null, page);
        Layout();
    }

    private void Zoom(double factor)
    {
        _zoom = Math.Clamp((_zoom ?? FitZoom()) * factor, MinimumZoom, MaximumZoom);
        Layout();
    }

    /// <summary>The zoom at which the widest page fills the width, or with fit page, at which the
    /// largest page fits whole in the view.</summary>
    private double FitZoom()
    {
        var pages = _renderer!.Pages;
        double width = Math.Max(1, _scroller.ActualWidth - SystemParameters.VerticalScrollBarWidth - 2 * Gap) / PointScale / pages.Max(page => page.Width);
        return _fitPage ? Math.Min(width, Math.Max(1, _scroller.ActualHeight - 2 * Gap) / PointScale / pages.Max(page => page.Height)) : width;
    }

    /// <summary>
    /// Sizes every page for the current fit or zoom, in whole device pixels so the rendered image
    /// maps one to one onto the screen. New sizes change the scroll extent, whose ScrollChanged
    /// renders the pages in view.
    /// </summary>
    private void Layout()
    {
        if (_renderer is null || _disposed) return;
        double zoom = _zoom ?? FitZoom(), scale = VisualTreeHelper.GetDpi(_scroller).DpiScaleX;
        for (int index = 0; index < _slots.Count; index++)
        {
            var (width, height) = _renderer.Pages[index];
            var slot = _slots[index];
            slot.Size = (Math.Max(1, (int)Math.Round(width * PointScale * zoom * scale)), Math.Max(1, (int)Math.Round(height * PointScale * zoom * scale)));
            (slot.Frame.Width, slot.Frame.Height) = (slot.Size.Width / scale, slot.Size.Height / scale);
        }
    }

    /// <summary>
    /// Starts one render pass for the pages within a screen of the view that lack pixels at their
    /// current size; pages further away give their pixels back. A new pass cancels the one before.
    /// </summary>
    private void RenderVisible()
    {
        if (_renderer is null || _disposed) return;
        _rendering.Cancel();
        var cancel = _rendering = new CancellationTokenSource();
        double top = _scroller.VerticalOffset - _scroller.ViewportHeight, bottom = _scroller.VerticalOffset + 2 * _scroller.ViewportHeight, y = Gap;
        var wanted = new List<(int Index, (int Width, int Height) Size)>();
        for (int index = 0; index < _slots.Count; index++)
        {
            var slot = _slots[index];
            bool near = y < bottom && y + slot.Frame.Height > top;
            y += slot.Frame.Height + Gap;
            slot.Wanted = near ? slot.Size : default;
            if (!near) (slot.Image.Source, slot.Rendered) = (null, default);
            else if (slot.Rendered != slot.Size) wanted.Add((index, slot.Size));
        }
        if (wanted.Count == 0) return;
        var (renderer, dispatcher) = (_renderer, _source.Dispatcher);
        _ = Task.Run(() =>
        {
            foreach (var (index, size) in wanted)
            {
                if (cancel.IsCancellationRequested) return;
                BitmapSource? bitmap = null;
                bool complete = false;
                try
                {
                    var (frame, done) = renderer.Render(index, size.Width, size.Height, cancel.Token);
                    bitmap = BitmapSource.Create(size.Width, size.Height, 96, 96, PixelFormats.Pbgra32, null, frame.Pixels.ToArray(), size.Width * 4);
                    bitmap.Freeze();
                    complete = done;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    // A page that fails to render shows the incomplete-page notice, with Retry.
                }
                _ = dispatcher.InvokeAsync(() => Show(_slots[index], size, bitmap, complete));
            }
        });
    }

    /// <summary>A finished render is shown only while its page still wants pixels of that size.</summary>
    private void Show(PageSlot slot, (int, int) size, BitmapSource? bitmap, bool complete)
    {
        if (_disposed || slot.Wanted != size) return;
        (slot.Image.Source, slot.Rendered) = (bitmap, size);
        slot.Problem.Visibility = complete ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Retry(PageSlot slot)
    {
        (slot.Rendered, slot.Problem.Visibility) = (default, Visibility.Collapsed);
        RenderVisible();
    }

    /// <summary>
    /// Explorer hands over only the bytes and a name, so the program opens a copy written to the
    /// temporary folder, started with the command line the program's file association registered.
    /// Without that registration there is nothing to start and the button does nothing.
    /// </summary>
    private void OpenInApp()
    {
        try
        {
            // The open command reads "C:\…\KillerPDF.exe" "%1".
            if (Registry.ClassesRoot.OpenSubKey(@"KillerPDF.pdf\shell\open\command")?.GetValue("") is not string command) return;
            var parts = command.Split('"', 3);
            if (parts.Length < 3) return;
            var copy = Path.Combine(Directory.CreateTempSubdirectory("KillerPDF-preview-").FullName, _name);
            File.WriteAllBytes(copy, _data);
            Process.Start(new ProcessStartInfo(parts[1], parts[2].Trim().Replace("%1", copy)) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or SecurityException)
        {
            // A click that cannot start the program must not take Explorer's preview host down.
        }
    }

    private static Button Button(Key key, Action click)
    {
        var button = new Button { Content = PreviewStrings.Get(key), Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => click();
        return button;
    }

    private static SolidColorBrush? Colour(uint? value)
        => value is uint colour ? new SolidColorBrush(Color.FromRgb((byte)colour, (byte)(colour >> 8), (byte)(colour >> 16))) : null;

    private static int Width(NativeRect bounds) => Math.Max(0, bounds.Right - bounds.Left);

    private static int Height(NativeRect bounds) => Math.Max(0, bounds.Bottom - bounds.Top);

    /// <summary>One page's place in the list: its image, and the incomplete-page notice over it.</summary>
    private sealed class PageSlot
    {
        internal PageSlot(Button retry)
        {
            Problem = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                Children =
                {
                    new TextBlock { Text = PreviewStrings.Get(Key.Incomplete), Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(8) },
                    retry
                }
            };
            retry.HorizontalAlignment = HorizontalAlignment.Center;
            Frame = new Border { Background = Brushes.White, Margin = new Thickness(0, 0, 0, Gap), HorizontalAlignment = HorizontalAlignment.Center, Child = new Grid { Children = { Image, Problem } } };
        }

        internal Border Frame { get; }

        internal Image Image { get; } = new() { Stretch = Stretch.Fill };

        internal StackPanel Problem { get; }

        /// <summary>The page's size in device pixels at the current zoom.</summary>
        internal (int Width, int Height) Size { get; set; }

        /// <summary>The size the page's pixels should have; default while it is out of view.</summary>
        internal (int Width, int Height) Wanted { get; set; }

        /// <summary>The size of the pixels it shows; default while it shows none.</summary>
        internal (int Width, int Height) Rendered { get; set; }
    }

    [LibraryImport("user32.dll")]
    private static partial nint SetParent(nint child, nint parent);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
}
