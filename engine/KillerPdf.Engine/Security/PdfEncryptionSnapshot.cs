using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Security;

/// <summary>
/// An unlocked document's encryption as it stood, to encrypt a rewritten copy the same way: the
/// encryption dictionary, the file identifier its key was made from, and the password that
/// unlocked it.
/// </summary>
public sealed class PdfEncryptionSnapshot
{
    internal PdfEncryptionSnapshot(PdfDictionary dictionary, PdfArray? identifier, string? password, PdfPasswordAuthenticationRole role)
        => (Dictionary, Identifier, Password, Role) = (dictionary, identifier, password, role);

    /// <summary>The /Encrypt dictionary as the file holds it.</summary>
    internal PdfDictionary Dictionary { get; }

    /// <summary>The trailer's /ID, whose first string keys the standard security handler.</summary>
    internal PdfArray? Identifier { get; }

    /// <summary>The password that unlocked the document; null when it opened without one.</summary>
    internal string? Password { get; }

    internal PdfPasswordAuthenticationRole Role { get; }
}
