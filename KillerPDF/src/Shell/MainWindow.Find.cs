using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Shell;

/// <summary>
/// The find bar: the <see cref="SearchController"/> searches the front document's text and this
/// window goes to its hits and paints them.
/// </summary>
internal sealed partial class MainWindow : ISearchHost
{
    private readonly DockPanel _findBar = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(8, 4, 8, 4) };
    private readonly TextBox _findBox = UiKit.Field(280);
    private readonly TextBlock _findResult = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private SearchController? _search;
    private CurrentSearchSnapshot? _searchSnapshot;

    /// <summary>
    /// Created on first use, so the window is built before the controller that calls back into it.
    /// </summary>
    internal SearchController Search => _search ??= new SearchController(this);

    private FrameworkElement BuildFindBar()
    {
        _findBox.KeyDown += (_, e) =>
        {
            // Enter finds the next hit and Shift+Enter the previous one. Any other key returns
            // before the event is marked handled, so typing still reaches the box.
            if (e.Key == Key.Enter) Search.Find(_findBox.Text, Keyboard.Modifiers == ModifierKeys.Shift);
            else if (e.Key == Key.Escape) CloseSearchBar();
            else return;
            e.Handled = true;
        };
        var previous = IconButton(0xE70E, "Str_Find_Previous");
        previous.Click += (_, _) => Search.Find(_findBox.Text, backwards: true);
        var next = IconButton(0xE70D, "Str_Find_Next");
        next.Click += (_, _) => Search.Find(_findBox.Text);
        var close = IconButton(0xE711, "Str_DocumentTools_Close");
        close.Click += (_, _) => CloseSearchBar();
        DockPanel.SetDock(close, Dock.Right);
        _findBar.Children.Add(close);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var part in new FrameworkElement[] { _findBox, previous, next, _findResult }) row.Children.Add(part);
        _findBar.Children.Add(row);
        _findBar.SetResourceReference(BackgroundProperty, "PaneBrush");
        return _findBar;
    }

    private void ShowFindBar()
    {
        _findBar.Visibility = Visibility.Visible;
        // Selecting all means a new query typed after reopening replaces the old one.
        _findBox.Focus();
        _findBox.SelectAll();
    }

    internal void CloseSearchBar()
    {
        _findBar.Visibility = Visibility.Collapsed;
        // Hiding the bar also clears the search, so no highlights outlive it.
        Search.Clear();
    }

    public string? CurrentFile => _viewer.Active?.Path;

    /// <summary>
    /// 0 stands for no open document.
    /// </summary>
    public long SearchRevision => _viewer.Active?.Revision ?? 0;

    /// <summary>The front document, with its typed text boxes searched too and its covers hiding
    /// the page's text under them.</summary>
    public CurrentSearchSnapshot CaptureSearchSnapshot()
    {
        // Assumes a document is open; with none, this throws.
        var session = _viewer.Active!;
        // Marks on a page index past the page count are left out, since the page lookup below
        // would fail on them.
        var marks = session.Annotations.Values.SelectMany(items => items).Where(item => item.PageIndex < session.Pages.Count).ToList();
        SearchTextSource Source(PageAnnotation item, string content)
        {
            var (info, canvas) = (session.Pages[item.PageIndex], session.Canvas(item.PageIndex));
            var (left, bottom, right, top) = RedactionGeometry.CanvasToPage(PdfViewer.Bounds(item), info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation);
            // Hidden items stay in the snapshot but cannot be found.
            return new(item.PageIndex, left, bottom, right, top, content, item.HistoryId) { Findable = ReplacementLayers.IsVisible(item) };
        }
        // Kept so that IsCovered answers against the last snapshot taken. Covers carry empty text
        // because only their bounds matter.
        return _searchSnapshot = new CurrentSearchSnapshot(session.Bytes, [.. marks.OfType<TextAnnotation>().Select(text => Source(text, text.Content))])
        {
            Protection = session.Protection,
            Covers = [.. marks.OfType<CoverAnnotation>().Where(ReplacementLayers.IsVisible).Select(cover => Source(cover, ""))],
        };
    }

    public void GoToPage(int pageIdx) => _viewer.GoToPage(pageIdx);

    public void SetResultText(string text)
    {
        _findResult.Text = text;
        _findResult.ToolTip = null;
    }

    public void SetResultCount(string text, string tooltip)
    {
        _findResult.Text = text;
        _findResult.ToolTip = tooltip;
    }

    /// <summary>
    /// Clearing is the same repaint: the marks are drawn again from the current search state.
    /// </summary>
    public void ClearHighlights() => _viewer.RepaintMarks();

    public void RepaintHighlights() => _viewer.RepaintMarks();

    /// <summary>
    /// False until a snapshot has been captured.
    /// </summary>
    public bool IsCovered(int pageIdx, double left, double bottom, double right, double top) =>
        _searchSnapshot?.IsCovered(pageIdx, new PdfContentBounds(left, bottom, right, top)) == true;
}
