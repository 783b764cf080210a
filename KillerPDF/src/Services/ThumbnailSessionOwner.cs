namespace KillerPDF.Services;

/// <summary>
/// Owns a document session used only for thumbnail bitmaps. The gate covers the entire close as well
/// as every open and read, so a release can never dispose the session while a read is using it.
/// </summary>
internal sealed class ThumbnailSessionOwner<TSession> where TSession : class, System.IDisposable
{
    private readonly object _gate = new();
    private TSession? _session;
    /// <summary>
    /// Volatile so the unlocked check in the loop below sees a release set on another thread.
    /// </summary>
    private volatile bool _releaseRequested;

    internal TResult? Use<TResult>(System.Func<TSession> open, System.Func<TSession, TResult?> draw,
        System.Threading.CancellationToken cancellationToken) where TResult : class
    {
        try
        {
            lock (_gate)
            {
                if (cancellationToken.IsCancellationRequested) return null;
                // The session is opened lazily on the first read and reused until a release
                // disposes it.
                _session ??= open();
                return draw(_session);
            }
        }
        finally { CloseIfReleased(); }
    }

    internal void Release()
    {
        _releaseRequested = true;
        CloseIfReleased();
    }

    private void CloseIfReleased()
    {
        // A release requested while a read is running is closed by that read on the way out; only one
        // release has to win the race, so the discard must be serialized through the same gate.
        while (_releaseRequested && System.Threading.Monitor.TryEnter(_gate))
        {
            try
            {
                // Another thread may have done the close between the unlocked check and taking the
                // gate.
                if (!_releaseRequested) continue;
                _releaseRequested = false;
                _session?.Dispose();
                _session = null;
            }
            finally { System.Threading.Monitor.Exit(_gate); }
        }
    }
}
