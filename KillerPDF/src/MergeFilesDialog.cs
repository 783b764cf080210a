/*
 * A modal window that collects PDF paths to merge, in order, and in page mode lets the user
 * rearrange single pages across those files. The file list in `_files` is the source of truth:
 * every change to it goes through `Refresh`, which first calls `SyncPages` to bring `_arrangement`
 * and `_arranged` in line, then rebuilds the rows and, when the page view is up, the tiles.
 * Thumbnails load on a chain of thread-pool continuations, one file after another, and each result
 * comes back to the UI thread through `Post`. Row and tile reordering use private drag formats,
 * while files dropped from outside arrive as a file drop. Callers read `Paths`, `PageOrder` and
 * `OpenSeparately` after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Services;
using KillerPDF.Controls;

namespace KillerPDF;

/// <summary>Files to merge, in order, with an optional page-by-page arrangement.</summary>
internal sealed class MergeFilesDialog : Window
{
    /// <summary>
    /// Private drag format for a file row. Its payload is the row index as an int.
    /// </summary>
    private const string RowFormat = nameof(KillerPDF) + ".MergeRow";
    /// <summary>
    /// Private drag format for tiles. Its payload is the dragged tile indices, but the drop reads
    /// `_draggedPages` instead.
    /// </summary>
    private const string PageFormat = nameof(KillerPDF) + ".MergePages";
    /// <summary>
    /// Thumbnail box size in device-independent pixels. It is used both for the tile holder and for
    /// the render request.
    /// </summary>
    private const int ThumbWidth = 88;
    private const int ThumbHeight = 112;
    /// <summary>
    /// Ordered list of chosen paths. All other state is rebuilt from it.
    /// </summary>
    private readonly MergeFileList _files = new();
    private readonly ListBox _list = new() { AllowDrop = true, SelectionMode = SelectionMode.Single };
    private readonly TextBlock _hint;
    private readonly Button _merge;
    /// <summary>
    /// Mouse-down position in the file list, cleared once a drag starts so that one press starts at
    /// most one drag.
    /// </summary>
    private Point? _pressAt;
    /// <summary>
    /// Row index under the press, or -1 when the press missed every row.
    /// </summary>
    private int _pressRow = -1;

    // Page view, shown in place of the list.
    private readonly bool _offerPages;
    /// <summary>
    /// Page-by-page order across all files. It is only consulted when `_offerPages` is set.
    /// </summary>
    private readonly MergePageArrangement _arrangement = new();
    /// <summary>
    /// Paths already handed to `_arrangement`. `SyncPages` and `InsertDropped` use it to tell new
    /// files from known ones.
    /// </summary>
    private readonly HashSet<string> _arranged = new(StringComparer.OrdinalIgnoreCase);
    private readonly ListBox _grid = new() { AllowDrop = true, SelectionMode = SelectionMode.Extended };
    private readonly TextBlock _pageHint;
    private readonly Grid _filesWell;
    private readonly Grid _pagesWell;
    private readonly TextBlock _pageTip;
    private readonly Button _showPages;
    private readonly Button _showFiles;
    private bool _showingPages;
    private Point? _pagePressAt;
    private int _pagePressTile = -1;
    /// <summary>
    /// Tile to collapse the selection to on mouse-up, or -1. It is set when an unmodified press
    /// lands inside a multi-selection, so that the press does not drop the selection before a
    /// possible drag.
    /// </summary>
    private int _collapseToTile = -1;
    /// <summary>
    /// Adorner drawn over the grid during a drag. It is created on first use.
    /// </summary>
    private PageDropMarker? _dropMarker;

    // Thumbnails decode on a background task so the window opens at once.
    private readonly CancellationTokenSource _loading = new();
    /// <summary>
    /// Tail of the thumbnail chain. Each queued file is appended as a continuation, so files decode
    /// one at a time in queue order.
    /// </summary>
    private Task _loader = Task.CompletedTask;
    /// <summary>
    /// Set the first time the page view opens. After that, files added later are queued as soon as
    /// they are synced.
    /// </summary>
    private bool _loadStarted;
    private bool _closed;
    /// <summary>
    /// Paths whose loading is already queued. It stops a file from being decoded twice and is
    /// cleared for a path when that file is removed.
    /// </summary>
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of the page values being dragged, so the drop can find them even if positions
    /// shift. It is null outside a drag started here.
    /// </summary>
    private MergePage[]? _draggedPages;

    /// <summary>
    /// The chosen files in merge order.
    /// </summary>
    internal IReadOnlyList<string> Paths => _files.Paths;

    /// <summary>The arranged page order, or null when it is the plain file order.</summary>
    internal IReadOnlyList<MergePage>? PageOrder =>
        _offerPages && !_arrangement.IsPlainOrder(_files.Paths)
            ? _arrangement.Pages.ToArray()
            : null;

    /// <summary>True when the user chose to open the files in their own tabs instead.</summary>
    internal bool OpenSeparately { get; private set; }
    /// <summary>
    /// Paths that failed to open. Their whole-file tiles show a different glyph.
    /// </summary>
    private readonly HashSet<string> _unreadable =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded thumbnails by page. They are kept across tile rebuilds so a refresh does not lose
    /// them.
    /// </summary>
    private readonly Dictionary<MergePage, ImageSource> _thumbs = [];
    /// <summary>
    /// Image elements of the current tiles for single pages, so a thumbnail that arrives later can
    /// be put into its tile in place. The map is cleared on every rebuild.
    /// </summary>
    private readonly Dictionary<MergePage, Image> _tileImages = [];

    /// <summary>
    /// Display text per path. Paths without an entry are shown as they are.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _labels;

    /// <summary>
    /// Builds the whole layout in code. `initial` seeds the list, `offerOpenSeparately` adds a
    /// third footer button, and `offerPages` adds the page view with its toggle buttons.
    /// </summary>
    internal MergeFilesDialog(Window owner, IEnumerable<string>? initial = null,
        bool offerOpenSeparately = false, IReadOnlyDictionary<string, string>? labels = null,
        bool offerPages = false)
    {
        _labels = labels ?? new Dictionary<string, string>();
        _offerPages = offerPages;
        Title = $"KillerPDF - {L("Str_MergeFiles_Title")}";
        // The page view needs room for tiles, so it starts wider and `ShowPages` grows it further.
        Width = offerPages ? 600 : 520; Height = 500; MinWidth = 420; MinHeight = 320;
        UseLayoutRounding = true;
        AllowDrop = true;
        DialogFrame.Configure(this, owner);

        var actions = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var cancel = UiKit.Make(L("Str_Btn_Cancel"), primary: false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();

        _merge = UiKit.Make(L("Str_MergeFiles_Merge"), primary: true);
        _merge.IsDefault = true;
        // Setting `DialogResult` closes the dialog. It is guarded so Enter does nothing while
        // merging is not allowed.
        _merge.Click += (_, _) => { if (CanMerge) DialogResult = true; };

        var separate = UiKit.Make(L("Str_Drop_Separate"));
        // Needs at least one file. It closes the dialog with `OpenSeparately` set, so the caller
        // opens tabs instead of merging.
        separate.Click += (_, _) => { if (_files.Paths.Count > 0) { OpenSeparately = true; DialogResult = true; } };
        var buttons = offerOpenSeparately
            ? new[] { cancel, separate, _merge }
            : new[] { cancel, _merge };
        // The toggle buttons, `_pageTip` and `_pagesWell` are only created here, so code that
        // touches them first checks `_offerPages` or `_showingPages`.
        if (offerPages)
        {
            _showPages = DialogParts.LabeledAction("Str_MergeFiles_ShowPages", '\uE8A9',
                (_, _) => ShowPages(true));
            _showFiles = DialogParts.LabeledAction("Str_MergeFiles_ShowFiles", '\uE8FD',
                (_, _) => ShowPages(false));
            // Only one toggle is visible at a time, and file view shows first.
            _showFiles.Visibility = Visibility.Collapsed;
        }
        var footer = offerPages
            ? DialogParts.Footer(buttons, _showPages, _showFiles)
            : DialogParts.Footer(buttons);
        DockPanel.SetDock(footer, Dock.Bottom);
        actions.Children.Add(footer);

        // Move and Remove serve both views: `MoveSelected` and `RemoveSelected` send the call to
        // the page commands while the grid is shown.
        var bar = DialogParts.Header(L("Str_MergeFiles_Title"), new[]
        {
            DialogParts.IconAction("Str_MergeFiles_AddFiles", '\uE8E5', (_, _) => AddFiles()),
            DialogParts.IconAction("Str_MergeFiles_AddFolder", '\uE8B7', (_, _) => AddFolder()),
            DialogParts.IconAction("Str_Ctx_BmMoveUp", '\uE74A', (_, _) => MoveSelected(-1)),
            DialogParts.IconAction("Str_Ctx_BmMoveDown", '\uE74B', (_, _) => MoveSelected(+1)),
            DialogParts.IconAction("Str_MergeFiles_Remove", '\uE74D', (_, _) => RemoveSelected()),
        });
        DockPanel.SetDock(bar, Dock.Top);
        actions.Children.Add(bar);

        _hint = Hint();
        _pageHint = Hint();

        AutomationProperties.SetName(_list, L("Str_MergeFiles_Title"));
        _filesWell = DialogParts.Well(_list, _hint);
        if (offerPages)
        {
            _pageTip = new TextBlock { Text = L("Str_MergeFiles_PageHint"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(2, 6, 2, 0), Visibility = Visibility.Collapsed };
            _pageTip.SetResourceReference(TextBlock.ForegroundProperty, "DimTextBrush");
            DockPanel.SetDock(_pageTip, Dock.Bottom);
            actions.Children.Add(_pageTip);
            // A wrap panel with the horizontal scrollbar disabled lays the tiles out in rows that
            // wrap to the window width, scrolling only vertically.
            _grid.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            ScrollViewer.SetHorizontalScrollBarVisibility(_grid, ScrollBarVisibility.Disabled);
            AutomationProperties.SetName(_grid, L("Str_MergeFiles_ShowPages"));
            _pagesWell = DialogParts.Well(_grid, _pageHint);
            _pagesWell.Visibility = Visibility.Collapsed;
            // Both wells share one grid cell and are swapped by visibility, so switching views
            // keeps each list and its selection.
            var stack = new Grid();
            stack.Children.Add(_filesWell);
            stack.Children.Add(_pagesWell);
            actions.Children.Add(stack);
        }
        else
        {
            actions.Children.Add(_filesWell);
        }

        // Records where the press happened and which row it hit, so `StartRowDrag` can measure the
        // drag distance and knows what to move.
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _pressAt = e.GetPosition(_list);
            _pressRow = RowAt(e.GetPosition(_list));
        };
        _list.PreviewMouseMove += StartRowDrag;
        _list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete) { RemoveSelected(); e.Handled = true; }
        };
        // A fresh press clears any pending collapse before deciding whether this press needs one.
        _grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _pagePressAt = e.GetPosition(_grid);
            _pagePressTile = TileAt(e.GetPosition(_grid));
            _collapseToTile = -1;
            // Handling the event stops the ListBox from collapsing a multi-selection at once,
            // which would make it impossible to drag more than one tile. The collapse is deferred
            // to mouse-up.
            if (_pagePressTile >= 0 && Keyboard.Modifiers == ModifierKeys.None
                && _grid.SelectedItems.Count > 1 && _grid.SelectedItems.Contains(_grid.Items[_pagePressTile]))
            {
                _collapseToTile = _pagePressTile;
                _grid.Focus();
                e.Handled = true;
            }
        };
        // Runs the deferred collapse when no drag started in between, because `StartPageDrag`
        // resets `_collapseToTile`. The range check covers tiles rebuilt during the press.
        _grid.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (_collapseToTile >= 0 && _collapseToTile < _grid.Items.Count)
            {
                _grid.SelectedItems.Clear();
                _grid.SelectedIndex = _collapseToTile;
            }
            _collapseToTile = -1;
        };
        _grid.PreviewMouseMove += StartPageDrag;
        _grid.PreviewKeyDown += OnGridKey;

        DragOver += OnDragOver;
        DragLeave += (_, _) => _dropMarker?.Hide();
        Drop += OnDrop;
        // Closing cancels the thumbnail chain and marks the dialog gone, so late results posted
        // back are dropped.
        Closed += (_, _) => StopLoading();

        Content = DialogFrame.Frame(this, owner, Title, Close, actions);

        if (initial != null)
        {
            _files.Add(initial);
        }
        // Selects the first file when seeded, otherwise nothing.
        Refresh(_files.Paths.Count > 0 ? 0 : -1);
        Loaded += (_, _) => _list.Focus();
    }

    /// <summary>
    /// Placeholder text shown in an empty well. It ignores hit testing so drops reach the list
    /// beneath it.
    /// </summary>
    private static TextBlock Hint()
    {
        var hint = new TextBlock
        {
            Text = L("Str_MergeFiles_DropHint"), TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24), IsHitTestVisible = false
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "DimTextBrush");
        return hint;
    }

    /// <summary>
    /// Merging needs at least one file and, in page mode, at least one arranged page, since every
    /// page can be removed while the files stay.
    /// </summary>
    private bool CanMerge => _files.Paths.Count > 0 && (!_offerPages || _arrangement.Pages.Count > 0);

    private void AddFiles()
    {
        var dialog = new KillerPDF.Controls.FileDialog(KillerPDF.Controls.FileDialogMode.Open)
        {
            Filter = L("Str_Filter_Pdf") + "|*.pdf",
            Title = L("Str_MergeFiles_AddFiles"),
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) == true)
        {
            AddAndSelect(dialog.FileNames);
        }
    }

    private void AddFolder()
    {
        var dialog = new KillerPDF.Controls.FileDialog(KillerPDF.Controls.FileDialogMode.Folder)
        {
            Title = L("Str_MergeFiles_AddFolder"),
            AcceptHighlightedFolder = true,
        };
        // A folder is passed to `_files.Add` as a single path.
        if (dialog.ShowDialog(this) == true && !string.IsNullOrEmpty(dialog.FileName))
        { AddAndSelect([dialog.FileName]); }
    }

    /// <summary>
    /// Selects the first new row when the list grew, and otherwise keeps the current selection.
    /// Example: with 3 files, adding 2 selects row 3. In page view, the tiles appended by the sync
    /// are selected, from the old page count onward.
    /// </summary>
    private void AddAndSelect(IEnumerable<string> paths)
    {
        var before = _files.Paths.Count;
        var pagesBefore = _arrangement.Pages.Count;
        _files.Add(paths);
        Refresh(_files.Paths.Count > before ? before : _list.SelectedIndex);
        if (_showingPages && _arrangement.Pages.Count > pagesBefore)
        { SelectTiles(pagesBefore, _arrangement.Pages.Count - pagesBefore); }
    }

    /// <summary>
    /// In file view, moves the selected row one step and lets the page order follow. The clamp
    /// makes moves past either end a no-op move. Example: row 0 with -1 targets 0.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (_showingPages) { StepPages(delta); return; }
        var index = _list.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        var target = Math.Clamp(index + delta, 0, _files.Paths.Count - 1);
        _files.Move(index, target);
        _arrangement.FollowFileOrder(_files.Paths);
        Refresh(target);
    }

    /// <summary>
    /// Keeps a selection near the removed row. Example: removing row 2 of 3 leaves 2 rows and
    /// selects min(2, 1) = 1. Removing the last file yields -1, which means no selection.
    /// </summary>
    private void RemoveSelected()
    {
        if (_showingPages) { RemovePages(); return; }
        var index = _list.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        _files.RemoveAt(index);
        Refresh(Math.Min(index, _files.Paths.Count - 1));
    }

    /// <summary>
    /// Order matters here: `SyncPages` must run before the rows and tiles are rebuilt, so that
    /// removed or added files are already reflected in `_arrangement`.
    /// </summary>
    private void Refresh(int select)
    {
        SyncPages();
        _list.Items.Clear();
        foreach (var file in _files.Paths)
        {
            var shown = Shown(file);
            var name = new TextBlock
            {
                Text = Path.GetFileName(shown),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var folder = new TextBlock
            {
                Text = Path.GetDirectoryName(shown),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Opacity = 0.8,
            };
            // The folder line takes its colour from the row, so it follows selection and hover
            // colours.
            folder.SetBinding(TextBlock.ForegroundProperty, RowForeground());
            var panel = new StackPanel { Margin = new Thickness(2, 2, 2, 2) };
            panel.Children.Add(name);
            panel.Children.Add(folder);
            var row = new ListBoxItem { Content = panel, ToolTip = shown };
            AutomationProperties.SetName(row, Path.GetFileName(shown));
            _list.Items.Add(row);
        }
        _list.SelectedIndex = select;
        if (select >= 0)
        {
            _list.ScrollIntoView(_list.Items[select]);
        }
        // Page-view selection is not kept here. Callers that want tiles selected call
        // `SelectTiles` afterwards.
        _hint.Visibility = _files.Paths.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_showingPages)
        { RefreshPages(Array.Empty<int>()); }
        _merge.IsEnabled = CanMerge;
    }

    /// <summary>
    /// Binds to the Foreground of the nearest ListBoxItem ancestor, the first one found going up.
    /// </summary>
    private static Binding RowForeground()
    {
        return new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                typeof(ListBoxItem), 1)
        };
    }

    private string Shown(string file)
    {
        return _labels.TryGetValue(file, out var label) ? label : file;
    }

    // ---- Page view -------------------------------------------------

    /// <summary>Keeps the arrangement in step with the file list.</summary>
    private void SyncPages()
    {
        if (!_offerPages) { return; }
        // `ToList` snapshots the stale paths first, because `_arranged` is changed inside the
        // loop.
        foreach (var path in _arranged.Where(p => !_files.Paths.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            _arrangement.RemoveFile(path);
            _arranged.Remove(path);
            _queued.Remove(path);
        }
        foreach (var path in _files.Paths)
        {
            // `HashSet.Add` returning false means the file is already arranged, so only new paths
            // are appended and queued.
            if (!_arranged.Add(path)) { continue; }
            _arrangement.AddFile(path);
            if (_loadStarted) { Queue(path); }
        }
    }

    private void ShowPages(bool show)
    {
        if (!_offerPages || _showingPages == show) { return; }
        _showingPages = show;
        _filesWell.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        _pagesWell.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _pageTip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _showPages.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        _showFiles.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            // Grows the window to fit tiles but never shrinks it.
            if (Width < 760) { Width = 760; }
            if (Height < 600) { Height = 600; }
            // Thumbnails start only the first time the page view opens, so file-only use never
            // decodes pages.
            if (!_loadStarted)
            {
                _loadStarted = true;
                foreach (var path in _files.Paths) { Queue(path); }
            }
            RefreshPages(Array.Empty<int>());
            _grid.Focus();
        }
        else
        {
            _list.Focus();
        }
    }

    /// <summary>Rebuilds the tiles, selecting the given positions.</summary>
    private void RefreshPages(IReadOnlyCollection<int> select)
    {
        _grid.Items.Clear();
        // The old Image elements are discarded with their tiles, so thumbnail updates must only
        // target the new ones.
        _tileImages.Clear();
        var pages = _arrangement.Pages;
        foreach (var page in pages)
        { _grid.Items.Add(Tile(page)); }
        foreach (var index in select.Where(i => i >= 0 && i < pages.Count))
        { _grid.SelectedItems.Add(_grid.Items[index]); }
        if (select.Count > 0)
        {
            var first = select.Min();
            if (first < pages.Count) { _grid.ScrollIntoView(_grid.Items[first]); }
        }
        _pageHint.Visibility = pages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _merge.IsEnabled = CanMerge;
    }

    private void SelectTiles(int start, int count)
    {
        // Selects the block of `count` tiles from `start`. Example: (4, 2) selects tiles 4 and 5.
        RefreshPages(Enumerable.Range(start, count).ToList());
    }

    /// <summary>
    /// A page number of -1 stands for a whole file and gets the whole-file caption. Other pages are
    /// shown one-based, so page 0 reads as 1.
    /// </summary>
    private ListBoxItem Tile(MergePage page)
    {
        var name = Path.GetFileName(Shown(page.Path));
        var whole = page.Page == -1;

        var holder = new Grid { Width = ThumbWidth, Height = ThumbHeight };
        // Single pages always get an Image, empty until `OnThumb` fills it through `_tileImages`.
        // A whole file gets one only if a thumbnail is already cached, and otherwise a glyph that
        // differs for unreadable files.
        if (_thumbs.TryGetValue(page, out var shot) || !whole)
        {
            var image = new Image { Source = shot, Stretch = Stretch.Uniform };
            holder.Children.Add(image);
            if (!whole) { _tileImages[page] = image; }
        }
        else
        {
            var icon = DialogParts.Glyph(_unreadable.Contains(page.Path) ? '\uE72E' : '\uE8A5', 28);
            icon.Opacity = 0.6;
            holder.Children.Add(icon);
        }
        var border = new Border
        {
            Child = holder, BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 4),
        };
        border.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
        var caption = whole ? L("Str_MergeFiles_WholeFile")
            : string.Format(L("Str_PageLabel"), page.Page + 1);
        var label = new TextBlock
        {
            Text = caption, FontSize = 11,
            TextAlignment = TextAlignment.Center,
        };
        var source = new TextBlock
        {
            Text = name, FontSize = 11, TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.8,
        };
        source.SetBinding(TextBlock.ForegroundProperty, RowForeground());

        var panel = new StackPanel { Width = ThumbWidth + 2, Margin = new Thickness(4) };
        panel.Children.Add(border);
        panel.Children.Add(label);
        panel.Children.Add(source);
        // The tooltip and the automation name are built from the same text, so screen readers hear
        // what the tooltip shows.
        var tile = new ListBoxItem { Content = panel, ToolTip = whole ? $"{name}, {caption}" : string.Format(L("Str_MergeFiles_PageTile"), name, page.Page + 1) };
        AutomationProperties.SetName(tile, whole ? $"{name}, {caption}" : string.Format(L("Str_MergeFiles_PageTile"), name, page.Page + 1));
        return tile;
    }

    // ---- Page commands ---------------------------------------------

    /// <summary>Selected tile positions, in arrangement order.</summary>
    private int[] SelectedTiles()
    {
        // Maps the selected items back to positions and sorts them ascending, so a multi-selection
        // moves and removes in arrangement order whatever order it was clicked in.
        return _grid.SelectedItems.Cast<object>()
            .Select(item => _grid.Items.IndexOf(item))
            .Where(i => i >= 0).Order().ToArray();
    }

    private void StepPages(int delta)
    {
        var selected = SelectedTiles();
        if (selected.Length == 0) { return; }
        // `Step` returns where the moved block now starts, and the same number of tiles is
        // reselected from there.
        var target = _arrangement.Step(selected, delta);
        SelectTiles(target, selected.Length);
    }

    private void RemovePages()
    {
        var selected = SelectedTiles();
        if (selected.Length == 0) { return; }
        _arrangement.RemoveAt(selected);
        // Selects the tile that now sits where the first removed one was, or the new last tile. An
        // empty arrangement gives -1 and no selection.
        var next = Math.Min(selected[0], _arrangement.Pages.Count - 1);
        RefreshPages(next < 0 ? Array.Empty<int>() : new[] { next });
    }

    /// <summary>Keyboards can do everything the drag does. Unmodified arrows
    /// are inert: collapsing a large selection must not reorder its pages.</summary>
    private void OnGridKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports the key as `Key.System` and puts the real key in `SystemKey`,
        // so Alt+arrow needs this unwrapping.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Delete)
        {
            RemovePages();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && key is Key.Left or Key.Up)
        {
            StepPages(-1); e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && key is Key.Right or Key.Down)
        {
            StepPages(+1); e.Handled = true;
        }
    }

    // ---- Page drag -------------------------------------------------

    private int TileAt(Point point)
    {
        // Walks up from the hit element to its ListBoxItem. It returns -1 for gaps, scrollbars and
        // empty space.
        DependencyObject? source = _grid.InputHitTest(point) as DependencyObject;
        while (source != null && source is not ListBoxItem) { source = VisualTreeHelper.GetParent(source); }
        return source is ListBoxItem row ? _grid.Items.IndexOf(row) : -1;
    }

    /// <summary>
    /// Starts a tile drag only after the pointer passes the system drag threshold from the recorded
    /// press.
    /// </summary>
    private void StartPageDrag(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _pagePressAt is not { } start || _pagePressTile < 0)
        { return; }
        var delta = e.GetPosition(_grid) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        { return; }
        var tile = _pagePressTile;
        // Clearing the press point stops repeat drags from the same press. Resetting
        // `_collapseToTile` keeps the multi-selection, since this press became a drag.
        _pagePressAt = null;
        _collapseToTile = -1;
        var selected = SelectedTiles();
        // Pressing outside the selection drags only the pressed tile, while pressing inside it
        // drags the whole selection.
        var dragging = selected.Contains(tile) ? selected : new[] { tile };
        _draggedPages = dragging.Select(index => _arrangement.Pages[index]).ToArray();
        try
        {
            // `DoDragDrop` blocks until the drop ends, so the `finally` clears the snapshot and
            // marker whether or not the drop succeeded.
            DragDrop.DoDragDrop(_grid, new DataObject(PageFormat, dragging), DragDropEffects.Move);
        }
        finally
        {
            _draggedPages = null;
            _dropMarker?.Hide();
        }
    }

    /// <summary>Finds the nearest page-and-gap boundary for a point.</summary>
    private MergeDropTarget DropTarget(Point at)
    {
        // Collects each tile's bounds in grid coordinates, in item order, for
        // `MergeDropSlot.Find`.
        var tiles = new List<Rect>(_grid.Items.Count);
        foreach (ListBoxItem item in _grid.Items)
        {
            tiles.Add(item.TransformToAncestor(_grid).TransformBounds(new Rect(item.RenderSize)));
        }
        return MergeDropSlot.Find(tiles, at);
    }

    /// <summary>
    /// True only while the page view is shown and the point lies within the grid's own bounds.
    /// </summary>
    private bool OverGrid(Point spot)
    {
        return _showingPages && spot.X >= 0 && spot.Y >= 0
            && spot.X <= _grid.ActualWidth && spot.Y <= _grid.ActualHeight;
    }

    private void ShowDropMarker(MergeDropTarget target)
    {
        // The adorner is created lazily. When no adorner layer exists yet, nothing is drawn.
        if (_dropMarker == null)
        {
            var layer = AdornerLayer.GetAdornerLayer(_grid);
            if (layer == null) { return; }
            _dropMarker = new PageDropMarker(_grid);
            layer.Add(_dropMarker);
        }
        // Clips the marker to the visible height of the grid. A marker that clips to nothing, or
        // an empty arrangement, hides it.
        var top = Math.Max(0, target.Top);
        var bottom = Math.Min(_grid.ActualHeight, target.Bottom);
        if (_arrangement.Pages.Count == 0 || bottom <= top) { _dropMarker.Hide(); return; }
        _dropMarker.Show(target.X, top, bottom,
            TryFindResource("PrimaryBrush") as Brush ?? Brushes.SteelBlue);
    }

    /// <summary>A vertical strip with a cap at the top, drawn over the
    /// preview as the drop point moves.</summary>
    private sealed class PageDropMarker : Adorner
    {
        private double _x;
        private double _top;
        private double _bottom;
        private Brush _brush = Brushes.SteelBlue;

        internal PageDropMarker(UIElement grid) : base(grid)
        {
            IsHitTestVisible = false;
            Visibility = Visibility.Collapsed;
        }

        internal void Show(double x, double top, double bottom, Brush brush)
        {
            _x = x;
            _top = top;
            _bottom = bottom;
            _brush = brush;
            Visibility = Visibility.Visible;
            InvalidateVisual();
        }

        internal void Hide() { Visibility = Visibility.Collapsed; }

        /// <summary>
        /// Draws a 2-pixel bar centred on `_x`, inset 3 pixels at each end, with a dot of radius 3
        /// at the top. Example: top 10 and bottom 122 give a bar from y 13 that is 106 tall.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(_brush, null, new Rect(_x - 1, _top + 3, 2,
                Math.Max(0, _bottom - _top - 6)));
            dc.DrawEllipse(_brush, null, new Point(_x, _top + 3), 3, 3);
        }
    }

    // ---- Thumbnails ------------------------------------------------

    private void Queue(string path)
    {
        // Skips paths already queued and queues nothing once the dialog has closed.
        if (!_queued.Add(path) || _closed) { return; }
        var ct = _loading.Token;
        // `LazyCancellation` keeps a cancelled link from finishing before the one ahead of it, so
        // the chain stays in order and `StopLoading` waits on the real tail.
        _loader = _loader.ContinueWith(_ => LoadFile(path, ct), ct,
            TaskContinuationOptions.LazyCancellation, TaskScheduler.Default);
    }

    private void LoadFile(string path, CancellationToken ct)
    {
        // Queued files that had not started by the time of cancellation return at once.
        if (ct.IsCancellationRequested) { return; }
        PdfPageRenderSession session;
        try
        {
            session = PdfPageRenderSession.OpenEngineFirst(path, ThumbWidth, ThumbHeight);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A file that cannot be opened is marked unreadable. The tiles are rebuilt with their
            // selection so its glyph changes.
            Post(() => { _unreadable.Add(path); if (_showingPages) RefreshPages(SelectedTiles()); });
            return;
        }
        using (session)
        {
            var count = session.PageCount;
            // The page count is posted before any thumbnail, so the arrangement can grow
            // single-page tiles for the file first.
            Post(() => OnPageCount(path, count));
            // The token is checked between pages, so closing stops a long file within one page.
            for (var page = 0; page < count && !ct.IsCancellationRequested; page++)
            {
                try
                {
                    var rendered = session.RenderFittedPage(page, ThumbWidth, ThumbHeight, false, ct);
                    // The pixels are copied into the bitmap with a stride of width × 4 bytes for
                    // Bgra32. Example: 88 pixels wide gives 352 bytes per row. Freezing the bitmap
                    // makes it usable from the UI thread.
                    var bitmap = BitmapSource.Create(rendered.Width, rendered.Height, 96, 96,
                        PixelFormats.Bgra32, null, rendered.Pixels.ToArray(), rendered.Width * 4);
                    bitmap.Freeze();
                    var key = new MergePage(path, page);
                    Post(() => OnThumb(key, bitmap));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // One unreadable page leaves the rest usable.
                }
            }
        }
    }

    /// <summary>Hands work back to the UI thread, unless the dialog is gone.</summary>
    private void Post(Action action)
    {
        // The `_closed` check runs when the action executes on the UI thread, so work queued just
        // before closing is dropped.
        Dispatcher.BeginInvoke(() => { if (!_closed) action(); });
    }

    private void OnPageCount(string path, int count)
    {
        // Only the first count reported for a file is applied.
        if (_arrangement.HasCount(path)) { return; }
        // The hidden tiles of file view are not rebuilt as files go, so their picks count only in page view.
        MergePage[] selected = _showingPages ? SelectedTiles().Select(index => _arrangement.Pages[index]).ToArray() : [];
        // Expanding a file changes tile positions, so the selection is kept as page values
        // beforehand and mapped back to indices afterwards.
        _arrangement.ExpandFile(path, count);
        if (!_showingPages)
        {
            // File view needs no rebuild, but the merge button must reflect the new page count.
            _merge.IsEnabled = CanMerge;
            return;
        }
        var pages = _arrangement.Pages;
        var positions = selected.Select(page => IndexOf(pages, page)).Where(index => index >= 0).ToList();
        RefreshPages(positions);
    }

    /// <summary>
    /// Linear search using `MergePage` equality. It returns -1 when the page is no longer arranged.
    /// </summary>
    private static int IndexOf(IReadOnlyList<MergePage> pages, MergePage page)
    {
        for (var i = 0; i < pages.Count; i++)
        { if (pages[i] == page) return i; }
        return -1;
    }

    private void OnThumb(MergePage page, ImageSource bitmap)
    {
        _thumbs[page] = bitmap;
        // Updates the visible tile in place when one exists. Otherwise the cache serves the next
        // rebuild.
        if (_tileImages.TryGetValue(page, out var image)) { image.Source = bitmap; }
    }

    private void StopLoading()
    {
        _closed = true;
        _loading.Cancel();
        // Waits up to 5 seconds for the running decode. A cancelled chain surfaces as an
        // `AggregateException` from `Wait`, which is caught.
        try { _loader.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    /// <summary>
    /// Looks up a localised string in the application resources and falls back to the key itself
    /// when no string resource is found.
    /// </summary>
    private static string L(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;

    // ---- Drag to reorder ------------------------------------------

    private int RowAt(Point point)
    {
        DependencyObject? source = _list.InputHitTest(point) as DependencyObject;
        while (source != null && source is not ListBoxItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        return source is ListBoxItem row ? _list.Items.IndexOf(row) : -1;
    }

    /// <summary>
    /// Same threshold logic as the tile drag. The payload is the row index taken at press time.
    /// </summary>
    private void StartRowDrag(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _pressAt is not { } start
            || _pressRow < 0)
        {
            return;
        }
        var delta = e.GetPosition(_list) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var row = _pressRow;
        _pressAt = null;
        DragDrop.DoDragDrop(_list, new DataObject(RowFormat, row), DragDropEffects.Move);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Internal row and tile drags move, while files from outside copy. Anything else is
        // refused.
        e.Effects = e.Data.GetDataPresent(RowFormat) || e.Data.GetDataPresent(PageFormat)
            ? DragDropEffects.Move
            : e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        var spot = e.GetPosition(_grid);
        // The marker shows only for tile drags and file drops over the visible grid, since both
        // can land at a gap between pages.
        if ((e.Data.GetDataPresent(PageFormat) || e.Data.GetDataPresent(DataFormats.FileDrop)) && OverGrid(spot))
        { ShowDropMarker(DropTarget(spot)); }
        else
        { _dropMarker?.Hide(); }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        _dropMarker?.Hide();
        if (e.Data.GetDataPresent(PageFormat))
        {
            // A tile drag from another dialog or process carries the format but no snapshot here,
            // so it is ignored.
            if (_draggedPages == null) { return; }
            var spot = e.GetPosition(_grid);
            if (!OverGrid(spot)) { return; }
            var target = DropTarget(spot);
            var slot = target.Index;
            // Positions are looked up from the snapshot, not from the drag payload, so they match
            // the arrangement as it is now.
            var selected = _arrangement.IndicesOf(_draggedPages);
            // A negative result means nothing moved, so the selection is left alone.
            var landed = _arrangement.MoveTo(selected, slot);
            if (landed >= 0) { SelectTiles(landed, selected.Length); }
            return;
        }
        // Row drops must land inside the list. The hit row becomes the new position of the dragged
        // row.
        if (e.Data.GetData(RowFormat) is int from)
        {
            var spot = e.GetPosition(_list);
            if (spot.X < 0 || spot.Y < 0 || spot.X > _list.ActualWidth || spot.Y > _list.ActualHeight)
            {
                return;
            }
            var hit = RowAt(spot);
            // Dropping below the last row lands it at the end.
            var target = hit < 0 ? _files.Paths.Count - 1 : hit;
            _files.Move(from, target);
            _arrangement.FollowFileOrder(_files.Paths);
            Refresh(Math.Clamp(target, 0, _files.Paths.Count - 1));
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped)
        {
            // Files dropped on the grid go to the chosen gap. Anywhere else they are appended like
            // added files.
            var spot = e.GetPosition(_grid);
            if (OverGrid(spot))
            { var target = DropTarget(spot); InsertDropped(dropped, target.Index); }
            else
            { AddAndSelect(dropped); }
        }
    }

    /// <summary>Adds dropped PDFs at a slot, keeping their pages contiguous.</summary>
    private void InsertDropped(IEnumerable<string> paths, int slot)
    {
        // New paths are the ones past the old count. The slot is clamped to 0 through the page
        // count, so a drop past the last tile appends.
        var before = _files.Paths.Count;
        _files.Add(paths);
        var at = Math.Clamp(slot, 0, _arrangement.Pages.Count);
        var inserted = 0;
        foreach (var path in _files.Paths.Skip(before))
        {
            // Marking the path as arranged before `Refresh` stops `SyncPages` from appending it a
            // second time at the end.
            if (!_arranged.Add(path)) { continue; }
            // Each file is inserted after the pages of the files dropped before it, since
            // `InsertFile` returns how many entries it added.
            inserted += _arrangement.InsertFile(path, null, at + inserted);
            if (_loadStarted) { Queue(path); }
        }
        Refresh(_files.Paths.Count > before ? before : _list.SelectedIndex);
        // Selects every tile just inserted, starting at the clamped slot.
        if (inserted > 0) { SelectTiles(at, inserted); }
    }
}
