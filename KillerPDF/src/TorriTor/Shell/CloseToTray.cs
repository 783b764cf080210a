using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TorriTor.Controls;

namespace TorriTor.Shell;

/// <summary>Keeps the process residing in the notification area after its window closes when
/// the Settings say so. One per window.</summary>
internal sealed class CloseToTray : IDisposable
{
    internal const string SettingName = "CloseToTray";

    private const int WM_APP = 0x8000, CallbackMessage = WM_APP + 81;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_INFO = 0x10;
    private const uint NIIF_INFO = 0x1, NIIF_NOSOUND = 0x10;
    // Notification-area callback events, by their LOW word: LBUTTONUP for the mouse and
    // SELECT/KEYSELECT for the keyboard, NIN_* for a balloon's own clicks.
    private const int WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, WM_CONTEXTMENU = 0x007B;
    private const int NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401, NIN_BALLOONUSERCLICK = 0x0405;
    // Arrives with wParam zero when a session end was cancelled.
    private const int WM_ENDSESSION = 0x0016;

    private static readonly List<CloseToTray> s_open = [];
    // The running application's shutdown state, read by name; null where the framework has none.
    private static readonly PropertyInfo? s_isShuttingDown = typeof(Application)
        .GetProperty("IsShuttingDown", BindingFlags.Static | BindingFlags.NonPublic);

    // Whether the application's shutdown state can be read.
    internal static bool CanSeeShutdown => s_isShuttingDown?.PropertyType == typeof(bool);

    // An unreadable shutdown state counts as no shutdown in progress.
    private static bool AppShuttingDown()
    {
        try { return s_isShuttingDown?.GetValue(null) is true; }
        catch { return false; }
    }

    private readonly Window _window;
    private readonly string _appName;
    private readonly Func<string, string> _loc;
    private readonly Func<bool> _isEnabled;
    // The keyboard route shown on the Open tile; null where there is none.
    private Func<string>? _openKeys;
    /// <summary>The brand the tray menu opens under. Null where the window has no mark.</summary>
    private Func<UIElement>? _brand;
    private readonly Func<bool>? _canExit;
    private readonly IReadOnlyList<TrayItem> _items;
    /// <summary>Whether the icon must stay even while the window is open.</summary>
    private readonly Func<bool>? _keepIcon;
    /// <summary>Replaces the notification-area calls where set; null where they reach shell32
    /// themselves.</summary>
    private readonly Func<uint, bool>? _notifyIcon;

    /// <summary>One entry of the tray menu, beneath Open and above Exit: a tile, with its
    /// keyboard route where the window has one.</summary>
    internal sealed record TrayItem(Func<string> Header, Action Run,
        string Glyph = "\uE70B", Func<string>? Keys = null);
    private readonly HwndSource _source;
    private readonly uint _taskbarCreated;
    private readonly nint _icon;
    private bool _iconShown;
    private bool _exiting, _exitRequested;
    private bool _disposed;

    // The brand marks in the tray menu: the seal beside the wordmark.
    private const double BrandIconSize = 28, BrandLeadSize = 15, BrandAccentSize = 22.5;

    // The width of the card the whole tray menu is drawn with.
    internal const double TrayCardWidth = 276;

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    /// <summary>Installs the tray for a window and seeds the icon state from its current setting.</summary>
    /// <param name="canExit">Asked before the tray quits; null quits outright.</param>
    /// <param name="items">Entries offered above Exit, for a window with more than one purpose.</param>
    /// <param name="keepIcon">Whether the icon must stay even while the window is open; the
    /// menu's exit still closes it.</param>
    /// <param name="notifyIcon">Replaces the notification-area calls.</param>
    internal static CloseToTray Attach(Window window, string appName, Func<string, string> loc,
        Func<bool> isEnabled, Func<bool>? canExit = null, IReadOnlyList<TrayItem>? items = null,
        Func<bool>? keepIcon = null, Func<uint, bool>? notifyIcon = null,
        Func<string>? openKeys = null, Func<UIElement>? brand = null)
        => new CloseToTray(window, appName, loc, isEnabled, canExit, items, keepIcon, notifyIcon)
        {
            _openKeys = openKeys,
            _brand = brand,
        };

