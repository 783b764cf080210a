using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPDF.ViewModels;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Shell;

/// <summary>
/// The sidebar: the front document's page thumbnails, rendered in the background as they scroll
/// into view (in pairs in two-page and book view), and its bookmarks; both go to the page they
/// show, and a bookmark dragged onto another moves there. Its signatures have a pane too.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly ListBox _pages = new() { HorizontalContentAlignment = HorizontalAlignment.Center, SelectionMode = SelectionMode.Extended };
    private readonly TreeView _outline = new();
    private readonly ColumnDefinition _sidebarColumn = new() { Width = new GridLength(SidebarPageWidth.Max(false)), MinWidth = 120 };
    private ThumbnailWindow<BitmapSource>? _thumbnails;
    private (PdfViewer.DocumentSession? Session, long Revision) _sidebarFor;
    private (bool Paired, bool Book) _pagesLayout;
    private IReadOnlyList<PdfBookmarkInfo> _bookmarks = [];
    private (Point Screen, PdfBookmarkInfo Bookmark)? _outlinePress;
    private bool _followingPicks;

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
        _pages.SelectionChanged += (_, e) =>
        {
            // Ctrl and Shift add pages to the selection; the view goes to the page last added. Until its
            // scroll has landed, the page the landing makes current (the row's left page in two-page and
            // book view, the last page at the end) leaves two or more picked pages as they are.
            if (_syncing || e.AddedItems.Count == 0) return;
            _followingPicks = _pages.SelectedItems.Count > 1;
            _viewer.GoToPage(_pages.Items.IndexOf(e.AddedItems[^1]));
            Dispatcher.InvokeAsync(() => _followingPicks = false, DispatcherPriority.ContextIdle);
        };
        _outline.SelectedItemChanged += (_, e) =>
        {
            if (e.NewValue is TreeViewItem { Tag: PdfBookmarkInfo { PageIndex: int page } }) _viewer.GoToPage(page);
        };
        _outline.AllowDrop = true;
        _outline.PreviewMouseLeftButtonDown += (_, e) => _outlinePress = OutlineItem(e.OriginalSource) is { Tag: PdfBookmarkInfo bookmark }
            ? (_outline.PointToScreen(e.GetPosition(_outline)), bookmark) : null;
        _outline.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || _outlinePress is not (var screen, var bookmark)
                || DragStartGate.StillAClick(_outline, screen, e.GetPosition(_outline))) return;
            _outlinePress = null;
            DragDrop.DoDragDrop(_outline, new DataObject(typeof(PdfBookmarkInfo), bookmark), DragDropEffects.Move);
        };
        _outline.DragOver += (_, e) =>
        {
            if (e.Data.GetData(typeof(PdfBookmarkInfo)) is not PdfBookmarkInfo moving) return;
            e.Effects = OutlineDrop(e) is (var target, _) && BookmarkTreeEdit.CanMove(_bookmarks, Identity(moving), Identity(target))
                ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        _outline.Drop += (_, e) =>
        {
            if (e.Data.GetData(typeof(PdfBookmarkInfo)) is not PdfBookmarkInfo moving) return;
            e.Handled = true;
            if (OutlineDrop(e) is (var target, var place)) MoveBookmark(moving, target, place);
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
            _bookmarks = [];
            if (session is not null) Fill(session);
            if (_signaturesPane.Visibility == Visibility.Visible) FillSignatures();
        }
        var layout = (session?.Mode is ViewMode.TwoPage or ViewMode.BookMode, session?.Mode == ViewMode.BookMode);
        if (layout != _pagesLayout) PairPages(layout);
        _syncing = true;
        int page = session?.Page ?? -1;
        if ((uint)page >= (uint)_pages.Items.Count) _pages.SelectedIndex = -1;
        else if (!_followingPicks)
        {
            // Pages picked with Ctrl or Shift stay picked while the page shown is one of them.
            if (!_pages.SelectedItems.Contains(_pages.Items[page])) _pages.SelectedIndex = page;
            _pages.ScrollIntoView(_pages.Items[page]);
        }
        _syncing = false;
    }

    /// <summary>Draws the front tab's marks again over the thumbnails shown, as they stand after a change.</summary>
    private void MarkThumbnails()
    {
        if (_viewer.Active is not { } session || _sidebarFor != (session, session.Revision)) return;
        for (int page = 0; page < _pages.Items.Count; page++)
            if (_pages.Items[page] is StackPanel { Children: [Border { Child: Image { Tag: BitmapSource plain } picture }, ..] })
                picture.Source = ThumbnailOverlay.Compose(plain, session.Markup(page), session.Canvas(page), PdfViewer.Picture);
    }

    /// <summary>The pages picked in the sidebar (zero-based, in page order), for the commands that work on them.</summary>
    private int[] SelectedPages() => [.. _pages.SelectedItems.Cast<object>().Select(_pages.Items.IndexOf).Order()];

    /// <summary>
    /// Two-page and book view show the thumbnails in pairs as the pages face (book view with the
    /// first page alone), in a sidebar as wide as two; the other views in one column.
    /// </summary>
    private void PairPages((bool Paired, bool Book) layout)
    {
        _pagesLayout = layout;
        if (layout.Paired)
        {
            var panel = new FrameworkElementFactory(typeof(PageThumbnailSpreadPanel));
            panel.SetValue(PageThumbnailSpreadPanel.FirstPageAloneProperty, layout.Book);
            _pages.ItemsPanel = new ItemsPanelTemplate(panel);
        }
        else _pages.ClearValue(ItemsControl.ItemsPanelProperty);
        _sidebarColumn.Width = new GridLength(SidebarPageWidth.Max(layout.Paired));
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
                // The page's marks, lifted out of the file the thumbnail is rendered from, are drawn over it
                // as they stand now; the plain picture is kept for when they change (MarkThumbnails).
                if (_thumbnails == thumbnails && _pages.Items[page] is StackPanel { Children: [Border { Child: Image picture }, ..] })
                    (picture.Tag, picture.Source) = (image, image is null ? null : ThumbnailOverlay.Compose(image, session.Markup(page), session.Canvas(page), PdfViewer.Picture));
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
            _bookmarks = session.Document.ReadBookmarks(protection);
            foreach (var bookmark in _bookmarks) _outline.Items.Add(Outline(bookmark));
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException or NotSupportedException)
        {
            _outline.Items.Add(new TreeViewItem { Header = failure.Message, IsEnabled = false });
        }
    }

    private static TreeViewItem Outline(PdfBookmarkInfo bookmark)
    {
        var item = new TreeViewItem { Header = bookmark.Title, Tag = bookmark, IsExpanded = bookmark.IsOpen };
        item.SetResourceReference(ForegroundProperty, "TextBrush");
        foreach (var child in bookmark.Children) item.Items.Add(Outline(child));
        return item;
    }

    private static TreeViewItem? OutlineItem(object? source)
    {
        var node = source as DependencyObject;
        while (node is not null and not TreeViewItem) node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as TreeViewItem;
    }

    /// <summary>Where a dragged bookmark lands: before the bookmark under the pointer when over the
    /// top quarter of its row, after it over the bottom quarter, otherwise first among its children.</summary>
    private static (PdfBookmarkInfo Target, BookmarkDropPlace Place)? OutlineDrop(DragEventArgs e)
    {
        if (OutlineItem(e.OriginalSource) is not { Tag: PdfBookmarkInfo target } item) return null;
        var row = item.Template?.FindName("PART_Header", item) as FrameworkElement ?? item;
        double y = e.GetPosition(row).Y / Math.Max(1, row.ActualHeight);
        return (target, y < 0.25 ? BookmarkDropPlace.Before : y > 0.75 ? BookmarkDropPlace.After : BookmarkDropPlace.InsideFirst);
    }

    private static (int, int) Identity(PdfBookmarkInfo bookmark) => (bookmark.ObjectNumber, bookmark.Generation);

    /// <summary>
    /// Moves a bookmark in the file's outline, as one undoable change. The plain copy the change is
    /// made on numbers its objects anew when the file is encrypted, so the bookmarks are matched by
    /// their place in the tree, which the copy keeps.
    /// </summary>
    private void MoveBookmark(PdfBookmarkInfo moving, PdfBookmarkInfo target, BookmarkDropPlace place)
    {
        var shown = _bookmarks;
        if (!BookmarkTreeEdit.CanMove(shown, Identity(moving), Identity(target))) return;
        SaveTempAndReload(true, true, path =>
        {
            var document = PdfDocument.Open(File.ReadAllBytes(path));
            var copy = PdfBookmarkReader.Read(document);
            var same = Pairs(shown, copy).ToDictionary(pair => pair.Shown, pair => pair.Copy);
            AtomicFileOutput.Write(path, PdfBookmarkWriter.Write(document, BookmarkTreeEdit.Move(copy, same[Identity(moving)], same[Identity(target)], place)));
        });

        static IEnumerable<((int, int) Shown, (int, int) Copy)> Pairs(IReadOnlyList<PdfBookmarkInfo> shown, IReadOnlyList<PdfBookmarkInfo> copy)
            => shown.Zip(copy).SelectMany(pair => Pairs(pair.First.Children, pair.Second.Children).Prepend((Identity(pair.First), Identity(pair.Second))));
    }
}
