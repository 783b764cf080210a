/*
 * Tracks the files produced by one drop import and decides, on disposal, which temporary files
 * survive. Callers mark files with KeepFiles or remove them with DiscardFile. Dispose then deletes
 * the whole batch directory when nothing is kept, or otherwise only the temporary files that were
 * not kept.
 */
using System.IO;

namespace KillerPDF.Services;

internal sealed record DropImportLimits(
    int Entries = 10_000,
    int Depth = 64,
    long FileBytes = 1_073_741_824,
    long TotalBytes = 2_147_483_648);
internal sealed record DropImportFile(string Path, string SuggestedName, bool Temporary);

internal sealed class DropImportException : IOException
{
    internal DropImportFailure Failure { get; }
}

internal sealed class DropImportBatch : IDisposable
{
    private readonly string directory;
    /// <summary>
    /// Paths are compared case-insensitively, which is how both DiscardFile and Dispose look files
    /// up.
    /// </summary>
    private readonly HashSet<string> kept;

    public DropImportBatch(string directory, IReadOnlyList<DropImportFile> files, bool expanded)
    {
        this.directory = directory;
        kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Files = files;
        Expanded = expanded;
    }

    internal IReadOnlyList<DropImportFile> Files { get; }
    internal bool Expanded { get; }
    /// <summary>
    /// Marks every temporary file as kept; files that are not temporary are never deleted by this
    /// class.
    /// </summary>
    internal void KeepFiles() => KeepFiles(Files.Where(file => file.Temporary).Select(file => file.Path));
    internal void KeepFiles(IEnumerable<string> paths) => kept.UnionWith(paths);
    internal void DiscardFile(string path)
    {
        // Only temporary files listed in Files are deleted; any other path is ignored.
        if (!Files.Any(file => file.Temporary && string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase))) return;
        kept.Remove(path);
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    public void Dispose()
    {
        // When nothing is kept, the directory and everything in it is removed. Discarding the last
        // kept file therefore leads here too.
        if (kept.Count == 0) { Cleanup(directory); return; }
        foreach (var file in Files.Where(file => file.Temporary && !kept.Contains(file.Path)))
        {
            try { File.Delete(file.Path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    internal static void Cleanup(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
