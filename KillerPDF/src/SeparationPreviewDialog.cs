/*
 * Shows a paper preview of ink separations for one page at a time. A render session is opened for
 * the file up front and disposed when the window closes. ShowPage clamps the page, refreshes the
 * navigation controls and rebuilds the side list as an "all inks" entry followed by one entry per
 * plate. Selecting a list entry calls RenderSelection, which renders either that plate or the
 * composite page into the image. Render errors are reported in the status line instead of closing
 * the dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using KillerPDF.Services;
using KillerPDF.Shell;
using WMedia = System.Windows.Media;

namespace KillerPDF;

/// <summary>Paper preview for spot-color separations, one ink plate at a time or all inks together.</summary>
sealed class SeparationPreviewDialog : Window
{
    /// <summary>
    /// Pages holds the zero-based page indices on which the ink occurs; it only decides whether a
    /// plate is shown normally or muted.
    /// </summary>
    internal sealed record Plate(string Name, IReadOnlyCollection<int> Pages);
    readonly PdfPageRenderSession _session;
    readonly IReadOnlyList<Plate> _plates;
    readonly int _pageCount;
    readonly ListBox _list = new();
    readonly Image _image = new() { Stretch = WMedia.Stretch.Uniform };
    readonly TextBlock _pageLabel;
    readonly TextBlock _status;
    readonly Button _previous;
    readonly Button _next;
    /// <summary>
    /// Zero-based current page, always kept within 0..pageCount-1, or 0 when there are no pages.
    /// </summary>
    int _page;

    internal SeparationPreviewDialog(Window owner, string file, OpenedProtection? protection, int pageCount, int startPage, IReadOnlyList<Plate> plates, System.Action showReport)
    {
        _session = Services.PdfPageRenderSession.OpenEngineFirst(file, 900, 900, protection);
        _plates = plates;
        _pageCount = pageCount;
        // Max(0, …) keeps the range valid for an empty document. With 5 pages, startPage 7 becomes
        // 4; with 0 pages, any start becomes 0.
        _page = System.Math.Clamp(startPage, 0, System.Math.Max(0, pageCount - 1));

        Title = "KillerPDF - " + L("Str_DocumentTools_Separations");
        Width = 820; Height = 620; MinWidth = 560; MinHeight = 460;
        DialogFrame.Configure(this, owner, resizable: true);
        // The session belongs to this dialog, so it is released when the window closes.
        Closed += (_, _) => _session.Dispose();

        var intro = new TextBlock { Text = L("Str_Sep_Hint"), TextWrapping = TextWrapping.Wrap, FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var report = DialogParts.LabeledAction("Str_Sep_Report", 0xE9F9, (_, _) => showReport());
        var close = UiKit.Make(L("Str_DocumentTools_Close"), accent: true); close.IsCancel = true; close.Click += (_, _) => Close();
        var actions = DialogParts.Footer([close], [report]);
        _status = new TextBlock { FontFamily = UiKit.UiFont, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");

        _previous = PageNavButtons.Previous(() => ShowPage(_page - 1));
        _next = PageNavButtons.Next(() => ShowPage(_page + 1));
        _pageLabel = new TextBlock { FontFamily = UiKit.MonoFont, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _pageLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var pageControls = new Grid { Height = 24, Margin = new Thickness(4, 4, 4, 0) };
        pageControls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        pageControls.ColumnDefinitions.Add(new());
        pageControls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(_pageLabel, 1);
        Grid.SetColumn(_next, 2);
        pageControls.Children.Add(_previous);
        pageControls.Children.Add(_pageLabel);
        pageControls.Children.Add(_next);

        // The bottom margin is needed only when no page controls sit below the paper.
        var paper = new Border { BorderThickness = new Thickness(1), CornerRadius = UiKit.RadCard, Margin = new Thickness(4, 0, 4, _pageCount > 1 ? 0 : 4), ClipToBounds = true };
        paper.SetResourceReference(Border.BackgroundProperty, "BgCanvas");
        paper.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
        var paperContent = new System.Windows.Controls.Grid();
        // The grain overlay is added only when the owner is the main window with a grain texture.
        // It uses the GrainOpacity resource when that is a double and 0.05 otherwise, is tiled in
        // 256-pixel squares and ignores hit testing.
        if (owner is MainWindow { GrainTextureSource: { } grain })
        {
            double opacity = System.Windows.Application.Current.Resources["GrainOpacity"] is double configured ? configured : 0.05;
            paperContent.Children.Add(new Border { IsHitTestVisible = false, Opacity = opacity, Background = new WMedia.ImageBrush(grain) { TileMode = WMedia.TileMode.Tile, ViewportUnits = WMedia.BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 256, 256), Stretch = WMedia.Stretch.None } });
        }
        WMedia.RenderOptions.SetBitmapScalingMode(_image, WMedia.BitmapScalingMode.HighQuality);
        paperContent.Children.Add(new Border { Background = WMedia.Brushes.White, Child = _image, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16) });
        paper.Child = paperContent;
        var preview = new DockPanel();
        // Page navigation appears only for multi-page documents. It is docked at the bottom with a
        // higher z-index so the paper's shadow does not cover it.
        if (_pageCount > 1) { DockPanel.SetDock(pageControls, Dock.Bottom); Panel.SetZIndex(pageControls, 1); preview.Children.Add(pageControls); }
        preview.Children.Add(UiKit.PaneWithShadow(paper));
        _list.SelectionChanged += (_, _) => RenderSelection();
        var side = new DockPanel { Width = 264, Margin = new Thickness(16, 8, 0, 0) };
        DockPanel.SetDock(intro, Dock.Top); side.Children.Add(intro); DockPanel.SetDock(actions, Dock.Bottom); side.Children.Add(actions);
        DockPanel.SetDock(_status, Dock.Bottom); side.Children.Add(_status);
        side.Children.Add(DialogParts.Well(_list));
        var root = new System.Windows.Controls.Grid { Margin = new Thickness(12, 0, 20, 16) };
        root.ColumnDefinitions.Add(new());
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.Children.Add(preview);
        Grid.SetColumn(side, 1); root.Children.Add(side);
        Content = DialogFrame.Frame(this, owner, Title, Close, root);
        // Builds the list and renders the starting page.
        ShowPage(_page);
    }

    void ShowPage(int page)
    {
        // For example, with 3 pages, a request for page 3 becomes 2. That disables Next and leaves
        // Previous enabled.
        _page = System.Math.Clamp(page, 0, System.Math.Max(0, _pageCount - 1));
        _pageLabel.Text = string.Format(L("Str_PageOf"), _page + 1, _pageCount);
        _previous.IsEnabled = _page > 0;
        _next.IsEnabled = _page < _pageCount - 1;
        // The selected row is saved before the list is cleared; -1 (nothing selected) maps to row
        // 0, "all inks".
        int selected = System.Math.Max(0, _list.SelectedIndex);
        _list.Items.Clear();
        // Row 0 has a null tag, which RenderSelection treats as the composite of all inks.
        _list.Items.Add(Item(L("Str_Sep_AllInks"), null, true));
        foreach (var plate in _plates)
        {
            // Every plate stays in the list on every page, only muted where absent. The row count
            // therefore never changes between pages, and the saved index keeps the same ink
            // selected.
            _list.Items.Add(Item(plate.Name, plate.Name, plate.Pages.Contains(_page)));
        }
        // Min keeps the restored index within the rebuilt list.
        _list.SelectedIndex = System.Math.Min(selected, _list.Items.Count - 1);
        RenderSelection();
    }

    static ListBoxItem Item(string text, string? plate, bool present)
    {
        var item = new ListBoxItem { Content = text, Tag = plate, Padding = new Thickness(8, 4, 8, 4) };
        // A resource reference rather than a fixed brush lets the color follow theme changes.
        item.SetResourceReference(Control.ForegroundProperty, present ? "TextBrush" : "MutedTextBrush");
        return item;
    }

    void RenderSelection()
    {
        // Clearing the list raises SelectionChanged with no selection; this early return skips
        // rendering in that case.
        if (_list.SelectedItem is not ListBoxItem item) return;
        try
        {
            // A string tag names a single plate to render; a null tag renders the full page.
            var rendered = item.Tag is string plate
                ? _session.RenderPlate(_page, plate)
                : _session.RenderPage(_page, false, true, true);
            // Stride is Width * 4 because Bgra32 uses four bytes per pixel; a 600-pixel-wide
            // render gives a stride of 2400.
            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                rendered.Width, rendered.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, rendered.Pixels, rendered.Width * 4);
            // Freezing makes the bitmap immutable before it becomes the image source.
            bitmap.Freeze();
            _image.Source = bitmap;
            _status.Text = "";
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            _image.Source = null;
            _status.Text = string.Format(L("Str_Sep_Failed"), ex.Message);
        }
    }

    /// <summary>
    /// Returns the localized string for the key, falling back to the key itself.
    /// </summary>
    static string L(string key) => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
}
