using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KillerPDF.Features;
using KillerPDF.Presentation;
using KillerPDF.Services;
using KillerPDF.ViewModels;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// <summary>
/// One pane of documents: a tab strip over the pages of the tab in front. The pages scroll
/// continuously, or show one page or two facing pages, at the zoom each tab keeps for itself.
/// </summary>
internal sealed partial class PdfViewer : UserControl
{
    internal const double MinZoom = 0.1, MaxZoom = 8;

    private readonly List<DocumentSession> _sessions = [];
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
    private readonly Border _placeholder = new();
    private readonly ScrollViewer _scroller;
    private readonly SafeCanvas _canvas = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly DocumentSurface _surface;

    internal PdfViewer()
    {
        _scroller = new ScrollViewer
        {
            Content = _canvas,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        };
        _scroller.SetResourceReference(BackgroundProperty, "BgCanvas");
        _scroller.ScrollChanged += (_, _) => ViewportMoved();
        _scroller.SizeChanged += (_, _) => { if (Active is { } session) KeepPageInView(session); };
        _scroller.PreviewMouseWheel += OnWheel;
        // Touches on the pages come as a manipulation, so that two fingers zoom (OnPinch).
        _scroller.IsManipulationEnabled = true;
        _scroller.ManipulationStarting += (_, e) => (e.ManipulationContainer, e.Mode, _pinched) = (_scroller, ManipulationModes.Scale, false);
        _scroller.ManipulationDelta += OnPinch;
        _scroller.ManipulationCompleted += (_, e) => { if (!_pinched) e.Cancel(); };
        // Tabbing into the surface reads the pages with the keyboard and screen readers.
        _surface = new DocumentSurface { Child = _scroller, Source = this };

        var strip = new ScrollViewer
        {
            Content = _tabs,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        strip.SetResourceReference(BackgroundProperty, "TitleBarBrush");
        DockPanel.SetDock(strip, Dock.Top);
        var pages = new Grid();
        pages.Children.Add(_surface);
        pages.Children.Add(_placeholder);
        var root = new DockPanel();
        root.Children.Add(strip);
        root.Children.Add(pages);
        Content = root;
        InitializeRendering();
        InitializeTools();
        Refresh();
    }

    /// <summary>Raised when the front tab, its page, zoom or view, or the set of tabs changes.</summary>
    internal event Action? StateChanged;

    /// <summary>Raised when the front tab's marks changed (a mark made, moved, restyled or removed).</summary>
    internal event Action? MarksChanged;

    /// <summary>Raised by a tab's close button; the host decides (unsaved changes) and closes it.</summary>
    internal event Action<DocumentSession>? CloseRequested;

    internal IReadOnlyList<DocumentSession> Sessions => _sessions;

    internal DocumentSession? Active { get; private set; }

    /// <summary>What the pane shows while it holds no document.</summary>
    internal UIElement? Placeholder
    {
        set => _placeholder.Child = value;
    }

    /// <summary>Adds a tab for the document and brings it to the front.</summary>
    internal void Add(DocumentSession session)
    {
        _sessions.Add(session);
        Activate(session);
    }

    internal void Activate(DocumentSession session)
    {
        CommitText();
        CloseField();
        Active = session;
        int page = session.Page;
        _textChanged?.Invoke();
        Refresh();
        // The tab comes back at its page once it is laid out.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (Active == session) GoToPage(page);
        });
    }

    /// <summary>Removes the tab and frees its document; the next tab comes to the front.</summary>
    internal void Remove(DocumentSession session)
    {
        int at = _sessions.IndexOf(session);
        if (at < 0) return;
        _sessions.RemoveAt(at);
        session.Close();
        if (Active == session)
        {
            Active = null;
            if (_sessions.Count > 0) Activate(_sessions[Math.Min(at, _sessions.Count - 1)]);
        }
        _textChanged?.Invoke();
        Refresh();
    }

    /// <summary>Shows the session's document again after it was reloaded or its state changed.</summary>
    internal void Refresh()
    {
        RebuildTabs();
        _placeholder.Visibility = Active is null ? Visibility.Visible : Visibility.Collapsed;
        _surface.Visibility = Active is null ? Visibility.Collapsed : Visibility.Visible;
        Relayout();
        StateChanged?.Invoke();
    }

    /// <summary>Goes to a page (zero-based), in every view mode.</summary>
    internal void GoToPage(int page)
    {
        if (Active is not { } session || session.Pages.Count == 0) return;
        session.Page = Math.Clamp(page, 0, session.Pages.Count - 1);
        if (session.Mode == ViewMode.Single) Relayout();
        if (_slots.Count > session.Page && !_slots[session.Page].IsEmpty) _scroller.ScrollToVerticalOffset(_slots[session.Page].Y - PageMargin);
        StateChanged?.Invoke();
    }

    /// <summary>Sets a fixed zoom (1 = the page's actual size); the fit mode ends.</summary>
    internal void SetZoom(double zoom)
    {
        if (Active is not { } session) return;
        session.Fit = null;
        session.Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        KeepPageInView(session);
    }

    internal void SetFit(FitMode fit)
    {
        if (Active is not { } session) return;
        session.Fit = fit;
        if (fit == FitMode.ActualSize) session.Zoom = 1;
        KeepPageInView(session);
    }

    internal void SetMode(ViewMode mode)
    {
        if (Active is not { } session) return;
        session.Mode = mode;
        KeepPageInView(session);
    }

    /// <summary>
    /// The front tab's view, as the other pane of a comparison follows it: its view mode, its zoom
    /// (given as a fixed zoom, so both documents show at one scale), its page and scroll offsets. A
    /// zoom the user set is recorded as actual size; this viewer has no page grid to come back from.
    /// </summary>
    internal ComparisonViewState? ViewState
    {
        get => Active is { } session
            ? new(session.Mode, session.Fit ?? FitMode.ActualSize, session.Zoom, session.Page, _scroller.HorizontalOffset, _scroller.VerticalOffset, null, null)
            : null;
        set
        {
            if (Active is not { } session || value is not { } state) return;
            (session.Mode, session.Fit, session.Zoom) = (state.View, null, state.Zoom);
            session.Page = Math.Clamp(state.Page, 0, Math.Max(0, session.Pages.Count - 1));
            Relayout();
            _scroller.ScrollToHorizontalOffset(state.HorizontalOffset);
            _scroller.ScrollToVerticalOffset(state.VerticalOffset);
            StateChanged?.Invoke();
        }
    }

    /// <summary>The zoom steps of the zoom buttons: a quarter more or less.</summary>
    internal void StepZoom(bool larger)
    {
        if (Active is { } session) SetZoom(larger ? session.Zoom * 1.25 : session.Zoom / 1.25);
    }

    private void KeepPageInView(DocumentSession session)
    {
        int page = session.Page;
        Relayout();
        GoToPage(page);
    }

    /// <summary>Ctrl+wheel zooms; the notches of one gesture are gathered and applied once.</summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control || Active is not { } session) return;
        e.Handled = true;
        bool first = _pendingZoom is null;
        _pendingZoom ??= new DeferredManualZoom(session.Zoom);
        _pendingZoom.QueueScale(e.Delta > 0 ? 1.1 : 1 / 1.1);
        if (first)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                var pending = _pendingZoom;
                _pendingZoom = null;
                if (pending is not null && Active == session) SetZoom(pending.ResolveFromInternal(session.Zoom, MinZoom, MaxZoom));
            });
    }

    private DeferredManualZoom? _pendingZoom;

    /// <summary>
    /// Two fingers zoom the pages about the point between them, through the tab's zoom (a fixed
    /// zoom, as the wheel's). A touch that is no pinch stays the mouse input it was (tools, picking,
    /// links): a manipulation cancelled before a pinch hands its touches on as mouse input.
    /// </summary>
    private void OnPinch(object? sender, ManipulationDeltaEventArgs e)
    {
        if (e.IsInertial) e.Complete();
        else if (Active is null || !_pinched && e.Manipulators.Count() < 2) e.Cancel();
        else
        {
            _pinched = e.Handled = true;
            var pinch = Pinch(e.DeltaManipulation.Scale.X, e.ManipulationOrigin);
            ViewState = ViewState!.Value with { Zoom = pinch.Zoom, HorizontalOffset = pinch.HorizontalOffset, VerticalOffset = pinch.VerticalOffset };
        }
    }

    /// <summary>Where a pinch's step puts the front tab's view: its zoom scaled within the limits, and
    /// the scroll offsets that keep the place under <paramref name="origin"/> (in the scroller) there.</summary>
    private PinchZoomResult Pinch(double scale, Point origin)
    {
        double zoom = Math.Clamp(Active!.Zoom * scale, MinZoom, MaxZoom), grown = zoom / Active.Zoom;
        return new(zoom, (_scroller.HorizontalOffset + origin.X) * grown - origin.X, (_scroller.VerticalOffset + origin.Y) * grown - origin.Y);
    }

    private bool _pinched;

    private void RebuildTabs()
    {
        _tabs.Children.Clear();
        foreach (var session in _sessions)
        {
            var title = new TextBlock
            {
                Text = session.Title + (session.Dirty ? " •" : ""),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, session == Active ? "TextBrush" : "MutedTextBrush");
            var close = new Button { Content = "\uE711", FontFamily = UiKit.IconFont, FontSize = 10, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(3), ToolTip = L("Str_Cmd_CloseTab") };
            close.SetResourceReference(StyleProperty, "BareButton");
            close.Click += (_, _) => CloseRequested?.Invoke(session);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(title);
            row.Children.Add(close);
            var tab = new RetroTabBorder
            {
                Child = row,
                Padding = new Thickness(12, 5, 6, 5),
                BorderThickness = new Thickness(1, 1, 1, 0),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
                Margin = new Thickness(2, 4, 0, 0),
                ToolTip = session.OriginalFile,
            };
            tab.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");
            if (session == Active) tab.SetResourceReference(Border.BackgroundProperty, "ContentPaneBrush");
            else tab.Background = Brushes.Transparent;
            tab.MouseLeftButtonUp += (_, _) => { if (session != Active) Activate(session); };
            tab.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) CloseRequested?.Invoke(session); };
            _tabs.Children.Add(tab);
        }
    }

    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>
    /// One open document (a tab): the file it stands for, the file it shows (the same file, or a
    /// working copy once it was changed), the protection it was opened with, and where the user
    /// left it.
    /// </summary>
    internal sealed partial class DocumentSession
    {
        private static long _revisions;
        private readonly Dictionary<int, (PageReadingText Reading, PageTextRuns Runs)> _text = [];
        private ILookup<int, PdfCommentInfo>? _comments;

        internal DocumentSession(string originalFile, OpenedProtection protection, PdfAccess access, bool untitled = false)
        {
            OriginalFile = originalFile;
            Protection = protection;
            Access = access;
            Untitled = untitled;
        }

        /// <summary>The file a save writes to.</summary>
        internal string OriginalFile { get; set; }

        /// <summary>A document made here (pictures turned into a PDF): its first save asks for a name.</summary>
        internal bool Untitled { get; set; }

        /// <summary>The file shown and rendered.</summary>
        internal string Path { get; private set; } = "";

        internal OpenedProtection Protection { get; }

        /// <summary>What the passwords given allow; an owner password given later unlocks the rest.</summary>
        internal PdfAccess Access { get; set; }

        internal PdfWorkingDocument Document { get; private set; } = null!;

        internal IReadOnlyList<PdfPageInformation> Pages { get; private set; } = [];

        /// <summary>Unique across every document of the process: render caches key on it.</summary>
        internal long Revision { get; private set; }

        internal bool Dirty { get; set; }

        internal int Page { get; set; }

        internal double Zoom { get; set; } = 1;

        /// <summary>The fit the zoom follows; null for a zoom the user set.</summary>
        internal FitMode? Fit { get; set; } = FitMode.FitWidth;

        internal ViewMode Mode { get; set; } = ViewMode.Continuous;

        /// <summary>How the tab is soft-proofed; null or disabled for plain renders.</summary>
        internal PdfDocumentProofSettings? Proof { get; set; }

        /// <summary>Why the page in view is not proofed (a string key), for the status line.</summary>
        internal string? ProofNotice { get; set; }

        /// <summary>The restored proof's profile problem (a string key), kept until a proofed render
        /// tells it (<see cref="PdfViewingFrameConversion.ProofNoticeKeys"/>).</summary>
        internal string? ProofCue { get; set; }

        internal Stack<UndoEntry> Undo { get; } = new();

        internal Stack<UndoEntry> Redo { get; } = new();

        /// <summary>The undo or redo entry that holds what the file has (as opened or last saved)
        /// while the tab shows something else: stepping back to it leaves the tab unchanged.</summary>
        internal UndoEntry? Unchanged { get; set; }

        internal string Title => System.IO.Path.GetFileName(OriginalFile);

        /// <summary>The bytes shown, as the document holds them.</summary>
        internal byte[] Bytes { get; private set; } = [];

        /// <summary>A parse of the bytes shown, for reading text and links.</summary>
        internal PdfDocument Parsed { get; private set; } = null!;

        /// <summary>Opens <paramref name="path"/> as what this tab shows, replacing what it showed; the
        /// markup the file carries comes out of it (all of it after an edit, <paramref name="carried"/>).</summary>
        internal void Load(string path, bool carried = false)
        {
            path = LiftMarkup(path, carried);
            var document = PdfWorkingDocument.Open(path, Protection, !Access.MayModify);
            try
            {
                using var stream = new MemoryStream();
                document.Save(stream);
                byte[] bytes = stream.ToArray();
                var parsed = PdfEngineIntegration.OpenForReading(bytes, Protection);
                var pages = PdfPageInformation.Read(parsed);
                Document?.Close();
                (Document, Path, Bytes, Parsed, Pages) = (document, path, bytes, parsed, pages);
            }
            catch
            {
                document.Close();
                throw;
            }
            Revision = Interlocked.Increment(ref _revisions);
            _text.Clear();
            _comments = null;
            Page = Math.Clamp(Page, 0, Math.Max(0, Pages.Count - 1));
        }

        /// <summary>A page's reading text and its glyph runs, read once.</summary>
        internal (PageReadingText Reading, PageTextRuns Runs) Text(int page)
        {
            if (_text.TryGetValue(page, out var known)) return known;
            var text = new System.Text.StringBuilder();
            var carets = new List<(int Start, int Length)>();
            var info = Pages[page];
            var runs = new PageTextRuns { PdfWidth = info.Width, PdfHeight = info.Height };
            var words = PdfPageContent.Read(Parsed, page).Words;
            for (int word = 0; word < words.Count; word++)
            {
                // Words read with one character between them, as search counts them: a space, or a
                // line break before a word whose middle is not level with the word before, so the
                // reading surface moves and reads by the page's lines. The lines keep their glyphs
                // and box, by which a mark's text is quoted.
                var bounds = words[word].BoundingBox;
                double middle = (bounds.Bottom + bounds.Top) / 2;
                bool level = word > 0 && middle >= words[word - 1].BoundingBox.Bottom && middle <= words[word - 1].BoundingBox.Top;
                if (text.Length > 0) text.Append(level ? ' ' : '\n');
                if (!level) runs.Lines.Add(new RunLine { Start = runs.Chars.Count, Left = bounds.Left, Bottom = bounds.Bottom, Right = bounds.Right, Top = bounds.Top });
                var line = runs.Lines[^1];
                foreach (var letter in words[word].Letters)
                {
                    var box = letter.BoundingBox;
                    carets.Add((text.Length, letter.Value.Length));
                    runs.Chars.Add(new RunChar(letter.Value, box.Left, box.Right, word, runs.Lines.Count - 1,
                        bottom: box.Bottom, top: box.Top, sourceStart: text.Length, sourceLength: letter.Value.Length));
                    text.Append(letter.Value);
                }
                line.Count = runs.Chars.Count - line.Start;
                (line.Left, line.Bottom, line.Right, line.Top) = (Math.Min(line.Left, bounds.Left), Math.Min(line.Bottom, bounds.Bottom),
                    Math.Max(line.Right, bounds.Right), Math.Max(line.Top, bounds.Top));
            }
            runs.NativeSourceText = text.ToString();
            return _text[page] = (new PageReadingText(runs.NativeSourceText, carets), runs);
        }

        /// <summary>The comments the file shown carries (the marks made here are not among them), by
        /// page, read once a revision; a page whose annotations cannot all be read gives those it can.</summary>
        internal ILookup<int, PdfCommentInfo> Comments => _comments ??= PdfCommentReader.Read(Parsed, true, []).ToLookup(comment => comment.PageIndex);

        /// <summary>Frees the document and the render key of its protection.</summary>
        internal void Close() => TabRelease.Release(Document, Protection);
    }
}
