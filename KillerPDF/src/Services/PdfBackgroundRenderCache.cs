/*
 * Hands out one Request per document state and keeps, between leases, at most one idle plain
 * render session and one idle stamped session for whichever request is current. Capture records
 * the current request and disposes idle sessions that no longer fit it. Rent on a request takes
 * those idle sessions, or opens a plain one, inside a Lease. Disposing the Lease parks the
 * sessions again if the request is still current and there is room, and otherwise disposes them.
 * Shared fields are read and written under _sync, while sessions are opened and disposed outside
 * it.
 */
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Services;

/// <summary>
/// Owns the background worker's idle loaded session and lets opening a new
/// request shut the old document promptly.
/// </summary>
internal sealed class PdfBackgroundRenderCache
{
    /// <summary>
    /// Guards _current, _idle and _idleStamped; Request and Lease take this same lock through their
    /// owner.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// The request whose sessions may be parked. Because it is compared by reference, a Lease of a
    /// replaced request can tell that it should dispose its sessions instead of parking them.
    /// </summary>
    private Request? _current;
    private PdfPageRenderSession? _idle;
    // At most one idle stamped session, kept beside the plain one.
    private PdfPageRenderSession? _idleStamped;

    /// <summary>
    /// Returns the existing Request when path, revision, protection object and stamps object all
    /// match, so repeated captures share one request and keep its idle sessions. Protection and
    /// stamps are compared by reference, so an equal but separate object still counts as a change.
    /// </summary>
    internal Request Capture(string path, long revision,
        OpenedProtection? protection, ViewerStampBurn? stamps = null)
    {
        using var _ = _sync.EnterScope();
        if (_current is not null && _current.Path == path
            && _current.Revision == revision
            && ReferenceEquals(_current.Protection, protection)
            && ReferenceEquals(_current.Stamps, stamps))
            return _current;
        if (_current is not null && _current.Path == path
            && _current.Revision == revision
            && ReferenceEquals(_current.Protection, protection))
        {
            // The same document under different stamps: the plain
            // session stays reusable; only the stamped one is dropped.
        }
        else
        {
            // A different path, revision or protection means the plain idle session was opened for
            // another document state and cannot be reused.
            _idle?.Dispose();
            _idle = null;
        }
        // Reached on every change, including a stamps-only change, so a stamped session from an
        // older request is never handed to the new one.
        _idleStamped?.Dispose();
        _idleStamped = null;
        // Leases still held by the replaced request keep working, but when they are disposed they
        // see a different _current and dispose their sessions.
        return _current = new Request(
            this, path, revision, protection, stamps);
    }

    /// <summary>
    /// Forgets the current request and disposes both idle sessions. Later Lease disposals then find
    /// no matching request and dispose their own sessions.
    /// </summary>
    internal void Clear()
    {
        using var _ = _sync.EnterScope();
        _current = null;
        _idle?.Dispose();
        _idle = null;
        _idleStamped?.Dispose();
        _idleStamped = null;
    }

    internal sealed class Request : IVisibleRegionSource
    {
        private readonly PdfBackgroundRenderCache _owner;

        public Request(PdfBackgroundRenderCache owner, string path,
            long revision, OpenedProtection? protection,
            ViewerStampBurn? stamps = null)
        {
            _owner = owner;
            Path = path;
            Revision = revision;
            Protection = protection;
            Stamps = stamps;
        }

        internal string Path { get; }
        internal long Revision { get; }
        internal OpenedProtection? Protection { get; }
        internal ViewerStampBurn? Stamps { get; }

        /// <summary>
        /// Whether the request's stamps cover the page at this index.
        /// </summary>
        internal bool StampsInPage(int pageIndex)
            => Stamps?.Covers(pageIndex) == true;

        IVisibleRegionLease IVisibleRegionSource.RentRegion(
            CancellationToken cancellationToken)
            => Rent(cancellationToken);

        /// <summary>
        /// Example: a proof render with maximum 2000 gives 64 × 2000 × 2000 = 256,000,000 bytes,
        /// under the cap, while maximum 4000 gives 1,024,000,000 and is capped at 536,870,912. The
        /// page index is not used.
        /// </summary>
        long IVisibleRegionSource.RegionReservation(
            int pageIndex, int maximum, bool proof, bool monitor)
            // Proof, monitor, then ordinary renders, capped at 512 MiB.
            => Math.Min(
                (proof ? 64L : monitor ? 40L : 8L) * maximum * maximum,
                536870912L);

        /// <summary>
        /// Always 0 for this source, whatever the page.
        /// </summary>
        long IVisibleRegionSource.RegionWorkingBytes(int pageIndex)
            => 0;

