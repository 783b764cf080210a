namespace KillerPDF.Services;

/// <summary>
/// A timer callback or background continuation captured one focal instant; if a
/// newer one — or a newly loaded document — intervenes before it fires, its
/// generation is stale and the UI apply must bail.
/// Issued on the UI thread only.
/// </summary>
internal sealed class DeferredActionGate
{
    private int _generation;

    /// <summary>
    /// Each Begin hands out a fresh number; Cancel bumps it without handing one out, so every
    /// earlier number stops being current.
    /// </summary>
    internal int Begin() => ++_generation;
    internal void Cancel() => _generation++;
    internal bool IsCurrent(int generation) => generation == _generation;
}
