using System.Security.Cryptography;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Formats.Djvu;
using KillerPdf.Engine.Formats.Epub;
using KillerPdf.Engine.Rendering;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A DjVu or EPUB document held for reading: its pages' geometry, renders, text and links, and
/// what of it could not be kept. It owns the bytes it was opened on. An EPUB is paginated into the
/// plain text flow of <see cref="EpubDocument"/>, at once or in the background, when the page count
/// grows chapter by chapter; a DjVu has the blank pages of the <see cref="DjvuDocument"/> stand-in.
/// </summary>
public sealed class PdfReadSnapshot
{
    /// <summary>Chapter PDFs kept for rendering; the pages read last are the ones read next.</summary>
    private const int RenderedChapters = 3;

    private readonly Lock _sync = new();
    private readonly DjvuDocument? _djvu;
    private readonly EpubDocument? _epub;
    private readonly EpubPageSetup? _setup;
    private readonly List<EpubPage> _pages = [];
    private readonly Dictionary<string, (int Page, double Top)> _targets = [];
    private readonly List<EpubChapterDiagnostic> _refusals = [];
    private readonly List<EpubChapterDiagnostic> _omissions = [];
    private readonly List<(int First, PdfPageRenderer Renderer)> _rendered = [];
    private readonly CancellationTokenSource _release = new();
    private TaskCompletionSource _grown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _chaptersDone;
    private bool _finished;

    private PdfReadSnapshot(byte[] source, PdfDocumentFormat format)
        => (Format, SourceSha256) = (format, Convert.ToHexString(SHA256.HashData(source)));

    private PdfReadSnapshot(byte[] source, DjvuDocument djvu) : this(source, PdfDocumentFormat.Djvu)
        => (_djvu, _finished) = (djvu, true);

    private PdfReadSnapshot(byte[] source, EpubDocument epub, EpubLayoutOptions options) : this(source, PdfDocumentFormat.Epub)
    {
        if (!EpubLayoutOptions.FitsPageLimits(options.PageWidthCss, options.PageHeightCss, options.MarginCss, options.FontSizeCss))
            throw new ArgumentOutOfRangeException(nameof(options), "The page and margin leave no room to lay the text out.");
        _epub = epub;
        _setup = epub.Setup(options.PageWidthCss * 0.75, options.PageHeightCss * 0.75, options.MarginCss * 0.75, options.FontSizeCss * 0.75,
            options.Font, options.FontFaceResolver);
    }

    public PdfDocumentFormat Format { get; }

    /// <summary>Upper-case hex SHA-256 of the bytes the snapshot owns.</summary>
    public string SourceSha256 { get; }

    /// <summary>Background pagination; complete for a DjVu and for an EPUB paginated at open.</summary>
    public Task Pagination { get; private set; } = Task.CompletedTask;

    public int PageCount
    {
        get { lock (_sync) return _djvu?.Pages.Count ?? _pages.Count; }
    }

    public bool IsPaginating
    {
        get { lock (_sync) return !_finished; }
    }

    /// <summary>Chapters laid out against chapters in the book; for a DjVu, its pages twice.</summary>
    public (int Completed, int Total) PaginationProgress
    {
        get { lock (_sync) return _djvu is not null ? (_djvu.Pages.Count, _djvu.Pages.Count) : (_chaptersDone, _epub!.Chapters.Count); }
    }

    /// <summary>Chapters refused: their document is missing or malformed, or their layout failed.</summary>
    public IReadOnlyList<EpubChapterDiagnostic> ChapterDiagnostics
    {
        get { lock (_sync) return [.. _refusals]; }
    }

    /// <summary>Content left out of chapters laid out so far.</summary>
    public IReadOnlyList<EpubChapterDiagnostic> ContentDiagnostics
    {
        get { lock (_sync) return [.. _omissions]; }
    }

    public IReadOnlyList<EpubIgnoredDeclarations> IgnoredDeclarations => _epub?.IgnoredDeclarations ?? [];

