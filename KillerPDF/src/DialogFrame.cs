using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using KillerPDF.Controls;

namespace KillerPDF;

/// <summary>
/// The app's own dialog chrome. <see cref="Configure"/> makes a window a borderless themed dialog
/// over its owner; <see cref="Frame"/> wraps its body in the caption the app draws itself (mark,
/// title, caption buttons) over the theme's grain.
/// </summary>
internal static class DialogFrame
{
    /// <summary>Caption buttons per dialog, from Configure to Frame.</summary>
    private static readonly ConditionalWeakTable<Window, CaptionButtons> Buttons = new();

    private sealed record CaptionButtons(bool Minimize, bool Maximize);

    /// <summary>
    /// <paramref name="snappable"/> lets the window resize and snap like <paramref name="resizable"/>;
    /// <paramref name="forceMaximizeBox"/> offers maximise on a window that cannot be resized by
    /// its edges. <paramref name="extendGlass"/> keeps the system shadow around the borderless
    /// window. <paramref name="sizeToContent"/> sizes a window that sets no height of its own to
    /// its content. A <paramref name="modeless"/> dialog gets its own taskbar button.
    /// <paramref name="topMost"/> keeps a dialog above a topmost owner; a
    /// <paramref name="popupSurface"/> dialog takes the popup colour instead of the window colour.
    /// </summary>
    internal static void Configure(Window dialog, Window? owner,
        bool resizable = false, bool minimizable = false, bool extendGlass = true, bool sizeToContent = false,
        bool modeless = false, bool snappable = false, bool forceMaximizeBox = false, bool topMost = true,
        bool popupSurface = false)
    {
        if (owner is not null) dialog.Owner = owner;
        dialog.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        dialog.ShowInTaskbar = modeless;
        dialog.WindowStyle = WindowStyle.None;
        bool canResize = resizable || snappable;
        dialog.ResizeMode = canResize ? ResizeMode.CanResize : minimizable ? ResizeMode.CanMinimize : ResizeMode.NoResize;
        if (sizeToContent && double.IsNaN(dialog.Height)) dialog.SizeToContent = SizeToContent.Height;
        dialog.Topmost = topMost && owner?.Topmost == true;
        // Caption height 0: the caption Frame draws handles dragging itself.
        WindowChrome.SetWindowChrome(dialog, new WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(extendGlass ? 1 : 0),
            ResizeBorderThickness = new Thickness(canResize ? 6 : 0),
            UseAeroCaptionButtons = false,
        });
        dialog.SetResourceReference(Control.BackgroundProperty, popupSurface ? "MenuBackgroundBrush" : "BackgroundBrush");
        dialog.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        dialog.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        Buttons.AddOrUpdate(dialog, new CaptionButtons(minimizable, canResize || forceMaximizeBox));
        dialog.SourceInitialized += (_, _) => DwmChrome.SetThemeBorder(dialog);
        WindowFx.EnableFadeClose(dialog);
    }

    /// <summary>
    /// The dialog's content: a caption with the app mark (<paramref name="iconFolder"/>/<paramref name="iconName"/>
    /// at <paramref name="markAlpha"/>), the title after the brand and the caption buttons, with
    /// <paramref name="body"/> below it. <paramref name="captionExtra"/> sits in the caption before
    /// the buttons and <paramref name="footer"/> under the body.
    /// </summary>
    internal static UIElement Frame(Window dialog, Window? owner, string title, Action close, UIElement body,
        UIElement? captionExtra = null, double markAlpha = 1, UIElement? footer = null,
        string iconFolder = "Killer", string iconName = "kp-icon.ico")
    {
        CaptionButtons buttons = Buttons.TryGetValue(dialog, out CaptionButtons? set) ? set : new(false, false);
        var caption = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(10, 4, 4, 2) };
        if (Application.Current?.TryFindResource("UseDialogCaption") is true)
            caption.SetResourceReference(Panel.BackgroundProperty, "TitleBarBrush");
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        if (buttons.Minimize)
            actions.Children.Add(DialogParts.IconAction("Str_Dlg_Minimize", 0xE921, (_, _) => dialog.WindowState = WindowState.Minimized));
        if (buttons.Maximize)
            actions.Children.Add(DialogParts.IconAction("Str_Dlg_Maximize", 0xE922, (_, _) => ToggleMaximized(dialog)));
        actions.Children.Add(DialogParts.IconAction("Str_DocumentTools_Close", 0xE8BB, (_, _) => close()));
        DockPanel.SetDock(actions, Dock.Right);
        caption.Children.Add(actions);
        if (captionExtra is not null)
        {
            DockPanel.SetDock(captionExtra, Dock.Right);
            caption.Children.Add(captionExtra);
        }
        var mark = new Image { Width = 16, Height = 16, Opacity = markAlpha, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        try { mark.Source = BitmapFrame.Create(new Uri($"pack://application:,,,/{iconFolder}/{iconName}")); }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UriFormatException) { }
        caption.Children.Add(mark);
        var heading = new TextBlock
        {
            Text = DialogTitleText.Qualifier(title), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        caption.Children.Add(heading);
        caption.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2 && buttons.Maximize) ToggleMaximized(dialog);
            else if (e.ButtonState == MouseButtonState.Pressed) dialog.DragMove();
        };

        var layout = new DockPanel();
        DockPanel.SetDock(caption, Dock.Top);
        layout.Children.Add(caption);
        if (footer is not null)
        {
            DockPanel.SetDock(footer, Dock.Bottom);
            layout.Children.Add(footer);
        }
        layout.Children.Add(body);

        // The grain lies under everything and takes no clicks.
        var grain = new Border { IsHitTestVisible = false };
        if (GrainTexture(owner) is { } texture)
            grain.Background = new ImageBrush(texture)
            {
                TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 256, 256), Stretch = Stretch.None,
            };
        grain.SetResourceReference(UIElement.OpacityProperty, "GrainOpacity");
        grain.SetResourceReference(UIElement.VisibilityProperty, "FilmGrainVisibility");
        var surface = new Grid();
        surface.Children.Add(grain);
        surface.Children.Add(layout);
        var edge = new Border { BorderThickness = new Thickness(1), Child = surface };
        edge.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
        return edge;
    }

    /// <summary>The grain image the owner's theme tiles (the main window publishes it), or null.</summary>
    internal static ImageSource? GrainTexture(Window? owner) =>
        ((owner ?? Application.Current?.MainWindow)?.TryFindResource("GrainTileBrush") as ImageBrush)?.ImageSource;

    /// <summary>
    /// Keeps the dialog's own minimum size, lowered only where the monitor's work area is smaller,
    /// so a dialog never demands more room than the screen has, also after a DPI change.
    /// </summary>
    internal static void KeepDeclaredMinimum(Window dialog)
    {
        var declared = new Size(dialog.MinWidth, dialog.MinHeight);
        void Fit()
        {
            Rect area = SystemParameters.WorkArea;
            Size minimum = PageWindowSizing.OpeningMinimum(new Size(double.NaN, double.NaN), declared, area.Size);
            dialog.MinWidth = minimum.Width;
            dialog.MinHeight = minimum.Height;
        }
        dialog.SourceInitialized += (_, _) => Fit();
        dialog.DpiChanged += (_, _) => Fit();
    }

    private static void ToggleMaximized(Window dialog) =>
        dialog.WindowState = dialog.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
