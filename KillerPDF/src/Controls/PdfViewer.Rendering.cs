using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KillerPDF.Presentation;
using KillerPDF.Services;
using KillerPDF.ViewModels;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// <summary>
/// The page layout and its rendering: the pages near the viewport are realised, rendered through
/// one queue from the page in view outwards, and the page in view gets a sharp tile of its visible
/// part once scrolling and zooming settle.
/// </summary>
internal sealed partial class PdfViewer
{
    private const double PageMargin = 16, Gap = 12;

    private readonly ViewportRenderQueue _queue = new();
    private readonly PdfPrimaryRenderSession _primary = new();
    private readonly PdfBackgroundRenderCache _cache = new();
    private readonly Dictionary<int, PageView> _views = [];
    private readonly List<Rect> _slots = [];
    private readonly DispatcherTimer _settle = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
    private (DocumentSession? Session, long Revision) _shown;
    private (long Revision, ViewerStampBurn Burn)? _stampPreview;

    private void InitializeRendering()
    {
        _settle.Tick += (_, _) =>
        {
            _settle.Stop();
            RenderDetail();
        };
        Unloaded += (_, _) =>
        {
            _queue.CancelAll();
            _primary.Clear();
            _cache.Clear();
        };
    }

    /// <summary>Renders the front tab's pages again, after a change to how pages are drawn (the
    /// working CMYK profile, the proof).</summary>
    internal void Rerender()
    {
        _shown = default;
        if (Active is { } session) KeepPageInView(session);
    }

    /// <summary>
    /// A watermark and page numbers shown on the pages of the document revision they were burned
    /// for (a copy of it, ViewerStampBurn), before they are applied; null for none. The pages in
    /// reach render again, each keeping its raster until the new one comes.
    /// </summary>
    internal (long Revision, ViewerStampBurn Burn)? StampPreview
    {
        get => _stampPreview;
        set
        {
            _stampPreview = value;
            foreach (var view in _views.Values) view.Box = default;
            ViewportMoved();
        }
    }

    private ViewerStampBurn? Stamps(DocumentSession session) => _stampPreview is { } preview && preview.Revision == session.Revision ? preview.Burn : null;

    /// <summary>Places the pages of the front tab for its zoom and view mode.</summary>
    private void Relayout()
    {
        var session = Active;
        if (_shown != (session, session?.Revision ?? 0))
        {
            // Another document or revision: nothing rendered for the old one may show.
            _queue.CancelAll();
            _canvas.Children.Clear();
            _views.Clear();
            _selection = null;
            DropGestures();
            _shown = (session, session?.Revision ?? 0);
        }
        _slots.Clear();
        if (session is not { Pages.Count: > 0 })
        {
            _canvas.Width = _canvas.Height = 0;
            return;
        }
        bool two = session.Mode is ViewMode.TwoPage or ViewMode.BookMode;
        var sizes = session.Pages.Select(DisplaySize).ToList();
        int[] shown = session.Mode == ViewMode.Single ? [session.Page] : [.. Enumerable.Range(0, sizes.Count)];
        double widest = shown.Max(page => sizes[page].Width);
        if (session.Fit is { } fit && _scroller.ViewportWidth > 0)
            session.Zoom = FitZoom(fit, widest, sizes[session.Page].Height, two);
        double scale = session.Zoom * 96 / 72, width = widest * scale;
        var slots = ContinuousPageLayout.Create([.. shown.Select(page => sizes[page].Height * scale)], width, two,
            session.Mode == ViewMode.BookMode, Gap);
        _slots.AddRange(Enumerable.Repeat(Rect.Empty, sizes.Count));
        for (int i = 0; i < shown.Length; i++)
        {
            double pageWidth = sizes[shown[i]].Width * scale;
            _slots[shown[i]] = new Rect(PageMargin + slots[i].Left + (width - pageWidth) / 2, PageMargin + slots[i].Top, pageWidth, slots[i].Height);
        }
        _canvas.Width = (two ? 2 * width + Gap : width) + 2 * PageMargin;
        _canvas.Height = _slots.Where(slot => !slot.IsEmpty).Max(slot => slot.Bottom) + PageMargin;
        foreach (var page in _views.Keys.Where(page => _slots[page].IsEmpty).ToList()) Unrealize(page);
        foreach (var (page, view) in _views) Place(session, page, view);
        ViewportMoved();
    }

    /// <summary>The zoom that fits the widest page (or two side by side) across, or the page in
    /// view whole.</summary>
    private double FitZoom(FitMode fit, double widest, double height, bool two)
    {
        double across = (_scroller.ViewportWidth - 2 * PageMargin - (two ? Gap : 0)) / ((two ? 2 : 1) * widest * 96 / 72);
        double zoom = fit switch
        {
            FitMode.FitWidth => across,
            FitMode.FitPage => Math.Min(across, (_scroller.ViewportHeight - 2 * PageMargin) / (height * 96 / 72)),
            _ => 1,
        };
        return Math.Clamp(zoom, MinZoom, MaxZoom);
    }

