/*
 * Decides which dropped paths become importable PDF and image files, and expands folders and ZIP
 * archives under caps on entry count, folder depth and byte sizes. Prepare walks the dropped paths
 * in order. Plain files are kept when their extension is supported, and folders are enumerated
 * recursively and sorted. ZIP archives are first checked structurally by AdmitArchive, then their
 * supported entries are decoded into GUID-named files in a fresh directory. One entry counter and
 * one imported-byte total are shared across the whole drop. A failure deletes that directory; on
 * success the returned DropImportBatch owns it and deletes it on Dispose.
 */
namespace KillerPDF.Services;

using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

/// <summary>Remembers one dropped or shortcut path for the app's only post-drop use.</summary>
internal readonly record struct DropImportFile(string Path, string Name, bool TemporarySnapshot);

/// <summary>Caps on what one drop may expand to (entries, folder depth, one file's and all files' bytes).</summary>
internal sealed record DropImportLimits(
    int Entries = 10_000,
    int Depth = 64,
    long FileBytes = 1_073_741_824,
    long TotalBytes = 2_147_483_648);

/// <summary>Reports why a drop cannot provide a safe importable file set.</summary>
internal enum DropImportFailure
{
    /// <summary>
    /// Raised by the shared entry counter, by ZIP directory counts or by directory byte size
    /// whenever the remaining entry budget would be exceeded.
    /// </summary>
    EntryLimit,
    DepthLimit,
    FileLimit,
    TotalLimit,
    /// <summary>
    /// An archive name that repeats case-insensitively, or has an empty, "." or ".." segment,
    /// invalid file-name characters, or trailing spaces or dots.
    /// </summary>
    UnsafePath,
    /// <summary>
    /// A reparse point on disk, or an archive entry whose attributes mark a symbolic link or
    /// reparse point.
    /// </summary>
    Link,
}

/// <summary>Raised with the specific fail-closed drop-import limit that was exceeded.</summary>
/// <param name="reason">The exceeded limit.</param>
internal sealed class DropImportException(DropImportFailure reason)
    : InvalidOperationException("This drop exceeds a safety limit")
{
    /// <summary>
    /// Lets callers tell which cap or policy failed, since the message text is the same for every
    /// reason.
    /// </summary>
    public DropImportFailure Reason { get; } = reason;
}

