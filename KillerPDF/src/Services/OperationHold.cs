using System;
using System.Threading;

namespace KillerPDF.Services;

/// <summary>
/// Holds a document operation at its next wait point until the hold is released.
/// </summary>
internal sealed class OperationHold : IDisposable
{
    /// <summary>
    /// Starts set, so waits pass straight through until Hold is called.
    /// </summary>
    private readonly ManualResetEventSlim _running = new(initialState: true);

    internal void Hold() => _running.Reset();

    internal void Release() => _running.Set();

    /// <summary>
    /// Blocks the calling thread while held. Cancellation while blocked throws
    /// OperationCanceledException.
    /// </summary>
    internal void WaitIfHeld(CancellationToken cancellation) => _running.Wait(cancellation);

    public void Dispose() => _running.Dispose();
}
