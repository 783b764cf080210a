/*
 * Wraps a DjVu or EPUB input by keeping a private, size-limited copy of its bytes and a read
 * snapshot opened over that same copy, then forwarding page, link, navigation and diagnostic
 * queries to the snapshot. One lock guards the closed flag, the cached read revision and the
 * per-page notice set, and each locked query checks the closed flag before it touches the
 * snapshot. Conversions and raw copies take the byte array under the lock and do the heavy work
 * outside it. Page notices arrive through the callback given to each read revision and raise
 * NoticesChanged when new ones are stored.
 */
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Formats.Djvu;
using KillerPdf.Engine.Formats.Epub;
using KillerPdf.Engine.Writing;

namespace KillerPDF.Services;

/// <summary>
/// Owns a captured copy of a native DjVu or EPUB source and the read snapshot opened from it.
/// </summary>
internal sealed class NativeWorkingDocument : IDisposable
{
    /// <summary>
    /// Default cap used by CaptureSource, 64 MiB; OpenEpub passes 128 MiB instead.
    /// </summary>
    private const int MaximumSourceBytes = 64 * 1024 * 1024;
    /// <summary>
    /// WriteCopyTo writes in 64 KiB slices so cancellation is checked between slices.
    /// </summary>
    private const int CopyChunkBytes = 64 * 1024;

    private readonly byte[] _source;
    private readonly PdfReadSnapshot _snapshot;
    private readonly Lock _sync = new();
    /// <summary>
    /// Keyed by page and code so a repeated notice for the same page is stored once; sorted order
    /// makes DjvuNotices list them by page, then code.
    /// </summary>
    private readonly SortedDictionary<(int PageIndex, string Code), DjvuDiagnostic>
        _pageNotices = new();
    /// <summary>
    /// Revision handed out by CaptureReadRevision while it stays open; cleared by Close.
    /// </summary>
    private PdfCapturedReadRevision? _revision;
    private bool _closed;
    /// <summary>
    /// Volatile because ShowPaginatedPages writes it and ShownPageCount reads it without taking the
    /// lock.
    /// </summary>
    private volatile int _shownPages;

    private NativeWorkingDocument(byte[] source, PdfReadSnapshot snapshot)
    {
        _source = source;
        _snapshot = snapshot;
        // Starts at the snapshot's count at open time; if the snapshot's count later grows, only
        // ShowPaginatedPages raises this value.
        _shownPages = snapshot.PageCount;
    }

    internal static NativeWorkingDocument OpenDjvu(
        ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default)
    {
        // The snapshot is opened over the same array this object keeps, so conversion and
        // WriteCopyTo read exactly the bytes the snapshot was built from.
        var bytes = CaptureSource(source, cancellationToken);
        return new(bytes, PdfReadSnapshot.OpenDjvuOwned(bytes, cancellationToken));
    }

    internal static NativeWorkingDocument OpenEpub(
        ReadOnlyMemory<byte> source, EpubLayoutOptions options,
        CancellationToken cancellationToken = default)
        => OpenEpub(source, options, inBackground: false, cancellationToken);

    internal static NativeWorkingDocument OpenEpub(
        ReadOnlyMemory<byte> source, EpubLayoutOptions options,
        bool inBackground, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(options);
        // EPUB input gets a 128 MiB cap, twice the default.
        var bytes = CaptureSource(source, cancellationToken, 128 * 1024 * 1024);
        // inBackground selects progressive opening, whose progress is exposed through
        // IsPaginating, Pagination and PaginationProgress.
        return new(bytes, inBackground
            ? PdfReadSnapshot.OpenEpubProgressiveOwned(bytes, options, cancellationToken)
            : PdfReadSnapshot.OpenEpubOwned(bytes, options, cancellationToken));
    }

