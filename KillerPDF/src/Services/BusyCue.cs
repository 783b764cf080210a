using System;
using System.Threading.Tasks;

namespace KillerPDF.Services;

/// <summary>
/// Orders a busy cue before a long, non-cancellable job, and withholds the job until the window has
/// actually reached screen.
/// </summary>
internal static class BusyCue
{
    internal static async Task<T> ThenRun<T>(Action showCue, Func<Task> reachScreen, Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(showCue);
        ArgumentNullException.ThrowIfNull(reachScreen);
        ArgumentNullException.ThrowIfNull(work);
        // The cue is shown first and the screen update is awaited. Only then does the work run,
        // synchronously, and its exceptions surface through the returned task.
        showCue();
        await reachScreen();
        return work();
    }
}
