using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF;

/// <summary>
/// The print window: the pages to print previewed in spreads as the viewer pairs them, beside the
/// page range, copies, two-sided and greyscale. The printer is chosen after it, in the system's
/// print dialog.
/// </summary>
internal sealed class PrintWindow : Window
{
    private const string WindowType = "Print";
    /// <summary>The caption above the preview and the page buttons under it.</summary>
    private const double PreviewChrome = 72;

    private readonly IReadOnlyList<PdfPageInformation> _sizes;
    private readonly PreviewLayout _layout;
    private readonly ThumbnailWindow<BitmapSource> _renders;
    /// <summary>The pictures rendered so far, by page; the render window drops the oldest.</summary>
    private readonly Dictionary<int, BitmapSource> _rendered = [];
    private readonly Grid _frame = new() { ClipToBounds = true };
    private readonly StackPanel _spread = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _label = PageWindowLayout.StatusLine();
    private readonly TextBlock _problem = PageWindowLayout.Hint("");
    private readonly TextBox _range = UiKit.Field();
    private readonly TextBox _copies = UiKit.Field();
    private readonly CheckBox _twoSided = UiKit.CheckBox(L("Str_Print_TwoSided"));
    private readonly CheckBox _grayscale = UiKit.CheckBox(L("Str_Print_Grayscale"));
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _print = UiKit.Make(L("Str_Cmd_Print"), primary: true);
    private List<int> _pages;
    private IReadOnlyList<(int, int)> _spreads = [];
    /// <summary>The spread shown, and the first of its pages (an index into <see cref="_pages"/>).</summary>
    private int _at, _first;

    /// <summary>The pages to print, zero-based, in the order written.</summary>
    internal IReadOnlyList<int> Pages => _pages;

    internal int Copies { get; private set; } = 1;

    internal bool TwoSided => _twoSided.IsChecked == true;

    internal bool Grayscale => _grayscale.IsChecked == true;

    /// <summary>Previews <paramref name="path"/> (the file as it prints, markup written in), opening
    /// on <paramref name="currentPage"/>.</summary>
    internal PrintWindow(Window owner, string path, OpenedProtection protection, IReadOnlyList<PdfPageInformation> sizes,
        int currentPage, PreviewLayout layout)
    {
        _sizes = sizes;
        _layout = layout;
        _pages = [.. Enumerable.Range(0, sizes.Count)];
        _first = Math.Clamp(currentPage, 0, sizes.Count - 1);

        Title = "KillerPDF - " + L("Str_Cmd_Print");
        Height = Math.Min(720, SystemParameters.WorkArea.Height - 40);
        Width = Math.Min(SystemParameters.WorkArea.Width - 40, PageWindowLayout.NarrowOptionsWidth
            + PreviewSpreads.FrameWidthFor(Height - PreviewChrome, Aspect(_first), layout == PreviewLayout.Single ? 1 : 2));
        Size minimum = PageWindowSizing.Minimum(new Size(PageWindowLayout.NarrowOptionsWidth, 420), PageWindowSizing.PreviewFloor, 1);
        (MinWidth, MinHeight) = (minimum.Width, minimum.Height);
        DialogFrame.Configure(this, owner, resizable: true);
        DialogFrame.KeepDeclaredMinimum(this);
        PageWindowSizing.Restore(this, WindowType, key => ThemeManager.GetSetting(key) ?? "");
        Closing += (_, _) => PageWindowSizing.Save(this, WindowType, ThemeManager.SetSetting);

        // The pictures come as the sidebar's thumbnails do, one session rendering them in the
        // background, at a size that fills the screen's height.
        var dpi = VisualTreeHelper.GetDpi(owner);
        int tile = ViewerRenderResolution.GridTile(SystemParameters.WorkArea.Height, dpi.DpiScaleX, dpi.DpiScaleY, 1);
        var session = new ThumbnailSessionOwner<PdfPageRenderSession>();
        _renders = new ThumbnailWindow<BitmapSource>(sizes.Count,
            (page, token) => session.Use(() => PdfPageRenderSession.OpenEngineFirst(path, tile, tile, protection),
                render => PdfViewer.Frozen(render.RenderFittedPage(page, tile, tile)), token),
            (page, image) => Dispatcher.BeginInvoke(() => Rendered(page, image)),
            retain: 8, drained: session.Release);
        Closed += (_, _) => { _renders.Dispose(); session.Release(); };

        _range.Text = "all";
        _copies.Text = "1";
        _range.TextChanged += (_, _) => Replan();
        _copies.TextChanged += (_, _) => Replan();
        _twoSided.IsChecked = false;
        _grayscale.IsChecked = false;
        _grayscale.Click += (_, _) => ShowSpread();
        _problem.Visibility = Visibility.Collapsed;
        var pages = new StackPanel { Children = { PageWindowLayout.Labeled(L("Str_ExportDoc_Range"), _range), _problem,
            PageWindowLayout.Labeled(L("Str_Print_Copies"), _copies) } };
        var output = new StackPanel { Children = { _twoSided, _grayscale } };
        var options = new StackPanel { Children =
        {
            PageWindowLayout.Section(L("Str_Print_SecLayout"), pages, out _),
            PageWindowLayout.Section(L("Str_Print_SecOutput"), output, out _),
        } };
        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        _print.IsDefault = true;
        _print.Click += (_, _) => DialogResult = true;

        _previous = PageNavButtons.Previous(() => Go(-1));
        _next = PageNavButtons.Next(() => Go(1));
        _label.TextAlignment = TextAlignment.Center;
        _label.VerticalAlignment = VerticalAlignment.Center;
        var navigation = new DockPanel { Margin = new Thickness(PreviewSpreads.Margin, 0, PreviewSpreads.Margin, 8) };
        DockPanel.SetDock(_previous, Dock.Left);
        DockPanel.SetDock(_next, Dock.Right);
        navigation.Children.Add(_previous);
        navigation.Children.Add(_next);
        navigation.Children.Add(_label);
        _frame.Children.Add(_spread);
        _frame.SizeChanged += (_, _) => ShowSpread();
        var preview = new DockPanel();
        DockPanel.SetDock(navigation, Dock.Bottom);
        preview.Children.Add(navigation);
        preview.Children.Add(_frame);

        var body = PageWindowLayout.Body(options, PageWindowLayout.Footer(null, cancel, _print), preview, out _, columns: 1);
        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        Loaded += (_, _) => ShowSpread();
    }

