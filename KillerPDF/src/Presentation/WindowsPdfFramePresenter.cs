/*
 * Shows rendered PDF frames through a native transport tied to an owned viewport window, and
 * switches to a fallback status when a native call fails. Callers set a presentation state on the
 * dispatcher thread, then submit frames whose stamp must match that state. Each frame is checked
 * and converted to premultiplied half-float RGBA on a worker task, then sent through transport
 * initialize, resize, upload, attach, present and commit. After each native step the stamp,
 * cancellation and disposal are checked again, so a replaced submission stops early. Status is
 * published with volatile writes, and a separate static helper records layout failure kinds.
 */
using System.Runtime;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Presentation;

public sealed class WindowsPdfFramePresenter : IPdfFramePresenter
{
    /// <summary>
    /// Nonzero window handle, handed to Initialize only when a fresh transport is built.
    /// </summary>
    private readonly nint _ownedViewport;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Never above 512 MiB, which is 512L &lt;&lt; 20 = 536,870,912 bytes.
    /// </summary>
    private readonly long _maximumCombinedPixelBytes;
    private PdfPresentationState? _state;
    /// <summary>
    /// Built on the first successful submission and reused afterwards; ReleaseTransport clears it
    /// on failure, staleness or disposal.
    /// </summary>
    private WindowsPdfNativeTransport? _transport;
    private bool _disposed;
    /// <summary>
    /// Stays Unavailable until a frame reaches Commit (Shown) or a native call fails (Fallback).
    /// </summary>
    private PdfPresentationStatus _status = new(
        PdfPresentationMode.Unavailable,
        PdfMonitorTransformOwner.Unknown,
        null, null, null);

    public WindowsPdfFramePresenter(
        nint ownedViewport,
        long maximumCombinedPixelBytes = 512L << 20)
    {
        if (ownedViewport == 0)
            throw new ArgumentException("An owned viewport window is required.", nameof(ownedViewport));
        if (maximumCombinedPixelBytes is <= 0 or > 512L << 20)
            throw new ArgumentOutOfRangeException(nameof(maximumCombinedPixelBytes));
        // Captures the constructing thread's dispatcher; every member except Status then requires
        // that thread through VerifyAccess.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _ownedViewport = ownedViewport;
        _maximumCombinedPixelBytes = maximumCombinedPixelBytes;
    }

    public PdfPresentationStatus Status => Volatile.Read(ref _status);

