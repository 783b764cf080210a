/*
 * Holds a read-only capture of one document state and lends render access through leases. The
 * state is either an authenticated PdfDocument, whose page geometry is read once, or a
 * PdfReadSnapshot, whose page list can keep growing while it paginates. Rent counts each lease in
 * _active, reuses the single idle session when there is one, and links the caller's token with
 * _closing; disposing a Lease hands its session back through Return. Dispose marks the revision
 * closed and cancels _closing. The closing source itself is disposed by whichever of Dispose or
 * the last returning lease finds every lease returned after cancellation.
 */
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Formats.Djvu;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Services;

/// <summary>
/// A captured read revision of a document: either an authenticated document
/// or a native read snapshot. Rendering borrows one pooled session through a
/// lease; disposing the revision cancels outstanding leases.
/// </summary>
internal sealed class PdfCapturedReadRevision : IDisposable, IVisibleRegionSource
{
    /// <summary>
    /// A new identifier for each instance, so two captures of identical content still differ.
    /// </summary>
    internal Guid Id { get; } = Guid.NewGuid();
    private readonly IReadOnlyList<PdfPageInformation> _pages;
    private readonly List<PdfPageInformation> _grownPages = [];

    internal PdfCapturedReadRevision(
        PdfDocument document,
        string contentIdentity)
    {
        // Fails before reading anything, so a document still awaiting authentication is never
        // captured.
        if (!document.CanReadPageContent)
            throw new InvalidOperationException(
                "Authenticate the document before capturing page content.");
        _document = document;
        _pages = PdfPageInformation.Read(document);
        ContentIdentity = contentIdentity;
        Format = PdfDocumentFormat.Pdf;
    }

    internal PdfDocumentFormat Format { get; }

    /// <summary>
    /// Here ContentIdentity is the snapshot's source hash, and geometry is built through
    /// GrowNativePages instead of being read up front.
    /// </summary>
    internal PdfCapturedReadRevision(
        PdfReadSnapshot snapshot,
        Action<IReadOnlyList<DjvuDiagnostic>>? textNotices = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _native = snapshot;
        _nativePages = snapshot;
        _textNotices = textNotices;
        _pages = [];
        // _sync has a field initializer, so it exists before this constructor body runs and
        // GrowNativePages can lock it.
        GrowNativePages();
        ContentIdentity = snapshot.SourceSha256;
        Format = snapshot.Format;
    }

    private readonly Action<IReadOnlyList<DjvuDiagnostic>>? _textNotices;

    /// <summary>
    /// Only non-empty diagnostic lists reach the listener, and nothing happens when no listener was
    /// given.
    /// </summary>
    private void ReportTextNotices(PdfReadTextPage page)
    {
        if (page.Diagnostics.Count > 0)
            _textNotices?.Invoke(page.Diagnostics);
    }

    private readonly PdfReadSnapshot? _nativePages;
    /// <summary>
    /// Appends geometry for pages the snapshot has added since the last call. Entries are never
    /// removed or replaced, so an index checked once stays valid. For example, with 3 entries
    /// recorded and a PageCount of 5, pages 3 and 4 are appended. Origin and user unit are fixed at
    /// 0 and 1, and width and height come in points.
    /// </summary>
    private void GrowNativePages()
    {
        var snapshot = _nativePages;
        if (snapshot is null) return;
        using var _ = _sync.EnterScope();
        for (int i = _grownPages.Count, count = snapshot.PageCount;
            i < count; ++i)
        {
            var geometry = snapshot.GetPageGeometry(i);
            _grownPages.Add(new PdfPageInformation {
                Left = 0, Bottom = 0,
                Width = geometry.WidthPoints,
                Height = geometry.HeightPoints,
                UserUnit = 1,
                Rotation = geometry.IntrinsicRotation
            });
        }
    }
    internal string ContentIdentity { get; }
    /// <summary>
    /// For snapshots the count is refreshed on each read, so it can rise between calls while
    /// pagination runs.
    /// </summary>
    internal int PageCount
    {
        get
        {
            if (_nativePages is null) return _pages.Count;
            GrowNativePages();
            using var _ = _sync.EnterScope();
            return _grownPages.Count;
        }
    }
    internal bool IsPaginating => _nativePages?.IsPaginating == true;
    internal (int Completed, int Total) PaginationProgress =>
        _nativePages?.PaginationProgress ?? default;
    /// <summary>
    /// A faulted or canceled pagination task ends the wait quietly. Only cancellation of the
    /// caller's token is reported, as OperationCanceledException.
    /// </summary>
    internal void WaitForPagination(CancellationToken cancellationToken)
    {
        var snapshot = _nativePages;
        if (snapshot is null || !snapshot.IsPaginating) return;
        try { snapshot.Pagination.Wait(cancellationToken); }
        catch (AggregateException) { }
        cancellationToken.ThrowIfCancellationRequested();
    }
    internal bool IsClosed
    { get { using var _ = _sync.EnterScope(); return _closed; } }
    private readonly Lock _sync = new();
    private readonly CancellationTokenSource _closing = new();
    private PdfDocument? _document;
    private PdfReadSnapshot? _native;
    private IRenderSession? _idle;
    /// <summary>
    /// Leases rented and not yet returned; _closing is not disposed while this is above zero.
    /// </summary>
    private int _active;
    private bool _closed;
    /// <summary>
    /// Set once Dispose has called Cancel. Until then a returning lease must not dispose _closing,
    /// or Cancel would run on a disposed source.
    /// </summary>
    private bool _cancellationIssued;
    /// <summary>
    /// Keeps _closing from being disposed twice when Dispose and a final Return race.
    /// </summary>
    private bool _cancellationDisposed;