    private CloseToTray(Window window, string appName, Func<string, string> loc,
        Func<bool> isEnabled, Func<bool>? canExit, IReadOnlyList<TrayItem>? items, Func<bool>? keepIcon,
        Func<uint, bool>? notifyIcon)
    {
        _canExit = canExit;
        _notifyIcon = notifyIcon;
        _items = items ?? [];
        _keepIcon = keepIcon;
        _window = window;
        _appName = appName;
        _loc = loc;
        _isEnabled = isEnabled;

        // A hidden zero-size popup window (WS_POPUP) that only receives the icon's callback
        // messages; it never shows, so its handle stays valid whatever the main window does.
        _source = new HwndSource(new HwndSourceParameters(appName + "TrayIcon")
        { WindowStyle = unchecked((int)0x80000000), Width = 0, Height = 0 });
        _source.AddHook(WndProc);
        // Re-added whenever Explorer restarts.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

        // SM_CXSMICON; IDI_APPLICATION as an IMAGE_ICON in the default colours.
        int size = GetSystemMetrics(49);
        // 32512 and 1 are IDI_APPLICATION and IMAGE_ICON, loaded at the small-icon size from the
        // previous line; a zero handle leaves the icon blank and is skipped when destroying.
        _icon = LoadImage(GetModuleHandle(null), 32512, 1, size, size, 0);

        window.Closed += OnWindowClosed;
        // Input reaching the visible window withdraws a pending quit.
        window.PreviewMouseDown += EndExitRequest;
        window.PreviewKeyDown += EndExitRequest;
        Application.Current.SessionEnding += SessionEnding;
        Application.Current.Exit += ApplicationExit;
        s_open.Add(this);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Read before Dispose, which unhooks this instance; the flag alone tells a quit from an
        // ordinary close.
        bool exiting = _exitRequested;
        Dispose();
        if (!exiting)
            return;

        // The quit goes on to the next open window, or ends the application.
        if (s_open.Count > 0)
            s_open[0].CloseForExit();
        else
            Application.Current?.Shutdown();
    }

    /// <summary>Closes the window as part of a quit.</summary>
    private void CloseForExit()
    {
        // Shows the window first, so a window hidden in the tray goes through its normal close
        // path rather than being hidden again.
        ShowWindow();
        _exitRequested = true;
        _window.Close();
    }

    private void EndExitRequest(object? sender, RoutedEventArgs e)
    {
        // A window fading in or out with opacity below 1 keeps the quit pending, so only input on
        // a fully shown window cancels it.
        if (InputEndsExitRequest(_window.Opacity))
            _exitRequested = false;
    }

    /// <summary>Whether this input comes from a fully visible window.</summary>
    internal static bool InputEndsExitRequest(double windowOpacity)
        => windowOpacity >= 1;

    private void SessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        // Already cancelled elsewhere.
        if (e.Cancel)
            return;

        // Asked first; a refusal cancels the session end.
        if (_canExit != null && !_canExit())
        {
            e.Cancel = true;
            return;
        }