    public void UpdateState(PdfPresentationState state)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(state);
        // A new stamp here makes an in-flight SubmitAsync return Stale at its next check.
        _state = state;
    }

    public async ValueTask<PdfFrameSubmissionResult> SubmitAsync(
        PdfFrameSubmission submission,
        CancellationToken cancellationToken = default)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(submission);
        // Cancellation before any checks reports Canceled rather than throwing.
        if (cancellationToken.IsCancellationRequested)
            return new(PdfFrameSubmissionOutcome.Canceled, Status);
        if (_state is null)
            throw new InvalidOperationException("Presentation state must be set before submitting a frame.");
        if (submission.Stamp != _state.Stamp)
            return new(PdfFrameSubmissionOutcome.Stale, Status);

        // The local copy keeps the checked dimensions and reference white in use after the await,
        // even if _state is replaced meanwhile.
        var state = _state;
        ArgumentNullException.ThrowIfNull(submission.Frame);
        if (state.TransformOwner != PdfMonitorTransformOwner.Compositor)
            throw new NotSupportedException("Linear presentation requires negotiated compositor conversion ownership.");
        if (submission.Frame.ColorEncoding != PdfFrameColorEncoding.LinearSrgbD65)
            throw new NotSupportedException("Linear presentation requires a linear sRGB D65 frame.");
        if (state.SurfacePixelWidth <= 0 || state.SurfacePixelHeight <= 0 ||
            state.SurfacePixelWidth > 16_384 || state.SurfacePixelHeight > 16_384)
            throw new ArgumentOutOfRangeException(nameof(state), "The surface dimensions exceed the supported native texture range.");
        if (submission.Frame.Width != state.SurfacePixelWidth ||
            submission.Frame.Height != state.SurfacePixelHeight)
            throw new ArgumentException("Frame and surface dimensions must agree.", nameof(submission));
        if (!double.IsFinite(state.ReferenceWhiteScale) || state.ReferenceWhiteScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(state), "Reference white must be finite and positive.");
        // Each pixel is budgeted at 4 channels × (2 + 4 bytes) = 24 bytes. With the 512 MiB
        // default the limit is 536,870,912 / 24 = 22,369,621 pixels, so a 16,384 × 16,384 surface
        // (268,435,456 pixels) is rejected.
        if ((long)submission.Frame.Width * submission.Frame.Height >
            _maximumCombinedPixelBytes / (4L * (sizeof(ushort) + sizeof(float))))
            throw new ArgumentException("The frame exceeds the combined input, upload and native pixel budget.", nameof(submission));

        // Snapshot the frame and its reference white before converting. Converting outside
        // the Dispatcher is safe because the task writes only its own buffer.
        var frame = submission.Frame;
        var referenceWhiteScale = state.ReferenceWhiteScale;
        Half[] upload;
        try
        {
            // Conversion runs on the thread pool with a fixed 512 MiB limit, not the instance
            // budget; only cancellation by this token is turned into a Canceled result.
            upload = await Task.Run(
                () => frame.ToPremultipliedLinearHalfRgba(
                    referenceWhiteScale,
                    512L << 20,
                    cancellationToken),
                cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new(PdfFrameSubmissionOutcome.Canceled, Status);
        }

        // Confirms the continuation is back on the dispatcher thread before touching fields.
        _dispatcher.VerifyAccess();
        // Disposal during conversion ends the submission as Canceled instead of throwing.
        if (_disposed) return new(PdfFrameSubmissionOutcome.Canceled, Status);

        PdfFrameSubmissionResult? changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
        if (changed is not null) return changed;

        var priorTransport = _transport;
        // A transport that reports IsStale is dropped, leaving _transport null so a new one is
        // built below.
        if (priorTransport is { IsStale: true })
        {
            ReleaseTransport(priorTransport);
        }
        var transport = _transport ?? new WindowsPdfNativeTransport(
            state.SurfacePixelWidth,
            state.SurfacePixelHeight);
        try
        {
            // A fresh transport is stored only if the stamp still matches after Initialize;
            // otherwise it is disposed without being kept.
            if (_transport is null)
            {
                transport.Initialize(_ownedViewport);
                changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
                if (changed is not null)
                {
                    transport.Dispose();
                    return changed;
                }
                _transport = transport;
            }

            // A reused transport is resized in place when the surface size changed.
            if (transport.Width != state.SurfacePixelWidth ||
                transport.Height != state.SurfacePixelHeight)
            {
                transport.Resize(state.SurfacePixelWidth, state.SurfacePixelHeight);
                changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
                if (changed is not null) return changed;
            }

            // Each native step is followed by a stamp check, so a newer state or cancellation
            // stops the sequence before the next step while the status stays as it was.
            transport.Upload(upload);
            changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
            if (changed is not null) return changed;
            transport.AttachRoot();
            changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
            if (changed is not null) return changed;
            transport.Present();
            changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
            if (changed is not null) return changed;
            transport.Commit();
            changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
            if (changed is not null) return changed;

            // Only a pass that completes Commit publishes Shown with this submission's stamp.
            var shown = new PdfPresentationStatus(
                PdfPresentationMode.Shown,
                PdfMonitorTransformOwner.Compositor,
                submission.Stamp, null, null);
            Volatile.Write(ref _status, shown);
            return new(PdfFrameSubmissionOutcome.Shown, shown);
        }
        catch (WindowsPdfNativeTransport.NativeFailure failure)
        {
            // The transport is discarded so the next submission builds a new one, and a superseded
            // submission still reports Stale or Canceled rather than Fallback.
            ReleaseTransport(transport);
            changed = RejectChangedSubmission(submission.Stamp, cancellationToken);
            if (changed is not null) return changed;
            var status = new PdfPresentationStatus(
                PdfPresentationMode.Fallback,
                PdfMonitorTransformOwner.Unknown,
                null, failure.Operation, failure.HResult);
            Volatile.Write(ref _status, status);
            return new(PdfFrameSubmissionOutcome.Fallback, status);
        }
        catch
        {
            // Any other exception also drops the transport before rethrowing, including a newly
            // built one that was never stored.
            ReleaseTransport(transport);
            throw;
        }
    }

    /// <summary>
    /// Commits again only while the last status is Shown and a transport exists; a native failure
    /// here switches to Fallback without throwing.
    /// </summary>
    internal void RefreshViewport()
    {
        _dispatcher.VerifyAccess();
        if (_disposed || _transport is not { } transport ||
            Status is not { Mode: PdfPresentationMode.Shown }) return;
        try { transport.Commit(); }
        catch (WindowsPdfNativeTransport.NativeFailure failure)
        {
            ReleaseTransport(transport);
            Volatile.Write(ref _status, new PdfPresentationStatus(
                PdfPresentationMode.Fallback,
                PdfMonitorTransformOwner.Unknown,
                null, failure.Operation, failure.HResult));
        }
    }

    public void Dispose()
    {
        _dispatcher.VerifyAccess();
        // Repeat calls return without doing anything.
        if (_disposed) return;
        _disposed = true;
        _state = null;
        ReleaseTransport(_transport);
    }

    private PdfFrameSubmissionResult? RejectChangedSubmission(
        PdfPresentationStamp stamp,
        CancellationToken cancellationToken)
    {
        // Checks in order: disposal throws, then cancellation gives Canceled, then a missing or
        // different state gives Stale; null means continue.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (cancellationToken.IsCancellationRequested)
            return new(PdfFrameSubmissionOutcome.Canceled, Status);
        if (_state is null || stamp != _state.Stamp)
            return new(PdfFrameSubmissionOutcome.Stale, Status);
        return null;
    }

    private void ReleaseTransport(WindowsPdfNativeTransport? transport)
    {
        // The field is cleared only when it holds this very transport, so disposing an unstored
        // one leaves the current transport in place.
        if (ReferenceEquals(_transport, transport)) _transport = null;
        transport?.Dispose();
    }
}
/// <summary>
/// Keeps each distinct kind and exception-type pair once; TryAdd ignores repeats, so the dictionary
/// acts as a set of failures seen.
/// </summary>
internal static class WindowsPdfLayoutFailure
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool>
        Recorded = new(StringComparer.Ordinal);

    internal static void Record(string kind, Exception error)
    {
        // The key is a controlled operation name plus exception type only. Messages,
        // paths and provider payloads are deliberately not copied into diagnostics.
        Recorded.TryAdd(kind + ": " + error.GetType().Name, true);
    }
}
