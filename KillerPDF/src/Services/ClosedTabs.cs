using System.IO;

namespace KillerPDF.Services;

/// <summary>
/// Files the user <b>closed</b> — as opposed to <see cref="RecentFiles"/>, which
/// is every file they ever opened. The collection is in-memory and
/// oldest-first.
///
/// <para>Session-scoped: nothing is written to disk. FIFO at
/// <see cref="Limit"/> files; re-closing an already-closed file moves it to
/// the top rather than duplicating it.</para>
///
/// Thread-safety: UI thread only.
/// </summary>
internal static class ClosedTabs
{
    /// <summary>
    /// Ordered oldest-first, so the last element is the most recently closed file.
    /// </summary>
    private static readonly List<string> Paths = new();

    private const int Limit = 25;

    /// <summary>Remembers a closed file, most recent at the end. Empty input is
    /// ignored rather than stored as a blank row.</summary>
    internal static void Remember(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // Paths are compared case-insensitively, so "A.pdf" and "a.pdf" count as one entry.
        Paths.RemoveAll(existing =>
            string.Equals(existing, path, StringComparison.OrdinalIgnoreCase));
        Paths.Add(path);

        // At most one entry is added per call, so dropping one from the front keeps the count at
        // Limit, losing the oldest.
        if (Paths.Count > Limit) Paths.RemoveAt(0);
    }

    /// <summary>True when the menu should offer the command. A file closed and
    /// then deleted does not count, and does not strand the menu open on
    /// nothing.</summary>
    internal static bool CanReopen
    {
        // This hits the file system for each entry and only reads the list; missing files are
        // pruned by Take, not here.
        get { return Paths.Exists(File.Exists); }
    }

    /// <summary>
    /// Pops the most recently closed file that still exists, discarding any
    /// missing entries on the way. Returns null at the end of the trail.
    /// </summary>
    internal static string? Take()
    {
        while (Paths.Count > 0)
        {
            var path = Paths[^1];
            Paths.RemoveAt(Paths.Count - 1);

            // Entries that no longer exist stay removed, so repeated calls make progress and
            // always end with null on an empty list.
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>Drops the session's trail.</summary>
    internal static void Clear() => Paths.Clear();
}
