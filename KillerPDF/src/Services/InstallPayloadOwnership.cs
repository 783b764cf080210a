using System.IO;

namespace KillerPDF.Services;

/// <summary>
/// Pure ownership proof for a transactional install payload and its optional
/// portable marker. Every deletion target is absolute and proven under root.
/// </summary>
internal static class InstallPayloadOwnership
{
    private const string ManifestName = "payload.manifest";
    private const string PortableMarkerName = ".killerpdf-portable";

    /// <summary>Files are deleted first, then manifest-listed empty
    /// directories from deepest to shallowest, then the root itself only when
    /// nobody (including the portable profile) has added anything else.</summary>
    /// <param name="Files">Individual file deletion targets.</param>
    /// <param name="Directories">Empty-directory deletion targets (deepest first).</param>
    internal sealed record OwnedPayload(
        string Root,
        IReadOnlyList<string> Files,
        IReadOnlyList<string> Directories);

    /// <summary>
    /// Returns all manifest-listed entries plus the manifest, portable marker
    /// and launcher script when present, or null when the manifest is missing
    /// or names anything outside the root.
    /// </summary>
    internal static OwnedPayload? Read(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        // Trailing separators are trimmed so the prefix is the root plus exactly one separator,
        // e.g. "C:\App\" gives "C:\App" and prefix "C:\App\".
        var root = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var manifestPath = Path.Combine(root, ManifestName);
        if (!File.Exists(manifestPath)) return null;

        // The trailing separator stops a sibling such as "C:\AppX\f" from passing as under
        // "C:\App".
        var prefix = root + Path.DirectorySeparatorChar;
        var files = new List<string>();
        var manifestDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadLines(manifestPath))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
            // At most three fields are split off, so tabs inside the path survive. A short line
            // rejects the whole manifest rather than being skipped.
            var fields = line.Split('\t', 3);
            if (fields.Length != 3) return null;
            var relative = fields[2].Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            // The raw field is tested because TrimStart would hide a leading separator; any colon
            // rejects drive-relative paths and stream names.
            if (relative.Length == 0 ||
                Path.IsPathRooted(fields[2]) || fields[2].Contains(':'))
                return null;
            var file = Path.GetFullPath(Path.Combine(root, relative));
            // GetFullPath collapses "..", so an entry that climbs out of the root fails this test.
            if (!file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            files.Add(file);
            // Every ancestor strictly below the root is recorded; the root itself is handled
            // separately.
            for (var parent = Path.GetDirectoryName(file); parent is not null &&
                parent.Length > root.Length; parent = Path.GetDirectoryName(parent))
                manifestDirectories.Add(parent);
        }
        foreach (var auxiliary in new[] { ManifestName, PortableMarkerName, CommandLinePath.CommandFileName })
        {
            var path = Path.Combine(root, auxiliary);
            if (File.Exists(path)) files.Add(path);
        }
        return new OwnedPayload(root, files,
            manifestDirectories
                .OrderByDescending(path => path.Length)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList());
    }

    /// <summary>
    /// Deletes only the supplied payload. File and directory exceptions are
    /// tolerated; returns whether the root itself was removed.
    /// </summary>
    internal static bool Remove(OwnedPayload owned)
    {
        foreach (var file in owned.Files)
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        foreach (var directory in owned.Directories)
        {
            // A non-recursive delete leaves any directory that still holds unowned content.
            try { if (Directory.Exists(directory)) Directory.Delete(directory, false); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        try
        {
            Directory.Delete(owned.Root, false);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns only the cleanup commands for the owned payload. Literal paths
    /// are quoted every time they are used, and retries stop after 30 attempts.
    /// </summary>
    internal static string RemovalBatch(OwnedPayload owned)
    {
        // Doubling % stops cmd from expanding variables inside a path.
        static string Literal(string path) => path.Replace("%", "%%", StringComparison.Ordinal);
        // Delayed expansion is off so "!" in a path stays literal.
        var batch = new System.Text.StringBuilder("setlocal DisableDelayedExpansion\r\n");
        batch.Append("set /a killerpdf_attempts=0\r\n:killerpdf_remove\r\n");
        foreach (var file in owned.Files)
        {
            batch.Append("del /q \"").Append(Literal(file)).Append("\"\r\n");
        }
        foreach (var directory in owned.Directories)
        {
            batch.Append("rmdir \"").Append(Literal(directory)).Append("\"\r\n");
        }
        batch.Append("rmdir \"").Append(Literal(owned.Root)).Append("\"\r\n");
        // A missing root means everything went; otherwise only a remaining owned file causes a
        // retry.
        batch.Append("if not exist \"").Append(Literal(owned.Root)).Append("\" goto killerpdf_removed\r\n");
        foreach (var file in owned.Files)
        {
            batch.Append("if exist \"").Append(Literal(file)).Append("\" goto killerpdf_retry\r\n");
        }
        batch.Append("goto killerpdf_removed\r\n:killerpdf_retry\r\n")
            .Append("set /a killerpdf_attempts+=1\r\n")
            .Append("if %killerpdf_attempts% geq 30 goto killerpdf_removed\r\n")
            .Append("ping -n 2 127.0.0.1 >nul\r\ngoto killerpdf_remove\r\n")
            .Append(":killerpdf_removed\r\n");
        return batch.ToString();
    }

    internal static void WriteRemovalScript(string path, OwnedPayload owned,
        bool removeFolder = false)
    {
        // The script waits about two seconds before starting. It then deletes itself (%~f0), and
        // with removeFolder also its own folder.
        File.WriteAllText(path,
            "@echo off\r\nchcp 65001 >nul\r\nping -n 3 127.0.0.1 >nul\r\n" +
            RemovalBatch(owned) +
            (removeFolder ? "del \"%~f0\" & rd \"%~dp0.\"\r\n" : "del \"%~f0\"\r\n"));
    }
}
