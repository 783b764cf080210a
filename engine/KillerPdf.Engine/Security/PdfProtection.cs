using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;
using PdfSharp.Pdf.IO;

namespace KillerPdf.Engine.Security;

/// <summary>
/// Encrypted copies of an open document, with a password (PDFsharp's standard security handler,
/// AES-256) or for certificate holders (a public-key handler, /Adobe.PubSec, written here as
/// PDFsharp has none). Both rewrite the whole file first, and report the references that rewrite
/// repaired.
/// </summary>
public static class PdfProtection
{
    public static (byte[] Bytes, IReadOnlyList<PdfReferenceRepair> References) EncryptWithPasswords(PdfDocument document, PdfPasswordEncryptionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var (plain, repairs) = PdfRewriter.Rewrite(document, null, null, null);
        var sharp = PdfReader.Open(new MemoryStream(plain), PdfDocumentOpenMode.Modify);
        sharp.SecurityHandler.SetEncryptionToV5();
        var settings = sharp.SecuritySettings;
        settings.UserPassword = options.UserPassword;
        settings.OwnerPassword = options.OwnerPassword;
        settings.PermitPrint = options.AllowLowQualityPrinting;
        settings.PermitFullQualityPrint = options.AllowHighQualityPrinting;
        settings.PermitExtractContent = options.AllowContentCopying;
        settings.PermitModifyDocument = options.AllowDocumentModification;
        settings.PermitAnnotations = options.AllowAnnotationModification;
        settings.PermitFormsFill = options.AllowFormFilling;
        settings.PermitAssembleDocument = options.AllowDocumentAssembly;
        return (FormWriter.Save(sharp), repairs);
    }

    /// <summary>
    /// Encrypts for <see cref="PdfCertificateEncryptionOptions.Recipients"/> with AES-256
    /// (/SubFilter /adbe.pkcs7.s5, ISO 32000-2 7.6.5): one CMS envelope, opened by any recipient's
    /// private key, holds a random 20-byte seed and the 4 permission bytes, and the file key is the
    /// SHA-256 of the seed and the envelope.
    /// </summary>
    /// <exception cref="ArgumentException">There is no recipient, or one whose key cannot take the seed.</exception>
    public static (byte[] Bytes, IReadOnlyList<PdfReferenceRepair> References) EncryptForRecipients(PdfDocument document, PdfCertificateEncryptionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Recipients.Count == 0 || !options.Recipients.All(CanEncryptForRecipient))
            throw new ArgumentException("Every recipient needs a certificate with an RSA key for key encipherment.", nameof(options));
        int permissions = CertificateEncryption.Permissions(options.AllowLowQualityPrinting, options.AllowHighQualityPrinting, options.AllowContentCopying,
            options.AllowDocumentModification, options.AllowAnnotationModification, options.AllowFormFilling, options.AllowDocumentAssembly);
        byte[] seed = RandomNumberGenerator.GetBytes(20);
        var envelope = new EnvelopedCms(new ContentInfo([.. seed, (byte)(permissions >> 24), (byte)(permissions >> 16), (byte)(permissions >> 8), (byte)permissions]),
            new AlgorithmIdentifier(new Oid("2.16.840.1.101.3.4.1.42")));
        envelope.Encrypt(new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, [.. options.Recipients]));
        byte[] recipient = envelope.Encode();
        byte[] key = SHA256.HashData([.. seed, .. recipient]);
        return PdfRewriter.Rewrite(document, null, null, (CertificateEncryption.Dictionary(recipient), (_, data) => CertificateEncryption.Encrypt(key, data.Span)));
    }

    /// <summary>
    /// Encrypts <paramref name="plain"/> (a rewritten copy of the original) as the original was:
    /// the same encryption dictionary, file identifier and file key, so the passwords or certificates
    /// that opened the original open the copy, with the same rights. The key comes from the password
    /// that unlocked the original, or for recipients from the certificate in the store.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">No certificate in the store opens the envelope any more.</exception>
    public static byte[] Seal(PdfDocument plain, PdfEncryptionSnapshot encryption)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        var dictionary = encryption.Dictionary;
        Func<int, ReadOnlyMemory<byte>, byte[]> encrypt;
        if (dictionary.Get("Filter") is PdfName { } filter && filter.ValueAsLatin1() == "Adobe.PubSec")
        {
            byte[] key = CertificateEncryption.Key(dictionary)?.Key ?? throw new UnauthorizedAccessException("No certificate in the current user's store opens this PDF.");
            encrypt = (_, data) => CertificateEncryption.Encrypt(key, data.Span);
        }
        else
        {
            // The file key of revisions 2 to 4 is made from the first identifier, which the copy keeps.
            var identifier = encryption.Identifier is { Count: > 0 } given && given[0] is PdfString first ? first.Bytes.Span : default;
            encrypt = StandardEncryption.Encryptor(dictionary, identifier, encryption.Password ?? string.Empty, encryption.Role == PdfPasswordAuthenticationRole.Owner);
        }
        return PdfRewriter.Rewrite(plain, null, null, (dictionary, encrypt), encryption.Identifier).Bytes;
    }

    /// <summary>Whether the certificate's key can wrap a seed: an RSA key, with key encipherment
    /// among its usages when the certificate limits them.</summary>
    public static bool CanEncryptForRecipient(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        using var key = certificate.GetRSAPublicKey();
        if (key is null) return false;
        var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        return usage is null || usage.KeyUsages.HasFlag(X509KeyUsageFlags.KeyEncipherment);
    }
}