        /// <summary>
        /// Takes the idle sessions only when this request is still current; a stale request gets a
        /// freshly opened plain session and no stamped one. Taking them and nulling the fields
        /// under the lock means two concurrent rents never share a session.
        /// </summary>
        internal Lease Rent(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PdfPageRenderSession? session = null;
            PdfPageRenderSession? stamped = null;
            using (var _ = _owner._sync.EnterScope())
            {
                if (ReferenceEquals(_owner._current, this))
                {
                    session = _owner._idle;
                    _owner._idle = null;
                    stamped = _owner._idleStamped;
                    _owner._idleStamped = null;
                }
            }
            // Opened outside the lock, so a slow open does not hold up Capture, Clear or other
            // leases.
            session ??= PdfPageRenderSession.OpenEngineFirst(
                Path, 1, 1, Protection);
            return new Lease(_owner, this, session, stamped);
        }
    }

    internal sealed class Lease : IVisibleRegionLease
    {
        private readonly PdfBackgroundRenderCache _owner;
        private readonly Request _request;
        private PdfPageRenderSession? _session;
        private PdfPageRenderSession? _stamped;

        public Lease(PdfBackgroundRenderCache owner, Request request,
            PdfPageRenderSession session,
            PdfPageRenderSession? stamped = null)
        {
            _owner = owner;
            _request = request;
            _session = session;
            _stamped = stamped;
        }

        /// <summary>
        /// Pages the stamps do not cover, or every page when there are no stamps, render through
        /// the plain session; covered pages use the stamped session. After Dispose the plain
        /// session is null and any call throws ObjectDisposedException.
        /// </summary>
        private PdfPageRenderSession SessionFor(int pageIndex)
        {
            var session = _session
                ?? throw new ObjectDisposedException(nameof(Lease));
            var stamps = _request.Stamps;
            if (stamps is null || !stamps.Covers(pageIndex))
                return session;
            // Created on first use and then reused like the plain
            // session.
            return _stamped ??= PdfPageRenderSession.OpenStamped(stamps);
        }

        (int Width, int Height) IVisibleRegionLease.Dimensions(
            int pageIndex, int maximumWidth, int maximumHeight)
            => Dimensions(pageIndex, maximumWidth, maximumHeight);

        PdfRenderedFrame IVisibleRegionLease.RenderFrameRegion(
            int pageIndex, int maximumWidth, int maximumHeight,
            VisibleRenderRegion region, CancellationToken cancellationToken,
            PdfDocumentProofSettings? proof)
            => RenderFrameRegion(pageIndex, maximumWidth, maximumHeight,
                region, cancellationToken, proof);

        PdfRenderedPage IVisibleRegionLease.RenderRegion(
            int pageIndex, int maximumWidth, int maximumHeight,
            int left, int top, int width, int height,
            CancellationToken cancellationToken)
            => RenderRegion(pageIndex, maximumWidth, maximumHeight,
                left, top, width, height, cancellationToken);

        internal PdfRenderedPage Render(int pageIndex,
            int maximumWidth, int maximumHeight,
            CancellationToken cancellationToken = default)
            => SessionFor(pageIndex).RenderFittedPage(
                pageIndex, maximumWidth, maximumHeight, false,
                cancellationToken);

        internal PdfRenderedFrame RenderFrame(int pageIndex,
            int maximumWidth, int maximumHeight,
            CancellationToken cancellationToken,
            PdfDocumentProofSettings? proof = null)
            => SessionFor(pageIndex).RenderFittedFrame(
                pageIndex, maximumWidth, maximumHeight,
                cancellationToken, proof);

        internal PdfRenderedFrame RenderFrameRegion(
            int pageIndex,
            int maximumWidth, int maximumHeight,
            VisibleRenderRegion region,
            CancellationToken cancellationToken,
            PdfDocumentProofSettings? proof = null)
            => SessionFor(pageIndex).RenderFittedFrameRegion(
                pageIndex, maximumWidth, maximumHeight,
                region, cancellationToken, proof);

        /// <summary>
        /// The exchanges make a second Dispose a no-op. Sessions go back to the cache only while
        /// the request is still current and the matching slot is empty; whatever is not parked is
        /// disposed after the lock is released.
        /// </summary>
        public void Dispose()
        {
            var session = Interlocked.Exchange(ref _session, null);
            var stamped = Interlocked.Exchange(ref _stamped, null);
            if (session is null) return;
            using (var _ = _owner._sync.EnterScope())
            {
                if (ReferenceEquals(_owner._current, _request))
                {
                    if (_owner._idle is null)
                    {
                        _owner._idle = session;
                        session = null;
                    }
                    // A stamped session is parked only if this lease received or created one.
                    if (stamped is not null
                        && _owner._idleStamped is null)
                    {
                        _owner._idleStamped = stamped;
                        stamped = null;
                    }
                }
            }
            session?.Dispose();
            stamped?.Dispose();
        }

        internal (int Width, int Height) Dimensions(
            int pageIndex, int maximumWidth, int maximumHeight)
            => SessionFor(pageIndex).FittedDimensions(
                pageIndex, maximumWidth, maximumHeight);

        internal PdfRenderedPage RenderRegion(
            int pageIndex, int maximumWidth, int maximumHeight,
            int left, int top, int width, int height,
            CancellationToken cancellationToken = default)
            => SessionFor(pageIndex).RenderFittedRegion(
                pageIndex, maximumWidth, maximumHeight,
                left, top, width, height, cancellationToken);
    }
}
