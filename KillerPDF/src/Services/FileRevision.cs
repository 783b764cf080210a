using System.IO;
using System.Security.Cryptography;

namespace KillerPDF.Services;

/// <summary>
/// A fingerprint of one file used to spot a write that landed while the document was open: its size, last write
/// time and, when the file could be read, the SHA-256 of its contents.
/// </summary>
readonly record struct FileRevision(long Length, DateTime LastWriteUtc, string? Sha256 = null)
{
    /// <summary>
    /// The fingerprint of <paramref name="path"/>, or <see langword="null"/> when it does not exist or cannot be
    /// inspected. When only the hash cannot be taken, the fingerprint carries size and time alone.
    /// </summary>
    internal static FileRevision? Capture(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Kept outside the try, so a failure while hashing still yields size and time.
        FileRevision? cheap = null;
        try
        {
            var info = new FileInfo(path);
            // A missing file gives null rather than a fingerprint.
            if (!info.Exists) return null;
            cheap = new FileRevision(info.Length, info.LastWriteTimeUtc);

            // Read through FileShare.Read so the file is hashed as it stands while no one writes to it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            // Size and time are read again after hashing, taken from the handle and file that were
            // just hashed.
            return new FileRevision(stream.Length, File.GetLastWriteTimeUtc(path), hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        { return cheap; }
    }

    /// <summary>True when <paramref name="path"/> moved away from <paramref name="baseline"/> on disk.</summary>
    static internal bool ConflictsWith(FileRevision? baseline, string? path)
    {
        var current = Capture(path);
        // File.Exists is false for a null, empty or missing path, so none of these counts as a
        // conflict. With a hash present, the record compares size, time and the uppercase hex
        // hash. A null baseline differs from any captured value.
        if (current is null)
            // Not capturable now: a conflict only when the file still exists.
            return System.IO.File.Exists(path);
        // With a hash the full fingerprint is compared; without one the file cannot be verified and counts as changed.
        return current.Value.Sha256 is not null
            ? current != baseline
            : true;
    }
}