    internal PdfPageInformation GetPageGeometry(int pageIndex)
    {
        // Reading PageCount grows the list before the bounds check, so the later read under the
        // lock finds the entry.
        if (_nativePages is not null)
        {
            if (pageIndex < 0 || pageIndex >= PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            using var _ = _sync.EnterScope();
            return _grownPages[pageIndex];
        }
        if (pageIndex < 0 || pageIndex >= _pages.Count)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        return _pages[pageIndex];
    }

    /// <summary>
    /// _active is raised inside the same lock that checks _closed. That keeps _closing alive for
    /// the rest of this method, so reading its token below cannot hit a disposed source.
    /// </summary>
    internal Lease Rent(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PdfDocument? document; PdfReadSnapshot? native;
        IRenderSession? session;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            cancellationToken.ThrowIfCancellationRequested();
            document = _document;
            native = _native;
            ++_active;
            session = _idle;
            _idle = null;
        }

        CancellationTokenSource? cancellation = null;
        try
        {
            // The lease's token fires when the caller cancels or when the revision is disposed.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _closing.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // A native snapshot renders itself; a captured document gets a
            // render session over its already read page geometry.
            session ??= native is not null
                ? new OwnedRenderSession(native)
                : new OwnedRenderSession(
                    PdfPageRenderSession.OpenCapturedDocument(
                        document!, _pages));
            cancellation.Token.ThrowIfCancellationRequested();
            return new Lease(this, session, cancellation, native);
        }
        catch
        {
            // Undoes the rent: Return lowers _active and parks or disposes the session, which is
            // null if opening failed.
            cancellation?.Dispose();
            Return(session);
            throw;
        }
    }

    /// <summary>
    /// Keeps at most one idle session, and none after close; surplus sessions are disposed outside
    /// the lock.
    /// </summary>
    private void Return(IRenderSession? session)
    {
        bool disposeCancellation;
        lock (_sync)
        {
            --_active;
            if (!_closed && _idle is null)
            {
                _idle = session;
                session = null;
            }
            disposeCancellation = ReleaseCancellation();
        }
        session?.Dispose();
        if (disposeCancellation) _closing.Dispose();
    }

    private bool ReleaseCancellation()
    {
        // Decided under the lock together with the in-flight count, so the
        // closing source is disposed exactly once and only after the last
        // lease has returned.
        if (!_closed || !_cancellationIssued || _active != 0
            || _cancellationDisposed) return false;
        _cancellationDisposed = true;
        return true;
    }

    /// <summary>
    /// Only the first call proceeds, and later calls return immediately. Clearing _document and
    /// _native drops the closed revision's references, and leases already out see the cancellation
    /// through their linked tokens.
    /// </summary>
    public void Dispose()
    {
        IRenderSession? session;
        lock (_sync)
        {
            if (_closed) return;
            _closed = true;
            _document = null;
            _native = null;
            session = _idle;
            _idle = null;
        }
        try { _closing.Cancel(); }
        finally
        {
            // The idle session is disposed here; an active lease's session
            // is disposed when that lease returns it.
            session?.Dispose();
            bool disposeCancellation;
            lock (_sync)
            {
                // From here on, a returning lease, or this call if no lease is active, may dispose
                // _closing.
                _cancellationIssued = true;
                disposeCancellation = ReleaseCancellation();
            }
            if (disposeCancellation) _closing.Dispose();
        }
    }

