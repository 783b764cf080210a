/*
 * Hands out unique file and directory names inside a per-process session directory, which is
 * created on first use together with a lease file held open exclusively. Every call that takes the
 * paths lock is serialized with the others. CleanupOwned deletes what was handed out unless the
 * session is retained, and RetainForRecovery writes a JSON marker to keep it. CleanupStale sweeps
 * other sessions under the root. It skips sessions whose lease is still held or whose marker is
 * younger than 30 days, and removes a session directory only once it is empty.
 */
using System.IO;
using System.Text.Json;

namespace KillerPDF.Services;

/// <summary>
/// One process-owned directory for an explicit creator and empty shared roots for recovery payloads.
/// A per-process lease lets one process clean its own files without deleting another session's recovery data.
/// </summary>
internal sealed class ProcessTempFiles(string root, Action<string, byte[]>? writeMarker = null) : IDisposable
{
    /// <summary>
    /// A marker last written longer ago than this lets CleanupStale reclaim the retained session.
    /// </summary>
    private static readonly TimeSpan RecoveryRetention = TimeSpan.FromDays(30);
    private const string LeaseName = "owner.lease";
    private const string RecoveryRetentionName = "recovery-retained.json";
    /// <summary>
    /// The root is normalised once so the prefix test in Owns compares like with like.
    /// </summary>
    private readonly string root = Path.GetFullPath(root);
    /// <summary>
    /// The lease is opened with FileShare.None and stays open until Dispose. While it is open,
    /// another process's CleanupStale fails to open it and skips this session.
    /// </summary>
    private readonly Lazy<(string Directory, FileStream Lease)> owned = new(() =>
    {
        var session = Path.Combine(Path.GetFullPath(root), "session-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        var lease = new FileStream(Path.Combine(session, LeaseName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        return (session, lease);
    });
    /// <summary>
    /// A caller-supplied writer replaces the default atomic write.
    /// </summary>
    private readonly Action<string, byte[]> writeMarker = writeMarker ?? ((path, bytes) => AtomicFileOutput.Write(path, bytes));
    private readonly List<string> paths = [];
    private readonly List<string> directories = [];
    private bool disposed;
    private bool retainedForRecovery;

    /// <summary>
    /// The first access creates the session directory and lease. After Dispose, this throws
    /// ObjectDisposedException.
    /// </summary>
    public string DirectoryPath { get { lock (paths) { ObjectDisposedException.ThrowIf(disposed, this); return owned.Value.Directory; } } }

    public string CreatePath(string tag)
    {
        lock (paths)
        {
            // Every name ends in .pdf whatever the tag, which matches the killerpdf_*.pdf pattern
            // CleanupStale deletes. Only the path is produced; no file is created.
            var path = Path.Combine(DirectoryPath, $"killerpdf_{tag}_{Guid.NewGuid():N}.pdf");
            paths.Add(path);
            return path;
        }
    }

    public string CreateImportDirectoryPath()
    {
        lock (paths)
        {
            // The directory is only named here, not created. import-<guid> is the form
            // CleanupStale recognises.
            var directory = Path.Combine(DirectoryPath, "import-" + Guid.NewGuid().ToString("N"));
            directories.Add(directory);
            return directory;
        }
    }

    public bool Owns(string path)
    {
        // The appended separator keeps a sibling such as root + "x", and the root itself, from
        // counting as owned. Unparseable paths give false.
        try { return Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// This is null until retention is requested and the session exists.
    /// </summary>
    internal string? RetainedDirectory { get { lock (paths) { return retainedForRecovery && owned.IsValueCreated ? owned.Value.Directory : null; } } }

    internal void RetainForRecovery(string manifest)
    {
        lock (paths)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The flag is set before the marker is written, so CleanupOwned keeps the files even
            // if writing fails.
            retainedForRecovery = true;
            var marker = Path.Combine(DirectoryPath, RecoveryRetentionName);
            try
            {
                writeMarker(marker, JsonSerializer.SerializeToUtf8Bytes(new RecoveryMarker<string?>(manifest)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // If no marker exists, the lease is closed and renamed into one, so other
                // processes see the session as retained.
                if (File.Exists(marker)) return;
                owned.Value.Lease.Dispose();
                MarkWithLease(owned.Value.Directory);
            }
        }
    }

    // Turns the session's lease file into its retention marker and stamps it with the current time.
    private static void MarkWithLease(string directory)
    {
        var marker = Path.Combine(directory, RecoveryRetentionName);
        File.Move(Path.Combine(directory, LeaseName), marker);
        // The rename keeps the lease's timestamp, so it is restamped to start the 30-day clock
        // now.
        File.SetLastWriteTimeUtc(marker, DateTime.UtcNow);
    }

    public void CleanupOwned()
    {
        lock (paths)
        {
            // A marker found on disk blocks deletion as well, even when this instance never set
            // its flag.
            if (retainedForRecovery || (owned.IsValueCreated && File.Exists(Path.Combine(owned.Value.Directory, RecoveryRetentionName))))
                return;
            // Delete failures are ignored, and the lists are cleared so later calls do not retry
            // them.
            foreach (var path in paths) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
            paths.Clear();
            foreach (var directory in directories) { try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch { } }
            directories.Clear();
        }
    }

    public void CleanupStale(string? retainedSession = null)
    {
        try
        {
            // A root that is a reparse point is not swept, so deletion never follows a link.
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
            var kept = KeptSession(retainedSession);
            foreach (var session in Directory.GetDirectories(root, "session-*"))
            {
                try
                {
                    // Only session-<32 hex digits> directories that are not reparse points are
                    // considered.
                    if (!Guid.TryParseExact(Path.GetFileName(session).AsSpan("session-".Length), "N", out _)
                        || (File.GetAttributes(session) & FileAttributes.ReparsePoint) != 0)
                        continue;
                    var marker = Path.Combine(session, RecoveryRetentionName);
                    var lease = Path.Combine(session, LeaseName);
                    // The session the caller keeps is never reclaimed; it only gets an
                    // empty retention marker when it has none yet.
                    if (string.Equals(Path.GetFullPath(session), kept, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!File.Exists(marker))
                        {
                            try
                            {
                                writeMarker(marker, JsonSerializer.SerializeToUtf8Bytes(new RecoveryMarker<string?>(null)));
                            }
                            catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException) && File.Exists(lease))
                            {
                                MarkWithLease(session);
                            }
                        }
                        continue;
                    }
                    var released = false;
                    if (File.Exists(marker))
                    {
                        // A younger marker keeps the session. An expired one is deleted and lets a
                        // lease-less session be reclaimed.
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < RecoveryRetention) continue;
                        File.Delete(marker); released = true;
                    }
                    var hasLease = File.Exists(lease);
                    if (hasLease && (File.GetAttributes(lease) & FileAttributes.ReparsePoint) != 0) continue;
                    // A session with neither a lease nor an expired marker is left alone.
                    if (!hasLease && !released) continue;
                    // The open throws IOException while the owning process holds the lease; the
                    // catch below then skips that session.
                    using (var active = hasLease ? new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
                    {
                        foreach (var path in Directory.GetFiles(session, "killerpdf_*.pdf")) { try { File.Delete(path); } catch { } }
                        foreach (var directory in Directory.GetDirectories(session, "import-*"))
                            if (Guid.TryParseExact(Path.GetFileName(directory).AsSpan("import-".Length), "N", out _)
                                && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                                try { Directory.Delete(directory, true); } catch { }
                        // Any remaining entry other than the lease, such as an unknown file or a
                        // failed delete, leaves the session in place.
                        if (Directory.EnumerateFileSystemEntries(session).Any(entry => !string.Equals(Path.GetFileName(entry), LeaseName, StringComparison.OrdinalIgnoreCase))) continue;
                    }
                    if (hasLease) File.Delete(lease);
                    // This non-recursive delete fails, and is caught, if anything appeared in the
                    // meantime.
                    Directory.Delete(session);
                }
                catch (Exception childException) when (childException is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception rootException) when (rootException is IOException or UnauthorizedAccessException) { }
    }

    private static string? KeptSession(string? retainedSession)
    {
        // A blank argument yields null, which no session path equals.
        if (string.IsNullOrWhiteSpace(retainedSession)) return null;
        // The trailing separator is trimmed so the value compares equal to the full paths of the
        // enumerated directories.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(retainedSession)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    public void Dispose()
    {
        lock (paths)
        {
            if (disposed) return;
            // A non-retained session loses its files, but its directory and lease file stay; once
            // the lease is closed below, another process's sweep can remove them.
            CleanupOwned();
            if (owned.IsValueCreated)
                owned.Value.Lease.Dispose();
            disposed = true;
        }
    }
}