    /// <summary>Height over width of a page as shown.</summary>
    private double Aspect(int page)
    {
        Size shown = PdfViewer.DisplaySize(_sizes[page]);
        return shown.Height / shown.Width;
    }

    /// <summary>Reads the range and the copies; a range that names no page leaves the preview as it
    /// was and the Print button off.</summary>
    private void Replan()
    {
        string text = _range.Text.Trim();
        List<int>? pages = text.Length == 0 || text.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? [.. Enumerable.Range(0, _sizes.Count)]
            : CliRunner.CliParsePageRange(text, _sizes.Count, out _);
        bool copies = int.TryParse(_copies.Text.Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out int count) && count >= 1;
        if (copies) Copies = count;
        _problem.Text = pages is null ? L("Str_InvalidRange") : "";
        _problem.Visibility = pages is null ? Visibility.Visible : Visibility.Collapsed;
        _print.IsEnabled = pages is not null && copies;
        if (pages is null || pages.SequenceEqual(_pages)) return;
        // The page in view stays in view when the new range still holds it.
        int shown = _pages[_first];
        _pages = pages;
        _first = Math.Max(0, pages.IndexOf(shown));
        ShowSpread();
    }

    private void Go(int step)
    {
        _first = _spreads[Math.Clamp(_at + step, 0, _spreads.Count - 1)].Item1;
        ShowSpread();
    }

    /// <summary>Shows the spread holding the first page in view, paired as the viewer pairs pages
    /// while the preview is wide enough for two, and asks for the pictures of it and its
    /// neighbours.</summary>
    private void ShowSpread()
    {
        var frame = new Size(_frame.ActualWidth, _frame.ActualHeight);
        var layout = PreviewSpreads.FitsTwo(frame.Width) ? _layout : PreviewLayout.Single;
        _spreads = PreviewSpreads.Spreads(_pages.Count, layout);
        _at = PreviewSpreads.SpreadOf(_first, _pages.Count, layout);
        var (left, right) = _spreads[_at];
        _first = left;
        int[] shown = right < 0 ? [left] : [left, right];
        // The render window takes the newest request first: the neighbours are asked for before the
        // pages in view.
        foreach (int start in PreviewSpreads.NeighborStarts(left, _pages.Count, layout))
            _renders.Request(_pages[start]);
        _spread.Children.Clear();
        foreach (int index in shown)
        {
            int page = _pages[index];
            Size size = PreviewSpreads.PageSize(frame, Aspect(page), shown.Length);
            var picture = new Image { Width = size.Width, Height = size.Height, Stretch = Stretch.Uniform, Tag = page, Source = Picture(page) };
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
            _spread.Children.Add(new Border
            {
                Background = Brushes.White, Child = picture,
                Margin = new Thickness(_spread.Children.Count == 0 ? 0 : PreviewSpreads.Gap, 0, 0, 0),
            });
            _renders.Request(page);
        }
        int total = _sizes.Count;
        _label.Text = right < 0
            ? string.Format(CultureInfo.CurrentCulture, L("Str_PageOf"), _pages[left] + 1, total)
            : string.Format(CultureInfo.CurrentCulture, L(PageWindowLayout.PrintPagePairLabelKey(_pages[left] + 1, _pages[right] + 1)),
                _pages[left] + 1, _pages[right] + 1, total);
        _previous.IsEnabled = _at > 0;
        _next.IsEnabled = _at < _spreads.Count - 1;
    }

    /// <summary>Keeps a finished picture (or lets go of a dropped one) and puts it on its page when
    /// the page is in view.</summary>
    private void Rendered(int page, BitmapSource? image)
    {
        if (image is null) _rendered.Remove(page);
        else _rendered[page] = image;
        foreach (var border in _spread.Children.OfType<Border>())
            if (border.Child is Image { Tag: int shown } picture && shown == page) picture.Source = Picture(page);
    }

    /// <summary>The page's picture, in grey when it is to print in greyscale.</summary>
    private ImageSource? Picture(int page)
    {
        if (!_rendered.TryGetValue(page, out var image)) return null;
        if (!Grayscale) return image;
        var grey = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
        grey.Freeze();
        return grey;
    }

    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