    internal sealed class Lease : IVisibleRegionLease
    {
        public Lease(
            PdfCapturedReadRevision owner,
            IRenderSession session,
            CancellationTokenSource cancellation,
            PdfReadSnapshot? nativeSnapshot = null)
        {
            _owner = owner;
            _cancellation = cancellation;
            _session = session;
            _nativeSnapshot = nativeSnapshot;
        }

        /// <summary>
        /// Size comes from the owner's geometry, so it works for both kinds of revision and needs
        /// no live session.
        /// </summary>
        public (int Width, int Height) Dimensions(
            int pageIndex, int maximumWidth, int maximumHeight)
            => NativeFrameRendering.FittedSize(
                _owner.GetPageGeometry(pageIndex), maximumWidth, maximumHeight);

        public PdfRenderedFrame RenderFrameRegion(int pageIndex,
            int maximumWidth, int maximumHeight, VisibleRenderRegion region,
            CancellationToken cancellationToken,
            PdfDocumentProofSettings? proof = null)
        {
            if (_session is null)
                throw new ObjectDisposedException(nameof(Lease));
            // Region renders need the captured native snapshot.
            if (_nativeSnapshot is null)
                throw new NotSupportedException("Region renders are available only for captured native documents.");
            // The caller's token is checked only at entry, while the lease's token is also passed
            // into the render and checked after it.
            cancellationToken.ThrowIfCancellationRequested();
            _cancellation.Token.ThrowIfCancellationRequested();
            var (width, height) = Dimensions(
                pageIndex, maximumWidth, maximumHeight);
            // The options carry the fitted full-page size, and the region's own coordinates are
            // passed separately. Working memory is capped at 536,870,912 bytes, the same cap as
            // the reservation.
            var options = new PdfRenderOptions(
                width, height, false, true, true,
                536870912L) { Proof = proof };
            // Gamut warnings are marked on the rendered region.
            var frame = _nativeSnapshot.RenderPageRegion(
                pageIndex, options, region.Left, region.Top, region.Width,
                region.Height, _cancellation.Token).WithGamutWarningsMarked(
                _cancellation.Token);
            _cancellation.Token.ThrowIfCancellationRequested();
            return frame;
        }


        public PdfRenderedPage RenderRegion(
            int pageIndex, int maximumWidth, int maximumHeight,
            int left, int top, int width, int height,
            CancellationToken cancellationToken = default)
        {
            // Example: with a page fitted to 800 × 1000 and a request for left 100, top 200, width
            // 300 and height 400, the region is that 300 × 400 rectangle inside an 800 × 1000
            // parent.
            var (fittedWidth, fittedHeight) = Dimensions(
                pageIndex, maximumWidth, maximumHeight);
            // `left/top` are the requested sub-rectangle, while the
            // fitted dimensions remain the unclipped parent.
            var frame = RenderFrameRegion(pageIndex, maximumWidth,
                maximumHeight, new VisibleRenderRegion(
                    left, top, width, height, left, top, fittedWidth,
                    fittedHeight), cancellationToken);
            // The frame is converted with ToSrgbBgra32 under the lease token and tagged as an
            // Engine render.
            return new PdfRenderedPage(frame.Width, frame.Height,
                frame.ToSrgbBgra32(_cancellation.Token),
                PdfRenderBackend.Engine);
        }

        internal PdfReadTextPage ReadNativeTextPage(int pageIndex)
        {
            if (_session is null)
                throw new ObjectDisposedException(nameof(Lease));
            _cancellation.Token.ThrowIfCancellationRequested();
            var text = (_nativeSnapshot
                ?? throw new NotSupportedException(
                    "Native text is available only for captured native documents.")
            ).ReadTextPage(pageIndex, _cancellation.Token);
            _cancellation.Token.ThrowIfCancellationRequested();
            // Diagnostics from the text page go to the owner's listener.
            _owner.ReportTextNotices(text);
            return text;
        }