/// <summary>Contains preflighted files and owns any temporary import snapshot.</summary>
/// <param name="TemporaryDirectoryToOwn">The import storage directory that this batch deletes when disposed.</param>
internal sealed class DropImportBatch(
    string TemporaryDirectoryToOwn, IEnumerable<DropImportFile> files, bool includedContainer) : IDisposable
{
    /// <summary>
    /// Materialized once at construction, so later changes to the passed sequence are not seen.
    /// </summary>
    public IReadOnlyList<DropImportFile> Files { get; } = files.ToList();
    /// <summary>Whether the batch needed the structured snapshot path, including nested directories.</summary>
    public bool IncludedContainer { get; } = includedContainer;

    /// <summary>
    /// Deletes the whole owned directory, so paths marked TemporarySnapshot stop existing after
    /// disposal; folder and plain-file paths live elsewhere and are untouched.
    /// </summary>
    public void Dispose() => Cleanup(TemporaryDirectoryToOwn);

    /// <summary>
    /// Recursive delete that swallows IO and access errors, so neither disposal nor Prepare's
    /// rethrow is replaced by a cleanup error.
    /// </summary>
    internal static void Cleanup(string directory)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>Pure path policy for dropped paths and structured archives.</summary>
internal static class DropImport
{
    /// <summary>
    /// Matched case-insensitively, so "SCAN.PDF" qualifies; ".zip" is absent because Prepare
    /// handles archives separately.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    { ".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
    /// <summary>
    /// Built once for the standard reflected CRC-32 that ZIP stores per entry.
    /// </summary>
    private static readonly uint[] CrcTable = CreateCrcTable();

    private static uint[] CreateCrcTable() =>
        [.. Enumerable.Range(0, 256).Select(value =>
        {
            uint crc = (uint)value;
            for (int round = 0; round < 8; round++)
                crc = (crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xEDB88320u;
            return crc;
        })];

    /// <summary>
    /// Checks the end-of-central-directory record, any ZIP64 records and every central directory
    /// record before ZipArchive parses the stream, throwing on any inconsistency. The stream must
    /// be seekable with a known Length, and it is left at position 0 on success.
    /// </summary>
    private static void AdmitArchive(Stream input, int remainingEntries,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        long length = input.Length;
        const int Eocd = 22, Locator = 20, Footer = 56;
        // ZIP permits at most a 65535-byte comment after the EOCD signature.
        const int Tail = Eocd + ushort.MaxValue;
        // The window is the whole file when it is shorter than 65557 bytes, otherwise exactly the
        // last 65557 bytes, so the int cast cannot overflow.
        byte[] bytes = new byte[(int)Math.Min(length, Tail)];
        input.Position = length - bytes.Length;
        input.ReadExactly(bytes);
        cancellation.ThrowIfCancellationRequested();
        // Scans backwards from the last offset where a 22-byte EOCD fits, so the candidate nearest
        // EOF is tried first.
        for (int index = bytes.Length - Eocd; index >= 0; index--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index)) != 0x06054b50)
                continue;
            // The EOCD position, and the locator immediately before it, are defined relative to
            // EOF. Reject every unconsumed byte in the fail-closed archive admission window.
            if (index + Eocd + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(index + 20)) != bytes.Length)
                throw new InvalidDataException("The archive has ambiguous trailing directory data.");
            // Offset 10 holds the total record count; offset 4 spans both disk-number fields,
            // which must both be zero.
            int records = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(index + 10));
            if (BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index + 4)) != 0)
                throw new InvalidDataException("Multi-disk archives are not supported.");
            // Absolute EOCD offset: for length 100000 the window starts at 34443, and a match at
            // index 65535 gives 99978, i.e. 22 bytes before EOF with no comment.
            long eocd = length - bytes.Length + index;
            long directorySize = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index + 12));
            long directoryOffset = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index + 16));
            // A saturated field signals ZIP64, so the real values come from the ZIP64 footer found
            // through the 20-byte locator just before the EOCD.
            if (records == 0xffff || directorySize == 0xffffffff || directoryOffset == 0xffffffff)
            {
                if (eocd < Locator)
                    throw new InvalidDataException("The ZIP64 locator is missing.");
                input.Position = eocd - Locator;
                byte[] loc = new byte[Locator];
                input.ReadExactly(loc);
                ulong zip64 = BinaryPrimitives.ReadUInt64LittleEndian(loc.AsSpan(8));
                // The locator must have its signature, disk zero and one total disk. Its footer
                // offset must leave at least 56 bytes before the locator.
                if (BinaryPrimitives.ReadUInt32LittleEndian(loc) != 0x07064b50 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(loc.AsSpan(4)) != 0 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(loc.AsSpan(16)) != 1 ||
                    zip64 > (ulong)(eocd - Locator) || eocd - Locator - (long)zip64 < Footer)
                    throw new InvalidDataException("The ZIP64 locator is invalid.");
                cancellation.ThrowIfCancellationRequested();
                input.Position = (long)zip64;
                byte[] footer = new byte[Footer];
                input.ReadExactly(footer);
                ulong footerSize = BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(4));
                ulong footerRecords = BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(32));
                ulong footerTotal = BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(40));
                ulong footerOffset = BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(48));
                // The footer must exactly fill the space up to the locator, because its size field
                // excludes the leading 12 bytes. It must also be on disk zero and agree on
                // per-disk and total record counts, and values above long.MaxValue are refused
                // before the casts.
                if (BinaryPrimitives.ReadUInt32LittleEndian(footer) != 0x06064b50 ||
                    (long)footerSize != eocd - Locator - (long)zip64 - 12 ||
                    BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(16)) != 0 ||
                    BinaryPrimitives.ReadUInt64LittleEndian(footer.AsSpan(24)) != footerRecords ||
                    footerTotal > long.MaxValue || footerOffset > long.MaxValue)
                    throw new InvalidDataException("The ZIP64 directory footer is invalid.");
                if (footerRecords > (ulong)remainingEntries)
                    throw new DropImportException(DropImportFailure.EntryLimit);
                records = (int)footerRecords;
                directoryOffset = (long)footerOffset;
                directorySize = (long)footerTotal;
                // From here the ZIP64 footer takes the EOCD's role as the point where the central
                // directory must end.
                eocd = (long)zip64;
            }
            else if (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(index + 8)) != records)
                throw new InvalidDataException("The archive directory count is inconsistent.");
            if (records > remainingEntries)
                throw new DropImportException(DropImportFailure.EntryLimit);
            // The directory must end exactly where the EOCD or ZIP64 footer begins, with no gap or
            // overlap.
            if (directoryOffset > eocd || directorySize != eocd - directoryOffset)
                throw new InvalidDataException("The archive directory extent is invalid.");
            // A directory record holds at most 46 fixed bytes plus three 65535-byte fields;
            // the trailing terms allow a digital signature record.
            if (directorySize > remainingEntries * 196651L + 6 + ushort.MaxValue)
                throw new DropImportException(DropImportFailure.EntryLimit);
            input.Position = directoryOffset;
            byte[] header = new byte[46];
            int traversed = 0;
            // Walks the records themselves rather than trusting the count field; the walk's total
            // is compared with the header at the end.
            while (input.Position < eocd)
            {
                cancellation.ThrowIfCancellationRequested();
                if (eocd - input.Position < 4)
                    throw new InvalidDataException("The archive directory record is incomplete.");
                input.ReadExactly(header.AsSpan(0, 4));
                cancellation.ThrowIfCancellationRequested();
                uint signature = BinaryPrimitives.ReadUInt32LittleEndian(header);
                // A digital signature record must end exactly at the directory end, and the walk
                // stops after skipping it.
                if (signature == 0x05054b50)
                {
                    if (eocd - input.Position < 2)
                        throw new InvalidDataException("The archive directory signature is incomplete.");
                    input.ReadExactly(header.AsSpan(4, 2));
                    int signatureBytes = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4));
                    if (signatureBytes != eocd - input.Position)
                        throw new InvalidDataException("The archive directory signature extent is invalid.");
                    input.Seek(signatureBytes, SeekOrigin.Current);
                    break;
                }
                // Only a central directory header may follow, and it needs room for its remaining
                // 42 fixed bytes.
                if (signature != 0x02014b50 || eocd - input.Position < 42)
                    throw new InvalidDataException("The archive directory record is invalid.");
                input.ReadExactly(header.AsSpan(4));
                cancellation.ThrowIfCancellationRequested();
                // Stops an oversized directory at its first excess record instead of walking it to
                // the end.
                if (traversed >= remainingEntries)
                    throw new DropImportException(DropImportFailure.EntryLimit);
                // File name, extra field and comment lengths, each at most 65535, so the sum fits
                // in an int.
                int fixedByteCount = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28)) +
                    BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(30)) +
                    BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(32));
                if (fixedByteCount > eocd - input.Position)
                    throw new InvalidDataException("The archive directory record extends outside its directory.");
                input.Seek(fixedByteCount, SeekOrigin.Current);
                traversed++;
            }
            if (traversed != records)
                throw new InvalidDataException("The archive directory count is inconsistent.");
            cancellation.ThrowIfCancellationRequested();
            // Rewinds so ZipArchive reads from the start.
            input.Position = 0;
            return;
        }
        // No EOCD signature was found anywhere in the tail window.
        throw new InvalidDataException("The archive directory footer is missing.");
    }

    /// <summary>True for the shared, fail-closed achievability policy's fixed import profile.</summary>
    internal static bool SupportsFile(string path) => Supported.Contains(Path.GetExtension(path));

    /// <summary>
    /// Returns one file per dialog path, in dialog order, matched by full path case-insensitively.
    /// For duplicates in found the first wins, and unmatched paths become non-snapshot files named
    /// after their file name.
    /// </summary>
    internal static List<DropImportFile> InDialogOrder(IEnumerable<string> dialogPaths,
        IReadOnlyList<DropImportFile> found)
    {
        var byPath = new Dictionary<string, DropImportFile>(StringComparer.OrdinalIgnoreCase);
        foreach (DropImportFile file in found) byPath.TryAdd(Path.GetFullPath(file.Path), file);
        return dialogPaths.Select(path => byPath.TryGetValue(Path.GetFullPath(path), out DropImportFile file)
            ? file : new DropImportFile(path, Path.GetFileName(path), false)).ToList();
    }

    /// <summary>
    /// The target directory must not exist yet; it is created here and owned by the returned batch.
    /// Streams from openArchive must be seekable, because AdmitArchive sets Position.
    /// </summary>
    internal static DropImportBatch Prepare(
        IReadOnlyList<string> paths,
        string directory,
        DropImportLimits? limits = null,
        CancellationToken cancellation = default,
        Func<string, Stream>? openArchive = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // Same caps as the record's defaults: 1 GiB per file and 2 GiB in total.
        limits ??= new DropImportLimits(10_000, 64, 1024L * 1024 * 1024, 2L * 1024 * 1024 * 1024);
        // Entries must be at least 1, while zero is allowed for the rest. Depth 0 rejects any
        // subfolder, and FileBytes 0 rejects any non-empty supported entry.
        if (limits.Entries < 1 || limits.Depth < 0 || limits.FileBytes < 0 || limits.TotalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(limits));
        // Refusing an existing path means Cleanup can only ever delete a directory this method
        // created.
        if (Directory.Exists(directory) || File.Exists(directory))
            throw new IOException("Import storage must be a new owned directory.");
        Directory.CreateDirectory(directory);
        var files = new List<DropImportFile>();
        var container = false;
        var entries = 0;
        // With Entries 3 the fourth call throws, whichever dropped paths the entries came from.
        void CountEntry()
        {
            cancellation.ThrowIfCancellationRequested();
            if (entries >= limits.Entries)
                throw new DropImportException(DropImportFailure.EntryLimit);
            entries++;
        }

        // Every child counts toward the cap, including folders and unsupported files. Contents of
        // the dropped folder are depth 0, so a subfolder found at depth equal to the limit throws.
        void Collect(string folder, int depth, List<string> found)
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(folder))
            {
                CountEntry();
                // The reparse check comes before the directory check so linked folders are never
                // followed.
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new DropImportException(DropImportFailure.Link);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    if (depth >= limits.Depth)
                        throw new DropImportException(DropImportFailure.DepthLimit);
                    Collect(path, depth + 1, found);
                }
                else if (Supported.Contains(Path.GetExtension(path))) found.Add(path);
            }
        }

        long imported = 0;
        try
        {
            foreach (string path in paths)
            {
                cancellation.ThrowIfCancellationRequested();
                // Top-level folders and archives are not counted themselves; only their contents
                // are.
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new DropImportException(DropImportFailure.Link);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    container = true;
                    var found = new List<string>();
                    Collect(path, 0, found);
                    // Case-insensitive order with an ordinal tie-break gives a repeatable order
                    // even for names differing only in case.
                    foreach (string file in found.OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(file => file, StringComparer.Ordinal))
                        files.Add(new DropImportFile(file, Path.GetFileName(file), false));
                    continue;
                }
                if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    container = true;
                    using Stream source = openArchive?.Invoke(path) ?? File.OpenRead(path);
                    // Receives only the budget left by earlier dropped paths.
                    AdmitArchive(source, limits.Entries - entries, cancellation);
                    using var archive = new ZipArchive(source, ZipArchiveMode.Read);
                    // All archive entries, including folders and unsupported files, are charged to
                    // the shared cap.
                    if (archive.Entries.Count > limits.Entries - entries)
                        throw new DropImportException(DropImportFailure.EntryLimit);
                    entries += archive.Entries.Count;
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Sorting by name makes output order independent of the archive's stored
                    // order.
                    foreach (ZipArchiveEntry entry in archive.Entries.OrderBy(entry => entry.FullName,
                        StringComparer.OrdinalIgnoreCase))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Backslashes count as separators and a trailing slash is dropped, so
                        // "a\b/" and "a/b" collide in names and throw UnsafePath.
                        string normalized = entry.FullName.Replace('\\', '/').TrimEnd('/');
                        string[] parts = normalized.Split('/');
                        if (!names.Add(normalized) || parts.Any(segment =>
                            string.IsNullOrEmpty(segment) || segment is "." or ".." ||
                            segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                            segment != segment.TrimEnd(' ', '.')))
                            throw new DropImportException(DropImportFailure.UnsafePath);
                        // Upper 16 bits are a Unix mode, where 0xa000 marks a symbolic link; 0x400
                        // is the DOS reparse-point attribute.
                        if (((entry.ExternalAttributes >> 16) & 0xf000) == 0xa000 ||
                            (entry.ExternalAttributes & 0x400) != 0)
                            throw new DropImportException(DropImportFailure.Link);
                        // Depth is the segment count minus one, so "a/b/c.pdf" has depth 2.
                        if (parts.Length - 1 > limits.Depth)
                            throw new DropImportException(DropImportFailure.DepthLimit);
                        // Directory entries are skipped only after their path, link and depth
                        // checks.
                        if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') ||
                            (entry.ExternalAttributes & 0x10) != 0 ||
                            ((entry.ExternalAttributes >> 16) & 0xf000) == 0x4000) continue;
                        string name = parts[^1];
                        string extension = Path.GetExtension(name);
                        if (!Supported.Contains(extension)) continue;
                        // Declared size is checked first, and the decoded bytes are checked again
                        // while copying, since the declaration can disagree with the data.
                        if (entry.Length > limits.FileBytes)
                            throw new DropImportException(DropImportFailure.FileLimit);
                        if (entry.Length > limits.TotalBytes - imported)
                            throw new DropImportException(DropImportFailure.TotalLimit);
                        // The on-disk name is a random GUID plus the extension, and CreateNew
                        // fails rather than overwrite. The entry's folder path is dropped, and
                        // Name keeps only the last segment.
                        string destination = Path.Combine(directory,
                            Guid.NewGuid().ToString("N") + extension);
                        using (Stream input = entry.Open())
                        using (var output = new FileStream(destination, FileMode.CreateNew))
                        {
                            var buffer = new byte[64 * 1024];
                            long decoded = 0;
                            uint crc = uint.MaxValue;
                            while (true)
                            {
                                cancellation.ThrowIfCancellationRequested();
                                int read = input.Read(buffer, 0, buffer.Length);
                                if (read == 0) break;
                                // Checked before writing, so a written file never exceeds either
                                // cap.
                                if (read > limits.FileBytes - decoded)
                                    throw new DropImportException(DropImportFailure.FileLimit);
                                if (read > limits.TotalBytes - imported)
                                    throw new DropImportException(DropImportFailure.TotalLimit);
                                output.Write(buffer, 0, read);
                                // CRC starts at all ones and is complemented when compared below.
                                foreach (byte value in buffer.AsSpan(0, read))
                                    crc = (crc >> 8) ^ CrcTable[(crc ^ value) & 0xff];
                                decoded += read;
                                imported += read;
                            }
                            // Both the declared length and the stored CRC must match what was
                            // actually decoded.
                            if (decoded != entry.Length || ~crc != entry.Crc32)
                                throw new InvalidDataException(
                                    "The archive entry's decoded content does not match its declared size and checksum.");
                        }
                        files.Add(new DropImportFile(destination, name, true));
                    }
                }
                else
                {
                    // A plain file uses one entry even when its extension is unsupported and it is
                    // skipped.
                    CountEntry();
                    if (Supported.Contains(Path.GetExtension(path)))
                        files.Add(new DropImportFile(path, Path.GetFileName(path), false));
                }
            }
            cancellation.ThrowIfCancellationRequested();
            return new DropImportBatch(directory, files, container);
        }
        catch
        {
            // Removes the owned directory, including partly extracted files, then rethrows the
            // original exception.
            DropImportBatch.Cleanup(directory);
            throw;
        }
    }
}
