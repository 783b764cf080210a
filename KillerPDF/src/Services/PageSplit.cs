/*
 * Splits a PDF into several output files. Helpers turn a page range or selection into zero-based
 * page indices and clean a typed base name. Plan then pairs each output file name with the pages
 * it holds. Existing and WouldReplace let a caller inspect the target folder before writing. Write
 * builds every part into a temporary file, checks the destinations again, then moves each
 * temporary onto its final name, and it deletes any temporaries still left on the way out.
 */
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;

namespace KillerPDF.Services;

/// <summary>
/// PageIndices are zero-based positions in the source document, in output order.
/// </summary>
internal sealed record PageSplitPart(string FileName, IReadOnlyList<int> PageIndices);

/// <summary>
/// Raised when a move to a final name fails partway. Written counts the files already in place out
/// of Total, and those files are kept.
/// </summary>
internal sealed class PageSplitWriteException(int written, int total, string failedFile, Exception inner)
    : IOException($"The pages could only be saved in {written} of {total} files. Problem in {failedFile}.", inner)
{
    public int Written { get; } = written;
    public int Total { get; } = total;
    public string FailedFile { get; } = failedFile;
}

internal static class PageSplit
{
    /// <summary>
    /// from and to are one-based and inclusive, and may come in either order. FromTo(5, 3, 10)
    /// swaps them to 3..5 and yields indices 2, 3, 4. A range outside 1..pageCount returns null.
    /// </summary>
    public static IReadOnlyList<int> FromTo(int from, int to, int pageCount)
    {
        if (from > to) (from, to) = (to, from);
        if (from < 1 || to > pageCount)
            return null;
        var indices = new List<int>();
        indices.AddRange(Enumerable.Range(from - 1, to - from + 1));
        return indices;
    }

    /// <summary>
    /// Duplicates and out-of-range pages are dropped. An empty selection gives the whole document,
    /// with To at least 1. The selection {2, 4} gives (2, 4, false) because page 3 is missing.
    /// </summary>
    public static (int From, int To, bool Consecutive) Start(IReadOnlyCollection<int> selectedPages, int pageCount)
    {
        int[] pages = selectedPages.Where(page => page >= 1 && page <= pageCount).Distinct().Order().ToArray();
        return pages.Length == 0
            ? (1, Math.Max(1, pageCount), true)
            : (pages[0], pages[^1], pages[^1] - pages[0] + 1 == pages.Length);
    }

    public static string BaseName(string typed)
    {
        if (string.IsNullOrWhiteSpace(typed) || typed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        // Collapses runs of spaces and trims spaces and dots at both ends, so "  report..  "
        // becomes "report". A name made only of dots ends up empty and returns null.
        string name = string.Join(' ', typed.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.');
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// Ceiling division: 10 pages at 3 per file gives (10 + 2) / 3 = 4 files.
    /// </summary>
    public static int FileCount(PageSplitMode mode, int pageCount, int pagesPerFile)
        => mode == PageSplitMode.EveryPage
            ? pageCount
            : pagesPerFile <= 0 || pageCount <= 0 ? 0 : (pageCount + pagesPerFile - 1) / pagesPerFile;

    public static IReadOnlyList<PageSplitPart> Plan(PageSplitMode mode, int pageCount, int pagesPerFile, string baseName)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageCount);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseName);
        var parts = new List<PageSplitPart>();
        if (mode == PageSplitMode.EveryPage)
        {
            // Page numbers are zero-padded to at least three digits so names sort in page order.
            // Page 7 becomes base-page-007.pdf.
            int width = Math.Max(3, pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
            for (int i = 0; i < pageCount; i++)
                parts.Add(new PageSplitPart(baseName + "-page-" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '0') + ".pdf", [i]));
            return parts;
        }

        // pagesPerFile is only checked here because every-page mode ignores it.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pagesPerFile);
        int count = FileCount(mode, pageCount, pagesPerFile);
        // The padding width comes from the file count, so 12 files are named -01 to -12.
        int digits = count.ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
        for (int i = 0; i < count; i++)
        {
            int first = i * pagesPerFile;
            var pages = new List<int>();
            // The last chunk may be shorter. With 10 pages at 3 per file, i = 3 gives first = 9
            // and Min(3, 1) = 1 page.
            pages.AddRange(Enumerable.Range(first, Math.Min(pagesPerFile, pageCount - first)));
            parts.Add(new PageSplitPart(
                baseName + "-" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0') + ".pdf",
                pages));
        }
        return parts;
    }