    /// <summary>A page's size as shown, in points: turned by its /Rotate and scaled by its user unit.</summary>
    internal static Size DisplaySize(PdfPageInformation page) => page.Rotation is 90 or 270
        ? new Size(page.Height * page.UserUnit, page.Width * page.UserUnit)
        : new Size(page.Width * page.UserUnit, page.Height * page.UserUnit);

    /// <summary>
    /// Follows the viewport: the page holding its middle becomes the current page, the pages within
    /// a viewport's reach are realised and rendered, and the others let go.
    /// </summary>
    private void ViewportMoved()
    {
        if (Active is not { } session || _slots.Count == 0) return;
        double top = _scroller.VerticalOffset, reach = Math.Max(_scroller.ViewportHeight, 200);
        if (session.Mode != ViewMode.Single)
        {
            // The first page reaching into the viewport is current; at the very end, the last one.
            int page = _scroller.ScrollableHeight > 0 && top >= _scroller.ScrollableHeight - 1 ? _slots.Count - 1
                : Math.Max(0, _slots.FindIndex(slot => !slot.IsEmpty && slot.Bottom > top + PageMargin + 1));
            if (page != session.Page)
            {
                session.Page = page;
                StateChanged?.Invoke();
            }
        }
        var near = Enumerable.Range(0, _slots.Count)
            .Where(page => !_slots[page].IsEmpty && _slots[page].Bottom >= top - reach && _slots[page].Top <= top + 2 * reach).ToList();
        foreach (var page in _views.Keys.Except(near).ToList()) Unrealize(page);
        foreach (var page in near.Where(page => !_views.ContainsKey(page)))
        {
            var view = new PageView();
            _views[page] = view;
            _canvas.Children.Add(view);
            Place(session, page, view);
        }
        if (near.Count == 0) return;
        int order = 0;
        foreach (int page in ContinuousRenderOrder.Around(session.Page, near[0], near[^1]))
            if (_views.TryGetValue(page, out var view)) Render(session, page, view, order++);
        foreach (var view in _views.Values) view.Detail.Source = null;
        _settle.Stop();
        _settle.Start();
    }

    private void Place(DocumentSession session, int page, PageView view)
    {
        var slot = _slots[page];
        Canvas.SetLeft(view, slot.Left);
        Canvas.SetTop(view, slot.Top);
        view.Width = slot.Width;
        view.Height = slot.Height;
        PaintMarks(session, page, view);
    }

    private void Unrealize(int page)
    {
        _canvas.Children.Remove(_views[page]);
        _views.Remove(page);
    }

    /// <summary>
    /// Renders a page at the size its place asks for: the current page through the primary session
    /// at the viewer's full resolution, the others through the background cache at the continuous
    /// width. A page already rendered (or asked for) at that size is left alone. While the tab is
    /// proofed every page goes through the cache, whose frames take the proof. A page the stamp
    /// preview covers comes from its stamped copy, through the background cache.
    /// </summary>
    private async void Render(DocumentSession session, int page, PageView view, int priority)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var size = DisplaySize(session.Pages[page]);
        bool primary = page == session.Page;
        int width = primary
            ? ViewerRenderResolution.Primary(dpi.DpiScaleX, dpi.DpiScaleY, session.Zoom)
            : ViewerRenderResolution.ContinuousWidth(size.Width * 96 / 72, dpi.DpiScaleX, dpi.DpiScaleY, session.Zoom);
        int height = primary ? width : (int)Math.Ceiling(width * size.Height / size.Width);
        if (view.Box == (width, height)) return;
        view.Box = (width, height);
        string path = session.Path;
        long revision = session.Revision;
        var protection = session.Protection;
        var request = _cache.Capture(path, revision, protection, Stamps(session)?.ForRender(false));
        var proof = session.Proof is { Enabled: true } on ? on : null;
        bool refused = false;
        try
        {
            var bitmap = await _queue.Enqueue((session, page), priority, 4L * width * height, token =>
            {
                if (primary && proof is null && !request.StampsInPage(page)) return Frozen(_primary.Render(path, protection, revision, page, width));
                using var lease = request.Rent(token);
                var viewing = PdfViewingFrameConversion.Render(requested => lease.RenderFrame(page, width, height, token, requested),
                    () => lease.Render(page, width, height, token), proof!, null!, token);
                refused = viewing.ProofUnavailable;
                return Frozen(new PdfRenderedPage(viewing.Width, viewing.Height, viewing.Pixels));
            });
            if (!_views.TryGetValue(page, out var current) || current != view || Active != session || session.Revision != revision) return;
            StampedPageBitmaps.Note(request, page, bitmap);
            view.Raster.Source = bitmap;
            if (primary)
            {
                if (proof is not null) ProofShown(session, refused);
                _settle.Stop();
                _settle.Start();
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded: asked again when the page is next in reach, unless a newer box was asked.
            if (view.Box == (width, height)) view.Box = default;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            view.ToolTip = failure.Message;
        }
    }

