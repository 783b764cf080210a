using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// <summary>
/// What sits on the pages besides their pictures: the reading text the document surface gives
/// screen readers and the keyboard, the links, the comments as screen readers read them, the
/// search hits and the reading selection.
/// </summary>
internal sealed partial class PdfViewer : IDocumentReadingSource
{
    private Action? _textChanged;
    private Action? _selectionChanged;
    /// <summary>
    /// Both ends are caret indexes. The end caret is exclusive, and pages between the two are
    /// covered whole.
    /// </summary>
    private (int StartPage, int StartCaret, int EndPage, int EndCaret)? _selection;

    /// <summary>The search hits of a page (PDF space), and which one is current; painted over it.</summary>
    internal Func<int, IEnumerable<(SearchHit Hit, bool Current)>>? Highlights { get; set; }

    /// <summary>Paints the marks of every realised page again (after a search, for one).</summary>
    internal void RepaintMarks()
    {
        if (Active is not { } session) return;
        foreach (var (page, view) in _views) PaintMarks(session, page, view);
    }

    private void PaintMarks(DocumentSession session, int page, PageView view)
    {
        // Marks are cleared first so that repainting does not stack a second copy.
        view.Marks.Children.Clear();
        var info = session.Pages[page];
        // Box turns a rectangle in page space into one on this view's canvas, following the page's
        // rotation.
        Rect Box(double left, double bottom, double right, double top) => RedactionGeometry.PageToCanvas(
            left, bottom, right, top, info.Width, info.Height, view.Width, view.Height, info.Rotation);

        foreach (var link in Links(session, page))
        {
            // Link rectangles are in user space; the page geometry starts at the visible box.
            var box = Box(link.Left - info.Left, link.Bottom - info.Bottom, link.Right - info.Left, link.Top - info.Bottom);
            var overlay = new LinkOverlay(() => Follow(link))
            {
                Width = box.Width,
                Height = box.Height,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = link.Uri ?? (link.PageIndex is int target ? string.Format(L("Str_Link_Page"), target + 1) : null),
            };
            // Handled, so the click on a link does not also reach the page underneath.
            overlay.MouseLeftButtonUp += (_, e) => { e.Handled = true; overlay.Follow(); };
            Add(overlay, box);
        }
        foreach (var comment in Comments(session, page))
            if (comment.Bounds is { } bounds)
                Add(new CommentOverlay(ReadingAnnotationText.Describe(comment, () => session.Text(page).Runs, (info.Left, info.Bottom), L)),
                    Box(bounds.Left - info.Left, bounds.Bottom - info.Bottom, bounds.Right - info.Left, bounds.Top - info.Bottom));
        foreach (var (hit, current) in Highlights?.Invoke(page) ?? [])
        {
            var mark = new Rectangle { Opacity = current ? 0.45 : 0.25, IsHitTestVisible = false };
            mark.SetResourceReference(Shape.FillProperty, current ? "PrimaryBrush" : "SelectionAccent");
            Add(mark, Box(hit.left, hit.bottom, hit.right, hit.top));
        }
        if (_selection is { } selection && page >= selection.StartPage && page <= selection.EndPage)
        {
            int first = page == selection.StartPage ? selection.StartCaret : 0;
            // A page that continues the selection runs to its last glyph. int.MaxValue is clipped
            // to the glyph count below.
            int last = page == selection.EndPage ? selection.EndCaret : int.MaxValue;
            var runs = session.Text(page).Runs;
            for (int caret = first; caret < Math.Min(last, runs.Chars.Count); caret++)
            {
                var glyph = runs.Chars[caret];
                var mark = new Rectangle { IsHitTestVisible = false };
                mark.SetResourceReference(Shape.FillProperty, "TextSelectionBrush");
                mark.SetResourceReference(OpacityProperty, "TextSelectionOpacity");
                Add(mark, Box(glyph.Left, glyph.Bottom, glyph.Right, glyph.Top));
            }
        }
        // Markup is painted after the marks above.
        PaintMarkup(session, page, view);

        void Add(FrameworkElement mark, Rect box)
        {
            Canvas.SetLeft(mark, box.X);
            Canvas.SetTop(mark, box.Y);
            mark.Width = box.Width;
            mark.Height = box.Height;
            view.Marks.Children.Add(mark);
        }
    }

