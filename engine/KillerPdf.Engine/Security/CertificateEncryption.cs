using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPdf.Engine.Security;

/// <summary>
/// The public-key (/Adobe.PubSec) security handler with AES-256: the dictionary and encryption for
/// writing, and opening with a certificate from the current user's store. PDFsharp and PDFium read
/// only the standard (password) handler, so an opened file gets an update that puts in place of its
/// encryption dictionary a standard AES-256 one (revision 6) whose empty user password unwraps the
/// same file key; both then read it as they read any password-protected file. Revision 6 keeps the
/// key apart from the passwords, which is what lets any key stand there.
/// </summary>
internal static class CertificateEncryption
{
    /// <summary>The /P value of the seven rights (bits 3-6 and 9-12 of ISO 32000-1 table 22; the
    /// accessibility bit always set, the reserved ones as the table wants).</summary>
    internal static int Permissions(bool print, bool highQualityPrint, bool copy, bool modify, bool annotate, bool fillForms, bool assemble)
    {
        uint flags = 0xFFFFF0C0 | 1 << 9;
        if (print) flags |= 1 << 2;
        if (modify) flags |= 1 << 3;
        if (copy) flags |= 1 << 4;
        if (annotate) flags |= 1 << 5;
        if (fillForms) flags |= 1 << 8;
        if (assemble) flags |= 1 << 10;
        if (highQualityPrint) flags |= 1 << 11;
        return unchecked((int)flags);
    }

    internal static PdfDictionary Dictionary(byte[] recipient) => Parse(
        "<< /Filter /Adobe.PubSec /SubFilter /adbe.pkcs7.s5 /V 5 /Length 256 /CF << /DefaultCryptFilter << /Type /CryptFilter /CFM /AESV3 " +
        "/AuthEvent /DocOpen /EncryptMetadata true /Recipients [<" + Convert.ToHexString(recipient) + ">] >> >> " +
        "/StmF /DefaultCryptFilter /StrF /DefaultCryptFilter >>");

