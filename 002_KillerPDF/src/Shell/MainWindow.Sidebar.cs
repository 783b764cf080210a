using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Shell;

/// <summary>
/// The sidebar: the front document's page thumbnails, rendered in the background as they scroll
/// into view, and its bookmarks; both go to the page they show. Its signatures have a pane too.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly ListBox _pages = new() { HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly TreeView _outline = new();
    private ThumbnailWindow<BitmapSource>? _thumbnails;
    private (PdfViewer.DocumentSession? Session, long Revision) _sidebarFor;

    private FrameworkElement BuildSidebar()
    {
        ScrollViewer.SetHorizontalScrollBarVisibility(_pages, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetScrollUnit(_pages, ScrollUnit.Pixel);
        foreach (var list in new Control[] { _pages, _outline, _signatures })
        {
            list.Background = Brushes.Transparent;
            list.BorderThickness = new Thickness(0);
            list.SetResourceReference(ForegroundProperty, "TextBrush");
        }
        _pages.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _pages.SelectedIndex >= 0) _viewer.GoToPage(_pages.SelectedIndex);
        };
        _outline.SelectedItemChanged += (_, e) =>
        {
            if (e.NewValue is TreeViewItem { Tag: int page }) _viewer.GoToPage(page);
        };
        var switcher = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 4) };
        foreach (var (panel, key) in new[] { (SidebarPanel.Pages, "Str_Rail_Pages"), (SidebarPanel.Outlines, "Str_Rail_Outline") })
        {
            var button = Labelled(key);
            button.Margin = new Thickness(0, 0, 6, 0);
            button.Click += (_, _) => ShowPanel(panel);
            switcher.Children.Add(button);
        }
        DockPanel.SetDock(switcher, Dock.Top);
        var sidebar = new DockPanel();
        sidebar.SetResourceReference(BackgroundProperty, "PaneBrush");
        sidebar.Children.Add(switcher);
        var lists = new Grid();
        lists.Children.Add(_pages);
        lists.Children.Add(_outline);
        lists.Children.Add(SignaturesPane());
        sidebar.Children.Add(lists);
        ShowPanel(SidebarPanel.Pages);
        return sidebar;
    }

    private void ShowPanel(SidebarPanel panel)
    {
        _pages.Visibility = panel == SidebarPanel.Pages ? Visibility.Visible : Visibility.Collapsed;
        _outline.Visibility = panel == SidebarPanel.Outlines ? Visibility.Visible : Visibility.Collapsed;
        _signaturesPane.Visibility = panel == SidebarPanel.Signatures ? Visibility.Visible : Visibility.Collapsed;
        if (panel == SidebarPanel.Signatures) FillSignatures();
    }

    /// <summary>Refills the sidebar for another document or revision, and follows the current page.</summary>
    private void SyncSidebar()
    {
        var session = _viewer.Active;
        if (_sidebarFor != (session, session?.Revision ?? 0))
        {
            _sidebarFor = (session, session?.Revision ?? 0);
            // Hits of another document or revision would point at the wrong places.
            _search?.Clear();
            _thumbnails?.Dispose();
            _thumbnails = null;
            _pages.Items.Clear();
            _outline.Items.Clear();
            if (session is not null) Fill(session);
            if (_signaturesPane.Visibility == Visibility.Visible) FillSignatures();
        }
        _syncing = true;
        _pages.SelectedIndex = session?.Page ?? -1;
        if (_pages.SelectedItem is { } current) _pages.ScrollIntoView(current);
        _syncing = false;
    }

    private void Fill(PdfViewer.DocumentSession session)
    {
        string path = session.Path;
        var protection = session.Protection;
        var dpi = VisualTreeHelper.GetDpi(this);
        int tile = ViewerRenderResolution.GridTile(SidebarPageWidth.ThumbnailCap, dpi.DpiScaleX, dpi.DpiScaleY, 1);
        // One session renders the thumbnails and is let go whenever the queue runs dry.
        var owner = new ThumbnailSessionOwner<PdfPageRenderSession>();
        ThumbnailWindow<BitmapSource>? thumbnails = null;
        thumbnails = _thumbnails = new ThumbnailWindow<BitmapSource>(session.Pages.Count,
            (page, token) => owner.Use(() => PdfPageRenderSession.OpenEngineFirst(path, tile, tile, protection),
                render => PdfViewer.Frozen(render.RenderFittedPage(page, tile, tile)), token),
            (page, image) => Dispatcher.BeginInvoke(() =>
            {
                if (_thumbnails == thumbnails && _pages.Items[page] is StackPanel { Children: [Border { Child: Image picture }, ..] }) picture.Source = image;
            }),
            drained: owner.Release);
        for (int page = 0; page < session.Pages.Count; page++)
        {
            int index = page;
            var size = session.Pages[page];
            bool turned = size.Rotation is 90 or 270;
            double ratio = (turned ? size.Width : size.Height) / (turned ? size.Height : size.Width);
            var picture = new Image { Width = SidebarPageWidth.ThumbnailCap * 0.7, Height = SidebarPageWidth.ThumbnailCap * 0.7 * ratio, Stretch = Stretch.Uniform };
            var item = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            item.Children.Add(new Border { Child = picture, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            item.Children.Add(new TextBlock { Text = (page + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            // A thumbnail is asked for when its row is realised, that is, scrolled into view.
            item.Loaded += (_, _) => thumbnails.Request(index);
            _pages.Items.Add(item);
        }
        try
        {
            foreach (var bookmark in session.Document.ReadBookmarks(protection)) _outline.Items.Add(Outline(bookmark));
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException or NotSupportedException)
        {
            _outline.Items.Add(new TreeViewItem { Header = failure.Message, IsEnabled = false });
        }
    }

    private static TreeViewItem Outline(PdfBookmarkInfo bookmark)
    {
        var item = new TreeViewItem { Header = bookmark.Title, Tag = bookmark.PageIndex, IsExpanded = bookmark.IsOpen };
        item.SetResourceReference(ForegroundProperty, "TextBrush");
        foreach (var child in bookmark.Children) item.Items.Add(Outline(child));
        return item;
    }
}
