using System.IO;
using System.IO.Compression;

namespace KillerPDF.Services;

/// <summary>
/// Export of a PDF as a one-member ZIP archive.
/// </summary>
internal static class PdfZipExport
{
    /// <summary>
    /// Writes <paramref name="source"/> into a new ZIP at <paramref name="destination"/> as a
    /// single member under the PDF's own file name. The archive is written through
    /// <c>AtomicFileOutput</c>, so a failed or cancelled write does not leave a partial archive in
    /// its place.
    /// </summary>
    internal static void Write(string source, string destination, CancellationToken cancellation = default)
    {
        // Compare full paths, not the raw strings: two spellings of one file are still one file.
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        // Ordinal, case-insensitive comparison, as Windows paths are. Otherwise the archive could
        // overwrite the PDF it is reading.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The archive cannot replace its source PDF.", nameof(destination));

        // leaveOpen keeps the ZipArchive from closing a stream that AtomicFileOutput owns.
        AtomicFileOutput.Write(destination, stream =>
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            // The entry name is the bare file name, so the archive carries no directory part.
            archive.CreateEntryFromFile(source, Path.GetFileName(source), CompressionLevel.Optimal);
        }, cancellation);
    }
}
