/*
 * Each RunAsync cancels the previous listing request and runs the new read as a thread-pool task
 * gated by a two-slot semaphore. Publish is called only while the request is still the latest one
 * and the object is not disposed. Every request is cancelled after RequestTimeout. A current
 * request that is cancelled this way reports a TimeoutException through failed, while superseded
 * requests stay silent. PublishAsync is a helper a publish callback can use to fill rows in
 * chunks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace KillerPDF.Controls;

/// <summary>
/// Runs one folder listing at a time with a timeout; a newer request cancels the older one,
/// and at most two reads run on worker threads.
/// </summary>
public sealed class PickerListingWork : IDisposable
{
    private const int ChunkSize = 128;

    /// <summary>
    /// A slot is returned when its read finishes or when its request is cancelled, whichever comes
    /// first. An abandoned read may therefore still be running after its slot is free.
    /// </summary>
    private readonly SemaphoreSlim _workers = new SemaphoreSlim(2);
    private CancellationTokenSource _pending;
    private bool _closed;

    internal TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);

    public void Cancel()
    {
        _pending?.Cancel();
        _pending = null;
    }

    public void Dispose()
    {
        _closed = true;
        Cancel();
    }

    public Task RunAsync<T>(Func<CancellationToken, T> read, Func<T, CancellationToken, Task> publish, Action<Exception> failed)
    {
        if (_closed)
            return Task.CompletedTask;
        Cancel();
        var request = _pending = new CancellationTokenSource();
        return CompleteAsync(request, read, publish, failed);
    }

    private async Task CompleteAsync<T>(CancellationTokenSource request, Func<CancellationToken, T> read,
        Func<T, CancellationToken, Task> publish, Action<Exception> failed)
    {
        CancellationToken token = request.Token;
        // Lets the worker's finally block and the cancellation path both call Release while the
        // slot goes back only once.
        int released = 0;

        void Release()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                _workers.Release();
        }

        // The timeout covers both the wait for a slot and the read. It is lifted once the result
        // arrives, so publishing is not cut off by it.
        request.CancelAfter(RequestTimeout);
        try
        {
            await _workers.WaitAsync(token);
            released = 0;
            Task<T> reading;
            try
            {
                reading = Task.Run(() =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        return read(token);
                    }
                    finally
                    {
                        Release();
                    }
                });
            }
            catch
            {
                // If Task.Run itself throws, the slot is returned before rethrowing.
                Release();
                throw;
            }

            // The infinite delay finishes only when the token is cancelled. If it wins, the slot
            // is freed at once rather than waiting for the read.
            if (await Task.WhenAny(reading, Task.Delay(Timeout.Infinite, token)) != reading)
                Release();
            token.ThrowIfCancellationRequested();
            // Exceptions thrown by read surface here and fall into the handlers below.
            T result = await reading;
            request.CancelAfter(Timeout.InfiniteTimeSpan);
            if (!_closed && _pending == request)
                await publish(result, token);
        }
        catch (OperationCanceledException)
        {
            // Cancel() clears _pending, so explicit or superseding cancellations stay silent. A
            // timeout leaves _pending unchanged and so is reported.
            if (!_closed && _pending == request)
                failed(new TimeoutException(new Win32Exception(1460).Message));
        }
        catch (Exception ex)
        {
            // Other errors are reported only when no cancellation was requested and the request is
            // still current.
            if (!_closed && !token.IsCancellationRequested && _pending == request)
                failed(ex);
        }
        finally
        {
            // Cleared only if no newer request has replaced it.
            if (_pending == request)
                _pending = null;
            request.Dispose();
        }
    }

    /// <summary>Replaces the rows in chunks, yielding between chunks so the UI stays responsive.</summary>
    public static async Task PublishAsync<T>(IReadOnlyList<T> rows, Action clear, Action<T> add, Func<Task> yield, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Runs even for an empty list, so stale rows are always removed.
        clear();
        int offset = 0;
        while (offset < rows.Count)
        {
            token.ThrowIfCancellationRequested();
            int end = Math.Min(offset + ChunkSize, rows.Count);
            for (int i = offset; i < end; i++)
            {
                token.ThrowIfCancellationRequested();
                add(rows[i]);
            }
            // Yields between chunks but not after the last one. For example, 300 rows go in as
            // 128, yield, 128, yield, 44.
            if (end < rows.Count)
                await yield();
            offset += ChunkSize;
        }
    }
}