    public static IReadOnlyList<string> Existing(string folder, IReadOnlyList<PageSplitPart> parts)
    {
        var existing = new List<string>();
        // A directory at a target path counts as existing too.
        existing.AddRange(parts.Select(part => Path.Combine(folder, part.FileName)).Where(path => File.Exists(path) || Directory.Exists(path)));
        return existing;
    }

    /// <summary>
    /// Compares full paths case-insensitively to catch a part that would land on the open document.
    /// A null documentPath never matches.
    /// </summary>
    public static bool WouldReplace(string folder, IReadOnlyList<PageSplitPart> parts, string documentPath)
        => documentPath is not null && parts.Any(part => string.Equals(
            Path.GetFullPath(Path.Combine(folder, part.FileName)), Path.GetFullPath(documentPath), StringComparison.OrdinalIgnoreCase));

    public static int Write(
        string sourcePath,
        string folder,
        IReadOnlyList<PageSplitPart> parts,
        IReadOnlyDictionary<int, int> rotations,
        bool overwrite,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(rotations);
        // Checked before anything is built, so a conflict fails before any temporary exists.
        CheckDestinations(folder, parts, overwrite);
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);

        // The source is read fully into memory once and shared by every part.
        PdfDocument source = PdfDocument.Open(File.ReadAllBytes(sourcePath));
        var temporaries = new List<(string Temporary, string Destination)>();
        try
        {
            foreach (PageSplitPart part in parts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The temporary sits in the destination folder so the later move stays within that
                // folder. CreateNew refuses to open a file that already exists.
                string temporary = Path.Combine(folder, $".killerpdf-split-{Guid.NewGuid():N}.tmp");
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Recorded before writing, so the finally block removes a half-written
                    // temporary if Build or the write throws.
                    temporaries.Add((temporary, Path.Combine(folder, part.FileName)));
                    stream.Write(Build(source, part.PageIndices, rotations));
                    // Flush(true) pushes the bytes to disk before the file is renamed.
                    stream.Flush(true);
                }
                progress?.Report(temporaries.Count);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Checked again because the folder may have changed while the parts were built.
            CheckDestinations(folder, parts, overwrite);
            int written = 0;
            foreach ((string temporary, string destination) in temporaries)
            {
                try
                {
                    // Without overwrite the move refuses an existing target, so a file that
                    // appears after the second check ends in PageSplitWriteException.
                    if (overwrite && File.Exists(destination))
                        PdfEngineIntegration.ReplaceFileAtomically(temporary, destination);
                    else
                        File.Move(temporary, destination, overwrite: false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    throw new PageSplitWriteException(written, temporaries.Count, Path.GetFileName(destination), exception);
                }
                written++;
            }
        }
        finally
        {
            // After success every temporary has been moved and nothing is found here. Delete
            // errors are ignored so they don't replace the exception already in flight.
            foreach ((string temporary, _) in temporaries)
                if (File.Exists(temporary))
                    try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return temporaries.Count;
    }

    private static void CheckDestinations(string folder, IReadOnlyList<PageSplitPart> parts, bool overwrite)
    {
        // A directory with a target's name fails even when overwrite is set.
        if (parts.Select(part => Path.Combine(folder, part.FileName)).FirstOrDefault(Directory.Exists) is { } directory)
            throw new IOException("A folder has the name of a file to write: " + directory);
        if (!overwrite && Existing(folder, parts) is [var existing, ..])
            throw new IOException("The file already exists: " + existing);
    }

    private static byte[] Build(PdfDocument source, IReadOnlyList<int> pageIndices, IReadOnlyDictionary<int, int> rotations)
    {
        // Pages are imported at position 0 of a freshly built empty document, so position i holds
        // source page pageIndices[i].
        var editor = new PdfIncrementalPageEditor(PdfDocument.Open(new PdfDocumentBuilder().Build()))
            .InsertImportedPages(0, source, pageIndices);
        for (int position = 0; position < pageIndices.Count; position++)
        {
            editor.ClearPageThumbnail(position);
            // Rotations are keyed by source page index, and pages without an entry are set to 0.
            editor.SetRotation(position, rotations.TryGetValue(pageIndices[position], out int rotation) ? rotation : 0);
        }
        return editor.Build();
    }
}