    /// <summary>AES-256-CBC with a random 16-byte IV ahead of the data, as the AESV3 filter stores strings and streams.</summary>
    internal static byte[] Encrypt(byte[] key, ReadOnlySpan<byte> data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(data, iv, PaddingMode.PKCS7)];
    }

    /// <summary>A file encrypted for recipients: its handler, and when a certificate with its
    /// private key in CurrentUser\My opens it, the bytes with the standard handler in place and the
    /// permissions the envelope grants.</summary>
    internal sealed record Opened(PdfDictionary Dictionary, byte[]? Unlocked, int Permissions);

    /// <summary>Null when the file is not encrypted for recipients.</summary>
    internal static Opened? Open(byte[] source)
    {
        if (source.AsSpan().IndexOf("/Adobe.PubSec"u8) < 0) return null;
        var crossReferences = new PdfCrossReferences(source);
        if (crossReferences.Trailer.Get("Encrypt") is not PdfIndirectReference reference
            || !CrossReferenceRepair.ScanObjects(source).TryGetValue(reference.ObjectNumber, out var found)
            || found is not PdfDictionary handler || handler.Get("Filter") is not PdfName { } filter || filter.ValueAsLatin1() != "Adobe.PubSec")
            return null;
        if (Key(handler) is not { } opened) return new Opened(handler, null, 0);
        var standard = Standard(opened.Key, opened.Permissions, Metadata(handler));
        int size = crossReferences.Trailer.Get("Size") is PdfInteger given ? (int)given.Value : reference.ObjectNumber + 1;
        byte[] unlocked = PdfIncrementalUpdateBuilder.Append(source, crossReferences, [(reference.ObjectNumber, reference.Generation, standard)],
            new PdfObjectWriter(Math.Max(size, reference.ObjectNumber + 1)));
        return new Opened(handler, unlocked, opened.Permissions);
    }

    /// <summary>
    /// The file key and the permissions of a public-key handler, from the first recipient envelope
    /// a certificate with its private key in CurrentUser\My opens; null when none does. Only /V 5
    /// (AES-256), as revision 6 of the standard handler carries no other key.
    /// </summary>
    internal static (byte[] Key, int Permissions)? Key(PdfDictionary handler)
    {
        var recipients = (CryptFilter(handler)?.Get("Recipients") ?? handler.Get("Recipients")) as PdfArray;
        if (handler.Get("V") is not PdfInteger { Value: 5 } || recipients is null) return null;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        try { store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly); }
        catch (CryptographicException) { return null; }
        var certificates = new X509Certificate2Collection(store.Certificates.Where(certificate => certificate.HasPrivateKey).ToArray());
        foreach (var recipient in recipients.OfType<PdfString>())
        {
            byte[] content;
            try
            {
                var envelope = new EnvelopedCms();
                envelope.Decode(recipient.Bytes.Span);
                envelope.Decrypt(certificates);
                content = envelope.ContentInfo.Content;
            }
            catch (CryptographicException)
            {
                continue;
            }
            if (content.Length < 24) continue;
            // ISO 32000-2 7.6.5.3: the seed, every recipient envelope in order, and four 0xFF bytes when metadata stays plain.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(content.AsSpan(0, 20));
            foreach (var each in recipients.OfType<PdfString>()) hash.AppendData(each.Bytes.Span);
            if (!Metadata(handler)) hash.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
            return (hash.GetHashAndReset(), BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(20)));
        }
        return null;
    }

    /// <summary>Whether metadata streams are encrypted too (/EncryptMetadata, on the crypt filter or the handler).</summary>
    private static bool Metadata(PdfDictionary handler)
        => (CryptFilter(handler)?.Get("EncryptMetadata") ?? handler.Get("EncryptMetadata")) is not PdfBoolean { Value: false };

    /// <summary>The crypt filter streams use (/StmF), which holds the recipients under /SubFilter /adbe.pkcs7.s5.</summary>
    internal static PdfDictionary? CryptFilter(PdfDictionary handler)
        => (handler.Get("CF") as PdfDictionary)?.Get((handler.Get("StmF") as PdfName)?.ValueAsLatin1() ?? "DefaultCryptFilter") as PdfDictionary;

    /// <summary>
    /// A standard handler, revision 6 (ISO 32000-2 7.6.4.4), for <paramref name="key"/>: the empty
    /// user password opens it, the owner password is random and never kept, so the holder gets the
    /// envelope's rights as a user.
    /// </summary>
    private static PdfDictionary Standard(byte[] key, int permissions, bool metadata)
    {
        byte[] owner = RandomNumberGenerator.GetBytes(32);
        var (user, userKey) = Password([], [], key);
        var (ownerValue, ownerKey) = Password(owner, user, key);
        byte[] perms = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(perms, permissions);
        perms.AsSpan(4, 4).Fill(0xFF);
        perms[8] = (byte)(metadata ? 'T' : 'F');
        "adb"u8.CopyTo(perms.AsSpan(9));
        RandomNumberGenerator.Fill(perms.AsSpan(12));
        using var aes = Aes.Create();
        aes.Key = key;
        string Hex(byte[] bytes) => "<" + Convert.ToHexString(bytes) + ">";
        return Parse("<< /Filter /Standard /V 5 /R 6 /Length 256 /P " + permissions + " /U " + Hex(user) + " /UE " + Hex(userKey) +
            " /O " + Hex(ownerValue) + " /OE " + Hex(ownerKey) + " /Perms " + Hex(aes.EncryptEcb(perms, PaddingMode.None)) +
            " /EncryptMetadata " + (metadata ? "true" : "false") + " /CF << /StdCF << /Type /CryptFilter /CFM /AESV3 /AuthEvent /DocOpen /Length 32 >> >>" +
            " /StmF /StdCF /StrF /StdCF >>");
    }

    /// <summary>The 48-byte /U or /O value for <paramref name="password"/> and the key wrapped for it (/UE or /OE).</summary>
    private static (byte[] Value, byte[] WrappedKey) Password(byte[] password, byte[] user, byte[] key)
    {
        byte[] validation = RandomNumberGenerator.GetBytes(8), keySalt = RandomNumberGenerator.GetBytes(8);
        using var aes = Aes.Create();
        aes.Key = Hash(password, keySalt, user);
        return ([.. Hash(password, validation, user), .. validation, .. keySalt], aes.EncryptCbc(key, new byte[16], PaddingMode.None));
    }

    /// <summary>The revision 6 password hash (ISO 32000-2 algorithm 2.B).</summary>
    internal static byte[] Hash(byte[] password, byte[] salt, byte[] user)
    {
        byte[] k = SHA256.HashData([.. password, .. salt, .. user]);
        byte[] e = [];
        using var aes = Aes.Create();
        for (int round = 0; round < 64 || e[^1] > round - 32; round++)
        {
            byte[] block = [.. password, .. k, .. user];
            byte[] repeated = new byte[block.Length * 64];
            for (int i = 0; i < 64; i++) block.CopyTo(repeated, i * block.Length);
            aes.Key = k[..16];
            e = aes.EncryptCbc(repeated, k[16..32], PaddingMode.None);
            int remainder = 0;
            for (int i = 0; i < 16; i++) remainder += e[i];
            k = (remainder % 3) switch { 0 => SHA256.HashData(e), 1 => SHA384.HashData(e), _ => SHA512.HashData(e) };
        }
        return k[..32];
    }

    private static PdfDictionary Parse(string text)
    {
        int position = 0;
        return (PdfDictionary)CosSyntax.Read(Encoding.ASCII.GetBytes(text), ref position);
    }
}
