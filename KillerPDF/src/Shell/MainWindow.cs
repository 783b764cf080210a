using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;
using KillerPDF.ViewModels;
using TorriTor.Accessibility;
using TorriTor.Controls;

namespace KillerPDF.Shell;

/// <summary>
/// The program's window: its documents in tabs (<see cref="PdfViewer"/>), the toolbar of its
/// commands, the page and bookmark sidebar, the find bar, the footer with page and zoom, and the
/// about and shortcut cards over everything.
/// </summary>
internal sealed partial class MainWindow : Window, IShellServices
{
    private static readonly Lazy<BitmapSource> Grain = new(MakeGrain);

    private readonly PdfViewer _viewer = new();
    private readonly Grid _root = new();
    private readonly TextBox _pageBox = new() { Width = 44, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _pageTotal = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
    private readonly ComboBox _zoom = UiKit.Combo();
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProtectedRecoveryList _recovering = new();
    private bool _syncing;

    public MainWindow()
    {
        Title = Program.AppName;
        Width = 1200;
        Height = 800;
        MinWidth = 640;
        MinHeight = 420;
        // The first window opens where the last one closed; a later one (Shift) cascades.
        if (Application.Current.Windows.OfType<MainWindow>().All(window => window == this))
            WindowPlacement.Restore(this, key => ThemeManager.GetSetting(key) ?? "");
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontFamily = UiKit.UiFont;
        DwmChrome.SetThemeBorder(this);
        // Dialogs and the rest of the window tile the grain this window makes.
        Application.Current.Resources["GrainTileBrush"] = new ImageBrush(Grain.Value)
        {
            TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, Grain.Value.PixelWidth, Grain.Value.PixelHeight), Stretch = Stretch.None,
        };

        ThemeMotif.SetPart(_root, MotifPart.Window);
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            _root.RowDefinitions.Add(new RowDefinition { Height = height });
        AddRow(BuildToolbar(), 0);
        AddRow(BuildFindBar(), 1);
        var body = new Grid();
        body.ColumnDefinitions.Add(_sidebarColumn);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(BuildSidebar());
        var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
        splitter.SetResourceReference(BackgroundProperty, "PaneBorderBrush");
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);
        InitializeTools();
        Grid.SetColumn(_toolDock, 2);
        body.Children.Add(_toolDock);
        AddRow(body, 2);
        AddRow(BuildFooter(), 3);
        var grain = new Border { IsHitTestVisible = false };
        grain.SetResourceReference(Border.BackgroundProperty, "GrainTileBrush");
        grain.SetResourceReference(OpacityProperty, "GrainOpacity");
        grain.SetResourceReference(VisibilityProperty, "FilmGrainVisibility");
        Grid.SetRowSpan(grain, 4);
        _root.Children.Add(grain);
        foreach (var overlay in new UIElement[] { BuildAboutCard(), BuildShortcutsCard() })
        {
            Grid.SetRowSpan(overlay, 4);
            _root.Children.Add(overlay);
        }
        Content = _root;
        new OverlayFocus(this).Track(_aboutOverlay, _shortcutsOverlay);