        internal string ReadNativeText(int pageIndex)
        {
            if (_session is null)
                throw new ObjectDisposedException(nameof(Lease));
            _cancellation.Token.ThrowIfCancellationRequested();
            var native = _nativeSnapshot
                ?? throw new NotSupportedException(
                    "Native text is available only for captured native documents.");
            // DjVu text goes through ReadNativeTextPage so that its diagnostics still reach the
            // owner's listener.
            if (native.Format == PdfDocumentFormat.DjVu)
                return ReadNativeTextPage(pageIndex).Text;
            var value = native.ReadPageText(
                pageIndex, _cancellation.Token);
            _cancellation.Token.ThrowIfCancellationRequested();
            return value;
        }

        internal PdfRenderedFrame RenderFrame(
            int pageIndex, PdfRenderOptions options)
        {
            // Read the field once so a racing Dispose cannot clear it
            // between the check and the call.
            var session = _session;
            if (session is null)
                throw new ObjectDisposedException(nameof(Lease));
            _cancellation.Token.ThrowIfCancellationRequested();
            var frame = session.RenderFrame(
                pageIndex, options, _cancellation.Token);
            _cancellation.Token.ThrowIfCancellationRequested();
            return frame;
        }

        public void Dispose()
        {
            // The exchange makes repeat calls no-ops. The linked source is disposed before Return,
            // so it is unregistered from _closing before Return can let _closing be disposed.
            var session = Interlocked.Exchange(ref _session, null);
            if (session is null) return;
            _nativeSnapshot = null;
            _cancellation.Dispose();
            _owner.Return(session);
        }

        private readonly PdfCapturedReadRevision _owner;
        private readonly CancellationTokenSource _cancellation;
        private IRenderSession? _session;
        private PdfReadSnapshot? _nativeSnapshot;
    }

    internal interface IRenderSession : IDisposable
    {
        PdfRenderedFrame RenderFrame(int pageIndex,
            PdfRenderOptions options, CancellationToken cancellationToken);
    }

    IVisibleRegionLease IVisibleRegionSource.RentRegion(
        CancellationToken cancellationToken)
        => Rent(cancellationToken);

    /// <summary>
    /// The monitor flag is not used here, so ordinary and monitor renders both use 40. Example: a
    /// proof region with maximum 1000 reserves 64,000,000 bytes plus any working bytes, capped at
    /// 536,870,912.
    /// </summary>
    long IVisibleRegionSource.RegionReservation(
        int pageIndex, int maximum, bool proof, bool monitor)
        => Math.Min((proof ? 64L : 40L) * maximum * maximum
            + ((IVisibleRegionSource)this).RegionWorkingBytes(pageIndex),
            536870912L);

    /// <summary>
    /// Nonzero only for DjVu snapshots and in-range pages: the page's rounded-up width times height
    /// times 16 bytes. Example: a 612.5 × 792 page gives 613 × 792 × 16 = 7,767,936 bytes.
    /// </summary>
    long IVisibleRegionSource.RegionWorkingBytes(int pageIndex)
    {
        var snapshot = _nativePages;
        if (snapshot is null || snapshot.Format != PdfDocumentFormat.DjVu
            || pageIndex < 0 || pageIndex >= snapshot.PageCount) return 0;
        var geometry = snapshot.GetPageGeometry(pageIndex);
        return (long)Math.Ceiling(geometry.Width)
            * (long)Math.Ceiling(geometry.Height) * sizeof(uint) * 4L;
    }

    /// <summary>
    /// Wraps either a PDF render session or the revision's snapshot. Dispose disposes the PDF
    /// session but only drops the snapshot reference, so the snapshot itself is not disposed here.
    /// </summary>
    private sealed class OwnedRenderSession : IRenderSession
    {
        private PdfPageRenderSession? _pdf;
        private PdfReadSnapshot? _native;

        internal OwnedRenderSession(PdfPageRenderSession pdf) => _pdf = pdf;
        internal OwnedRenderSession(PdfReadSnapshot native) => _native = native;
        public PdfRenderedFrame RenderFrame(int pageIndex,
            PdfRenderOptions options,
            CancellationToken cancellationToken)
        {
            if (_pdf is not null)
                return _pdf.RenderFrame(
                    pageIndex, options, cancellationToken);
            // After Dispose both references are null and rendering throws ObjectDisposedException.
            return (_native ?? throw new ObjectDisposedException(
                nameof(OwnedRenderSession))).RenderPage(
                pageIndex, options, cancellationToken);
        }
        public void Dispose()
        {
            _pdf?.Dispose();
            _pdf = null;
            _native = null;
        }
    }
}