        // Held while the session ends, so closing windows are not hidden into the tray;
        // released again if the application keeps running.
        _exiting = true;
        // Queued behind the rest of the session-end handling; if the application is still alive by
        // then, the session end did not happen and the hold is released.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Skips the release once disposed or once shutdown is under way, so windows closing
            // during shutdown are never hidden into the tray.
            if (!_disposed && !AppShuttingDown())
                EndExit();
        });
    }

    private void EndExit()
    {
        _exiting = false;
        RefreshIcon();
    }

    private void ApplicationExit(object sender, ExitEventArgs e) => Dispose();

    /// <summary>Quits from the tray, after asking where a question is set.</summary>
    internal void Exit()
    {
        // Ignores repeat requests while a quit is already held or in progress, so the question is
        // asked once.
        if (_disposed || _exiting || _exitRequested)
            return;

        if (_canExit != null && !_canExit())
            return;

        CloseForExit();
    }

    /// <summary>Brings the window back from the tray; the icon goes unless it is kept.</summary>
    internal void ShowWindow()
    {
        if (_disposed) return;

        if (!_window.IsVisible)
        {
            // Clears any running opacity animation first; otherwise it would keep overriding the
            // value set below.
            _window.BeginAnimation(UIElement.OpacityProperty, null);
            _window.Opacity = 1;
            _window.Show();
        }

        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;

        _window.Activate();
        // Toggling Topmost raises the window above others where Activate alone may leave it
        // behind.
        _window.Topmost = true;
        _window.Topmost = false;

        if (_keepIcon == null)
        {
            HideIcon();
            return;
        }
        RefreshIcon();
    }

    /// <summary>Puts the icon where it belongs now: shown while it is kept or the window is
    /// hidden, removed otherwise.</summary>
    internal void RefreshIcon()
    {
        if (_disposed || _exiting)
            return;
        // A window that is hidden always needs the icon, since the icon is then the only way back
        // to it.
        if (_keepIcon?.Invoke() is true || !_window.IsVisible)
            ShowIcon();
        else
            HideIcon();
    }

    /// <summary>Hides the window instead of closing it; for Closing handlers.</summary>
    internal bool HideInstead(System.ComponentModel.CancelEventArgs e)
    {
        // Each of these lets the close go ahead, so quitting, shutdown or a close already
        // cancelled is never turned into a hide.
        if (_exiting || _exitRequested || _disposed || e.Cancel || AppShuttingDown() || !_isEnabled())
            return false;

        e.Cancel = true;
        HideToTray();
        return true;
    }

    /// <summary>Puts the window in the tray, as a close does when the Settings say so; for a
    /// start in the tray.</summary>
    internal void HideToTray()
    {
        ShowIcon();
        // Without an icon the window stays open, so it is never lost.
        if (_iconShown)
            _window.Hide();
        else
            ShowWindow();
    }

    /// <summary>Shows a balloon beside the icon. True only while the application is in the tray.</summary>
    internal bool Notify(string title, string text)
    {
        if (!InTray || _disposed)
            return false;

        NOTIFYICONDATA data = Data(NIF_INFO);
        // The limits leave room for the terminator in the fixed 64 and 256 character buffers
        // below; for example a 300-character text keeps its first 255.
        data.szInfoTitle = title.Length > 63 ? title[..63] : title;
        data.szInfo = text.Length > 255 ? text[..255] : text;
        data.dwInfoFlags = NIIF_INFO | NIIF_NOSOUND;
        // A replacement, where set, stands in for the shell call; its result is what this returns.
        return _notifyIcon?.Invoke(NIM_MODIFY) ?? Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    internal bool InTray => _iconShown && !_window.IsVisible;

    private void ShowIcon()
    {
        if (_iconShown)
            return;

        NOTIFYICONDATA data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        // The icon counts as shown only when the add succeeds, so a failed add leaves the window
        // visible in HideInstead.
        _iconShown = _notifyIcon?.Invoke(NIM_ADD) ?? Shell_NotifyIcon(NIM_ADD, ref data);
    }

    private void HideIcon()
    {
        if (!_iconShown)
            return;

        NOTIFYICONDATA data = Data(0);
        if (_notifyIcon == null)
            Shell_NotifyIcon(NIM_DELETE, ref data);
        else
            _notifyIcon(NIM_DELETE);
        // Cleared whether or not the delete succeeded, so a later show always tries a fresh add.
        _iconShown = false;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == CallbackMessage)
        {
            // Only the low word holds the event; the high word may carry other data.
            int mouseEvent = (int)(lParam.ToInt64() & 0xFFFF);
            if (mouseEvent == WM_LBUTTONUP || mouseEvent is NIN_SELECT or NIN_KEYSELECT or NIN_BALLOONUSERCLICK)
                ShowWindow();
            else if (mouseEvent == WM_CONTEXTMENU || mouseEvent == WM_RBUTTONUP)
                ShowMenu();
            // Every callback is handled here, so none reaches the default procedure.
            handled = true;
        }
        else if (msg == (int)_taskbarCreated && _iconShown)
        {
            // Shell restarted; its icons are gone with it. Re-shows the window too, when the
            // icon could not go back and the window was the one being kept off the screen.
            _iconShown = false;
            // ShowIcon adds only while the flag is false, hence the reset just above.
            ShowIcon();
            if (!_iconShown && !_window.IsVisible)
                ShowWindow();
        }
        else if (msg == WM_ENDSESSION && wParam == IntPtr.Zero && !_disposed)
        {
            // The session end was cancelled: the held exit ends here.
            EndExit();
        }
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        var menu = BuildMenu();
        AnchorToPointer(menu);
        // The hidden window must be foreground, or the menu may not close when the user clicks
        // elsewhere.
        SetForegroundWindow(_source.Handle);
        menu.IsOpen = true;
    }

    /// <summary>The tray menu: the brand on top, then Open, the window's own entries and Exit
    /// as tiles.</summary>
    internal ContextMenu BuildMenu()
    {
        ContextMenu menu = CardBuilder.Menu(TrayCardWidth);

        // The brand heads the menu, centred.
        UIElement? brand = _brand?.Invoke();
        if (brand != null)
        {
            if (brand is FrameworkElement mark)
                mark.HorizontalAlignment = HorizontalAlignment.Center;
            MenuItem head = CardBuilder.Slot(brand, new Thickness(4, 0, 4, 8));
            head.HorizontalContentAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetName(head, _appName);
            menu.Items.Add(head);
        }

        var tiles = new List<CardTile>
        {
            new("\uE8A7", string.Format(_loc("Str_Tray_Open"), _appName),
                _openKeys?.Invoke(), ShowWindow, false, true)
            {
                Shown = _loc("Str_Btn_Open"),
            }
        };
        foreach (TrayItem item in _items)
            tiles.Add(new CardTile(item.Glyph, item.Header(), item.Keys?.Invoke(), item.Run, false, true));
        tiles.Add(new CardTile("\uE7E8", _loc("Str_Tray_Exit"), null, Exit, false, true));

        // Up to three tiles share one row; four make a 2×2 grid; more use three columns, e.g. six
        // tiles give two rows of three.
        int columns = tiles.Count switch { <= 3 => tiles.Count, 4 => 2, _ => 3 };
        Border cards = CardBuilder.TileGroups(menu, _appName, new[] { tiles }, columns);
        menu.Items.Add(CardBuilder.Slot(cards, new Thickness(0)));
        return menu;
    }

    /// <summary>The brand as the menu draws it: the seal beside its wordmark.</summary>
    internal static UIElement Brand(UIElement icon, string lead, string accent)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        if (icon is FrameworkElement glyph)
        {
            glyph.Width = BrandIconSize;
            glyph.Height = BrandIconSize;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            glyph.Margin = new Thickness(0, 0, 8, 0);
        }
        row.Children.Add(icon);

        // A blurred black copy beneath the wordmark, its opacity taken from the theme.
        const double wordmarkLiftY = 12;
        const double wordmarkHaloRadius = 3;
        var stack = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -wordmarkLiftY, 0, -10),
            IsHitTestVisible = false,
        };
        var shadow = BrandWords(lead, accent, Brushes.Black);
        shadow.Margin = new Thickness(1, 2, 0, 0);
        shadow.Effect = new BlurEffect { Radius = wordmarkHaloRadius };
        // A resource reference, so the opacity follows a theme change while the menu is open.
        shadow.SetResourceReference(UIElement.OpacityProperty, "WordmarkShadowOpacity");
        stack.Children.Add(shadow);
        stack.Children.Add(BrandWords(lead, accent, null));
        row.Children.Add(stack);
        return row;
    }

    /// <summary>The wordmark's two runs in the wordmark faces and theme colours.
    /// <paramref name="ink"/> paints both runs one colour instead, for the shadow pass.</summary>
    private static TextBlock BrandWords(string lead, string accent, Brush? ink)
    {
        var block = new TextBlock();
        block.SetResourceReference(TextBlock.FontFamilyProperty, "WordmarkFont");
        var leadRun = new Run(lead) { FontSize = BrandLeadSize };
        if (ink != null)
            leadRun.Foreground = ink;
        else
            leadRun.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        var accentRun = new Run(accent) { FontSize = BrandAccentSize };
        accentRun.SetResourceReference(TextElement.FontFamilyProperty, "WordmarkAccentFont");
        if (ink != null)
            accentRun.Foreground = ink;
        else
            accentRun.SetResourceReference(TextElement.ForegroundProperty, "AccentLogo");
        block.Inlines.Add(leadRun);
        block.Inlines.Add(accentRun);
        return block;
    }

    /// <summary>Opens a menu with a corner at the pointer, letting the card's shadow margin
    /// reach past the screen's edge; without a pointer position it falls back to the mouse.</summary>
    internal static void AnchorToPointer(ContextMenu menu)
    {
        if (!GetCursorPos(out POINT cursor))
        {
            menu.Placement = PlacementMode.MousePoint;
            return;
        }

        menu.Placement = PlacementMode.Custom;
        menu.HorizontalOffset = menu.VerticalOffset = 0;
        // Runs when the popup opens, when its size and the display scale are known.
        menu.CustomPopupPlacementCallback = (popupSize, _, _) =>
        {
            PresentationSource? src = PresentationSource.FromVisual(menu);
            // Device pixels per unit from the composition target; 1 where the menu is not yet
            // attached to a presentation source.
            double scale = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            var menuRoot = (menu.Template?.FindName("MenuRoot", menu)) as FrameworkElement;
            // The fallback margin applies where the template has no MenuRoot part.
            Thickness halo = menuRoot?.Margin ?? new Thickness(22, 18, 22, 26);
            return Candidates(new Point(cursor.X, cursor.Y), popupSize, halo, scale);
        };
    }

    /// <summary>The popup's origin for each of the four corner placements around the pointer,
    /// each letting the shadow margin, less two pixels, overhang the pointer.</summary>
    internal static CustomPopupPlacement[] Candidates(Point pointer, Size popupSize, Thickness halo, double scale)
    {
        // The halo is in units and the pointer in pixels, so the margin is scaled; at scale 1.5
        // with left halo 22, the popup starts 30 pixels left of the pointer.
        double clipLeft = pointer.X - (halo.Left - 2) * scale;
        double inverseLeft = pointer.X - popupSize.Width + (halo.Right - 2) * scale;
        double inverseTop = pointer.Y - popupSize.Height + (halo.Bottom - 2) * scale;
        double clipTop = pointer.Y - (halo.Top - 2) * scale;
        return new[]
        {
            new CustomPopupPlacement(new Point(clipLeft, inverseTop), PopupPrimaryAxis.None),
            new CustomPopupPlacement(new Point(inverseLeft, inverseTop), PopupPrimaryAxis.None),
            new CustomPopupPlacement(new Point(clipLeft, clipTop), PopupPrimaryAxis.None),
            new CustomPopupPlacement(new Point(inverseLeft, clipTop), PopupPrimaryAxis.None),
        };
    }

    private NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _source.Handle,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = _appName.Length > 127 ? _appName[..127] : _appName,
        szInfo = "",
        szInfoTitle = "",
    };

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Removed first, so OnWindowClosed passes a quit only to windows still open.
        s_open.Remove(this);

        // Removes the icon while the callback window still exists, before the source is disposed.
        HideIcon();
        if (_icon != IntPtr.Zero)
            DestroyIcon(_icon);
        _source.RemoveHook(WndProc);
        _source.Dispose();

        _window.Closed -= OnWindowClosed;
        _window.PreviewMouseDown -= EndExitRequest;
        _window.PreviewKeyDown -= EndExitRequest;
        Application? app = Application.Current;
        if (app != null)
        {
            app.SessionEnding -= SessionEnding;
            app.Exit -= ApplicationExit;
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, nint name, uint type, int cx, int cy, uint load);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Field order and buffer sizes follow the shell's NOTIFYICONDATAW; cbSize, taken from this
    /// layout, tells the shell which version it gets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private struct POINT { public int X, Y; }
}