    private static byte[] CaptureSource(
        ReadOnlyMemory<byte> source, CancellationToken cancellationToken,
        int maximum = MaximumSourceBytes)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The size check runs before copying, so oversized input throws without allocating;
        // maximum >> 20 converts bytes to MiB for the message, e.g. 134217728 >> 20 = 128.
        if (source.Length > maximum)
            throw new InvalidDataException(
                $"Native document input exceeds the {maximum >> 20} MiB limit.");
        // The caller may change its buffer after this returns; own a copy.
        return source.ToArray();
    }

    internal PdfDocumentFormat Format => _snapshot.Format;

    /// <summary>Stable SHA-256 of the immutable bytes owned by the snapshot.</summary>
    internal string ContentIdentity => _snapshot.SourceSha256;
    internal int PageCount => _snapshot.PageCount;
    internal int ShownPageCount => _shownPages;

    /// <summary>Reveals all pages currently available in the snapshot, in a single step.
    /// The transition is monotonic.</summary>
    internal (int Before, int After) ShowPaginatedPages()
    {
        // Example: shown 10 with the snapshot now at 25 returns (10, 25); if the snapshot reports
        // fewer, Math.Max keeps 10, so the shown count never drops.
        var before = ShownPageCount;
        var after = Math.Max(before, _snapshot.PageCount);
        _shownPages = after;
        return (before, after);
    }

    internal bool IsPaginating => _snapshot.IsPaginating;
    internal Task Pagination => _snapshot.Pagination;
    internal bool IsClosed
    {
        get { lock (_sync) return _closed; }
    }
    internal (int Completed, int Total) PaginationProgress => _snapshot.PaginationProgress;

    internal Task<bool> WaitForPageAsync(
        int pageIndex, CancellationToken cancellationToken = default) =>
        _snapshot.WaitForPageAsync(pageIndex, cancellationToken);

    internal Task WaitForNavigationTargetAsync(
        string target, CancellationToken cancellationToken = default) =>
        _snapshot.WaitForNavigationTargetAsync(target, cancellationToken);

    internal int UnavailableChapterCount => _snapshot.ChapterDiagnostics.Count;
    internal IReadOnlyList<EpubChapterDiagnostic> ChapterDiagnostics =>
        _snapshot.ChapterDiagnostics;
    internal IReadOnlyList<EpubChapterDiagnostic> ContentDiagnostics =>
        _snapshot.ContentDiagnostics;
    internal IReadOnlyList<EpubIgnoredDeclarations> IgnoredDeclarations =>
        _snapshot.IgnoredDeclarations;
    internal IReadOnlyList<int> ReadingOrder => _snapshot.ReadingOrder;
    /// <summary>
    /// True when any EPUB chapter or content diagnostic or any DjVu notice exists; DjvuNotices
    /// builds a new list on each read.
    /// </summary>
    internal bool HasOmissions => ChapterDiagnostics.Count > 0 ||
        ContentDiagnostics.Count > 0 || DjvuNotices.Count > 0;
    internal IReadOnlyList<DjvuDiagnostic> DjvuNotices
    {
        get
        {
            // The filter is deferred and runs inside the lock when AddRange enumerates it;
            // snapshot-wide notices come first, then per-page ones in key order.
            var snapshot = _snapshot.DjvuDiagnostics
                .Where(NativeDocumentDiagnostics.RaisesNotice);
            lock (_sync)
            {
                var notices = new List<DjvuDiagnostic>();
                notices.AddRange(snapshot);
                notices.AddRange(_pageNotices.Values);
                return notices.AsReadOnly();
            }
        }
    }

    /// <summary>Raised when a new page notice is recorded.</summary>
    internal event Action? NoticesChanged;

    /// <summary>
    /// Callback wired into each read revision; notices with no page index, or that raise no notice,
    /// are dropped, and nothing is stored after Close.
    /// </summary>
    private void RecordTextNotices(IReadOnlyList<DjvuDiagnostic> notices)
    {
        var changed = false;
        lock (_sync)
        {
            if (_closed)
                return;
            foreach (var notice in notices)
            {
                if (notice.PageIndex is not { } page ||
                    !NativeDocumentDiagnostics.RaisesNotice(notice))
                    continue;
                // TryAdd returns false for a page and code pair already held, so repeats leave
                // changed false and do not raise the event.
                changed |= _pageNotices.TryAdd((page, notice.Code), notice);
            }
        }
        // The event is raised after the lock is released, so handlers do not run while holding it.
        if (changed)
            NoticesChanged?.Invoke();
    }

    /// <summary>
    /// Converts the DjVu source to PDF bytes.
    /// </summary>
    internal byte[] ConvertDjvuToPdf(CancellationToken cancellationToken = default) =>
        ConvertDjvuToPdf([], cancellationToken);

    /// <summary>
    /// Converts while also collecting the diagnostics produced for this document.
    /// </summary>
    internal byte[] ConvertDjvuToPdf(
        ICollection<DjvuDiagnostic> notices,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notices);
        cancellationToken.ThrowIfCancellationRequested();
        byte[] bytes;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            if (Format != PdfDocumentFormat.Djvu)
                throw new NotSupportedException("DjVu conversion requires a DjVu document.");
            // Only the array reference is taken under the lock; decoding and encoding run outside
            // it, so other queries are not blocked, and a later Close does not stop a conversion
            // already running.
            bytes = _source;
        }
        var document = DjvuDocument.OpenOwned(bytes, cancellationToken);
        return document.ConvertToPdf(new DjvuPdfConversionOptions
        {
            JpegEncoder = (pixels, width, height, components, quality) =>
                NativeWicJpegEncoder.EncodePhoto(
                    pixels, width, height, components, quality, cancellationToken),
            JpegQuality = 100,
        }, notices, cancellationToken);
    }

    internal byte[] ConvertEpubToPdf(
        EpubPdfConversionOptions options,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        byte[] bytes;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            if (Format != PdfDocumentFormat.Epub)
                throw new NotSupportedException("EPUB conversion requires an EPUB document.");
            bytes = _source;
        }
        // A separate EpubDocument is opened over the captured bytes instead of reusing the
        // snapshot, and the caller's options pass straight through.
        var document = EpubDocument.Open(bytes, cancellationToken);
        return document.ConvertToPdf(options, cancellationToken);
    }

    internal PdfReadPageGeometry GetNativePageGeometry(
        int pageIndex, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            return _snapshot.GetPageGeometry(pageIndex);
        }
    }

    internal IReadOnlyList<PdfReadLinkRegion> ReadLinkRegions(
        int pageIndex, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            return _snapshot.ReadLinkRegions(pageIndex, cancellationToken);
        }
    }

    internal IReadOnlyList<PdfReadNavigationEntry> ReadNavigation(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            return _snapshot.ReadNavigation(cancellationToken);
        }
    }

    internal PdfReadNavigationDestination ResolveNavigationTarget(
        string target, int? currentPageIndex = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            return _snapshot.ResolveNavigationTarget(
                target, currentPageIndex, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the retained read revision for this source, creating a new one when none is
    /// open.
    /// </summary>
    internal PdfCapturedReadRevision CaptureReadRevision()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            var revision = _revision;
            // The cached revision is reused while open; a missing or closed one is replaced by a
            // new revision that reports notices through RecordTextNotices.
            if (revision is { IsClosed: false })
                return revision;
            return _revision = new PdfCapturedReadRevision(
                _snapshot, RecordTextNotices);
        }
    }

    internal void WriteCopyTo(Stream destination, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
            throw new ArgumentException("The destination must be writable.", nameof(destination));
        byte[] bytes;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            bytes = _source;
        }
        // Example: a 150 KiB source is written as 64, 64 and 22 KiB slices; an empty source writes
        // nothing.
        for (var offset = 0; offset < bytes.Length; offset += CopyChunkBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = Math.Min(CopyChunkBytes, bytes.Length - offset);
            destination.Write(bytes.AsSpan(offset, count));
        }
        // A final check reports cancellation that arrived during the last write.
        cancellationToken.ThrowIfCancellationRequested();
    }

    internal void Close()
    {
        PdfCapturedReadRevision? revision;
        lock (_sync)
        {
            // Later calls return at once, so Dispose after Close does nothing more.
            if (_closed)
                return;
            _closed = true;
            revision = _revision;
            _revision = null;
        }
        // Revision disposal and layout release run after the lock is released.
        revision?.Dispose();
        _snapshot.ReleaseLayout();
    }

    public void Dispose() => Close();
}