    /// <summary>Spine indexes in the order the chapters are laid out.</summary>
    public IReadOnlyList<int> ReadingOrder => _epub?.Chapters.Select(chapter => chapter.SpineIndex).ToArray() ?? [];

    /// <summary>What the DjVu container read skipped.</summary>
    public IEnumerable<DjvuDiagnostic> DjvuDiagnostics => _djvu?.Diagnostics ?? [];

    /// <exception cref="InvalidDataException">The bytes are no DjVu document with pages.</exception>
    public static PdfReadSnapshot OpenDjvuOwned(byte[] source, CancellationToken cancellationToken)
        => new(source, DjvuDocument.OpenOwned(source, cancellationToken));

    /// <summary>Opens and paginates the whole book before returning.</summary>
    /// <exception cref="InvalidDataException">The bytes are no EPUB with a readable chapter.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The page in <paramref name="options"/> cannot be laid out.</exception>
    public static PdfReadSnapshot OpenEpubOwned(byte[] source, EpubLayoutOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var snapshot = new PdfReadSnapshot(source, EpubDocument.Open(source, cancellationToken), options);
        snapshot.Paginate(options.ChapterProgress, cancellationToken);
        return snapshot;
    }

    /// <summary>Opens the book and paginates it in the background: pages appear chapter by chapter.
    /// A cancellation, or <see cref="ReleaseLayout"/>, ends pagination where it is.</summary>
    public static PdfReadSnapshot OpenEpubProgressiveOwned(byte[] source, EpubLayoutOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var snapshot = new PdfReadSnapshot(source, EpubDocument.Open(source, cancellationToken), options);
        var release = snapshot._release.Token;
        snapshot.Pagination = Task.Run(() =>
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, release);
            try
            {
                snapshot.Paginate(options.ChapterProgress, stop.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
        return snapshot;
    }

    /// <summary>True once the page exists; false when pagination ended without reaching it.</summary>
    public async Task<bool> WaitForPageAsync(int pageIndex, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        return await WaitAsync(() => pageIndex < (_djvu?.Pages.Count ?? _pages.Count), cancellationToken);
    }

    /// <summary>Completes once the target can be resolved, or pagination has ended.</summary>
    public Task WaitForNavigationTargetAsync(string target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        return WaitAsync(() => Find(target, null) is not null, cancellationToken);
    }

    public PdfReadPageGeometry GetPageGeometry(int pageIndex)
    {
        lock (_sync)
        {
            if (_djvu is not null)
            {
                var page = _djvu.Pages[Checked(pageIndex)];
                return new(page.WidthPoints, page.HeightPoints, page.Rotation, page.Width, page.Height);
            }
            Checked(pageIndex);
            return new(_setup!.Width, _setup.Height, 0, _setup.Width / 0.75, _setup.Height / 0.75);
        }
    }

    /// <summary>The page at the asked size; a DjVu page is blank, with a diagnostic saying its image
    /// was omitted.</summary>
    /// <exception cref="NotSupportedException">The options ask for an enabled soft proof.</exception>
    public PdfRenderedFrame RenderPage(int pageIndex, PdfRenderOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (_djvu is null)
        {
            var (first, renderer) = Renderer(pageIndex);
            return renderer.Render(pageIndex - first, options, cancellationToken);
        }
        lock (_sync) Checked(pageIndex);
        if (options.Proof?.Enabled == true)
            throw new NotSupportedException("Soft proofing through a printer ICC profile is not available.");
        if (options.Width <= 0 || options.Height <= 0 || (long)options.Width * options.Height * 4 > options.MaximumBytes)
            throw new ArgumentOutOfRangeException(nameof(options), "The render size must be positive and within its memory limit.");
        cancellationToken.ThrowIfCancellationRequested();
        var pixels = new byte[(long)options.Width * options.Height * 4];
        if (!options.TransparentBackground) Array.Fill(pixels, (byte)255);
        return new(options.Width, options.Height, pixels, ["The DjVu page image was omitted: DjVu images are not decoded here."]);
    }

    /// <summary>The part of the page render at <paramref name="options"/>' size that the rectangle
    /// (pixels from the render's top-left corner) covers, clipped to the render.</summary>
    public PdfRenderedFrame RenderPageRegion(int pageIndex, PdfRenderOptions options, int left, int top, int width, int height, CancellationToken cancellationToken)
    {
        var page = RenderPage(pageIndex, options, cancellationToken);
        int x0 = Math.Max(0, left), y0 = Math.Max(0, top), x1 = Math.Min(page.Width, left + width), y1 = Math.Min(page.Height, top + height);
        if (x1 <= x0 || y1 <= y0) throw new ArgumentOutOfRangeException(nameof(width), "The region lies outside the page.");
        var pixels = new byte[(long)(x1 - x0) * (y1 - y0) * 4];
        for (int y = y0; y < y1; y++)
            page.Pixels.Span.Slice((y * page.Width + x0) * 4, (x1 - x0) * 4).CopyTo(pixels.AsSpan((y - y0) * (x1 - x0) * 4));
        return new(x1 - x0, y1 - y0, pixels, page.Diagnostics);
    }

    /// <summary>The page's text with a box for each word; a DjVu page has none.</summary>
    public PdfReadTextPage ReadTextPage(int pageIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_djvu is null) return EpubLayout.Text(_pages[Checked(pageIndex)]);
            return new("", [], _djvu.Pages[Checked(pageIndex)].HasText ? [DjvuDocument.TextNotConverted(pageIndex)] : []);
        }
    }