    /// <summary>
    /// What screen readers are told of on a page: the comments the file carries (less the pop-up
    /// windows of notes) and the marks made here, each as the comment it is saved as would read.
    /// </summary>
    private static IEnumerable<PdfCommentInfo> Comments(DocumentSession session, int page) => session.Comments[page]
        .Where(comment => comment.Subtype != "Popup")
        .Concat(session.Markup(page).Where(item => ReplacementLayers.IsVisible(item) && item is not CoverAnnotation && !Bounds(item).IsEmpty).Select(item => new PdfCommentInfo(page, -1, null, item switch
        {
            HighlightAnnotation { Style: HighlightStyle.Strikethrough } => "StrikeOut",
            HighlightAnnotation { Style: not HighlightStyle.Surface } highlight => highlight.Style.ToString(),
            TextAnnotation => "FreeText",
            PlacedAnnotation => "Stamp",
            _ => "Ink",
        }, null, (item as TextAnnotation)?.Content, null, UserBox(session, page, Bounds(item)))));

    /// <summary>A box of a page's canvas in the page's user space, where the file keeps its boxes.</summary>
    private static PdfContentBounds UserBox(DocumentSession session, int page, Rect box)
    {
        var (info, canvas) = (session.Pages[page], session.Canvas(page));
        var (left, bottom, right, top) = RedactionGeometry.CanvasToPage(box, info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation);
        // This adds back the visible box origin that PaintMarks subtracts, giving the user-space
        // coordinates the file uses.
        return new(left + info.Left, bottom + info.Bottom, right + info.Left, top + info.Bottom);
    }

