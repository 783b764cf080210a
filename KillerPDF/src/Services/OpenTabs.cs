
namespace KillerPDF.Services;

/// Both flags of a tab opening, plus its completion for the caller that must know whether the
/// document that reached the viewer is the one it asked for.
internal readonly record struct TabOpen(
    bool TabLoading,
    bool PaneLoading,
    Task<bool>? Completion = null);

/// The copies recovery wrote that are waiting to be reopened sealed, keyed by the copy's path.
internal sealed class ProtectedRecoveryList
{
    /// <summary>
    /// Keyed without case so a path that comes back from an opening in other casing still finds its
    /// entry.
    /// </summary>
    private readonly Dictionary<string, RecoveredDocument> _waiting =
        new(StringComparer.OrdinalIgnoreCase);

    /// The render process wrote this copy; its opening will come back to
    /// <see cref="KillerPDF.Shell.MainWindow.OpenDocument"/>, which must restore the seal rather than
    /// open the result as an ordinary file.
    internal void Expect(RecoveredDocument document) => _waiting[document.RecoveredPath] = document;

    /// The copy's original, once; the key is compared without case.
    internal RecoveredDocument? Take(string openedPath) =>
        _waiting.Remove(openedPath, out var document) ? document : null;

    /// <summary>
    /// Drops the entry whether or not it was waiting; a missing key is not an error.
    /// </summary>
    internal void Abandon(string openedPath) => _waiting.Remove(openedPath);

    /// What settling a copy's actual opening brings. Only the caller that knows
    /// <em>this</em> copy was asked for may continue on a not-opened; a restore-while-loading, or
    /// any caller that knows a reply belongs to another tab, finds the copy still waiting and
    /// waits on.
    internal ProtectedReopen Settle(string recoveredPath, TabOpen open)
    {
        // A path no longer waiting was already taken by the opening, so it counts as reopened.
        if (!_waiting.ContainsKey(recoveredPath)) return ProtectedReopen.Reopened;
        // While the tab is still loading, the reply may belong to another document, so the copy
        // stays waiting.
        if (open.TabLoading) return ProtectedReopen.Pending;
        _waiting.Remove(recoveredPath);
        return ProtectedReopen.NotOpened;
    }
}
