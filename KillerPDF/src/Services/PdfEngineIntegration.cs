using System.Security.Cryptography.X509Certificates;
using KillerPdf.Engine;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Security;
using KillerPdf.Engine.Signing;
using KillerPdf.Engine.Writing;

namespace KillerPDF.Services;

/// <summary>
/// The program's way into the engine for whole-file work. A method that takes a path rewrites
/// that file in place unless it is also given a destination; every file is written whole or not
/// at all.
/// </summary>
internal static class PdfEngineIntegration
{
    /// <summary>What the finishing pass of a redaction strips from the document besides the marked areas.</summary>
    internal sealed record SanitizeChoices(bool RemoveComments, bool RemoveAttachments, bool FlattenForms,
        bool RemoveLayers, bool RemoveJavaScript, bool RemoveLinks, bool RemoveBookmarks);

    /// <summary>Form values to write, by field full name; <c>TextStyles</c> may be left out.</summary>
    internal sealed record FormEdits(Dictionary<string, string> TextValues, Dictionary<string, string> ChoiceValues,
        Dictionary<string, IReadOnlyList<string>> MultiChoiceValues, Dictionary<string, bool> CheckBoxValues,
        Dictionary<string, string> RadioValues, Dictionary<string, double> TextFontSizes,
        Dictionary<string, FormTextStyle>? TextStyles);

    /// <summary>A redaction mark not yet applied, in points relative to the page's lower-left corner.</summary>
    internal sealed record RedactionMarkData(int PageIndex, double Left, double Bottom, double Right, double Top,
        string? OverlayText, PdfRgbColor? FillColor, long AnnotationFlags);

    /// <summary>The pages whose regions can be removed only by rasterising them.</summary>
    internal sealed record RedactionAnalysis(IReadOnlyList<int> RasterPages);

    /// <summary>
    /// Opens for reading, rebuilding a damaged cross-reference table. A file still locked after
    /// its own empty password is unlocked with the key <paramref name="protection"/> holds; one
    /// that stays locked is returned locked, for the caller to test.
    /// </summary>
    internal static PdfDocument OpenForReading(ReadOnlyMemory<byte> source, OpenedProtection? protection = null)
    {
        var document = PdfDocument.OpenWithCompatibilityRecovery(source);
        return document.IsEncrypted && !document.IsDecrypted && protection?.OpenHeld(source.ToArray()) is { } unlocked
            ? unlocked
            : document;
    }

    /// <summary>A decrypted copy, for work that must not carry the encryption.</summary>
    internal static void WritePlainThrowawayCopy(PdfDocument document, string path)
        => AtomicFileOutput.Write(path, PdfRewriter.WritePlain(document));

    internal static IReadOnlyList<PdfBookmarkInfo> ReadBookmarks(byte[] source, OpenedProtection? protection)
        => PdfBookmarkReader.Read(OpenForReading(source, protection));

    /// <summary>
    /// Writes a decrypted copy when the file is encrypted but opens without a password (only an
    /// owner password set, or a certificate in the user's store opens it).
    /// </summary>
    internal static bool TryRemoveEncryptionWithoutPassword(string source, string destination)
    {
        var document = Open(source);
        if (!document.IsEncrypted || !document.CanReadPageContent) return false;
        AtomicFileOutput.Write(destination, PdfRewriter.WritePlain(document));
        return true;
    }

    /// <summary>
    /// Writes a smaller copy of <paramref name="source"/>. <c>Repaired</c> counts the objects whose
    /// references to missing objects were replaced; <c>References</c> lists each replacement.
    /// </summary>
    internal static (long Before, long After, int Repaired, IReadOnlyList<PdfReferenceRepair> References) ReduceFileSize(
        string source, string destination, PdfImageDownsampleOptions images, CancellationToken cancellation)
    {
        byte[] original = File.ReadAllBytes(source);
        var (bytes, references) = PdfRewriter.ReduceSize(PdfDocument.OpenWithCompatibilityRecovery(original), images, cancellation);
        AtomicFileOutput.Write(destination, bytes, cancellation);
        return (original.LongLength, bytes.LongLength, references.Select(repair => repair.ObjectNumber).Distinct().Count(), references);
    }

    /// <summary>Puts a finished file's bytes in place of <paramref name="destination"/>; a reader never
    /// sees a half-written file, and the finished file stays where it was.</summary>
    internal static void ReplaceFileAtomically(string source, string destination)
        => AtomicFileOutput.Write(destination, output =>
        {
            using var input = File.OpenRead(source);
            input.CopyTo(output);
        });

    /// <summary>Removes the pages at <paramref name="pageIndexes"/> (0-based).</summary>
    internal static void RemovePages(string path, IReadOnlyList<int> pageIndexes)
        => AtomicFileOutput.Write(path, PdfRewriter.RemovePages(Open(path), pageIndexes));

    /// <summary>Turns the page at <paramref name="pageIndex"/> by <paramref name="turn"/> degrees more,
    /// a multiple of 90, clockwise when positive.</summary>
    internal static void TurnPage(string path, int pageIndex, int turn)
    {
        var document = Open(path);
        AtomicFileOutput.Write(path, new PdfIncrementalPageEditor(document)
            .SetRotation(pageIndex, PdfPageInformation.Read(document)[pageIndex].Rotation + turn).Build());
    }

    /// <summary>Puts page <c>order[i]</c> at position i.</summary>
    internal static void ReorderPages(string path, IReadOnlyList<int> order)
        => AtomicFileOutput.Write(path, PdfRewriter.ReorderPages(Open(path), order));

