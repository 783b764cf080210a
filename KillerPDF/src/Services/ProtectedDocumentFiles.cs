using KillerPdf.Engine.Writing;
using System.IO;

namespace KillerPDF.Services;

internal sealed record ProtectedOpen(bool Stripped, bool StartsDirty, OpenedProtection Protection);

internal static class ProtectedDocumentFiles
{
    internal static ProtectedOpen PrepareWorkingCopy(
        string sourcePath,
        string workingPath,
        Func<string, string, bool> rebuildPages)
    {
        // Captured before anything else reads the file.
        OpenedProtection protection = OpenedProtection.Capture(sourcePath, null);
        bool stripped = PdfEngineIntegration.TryRemoveEncryptionWithoutPassword(sourcePath, workingPath);
        bool startsDirty = !stripped && rebuildPages(sourcePath, workingPath);
        return new ProtectedOpen(
            stripped || startsDirty,
            startsDirty,
            protection);
    }

    internal static (long Before, long After, int Repaired, IReadOnlyList<PdfReferenceRepair> References) ReduceSize(
        string finishedPath,
        string destinationPath,
        string workingPath,
        PdfImageDownsampleOptions images,
        CancellationToken cancellation,
        OpenedProtection protection)
    {
        if (!protection.KeepsEncryption)
        {
            return PdfEngineIntegration.ReduceFileSize(finishedPath, destinationPath, images, cancellation);
        }

        (long Before, long After, int Repaired, IReadOnlyList<PdfReferenceRepair> References) result =
            PdfEngineIntegration.ReduceFileSize(finishedPath, workingPath, images, cancellation);
        protection.Seal(workingPath, destinationPath);
        // `After` reports the encrypted file that was actually written, not the
        // unencrypted candidate the engine measured.
        result.After = new FileInfo(destinationPath).Length;
        return result;
    }

    internal static bool Publish(string finishedPath, string destinationPath, OpenedProtection protection)
    {
        if (!protection.KeepsEncryption)
        {
            PdfEngineIntegration.ReplaceFileAtomically(finishedPath, destinationPath);
            return false;
        }

        protection.Seal(finishedPath, destinationPath);
        return true;
    }
}
