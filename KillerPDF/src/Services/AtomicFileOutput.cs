namespace KillerPDF.Services;

/// <summary>
/// Writes a file whole or not at all: the bytes go to a temporary file beside the target, reach
/// the disk, and only then take the target's place. A reader never sees a partial file, and a
/// write that fails or is cancelled leaves the old file as it was.
/// </summary>
internal static class AtomicFileOutput
{
    internal static void Write(string path, byte[] bytes, CancellationToken cancellationToken = default) =>
        Publish(path, stream => stream.Write(bytes), overwrite: true, cancellationToken);

    internal static void Write(string path, Action<Stream> write, CancellationToken cancellationToken = default) =>
        Publish(path, write, overwrite: true, cancellationToken);

    /// <summary>
    /// Like <see cref="Write(string, byte[], CancellationToken)"/>, but refuses with an
    /// <see cref="IOException"/> when the destination exists, also one that appeared while the
    /// bytes were being written.
    /// </summary>
    internal static void WriteNew(string path, byte[] bytes, CancellationToken cancellationToken = default) =>
        Publish(path, stream => stream.Write(bytes), overwrite: false, cancellationToken);

    private static void Publish(string path, Action<Stream> write, bool overwrite, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(write);
        cancellationToken.ThrowIfCancellationRequested();
        string destination = Path.GetFullPath(path);
        // Beside the target, so the final step is a rename within one folder rather than a copy.
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
            }
            // A cancellation that arrives during the write still leaves the old file in place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite);
        }
        finally
        {
            // Only a temporary that was not moved is left to delete.
            if (File.Exists(temporary))
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