    public string ReadPageText(int pageIndex, CancellationToken cancellationToken) => ReadTextPage(pageIndex, cancellationToken).Text;

    public IReadOnlyList<PdfReadLinkRegion> ReadLinkRegions(int pageIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync) return _djvu is null ? EpubLayout.Links(_pages[Checked(pageIndex)]) : [];
    }

    /// <summary>The book's table of contents; a DjVu's bookmarks are not read.</summary>
    public IReadOnlyList<PdfReadNavigationEntry> ReadNavigation(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return _epub?.Navigation ?? [];
    }

    /// <summary>
    /// Where a navigation or link target leads. A bare <c>#fragment</c> or a relative href is read
    /// against the chapter of <paramref name="currentPageIndex"/>; an unknown fragment leads to the
    /// top of its chapter.
    /// </summary>
    /// <exception cref="ArgumentException">The target is not in the pages laid out.</exception>
    public PdfReadNavigationDestination ResolveNavigationTarget(string target, int? currentPageIndex, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
            return Find(target, currentPageIndex) is { } found
                ? new(found.Page, found.Top)
                : throw new ArgumentException("The target '" + target + "' is not in the document.", nameof(target));
    }

    /// <summary>Stops background pagination and lets go of the pages and their renders.</summary>
    public void ReleaseLayout()
    {
        _release.Cancel();
        TaskCompletionSource grown;
        lock (_sync)
        {
            _pages.Clear();
            _targets.Clear();
            _rendered.Clear();
            _finished = true;
            (grown, _grown) = (_grown, new(TaskCreationOptions.RunContinuationsAsynchronously));
        }
        grown.TrySetResult();
    }

    private void Paginate(Action<int, int>? progress, CancellationToken cancellationToken)
    {
        var epub = _epub!;
        try
        {
            foreach (var chapter in epub.Chapters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int first;
                lock (_sync) first = _pages.Count;
                var targets = new Dictionary<string, (int Page, double Top)>();
                var omissions = new List<EpubChapterDiagnostic>();
                var refusal = chapter.Refusal;
                List<EpubPage> pages = [];
                if (chapter.Body is not null)
                {
                    try
                    {
                        pages = EpubLayout.Chapter(epub, chapter, _setup!, first, targets, omissions, cancellationToken);
                    }
                    catch (Exception error) when (error is not (OperationCanceledException or OutOfMemoryException))
                    {
                        refusal = new(chapter.SpineIndex, chapter.Href, EpubOmissionReason.LayoutFailed, null, error.Message);
                    }
                }
                TaskCompletionSource grown;
                int done;
                lock (_sync)
                {
                    if (_release.IsCancellationRequested) return;
                    _pages.AddRange(pages);
                    foreach (var (key, target) in targets) _targets.TryAdd(key, target);
                    _omissions.AddRange(omissions);
                    if (refusal is not null) _refusals.Add(refusal);
                    done = ++_chaptersDone;
                    (grown, _grown) = (_grown, new(TaskCreationOptions.RunContinuationsAsynchronously));
                }
                grown.TrySetResult();
                progress?.Invoke(done, epub.Chapters.Count);
            }
        }
        finally
        {
            TaskCompletionSource grown;
            lock (_sync)
            {
                _finished = true;
                grown = _grown;
            }
            grown.TrySetResult();
        }
    }

    /// <summary>Waits, chapter by chapter, until <paramref name="reached"/> (read under the lock)
    /// holds or pagination ends; returns which.</summary>
    private async Task<bool> WaitAsync(Func<bool> reached, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task grown;
            lock (_sync)
            {
                if (reached()) return true;
                if (_finished) return false;
                grown = _grown.Task;
            }
            await grown.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The page and height a target leads to, if laid out; called under the lock.</summary>
    private (int Page, double Top)? Find(string target, int? currentPageIndex)
    {
        var candidates = new List<string> { target };
        if (currentPageIndex is { } current && current >= 0 && current < _pages.Count)
            candidates.Add(EpubLayout.Resolve(_pages[current].Path, target));
        foreach (string candidate in candidates)
        {
            if (_targets.TryGetValue(candidate, out var found)) return found;
            int hash = candidate.IndexOf('#');
            if (hash > 0 && _targets.TryGetValue(candidate[..hash], out found)) return found;
        }
        return null;
    }

    /// <summary>A renderer over the PDF of the page's chapter, and the chapter's first page index.</summary>
    private (int First, PdfPageRenderer Renderer) Renderer(int pageIndex)
    {
        var builder = new PdfDocumentBuilder();
        int first;
        lock (_sync)
        {
            int spine = _pages[Checked(pageIndex)].SpineIndex;
            first = pageIndex;
            while (first > 0 && _pages[first - 1].SpineIndex == spine) first--;
            foreach (var (start, known) in _rendered)
                if (start == first) return (start, known);
            for (int index = first; index < _pages.Count && _pages[index].SpineIndex == spine; index++)
                builder.AddPage(_setup!.Width, _setup.Height, EpubLayout.Draw(_pages[index]));
        }
        var renderer = new PdfPageRenderer(PdfDocument.Open(builder.Build()));
        lock (_sync)
        {
            if (_rendered.Count == RenderedChapters) _rendered.RemoveAt(0);
            _rendered.Add((first, renderer));
        }
        return (first, renderer);
    }

    /// <summary>The index, when the page exists; called under the lock.</summary>
    private int Checked(int pageIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, _djvu?.Pages.Count ?? _pages.Count);
        return pageIndex;
    }
}

/// <summary>A page's size in points before its rotation (clockwise degrees), and in pixels: a DjVu
/// page's own, an EPUB page's CSS pixels.</summary>
public sealed record PdfReadPageGeometry(double WidthPoints, double HeightPoints, int IntrinsicRotation, double Width, double Height);

/// <summary>A link on a page: its box (points, from the page's lower-left corner) and the target
/// that <see cref="PdfReadSnapshot.ResolveNavigationTarget"/> reads, or a web address.</summary>
public sealed record PdfReadLinkRegion(PdfContentBounds Bounds, string Target);

/// <summary>An entry of the table of contents at its depth (0 at the top); a heading without a
/// link has no target.</summary>
public sealed record PdfReadNavigationEntry(string Title, string? Target, int Level);

/// <summary>Where a target leads: the page, and the height on it in points from its bottom.</summary>
public sealed record PdfReadNavigationDestination(int PageIndex, double Top);
