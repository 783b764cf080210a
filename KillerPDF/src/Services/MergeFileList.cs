using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KillerPDF.Services;

/// The Merge tool's ordered list of input files, kept free of duplicates by full path.
internal sealed class MergeFileList
{
    private readonly List<string> _paths = new();

    /// Appends .pdf files and folders' top-level .pdf contents (name-ordered), skipping anything
    /// already present - compared case-insensitively by full path. Returns how many were added.
    internal int Add(IEnumerable<string> paths)
    {
        var added = 0;
        foreach (var path in paths)
        {
            IEnumerable<string> found;
            try
            {
                if (Directory.Exists(path))
                    found = Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly)
                        .OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase);
                else if (File.Exists(path))
                    found = [path];
                else
                    continue;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failing folder is skipped whole; files already added from earlier paths stay.
                continue; // unreadable (offline share, access, reparse): skip rather than crash
            }
            foreach (var file in found)
            {
                // Non-PDF entries are skipped silently; folder contents are filtered here rather
                // than by the enumeration pattern.
                if (!string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase))
                    continue;
                var full = Path.GetFullPath(file);
                // The scan is linear per file, so adding n files to a list of m costs O(n·m).
                if (_paths.Any(existing => string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _paths.Add(full);
                added++;
            }
        }
        return added;
    }

    /// <summary>
    /// Out-of-range indexes are ignored rather than throwing.
    /// </summary>
    internal void RemoveAt(int index)
    {
        if (index >= 0 && index < _paths.Count)
            _paths.RemoveAt(index);
    }

    internal void Move(int from, int to)
    {
        if (from < 0 || from >= _paths.Count) return;
        var path = _paths[from];
        _paths.RemoveAt(from);
        // "to" is an index in the list after removal; out-of-range targets clamp to the ends, e.g.
        // Move(0, 99) sends the first item last.
        _paths.Insert(Math.Clamp(to, 0, _paths.Count), path);
    }

    internal IReadOnlyList<string> Paths => _paths;
}