        _viewer.Placeholder = BuildStartPanel();
        _viewer.Highlights = page => Search.HitsOn(page);
        _viewer.StateChanged += SyncState;
        _viewer.CloseRequested += session => CloseTab(session);
        AllowDrop = true;
        DragOver += OnDragOver;
        Drop += OnDrop;
        PreviewKeyDown += OnShortcutKey;
        AttachTray();
        Loaded += (_, _) =>
        {
            ThemeMotif.PrewarmWhenIdle(this);
            About.CheckOnStartup();
        };
        Closing += OnClosing;
        SyncState();
    }

    /// <summary>The 256×256 grain the window and its dialogs tile under their surfaces.</summary>
    internal ImageSource? GrainTextureSource => Grain.Value;

    public Window Window => this;

    public int CurrentPageIndex => _viewer.Active?.Page ?? 0;

    public string Loc(string key) => TryFindResource(key) as string ?? key;

    /// <summary>A button labelled by reference to its string, so a language switch relabels it.</summary>
    private static Button Labelled(string key, bool primary = false)
    {
        var button = UiKit.Make("", primary);
        button.SetResourceReference(ContentControl.ContentProperty, key);
        return button;
    }

    /// <summary>Puts a saved window's tabs back (<see cref="SessionStore"/>), each at its page and
    /// zoom, the front tab in front.</summary>
    internal void Restore(SessionWindow saved)
    {
        foreach (var pane in saved.Panes)
        {
            var tabs = pane.Tabs.Select(tab => (Tab: tab, Session: Open(tab.Path))).ToList();
            foreach (var (tab, session) in tabs)
            {
                if (session is null) continue;
                session.Page = tab.Page;
                session.Zoom = tab.Zoom;
                session.Fit = null;
            }
            if (tabs.ElementAtOrDefault(pane.Active).Session is { } front) _viewer.Activate(front);
        }
    }

    /// <summary>
    /// Copies of this window's documents as they show now, unsaved changes, marks and typed values
    /// in, for the process that takes over after the render thread failed
    /// (<see cref="RenderFailureRecovery"/>), numbered from <paramref name="first"/>. As a save does,
    /// a plain copy of an encrypted original goes back under its encryption, or is left out when
    /// that cannot be applied. A document made here has no original to go back to.
    /// </summary>
    internal List<RecoveredDocument> Recover(string folder, int first) =>
        _viewer.Sessions.Select((session, index) =>
        {
            var copy = RenderFailureRecovery.CopyPath(folder, session.Title, first + index);
            string? original = session.Untitled ? null : session.OriginalFile;
            try
            {
                var saved = session.CopyToSave();
                string source = saved.Path;
                bool plainCopy = session.Protection.KeepsEncryption && !PdfRestrictions.HasEncryption(source);
                var route = RenderFailureRecovery.Route(false, plainCopy, session.Protection);
                if (route == RecoveryRoute.NotWritten) throw new IOException(Loc("Str_Recovery_NotSealed"));
                RenderFailureRecovery.WriteCopy(source, copy, route, session.Protection);
                return new RecoveredDocument(original, copy, session.Title, Protected: session.Protection.KeepsEncryption, SkippedPictures: saved.SkippedPictures);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            {
                return new RecoveredDocument(original, copy, session.Title, RecoveryError: exception.Message);
            }
        }).ToList();

    /// <summary>
    /// Opens a copy a failed process left (<see cref="Recover"/>) as its document again, back under
    /// its original's path and seal (<see cref="Open"/> takes it off the list); false when it did
    /// not open.
    /// </summary>
    internal bool Reopen(RecoveredDocument document)
    {
        _recovering.Expect(document);
        OpenDocument(document.RecoveredPath);
        // The tab opens before OpenDocument returns, so nothing is still loading.
        return _recovering.Settle(document.RecoveredPath, new TabOpen(false, false)) == ProtectedReopen.Reopened;
    }

    private void AddRow(UIElement element, int row)
    {
        Grid.SetRow(element, row);
        _root.Children.Add(element);
    }

    /// <summary>Page navigation, the page box and its total, the zoom, the status line and the corner
    /// with the version (which opens the about card).</summary>
    private FrameworkElement BuildFooter()
    {
        var footer = new DockPanel { Margin = new Thickness(8, 4, 0, 4), LastChildFill = true };
        footer.SetResourceReference(BackgroundProperty, "TitleBarBrush");
        var corner = new FooterCorner();
        corner.VersionText.Text = "v" + AppInfo.Version;
        corner.VersionClick += (_, _) => About.Show();
        DockPanel.SetDock(corner, Dock.Right);
        footer.Children.Add(corner);
        var navigation = new StackPanel { Orientation = Orientation.Horizontal };
        navigation.Children.Add(PageNavButtons.Previous(() => _viewer.GoToPage(CurrentPageIndex - 1)));
        _pageBox.Margin = new Thickness(6, 0, 0, 0);
        _pageBox.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && int.TryParse(_pageBox.Text, out int page)) _viewer.GoToPage(page - 1);
        };
        navigation.Children.Add(_pageBox);
        navigation.Children.Add(_pageTotal);
        navigation.Children.Add(PageNavButtons.Next(() => _viewer.GoToPage(CurrentPageIndex + 1)));
        foreach (string key in new[] { "Str_Zoom_FitWidth", "Str_Zoom_FitPage", "Str_Zoom_ActualSize", "50%", "75%", "100%", "125%", "150%", "200%", "400%" })
        {
            var item = new ComboBoxItem { Content = key, Tag = key };
            if (key.StartsWith("Str_", StringComparison.Ordinal)) item.SetResourceReference(ContentControl.ContentProperty, key);
            _zoom.Items.Add(item);
        }
        _zoom.Margin = new Thickness(12, 0, 0, 0);
        _zoom.SelectionChanged += (_, _) =>
        {
            if (_syncing || _zoom.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
            switch (tag)
            {
                case "Str_Zoom_FitWidth": _viewer.SetFit(FitMode.FitWidth); break;
                case "Str_Zoom_FitPage": _viewer.SetFit(FitMode.FitPage); break;
                case "Str_Zoom_ActualSize": _viewer.SetFit(FitMode.ActualSize); break;
                default: _viewer.SetZoom(double.Parse(tag.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture) / 100); break;
            }
        };
        navigation.Children.Add(_zoom);
        navigation.Children.Add(_status);
        footer.Children.Add(navigation);
        return footer;
    }

    /// <summary>Brings the title, footer, sidebar and toolbar in line with the front tab.</summary>
    private void SyncState()
    {
        _syncing = true;
        var session = _viewer.Active;
        Title = session is null ? Program.AppName : session.Title + (session.Dirty ? " •" : "") + " - " + Program.AppName;
        _pageBox.IsEnabled = session is not null;
        _pageBox.Text = session is null ? "" : (session.Page + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        _pageTotal.Text = session is null ? "" : "/ " + session.Pages.Count;
        _zoom.IsEnabled = session is not null;
        string tag = session?.Fit switch
        {
            FitMode.FitWidth => "Str_Zoom_FitWidth",
            FitMode.FitPage => "Str_Zoom_FitPage",
            FitMode.ActualSize => "Str_Zoom_ActualSize",
            _ => Math.Round(session?.Zoom * 100 ?? 0) + "%",
        };
        _zoom.SelectedItem = _zoom.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == tag);
        _status.Text = session is null ? "" : Math.Round(session.Zoom * 100) + "%" + (session.Access.MayModify ? "" : "  " + Loc("Str_Status_ReadOnly"))
            + (session.ProofNotice is { } proof ? "  " + Loc(proof) : "");
        _syncing = false;
        SyncSidebar();
        SyncToolbar();
    }

    /// <summary>Closing asks about unsaved changes (or hides to the tray), then keeps the window's
    /// place and, for the last window, the session.</summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_tray.HideInstead(e)) return;
        _viewer.CommitEdits();
        // After a render failure the documents' copies went to the process that took over.
        if (!App.Recovering && _viewer.Sessions.Any(session => session.Dirty && !ConfirmDiscard(session)))
        {
            e.Cancel = true;
            return;
        }
        WindowPlacement.Save(this, ThemeManager.SetSetting);
        if (Application.Current.Windows.OfType<MainWindow>().All(window => window == this))
            SessionStore.Save(SessionStore.DefaultFile, new SessionSnapshot([Snapshot()]));
        foreach (var session in _viewer.Sessions.ToList()) _viewer.Remove(session);
        _thumbnails?.Dispose();
    }

    /// <summary>Fine mid-grey noise, the same every run.</summary>
    private static BitmapSource MakeGrain()
    {
        const int Size = 256;
        var random = new Random(0x4B50);
        var pixels = new byte[Size * Size * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte shade = (byte)random.Next(64, 192);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = shade;
            pixels[i + 3] = 255;
        }
        var grain = BitmapSource.Create(Size, Size, 96, 96, PixelFormats.Bgra32, null, pixels, Size * 4);
        grain.Freeze();
        return grain;
    }
}
