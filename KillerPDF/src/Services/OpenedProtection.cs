using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

/// <summary>
/// The encryption a document was opened with, held so that the plain work copies made from it can
/// be read and written back under it. Each opening holds its own: callers compare it by
/// reference and key caches on it.
/// </summary>
internal sealed class OpenedProtection
{
    private readonly PdfEncryptionSnapshot? _encryption;
    private readonly string? _password;

    private OpenedProtection(bool keepsEncryption, PdfEncryptionSnapshot? encryption, string? password)
        => (KeepsEncryption, _encryption, _password) = (keepsEncryption, encryption, password);

    /// <summary>
    /// Reads the file's encryption. The key is held when the file opens without a password, or
    /// with <paramref name="password"/>; a password that opens nothing leaves it unheld.
    /// </summary>
    internal static OpenedProtection Capture(string path, string? password)
    {
        var document = PdfDocument.OpenWithCompatibilityRecovery(File.ReadAllBytes(path));
        if (!document.IsEncrypted) return new(false, null, null);
        if (password is not null)
        {
            // Given even when the file opened on its own: an owner password unlocks more than
            // the empty user password, and the copy is sealed with the role that opened it.
            try { document.Authenticate(password); }
            catch (UnauthorizedAccessException) { password = null; }
        }
        return new(true, document.CaptureEncryption(), document.IsDecrypted ? password : null);
    }

    /// <summary>The original is encrypted, so whatever is written from its plain copies must be
    /// sealed again.</summary>
    internal bool KeepsEncryption { get; }

    /// <summary>The key is held, so <see cref="Seal"/> can write under the original encryption.</summary>
    internal bool CanSeal => _encryption is not null;

    /// <summary>Unlocks <paramref name="source"/> with the held password; null when none is held
    /// or it does not open these bytes.</summary>
    internal PdfDocument? OpenHeld(byte[] source)
    {
        if (_password is null) return null;
        var document = PdfDocument.OpenWithCompatibilityRecovery(source);
        try { document.Authenticate(_password); }
        catch (UnauthorizedAccessException) { return null; }
        return document.CanReadPageContent ? document : null;
    }

    /// <summary>Writes the plain file <paramref name="plainSource"/> to <paramref name="destination"/>
    /// encrypted as the original was, so the same passwords or certificates open it.</summary>
    /// <exception cref="InvalidOperationException">The key was never held.</exception>
    internal void Seal(string plainSource, string destination)
    {
        var encryption = _encryption
            ?? throw new InvalidOperationException("The document's encryption cannot be applied again: it was never unlocked.");
        var plain = PdfDocument.OpenWithCompatibilityRecovery(File.ReadAllBytes(plainSource));
        AtomicFileOutput.Write(destination, PdfProtection.Seal(plain, encryption));
    }
}
