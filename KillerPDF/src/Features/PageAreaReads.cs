namespace KillerPDF.Features;

/// <summary>The page-detail drawer's crop-read flight control: one busy flag per page
/// number, and one cancellation for the lot (CWE-362). <see cref="Finish"/>'s generation
/// check is what keeps a read that outlives a cancel from clearing a flag the cancel or
/// a reopened drawer has since reused for the same page number.</summary>
internal sealed class PageAreaReads
{
    private readonly HashSet<int> _reading = [];
    private CancellationTokenSource? _cancellation;

    internal int Generation { get; private set; }

    internal CancellationToken Token => _cancellation?.Token ?? default;

    internal bool TryStart(int page, out int generation, out CancellationToken token)
    {
        generation = Generation;
        token = default;
        // A page already in flight is refused, so one page never has two reads at once.
        if (!_reading.Add(page)) return false;
        // The source is made lazily after a Cancel, so new reads get a fresh token and never one
        // that is already cancelled.
        _cancellation ??= new CancellationTokenSource();
        token = _cancellation.Token;
        return true;
    }

    internal bool Finish(int page, int generation)
    {
        // A read started before the last Cancel carries an old generation and must leave the
        // current page flags alone.
        if (generation != Generation) return false;
        _reading.Remove(page);
        return true;
    }

    internal void Cancel()
    {
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
        _reading.Clear();
        Generation++;
    }
}
