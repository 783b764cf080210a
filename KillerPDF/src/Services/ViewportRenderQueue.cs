/*
 * Runs queued render callbacks one at a time on a single background pump and hands each caller a
 * Task for its result. Enqueue drops pending work that shares the new key or is already cancelled,
 * then evicts until both the item count and the summed byte estimates fit, and starts the pump
 * when idle. The pump takes the lowest priority value, oldest first, runs it outside the lock, and
 * exits once nothing is pending. CancelAll cancels the running item and drops every pending one.
 */
using System.Collections.Concurrent;

namespace KillerPDF.Services;

/// <summary>
/// Keeps exactly one viewport render running and admits episode-owned work by priority, byte
/// budget, then recency. Old frames remain displayable; stale work never reaches Pdfium.
/// </summary>
internal sealed class ViewportRenderQueue(int capacity = 32, long byteBudget = 512L * 1024 * 1024)
{
    abstract class Work : IDisposable
    {
        readonly CancellationTokenSource _source;
        protected Work(object key, int priority, long bytes, CancellationToken token)
        {
            // Linked, so either the caller's token or Cancel stops the render.
            _source = CancellationTokenSource.CreateLinkedTokenSource(token);
            Key = key; Priority = priority; EstimatedBytes = bytes;
        }
        internal object Key { get; }
        internal int Priority { get; }
        internal long EstimatedBytes { get; }
        /// <summary>
        /// Assigned under the queue lock from a shared counter; a smaller value means earlier
        /// arrival.
        /// </summary>
        internal long Sequence { get; set; }
        internal CancellationToken Token => _source.Token;
        internal abstract void Execute();
        internal abstract void Drop();
        internal void Cancel() => _source.Cancel();
        public void Dispose() => _source.Dispose();
    }

    sealed class Work<T>(object key, int priority, long bytes,
        Func<CancellationToken, T> render, CancellationToken token) : Work(key, priority, bytes, token)
    {
        /// <summary>
        /// Continuations run asynchronously, so awaiting code never runs on the pump thread and
        /// delays the next render.
        /// </summary>
        internal TaskCompletionSource<T> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal override void Execute()
        {
            try
            {
                Token.ThrowIfCancellationRequested();
                T value = render(Token);
                // A render that finishes after cancellation is reported as cancelled and its value
                // is discarded.
                Token.ThrowIfCancellationRequested();
                Completion.TrySetResult(value);
            }
            catch (OperationCanceledException) { Completion.TrySetCanceled(); }
            catch (Exception exception) { Completion.TrySetException(exception); }
        }
        internal override void Drop()
        {
            // Dropped work never ran; its task is cancelled and its token source disposed.
            Completion.TrySetCanceled();
            Dispose();
        }
    }

    readonly Lock _sync = new();
    readonly List<Work> _pending = [];
    /// <summary>
    /// The executing item, which is no longer in _pending, kept so CancelAll can cancel it.
    /// </summary>
    Work? _active;
    bool _running;
    long _sequence;

    internal Task<T> Enqueue<T>(object key, int priority, long estimatedBytes,
        Func<CancellationToken, T> render, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(render);
        // An estimate larger than the whole budget could never fit, so it is rejected up front.
        if (capacity <= 0 || byteBudget <= 0 || estimatedBytes <= 0 || estimatedBytes > byteBudget)
            throw new ArgumentOutOfRangeException(nameof(estimatedBytes));
        cancellationToken.ThrowIfCancellationRequested();
        var item = new Work<T>(key, priority, estimatedBytes, render, cancellationToken);
        using (_sync.EnterScope())
        {
            // A newer request for the same key replaces the pending one; an item already running
            // with that key is left alone.
            foreach (Work stale in _pending.Where(w => w.Token.IsCancellationRequested ||
                                                      w.Key.Equals(key)).ToArray())
            {
                _pending.Remove(stale);
                stale.Drop();
            }
            item.Sequence = ++_sequence;
            _pending.Add(item);
            while (_pending.Count > capacity ||
                   _pending.Sum(w => w.EstimatedBytes) > byteBudget)
            {
                // Evicts the largest priority value, oldest first, the opposite end from what Pump
                // picks; the new item itself can be the victim.
                Work victim = _pending.OrderByDescending(w => w.Priority)
                                      .ThenBy(w => w.Sequence).First();
                _pending.Remove(victim);
                victim.Drop();
            }
            // Set inside the lock, as Pump clears it inside the lock, so an item added while the
            // pump is exiting is never stranded.
            if (!_running)
            {
                _running = true;
                _ = Task.Run(Pump);
            }
        }
        return item.Completion.Task;
    }

    internal void CancelAll()
    {
        using var _ = _sync.EnterScope();
        // Only signals the token; the render stops when it next checks it.
        _active?.Cancel();
        foreach (Work pending in _pending)
            pending.Drop();
        _pending.Clear();
    }

    void Pump()
    {
        while (true)
        {
            Work? item;
            using (_sync.EnterScope())
            {
                if (_pending.Count == 0)
                {
                    _running = false;
                    return;
                }
                item = _pending.OrderBy(w => w.Priority).ThenBy(w => w.Sequence).First();
                _pending.Remove(item);
                _active = item;
            }
            // Runs outside the lock so Enqueue and CancelAll are not blocked; Execute catches its
            // own exceptions, so the loop continues.
            item.Execute();
            using (_sync.EnterScope())
            {
                // Cleared and disposed under the lock, so CancelAll never cancels a disposed
                // source.
                _active = null;
                item.Dispose();
            }
        }
    }
}
