using KillerPdf.Engine.Formats.Epub;

namespace KillerPDF.Services;

/// <summary>
/// The path from a file on disk to a native document - the one step the viewer shares between
/// opening a book and re-opening it to rebuild its pages when the reading width changes. No UI
/// here - the caller brings its own wait indicator and its own failure dialog; the cancellation
/// is handed straight through to the engine.
/// </summary>
internal static class NativeOpen
{
    // The largest DjVu file read into memory.
    private const long MaximumDjvuBytes = 64L << 20;

    // The largest EPUB file read into memory.
    private const long MaximumEpubBytes = 128L << 20;

    /// <summary>True when the path names an EPUB.</summary>
    internal static bool IsEpubPath(string path)
        => Path.GetExtension(path).Equals(".epub", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the file named by the path the way the shell opens one: the name decides the format,
    /// the whole file is read, and a book's pages are laid out against the given options.
    /// </summary>
    internal static NativeWorkingDocument Open(
        string path,
        EpubLayoutOptions epubOptions,
        CancellationToken cancellationToken = default)
        => Open(path, epubOptions, false, cancellationToken);

    /// <summary>
    /// As above, with the pagination told whether the open runs in the background.
    /// </summary>
    internal static NativeWorkingDocument Open(
        string path,
        EpubLayoutOptions epubOptions,
        bool inBackground,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The extension alone picks the format: anything not named .epub is opened as DjVu.
        bool epub = IsEpubPath(path);
        if (epub)
        {
            // Options are only demanded for EPUB; a DjVu open accepts null.
            ArgumentNullException.ThrowIfNull(epubOptions);
        }

        // One FileShare.Read handle is both the cap check and the only input
        // the document keeps; the engine never opens this path again.
        byte[] inputBytes;
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            long limit = epub
                ? MaximumEpubBytes
                : MaximumDjvuBytes;
            // The length is checked on the open handle, so the cap applies to the bytes actually
            // read, not to an earlier look at the file.
            if (stream.Length > limit)
            {
                throw new InvalidDataException(
                    "Native document input exceeds the " + (limit >> 20) + " MiB limit.");
            }

            // The checked cast throws on a length past int range; the caps keep the length far
            // below that.
            inputBytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(inputBytes);
        }

        // Reading can be long; a cancellation during it is honoured before the engine starts.
        cancellationToken.ThrowIfCancellationRequested();
        return epub
            ? NativeWorkingDocument.OpenEpub(inputBytes, epubOptions, inBackground, cancellationToken)
            : NativeWorkingDocument.OpenDjvu(inputBytes, cancellationToken);
    }

    /// <summary>
    /// As <see cref="Open(string, EpubLayoutOptions, CancellationToken)"/> on a thread-pool thread,
    /// marked as a background open. The progress callback reports chapters as they are read -
    /// <c>IProgress</c> marshals its handler through the synchronisation context captured where
    /// the progress object was constructed.
    /// </summary>
    internal static Task<NativeWorkingDocument> OpenAsync(
        string path,
        EpubLayoutOptions epubOptions,
        IProgress<(int Done, int Total)>? chapterProgress = null,
        CancellationToken cancellationToken = default)
    {
        // `with`, not an edit: these options may be a running viewer's. The one value that changes is
        // where extraction reports.
        if (epubOptions is not null && chapterProgress is not null)
            epubOptions = epubOptions with { ChapterProgress = (done, total) => chapterProgress.Report((done, total)) };

        // Passing the token to Task.Run lets a token already cancelled skip the work and end the
        // task as cancelled.
        return Task.Run(() => Open(path, epubOptions, true, cancellationToken), cancellationToken);
    }
}