    /// <summary>
    /// Once the view settles, renders the visible part of the current page at the size it is shown,
    /// when that is sharper than the page's raster, and lays it over the raster.
    /// </summary>
    private async void RenderDetail()
    {
        if (Active is not { } session || !_views.TryGetValue(session.Page, out var view)
            || view.Raster.Source is not BitmapSource raster) return;
        var at = view.TranslatePoint(default, _scroller);
        var seen = Rect.Intersect(new Rect(-at.X, -at.Y, _scroller.ViewportWidth, _scroller.ViewportHeight), new Rect(0, 0, view.Width, view.Height));
        if (seen.IsEmpty || seen.Width < 1 || seen.Height < 1) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        double deviceWidth = view.Width * dpi.DpiScaleX, deviceHeight = view.Height * dpi.DpiScaleY;
        int page = session.Page, baseWidth = raster.PixelWidth, baseHeight = raster.PixelHeight;
        long revision = session.Revision;
        // A stamp that float frames leave out (a picture watermark) keeps the stamped raster whole.
        var stamps = Stamps(session)?.ForRender(true);
        if (stamps is null && StampedPageBitmaps.IsStamped(raster)) return;
        var request = _cache.Capture(session.Path, revision, session.Protection, stamps);
        try
        {
            var tile = await _queue.Enqueue(("detail", session), -1,
                Math.Max(1, 4L * (long)(seen.Width * dpi.DpiScaleX) * (long)(seen.Height * dpi.DpiScaleY)),
                token => VisibleDetail.TryRender(request, page, deviceWidth, deviceHeight, baseWidth, baseHeight, 0,
                    seen.Left / view.Width, seen.Top / view.Height, seen.Right / view.Width, seen.Bottom / view.Height,
                    session.Proof, null!, null, token));
            if (tile is not { } sharp || Active != session || session.Revision != revision
                || !_views.TryGetValue(page, out var current) || current != view) return;
            var origin = view.TranslatePoint(default, this);
            var box = VisibleDetail.Placement(new Point(origin.X * dpi.DpiScaleX, origin.Y * dpi.DpiScaleY),
                deviceWidth, deviceHeight, view.Width, view.Height, sharp.Region, sharp.Width, sharp.Height).Box;
            view.Detail.Source = Frozen(new PdfRenderedPage(sharp.Width, sharp.Height, sharp.Pixels));
            view.Detail.Margin = new Thickness(box.X, box.Y, 0, 0);
            view.Detail.Width = box.Width;
            view.Detail.Height = box.Height;
            if (session.Proof is { Enabled: true }) ProofShown(session, sharp.Viewing.ProofUnavailable);
        }
        catch (Exception failure) when (failure is OperationCanceledException or InvalidOperationException or IOException)
        {
            // The raster alone stays.
        }
    }

    /// <summary>Turns whether the proof could be drawn for the page in view into the tab's proof
    /// notice.</summary>
    private void ProofShown(DocumentSession session, bool refused)
    {
        string? shown = session.ProofNotice;
        (session.ProofNotice, session.ProofCue) = PdfViewingFrameConversion.ProofNoticeKeys(
            true, session.Proof?.PrinterProfile is not null, refused, session.ProofCue!);
        if (session.ProofNotice != shown) StateChanged?.Invoke();
    }

    internal static BitmapSource Frozen(PdfRenderedPage page)
    {
        var bitmap = BitmapSource.Create(page.Width, page.Height, 96, 96, PixelFormats.Bgra32, null, page.Pixels, page.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>One realised page: its raster, the sharp tile over it, and its marks (links, search
    /// hits, the reading selection) on top.</summary>
    private sealed class PageView : Grid
    {
        internal readonly Image Raster = new() { Stretch = Stretch.Fill };
        internal readonly Image Detail = new() { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        internal readonly Canvas Marks = new();

        /// <summary>The render box the raster was asked for.</summary>
        internal (int Width, int Height) Box;

        internal PageView()
        {
            Background = Brushes.White;
            Children.Add(Raster);
            Children.Add(Detail);
            Children.Add(Marks);
        }
    }
}