    /// <summary>Writes the values into the file's form fields.</summary>
    internal static void ApplyFormValues(string path, FormEdits edits)
        => AtomicFileOutput.Write(path, PdfFormFiller.Fill(Open(path), edits.TextValues, edits.ChoiceValues,
            edits.MultiChoiceValues, edits.CheckBoxValues, edits.RadioValues, edits.TextFontSizes, edits.TextStyles));

    /// <summary>Makes <paramref name="marks"/> the file's redaction annotations, replacing those it had.</summary>
    internal static void WriteRedactionMarks(string path, IReadOnlyList<RedactionMarkData> marks)
        => AtomicFileOutput.Write(path, PdfContentRedaction.WriteMarks(Open(path), [.. marks.Select(mark =>
            new PdfRedactionMark(mark.PageIndex, -1, new PdfContentBounds(mark.Left, mark.Bottom, mark.Right, mark.Top),
                mark.OverlayText, mark.FillColor, mark.AnnotationFlags))]));

    internal static IEnumerable<RedactionMarkData> ReadRedactionMarks(PdfDocument document)
        => PdfRedactionMarkReader.Read(document).Select(mark => new RedactionMarkData(mark.PageIndex,
            mark.Bounds.Left, mark.Bounds.Bottom, mark.Bounds.Right, mark.Bounds.Top, mark.OverlayText, mark.FillColor, mark.AnnotationFlags));

    internal static RedactionAnalysis AnalyzeRedaction(PdfDocument document, IReadOnlyList<PdfRedactionRegion> regions)
        => new(PdfContentRedaction.FindRasterPages(document, regions));

    /// <summary>
    /// Redacts <paramref name="regions"/>, rasterising the pages in <paramref name="forceRasterPages"/>.
    /// Further pages that can only be redacted as pixels go to <paramref name="approveMore"/> first;
    /// a refusal leaves the file as it was.
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="approveMore"/> refused.</exception>
    internal static void ApplyRedaction(string path, IReadOnlyList<PdfRedactionRegion> regions,
        IReadOnlyList<int> forceRasterPages, Func<IReadOnlyList<int>, bool> approveMore)
    {
        var document = Open(path);
        int[] more = [.. PdfContentRedaction.FindRasterPages(document, regions).Except(forceRasterPages)];
        if (more.Length > 0 && !approveMore(more)) throw new OperationCanceledException();
        AtomicFileOutput.Write(path, PdfContentRedaction.Apply(document, regions, [.. forceRasterPages, .. more]));
    }

    /// <summary>Strips from the file what the redaction finish dialog's <paramref name="choices"/> name.</summary>
    internal static void ApplySanitize(string path, SanitizeChoices choices)
        => AtomicFileOutput.Write(path, PdfSanitizer.Apply(Open(path), choices.RemoveComments, choices.RemoveAttachments,
            choices.FlattenForms, choices.RemoveLayers, choices.RemoveJavaScript, choices.RemoveLinks, choices.RemoveBookmarks));

    /// <summary>
    /// Writes what the comments dialog's <c>Edits</c> hold: text edits, new notes signed with the
    /// user's name, removals.
    /// </summary>
    internal static void ApplyCommentEdits(string path, IReadOnlyList<CommentEdit> edits)
        => AtomicFileOutput.Write(path, PdfCommentWriter.Apply(Open(path),
            edits.OfType<CommentTextEdit>().Select(edit => (edit.Comment, edit.Contents)),
            edits.OfType<CommentAddition>().Select(note => (note.PageIndex, note.Contents, note.Name, (string?)note.ReplyTo, note.X, note.Y)),
            edits.OfType<CommentRemoval>().Select(removal => removal.Comment),
            Environment.UserName));

    /// <summary>A preset or profile exported for use elsewhere.</summary>
    internal static void WriteExchangeFile(string path, byte[] bytes) => AtomicFileOutput.Write(path, bytes);

    internal static bool CanEncryptForRecipient(X509Certificate2 certificate) => PdfProtection.CanEncryptForRecipient(certificate);

    /// <summary>Whether any signature field of the file holds a signature; no certificate is fetched to find out.</summary>
    internal static bool HasSignedSignatures(string path)
        => PdfSignatureInspection.Inspect(Open(path), new PdfSignatureTrustOptions { DisableCertificateDownloads = true })
            .Entries.Any(entry => entry.Signature.IsSigned);

    /// <summary>
    /// Writes a password-protected copy. The copy is a full rewrite, so a signed source's
    /// signatures no longer verify in it; <paramref name="signed"/> says the user was told so.
    /// </summary>
    internal static IReadOnlyList<PdfReferenceRepair> ProtectWithPasswords(string source, string destination,
        PdfPasswordEncryptionOptions options, bool signed)
    {
        var (bytes, references) = PdfProtection.EncryptWithPasswords(Open(source), options);
        AtomicFileOutput.Write(destination, bytes);
        return references;
    }

    /// <inheritdoc cref="ProtectWithPasswords"/>
    internal static IReadOnlyList<PdfReferenceRepair> ProtectForRecipients(string source, string destination,
        PdfCertificateEncryptionOptions options, bool signed)
    {
        var (bytes, references) = PdfProtection.EncryptForRecipients(Open(source), options);
        AtomicFileOutput.Write(destination, bytes);
        return references;
    }

    private static PdfDocument Open(string path) => PdfDocument.OpenWithCompatibilityRecovery(File.ReadAllBytes(path));
}
