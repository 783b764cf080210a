namespace KillerPDF.Services;

/// <summary>
/// Renders grid thumbnails on a background worker, newest request first, and keeps at most a bounded
/// number of finished pages, dropping the oldest. A page that fails stays failed; a page that throws
/// gets one retry.
/// </summary>
internal sealed class ThumbnailWindow<TImage> : System.IDisposable where TImage : class
{
    /// <summary>How many finished thumbnails are kept by default.</summary>
    internal const int DefaultRetain = 256;

    private readonly int _pageCount;
    private readonly System.Func<int, System.Threading.CancellationToken, TImage?> _render;
    /// <summary>
    /// Called with a null image both for a failed page and for a page evicted from the retained
    /// set.
    /// </summary>
    private readonly System.Action<int, TImage?> _publish;
    private readonly int _retain;
    /// <summary>
    /// Runs on the worker under the queue lock whenever the queue empties without cancellation.
    /// </summary>
    private readonly System.Action? _drained;
    private bool _running;
    private readonly System.Threading.CancellationTokenSource _cancel = new();
    private readonly System.Threading.Lock _sync = new();
    private readonly System.Collections.Generic.List<int> _requests = [];
    private readonly System.Collections.Generic.HashSet<int> _pending = [];
    private readonly System.Collections.Generic.HashSet<int> _failed = [];
    private readonly System.Collections.Generic.HashSet<int> _threw = [];
    // Counts throws per page so a throwing page gets at most one immediate retry; cleared when the page renders.
    private readonly System.Collections.Generic.Dictionary<int, int> _throwCounts = [];
    // Pages whose failure came from a throw. They alone may be rearmed when another page renders.
    private readonly System.Collections.Generic.HashSet<int> _threwFailed = [];
    // Pages rearmed already, so a throw-failure is rearmed at most once until the page renders.
    private readonly System.Collections.Generic.HashSet<int> _rearmed = [];
    // Finished pages in the order they were rendered, oldest first; _heldNodes indexes them.
    private readonly System.Collections.Generic.LinkedList<int> _held = [];
    private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.LinkedListNode<int>> _heldNodes = [];

    internal ThumbnailWindow(int pageCount, System.Func<int, System.Threading.CancellationToken, TImage?> render,
        System.Action<int, TImage?> publish, int retain = DefaultRetain, System.Action? drained = null)
    {
        System.ArgumentNullException.ThrowIfNull(render);
        System.ArgumentNullException.ThrowIfNull(publish);
        // At least one page must be retained, and the same limit also caps the request queue.
        System.ArgumentOutOfRangeException.ThrowIfLessThan(retain, 1);
        _pageCount = pageCount;
        _render = render;
        _publish = publish;
        _retain = retain;
        _drained = drained;
    }

    internal void Request(int page)
    {
        // The unsigned comparison rejects negative pages and pages past the end in one test.
        if ((uint)page >= (uint)_pageCount || _cancel.IsCancellationRequested) return;
        lock (_sync)
        {
            if (_heldNodes.ContainsKey(page) || _failed.Contains(page) || _threw.Contains(page)) return;
            // A page already queued moves to the newest end; one being rendered right now is not queued again.
            if (!_pending.Add(page) && !_requests.Remove(page)) return;
            _requests.Add(page);
            // _pending tracks _requests exactly: an evicted request must leave it too, or that page
            // could never be queued again.
            while (_requests.Count > _retain)
            {
                _pending.Remove(_requests[0]);
                _requests.RemoveAt(0);
            }
            if (_running) return;
            _running = true;
        }
        // Only one drain runs at a time; _running is set under the lock before it starts.
        System.Threading.Tasks.Task.Run(Drain);
    }

    private void Drain()
    {
        System.Threading.CancellationToken cancellation = _cancel.Token;
        while (true)
        {
            int page;
            lock (_sync)
            {
                if (_requests.Count == 0 || cancellation.IsCancellationRequested)
                {
                    // An empty queue is the drain point; the owner may release its session here.
                    if (!cancellation.IsCancellationRequested) _drained?.Invoke();
                    // Pages that threw once are queued again for their one retry.
                    if (!cancellation.IsCancellationRequested && _threw.Count > 0)
                    {
                        // _pending.Add keeps a page already queued again from being added twice.
                        foreach (int member in _threw) if (_pending.Add(member)) _requests.Add(member);
                        _threw.Clear();
                        // Retried pages restart the loop instead of ending the drain.
                        if (_requests.Count > 0) continue;
                    }
                    _running = false;
                    _threw.Clear();
                    break;
                }
                // The newest request is taken first so the pages the user last scrolled to render
                // before older ones.
                page = _requests[^1]; // newest request first
                _requests.RemoveAt(_requests.Count - 1);
            }
            TImage? frozen = null;
            bool outOfMemory = false, thrown = false;
            // Rendering happens outside the lock so new requests can queue while it runs.
            try { frozen = _render(page, cancellation); }
            catch (System.OutOfMemoryException) { outOfMemory = true; }
            catch (System.Exception) { thrown = true; }
            var overflow = new System.Collections.Generic.List<int>();
            lock (_sync)
            {
                _pending.Remove(page);
                if (frozen == null && !outOfMemory)
                {
                    // A first throw gets one retry; a second throw, or an empty result, marks the page
                    // failed. An out-of-memory escape is neither retried nor marked failed.
                    if (thrown && _throwCounts.GetValueOrDefault(page) < 1)
                    {
                        _throwCounts[page] = 1;
                        _threw.Add(page);
                    }
                    else
                    {
                        _failed.Add(page);
                        if (thrown) _threwFailed.Add(page);
                    }
                }
                // A cancelled render is not published.
                if (cancellation.IsCancellationRequested) { _running = false; break; }
                if (frozen != null)
                {
                    _heldNodes[page] = _held.AddLast(page);
                    _throwCounts.Remove(page);
                    _rearmed.Remove(page);
                    // A rendered page drops any failure mark.
                    _failed.Remove(page);
                    _threwFailed.Remove(page);
                    // Pages that failed by throwing get one more chance once another page renders.
                    foreach (int member in _threwFailed)
                        if (_rearmed.Add(member)) _failed.Remove(member);
                    _threwFailed.Clear();
                }
                // The oldest finished pages are evicted past the limit; their owners get a null
                // publish after the lock is released.
                while (_held.Count > _retain && _held.First is { } victim)
                {
                    _held.RemoveFirst();
                    _heldNodes.Remove(victim.Value);
                    overflow.Add(victim.Value);
                }
            }
            // Publishing happens outside the lock so the callbacks cannot block requests or
            // deadlock against them.
            _publish(page, frozen);
            foreach (int dropped in overflow) _publish(dropped, null);
        }
    }

    public void Dispose() => _cancel.Cancel();
}