    private static IReadOnlyList<PdfLinkInfo> Links(DocumentSession session, int page)
    {
        try
        {
            return PdfLinkReader.ReadPage(session.Parsed, page);
        }
        catch (InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>A link into the document goes to its page; one to an address opens the browser,
    /// after asking unless its host was trusted before.</summary>
    private void Follow(PdfLinkInfo link)
    {
        if (link.PageIndex is int page)
        {
            GoToPage(page);
            return;
        }
        // An address without a scheme (www.example.com) goes to https, as the allow-list judges it.
        if (ExternalLink.LaunchTarget(link.Uri ?? "") is not { } allowed) return;
        var target = new Uri(allowed);
        string? trusted = ThemeManager.GetSetting(BrowserHostTrust.Setting);
        if (!BrowserHostTrust.IsTrusted(trusted, target))
        {
            var ask = new ConfirmDialog(string.Format(L("Str_Link_OpenHeading"), BrowserHostTrust.DisplayHost(target)),
                target.AbsoluteUri, L("Str_Btn_Open"), L("Str_Btn_Cancel"), L("Str_Link_TrustHost"))
            { Owner = Window.GetWindow(this) };
            ask.ShowDialog();
            if (!ask.Confirmed) return;
            // The host is remembered only when the box is checked and Open is confirmed.
            if (ask.Check1Checked) ThemeManager.SetSetting(BrowserHostTrust.Setting, BrowserHostTrust.Add(trusted, target));
        }
        WebLink.Open(target.AbsoluteUri);
    }

    int IDocumentReadingSource.PageCount => Active?.Pages.Count ?? 0;

    int IDocumentReadingSource.CurrentPage => Active?.Page ?? 0;

    /// <summary>
    /// The tuple changes when the document or its revision changes.
    /// </summary>
    object IDocumentReadingSource.Version => (Active, Active?.Revision ?? 0);

    PageReadingText IDocumentReadingSource.PageText(int page) => Active!.Text(page).Reading;

    IReadOnlyList<Rect> IDocumentReadingSource.ScreenRects(int page, int startCaret, int endCaret)
    {
        // Pages without a realised view give no rectangles.
        if (Active is not { } session || !_views.TryGetValue(page, out var view)) return [];
        var info = session.Pages[page];
        var runs = session.Text(page).Runs;
        var rects = new List<Rect>();
        for (int caret = Math.Max(0, startCaret); caret < Math.Min(endCaret, runs.Chars.Count); caret++)
        {
            var glyph = runs.Chars[caret];
            var box = RedactionGeometry.PageToCanvas(glyph.Left, glyph.Bottom, glyph.Right, glyph.Top,
                info.Width, info.Height, view.Width, view.Height, info.Rotation);
            // The rectangles are in the surface's coordinates, not the page view's.
            rects.Add(new Rect(view.TranslatePoint(box.TopLeft, _surface), box.Size));
        }
        return rects;
    }

    (int Page, int Caret)? IDocumentReadingSource.CaretFromScreenPoint(Point point)
    {
        if (Active is not { } session) return null;
        foreach (var (page, view) in _views)
        {
            var local = _surface.TranslatePoint(point, view);
            // The first realised view that contains the point decides. Views elsewhere are
            // skipped.
            if (local.X < 0 || local.Y < 0 || local.X > view.Width || local.Y > view.Height) continue;
            var info = session.Pages[page];
            var (x, y) = RedactionGeometry.CanvasPointToPage(local, info.Width, info.Height, view.Width, view.Height, info.Rotation);
            var chars = session.Text(page).Runs.Chars;
            // The glyph under the point, else the nearest one.
            int nearest = -1;
            double best = double.MaxValue;
            for (int caret = 0; caret < chars.Count; caret++)
            {
                var glyph = chars[caret];
                // The distance is zero inside a glyph's box. A point 3 to the right and 4 above
                // gives 3² + 4² = 25.
                double dx = Math.Max(0, Math.Max(glyph.Left - x, x - glyph.Right)), dy = Math.Max(0, Math.Max(glyph.Bottom - y, y - glyph.Top));
                if (dx * dx + dy * dy < best) (best, nearest) = (dx * dx + dy * dy, caret);
            }
            // A page with no glyphs under the point gives null, and the other views are not tried.
            return nearest < 0 ? null : (page, nearest);
        }
        return null;
    }

    IReadOnlyList<(int Page, int StartCaret, int EndCaret)> IDocumentReadingSource.VisibleCaretRanges()
    {
        if (Active is not { } session) return [];
        var viewport = new Rect(_scroller.TranslatePoint(default, _surface), new Size(_scroller.ViewportWidth, _scroller.ViewportHeight));
        var ranges = new List<(int, int, int)>();
        // Ranges are returned in page order, whatever order the views are kept in.
        foreach (var (page, view) in _views.OrderBy(pair => pair.Key))
        {
            var info = session.Pages[page];
            foreach (var (start, end) in VisibleTextGeometry.VisibleCarets(session.Text(page).Runs, view.Width, view.Height,
                         info.Rotation, point => view.TranslatePoint(point, _surface), viewport))
                ranges.Add((page, start, end));
        }
        return ranges;
    }

    void IDocumentReadingSource.Select(int startPage, int startCaret, int endPage, int endCaret)
    {
        _selection = (startPage, startCaret, endPage, endCaret);
        // Marks are repainted before listeners hear of the new selection.
        RepaintMarks();
        _selectionChanged?.Invoke();
    }

    (int StartPage, int StartCaret, int EndPage, int EndCaret)? IDocumentReadingSource.Selection => _selection;

    void IDocumentReadingSource.ScrollToPage(int page) => GoToPage(page);

    event Action IDocumentReadingSource.TextChanged
    {
        add => _textChanged += value;
        remove => _textChanged -= value;
    }

    event Action IDocumentReadingSource.SelectionChanged
    {
        add => _selectionChanged += value;
        remove => _selectionChanged -= value;
    }
}
