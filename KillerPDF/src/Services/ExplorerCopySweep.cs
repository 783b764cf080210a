using System.IO;

namespace KillerPDF.Services;

/// <summary>
/// Removes Explorer drag-drop copies. <see cref="ExplorerOpenServer"/>
/// copies a dragged, stream-backed item into a session folder. A copy is
/// deleted only once it is untouched for <see cref="MaxAge"/> -- never on
/// handoff -- because the file is handed to a window, and deleting it would
/// delete a document the user is still reading.
/// </summary>
internal static class ExplorerCopySweep
{
    /// <summary>
    /// Age after which an untouched session folder may be removed.
    /// </summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Deletes every session folder whose last write is before
    /// <paramref name="cutoffUtc"/> and which <paramref name="isInUse"/> does
    /// not flag.
    /// </summary>
    internal static int Sweep(string root, DateTime cutoffUtc, Func<string, bool> isInUse)
    {
        int removed = 0;
        string[] sessions;
        try
        {
            if (!Directory.Exists(root)) return 0;
            sessions = Directory.GetDirectories(root);
        }
        catch (System.IO.IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
        foreach (var session in sessions)
        {
            try
            {
                // The helper names a session with Guid.NewGuid().ToString("N");
                // refuse to delete a folder that is not one of ours.
                if (!Guid.TryParseExact(Path.GetFileName(session), "N", out _)) continue;
                // A reparse point was not made by the helper: deleting through it
                // would delete whatever it points at.
                if ((File.GetAttributes(session) & FileAttributes.ReparsePoint) != 0) continue;

                DateTime newest = DateTime.MinValue;
                var files = new List<string>();
                foreach (var file in Directory.EnumerateFiles(
                             session, "*", SearchOption.AllDirectories))
                {
                    files.Add(file);
                    DateTime written = File.GetLastWriteTimeUtc(file);
                    if (written > newest) newest = written;
                }
                if (files.Count == 0) newest = Directory.GetLastWriteTimeUtc(session);
                // The newest file write decides the age; an empty session falls back to the
                // folder's own time.
                if (newest >= cutoffUtc) continue;
                // A session is deleted whole, so one file still in use keeps all of it.
                if (files.Any(isInUse)) continue;

                Directory.Delete(session, recursive: true);
                removed++;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                     or InvalidOperationException)
            {
                // Cleaning this copy up is maintenance, never a reason to
                // prevent opening one.
            }
        }
        return removed;
    }

    /// <summary>
    /// A predicate flagging files the session still refers to, and any file
    /// that is locked. Without a session list every file counts as in use.
    /// </summary>
    internal static Func<string, bool> InUse(IEnumerable<string>? sessionFiles)
    {
        // With no session list, nothing can be proven unused, so nothing is deleted.
        if (sessionFiles == null) return _ => true;
        var kept = new HashSet<string>(
            sessionFiles.Select(Full), StringComparer.OrdinalIgnoreCase);
        return file => kept.Contains(Full(file)) || IsLocked(file);
    }

    private static string Full(string path)
    {
        // An unparseable path is compared as given rather than failing the whole sweep.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                        or PathTooLongException) { return path; }
    }

    /// <summary>
    /// An exclusive open failing is direct evidence the file is in use -- the
    /// one question a timestamp cannot answer. A file that no longer
    /// exists is not locked.
    /// </summary>
    internal static bool IsLocked(string path)
    {
        try
        {
            using var probe = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
