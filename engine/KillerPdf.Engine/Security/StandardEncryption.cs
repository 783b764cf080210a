using System.Security.Cryptography;
using System.Text;
using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Security;

/// <summary>
/// The standard (password) security handler's file key and object encryption (ISO 32000-2 7.6.3
/// and 7.6.4), for sealing a rewritten copy under the encryption dictionary an original had.
/// PDFsharp computes the same, but only for files it encrypts itself with passwords it is given.
/// </summary>
internal static class StandardEncryption
{
    private static readonly byte[] Padding =
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    ];

    /// <summary>Encrypts an object's strings and streams (by object number, generation 0) with the
    /// key <paramref name="password"/> gives under <paramref name="dictionary"/>.</summary>
    internal static Func<int, ReadOnlyMemory<byte>, byte[]> Encryptor(PdfDictionary dictionary, ReadOnlySpan<byte> identifier, string password, bool owner)
    {
        int revision = (int)Integer(dictionary, "R"), version = (int)Integer(dictionary, "V");
        byte[] key = revision >= 5 ? ModernKey(dictionary, password, owner, revision) : LegacyKey(dictionary, identifier, password, owner, revision);
        string method = version >= 4 && CertificateEncryption.CryptFilter(dictionary)?.Get("CFM") is PdfName cfm ? cfm.ValueAsLatin1() : "V2";
        return method switch
        {
            "AESV3" => (_, data) => CertificateEncryption.Encrypt(key, data.Span),
            "AESV2" => (number, data) => CertificateEncryption.Encrypt(ObjectKey(key, number, true), data.Span),
            "None" or "Identity" => (_, data) => data.ToArray(),
            _ => (number, data) => Rc4(ObjectKey(key, number, false), data.Span),
        };
    }

    /// <summary>Revisions 2 to 4 (algorithm 2); an owner password first gives back the padded user password from /O (algorithm 7).</summary>
    private static byte[] LegacyKey(PdfDictionary dictionary, ReadOnlySpan<byte> identifier, string password, bool owner, int revision)
    {
        int length = revision == 2 ? 5 : (int)(dictionary.Get("Length") is PdfInteger bits ? bits.Value / 8 : 5);
        byte[] user = Padded(password);
        byte[] ownerValue = Bytes(dictionary, "O")[..32];
        if (owner)
        {
            byte[] ownerKey = MD5.HashData(user);
            if (revision >= 3) for (int i = 0; i < 50; i++) ownerKey = MD5.HashData(ownerKey);
            ownerKey = ownerKey[..length];
            user = ownerValue;
            for (int i = revision == 2 ? 0 : 19; i >= 0; i--)
                user = Rc4([.. ownerKey.Select(b => (byte)(b ^ i))], user);
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        hash.AppendData(user);
        hash.AppendData(ownerValue);
        hash.AppendData(BitConverter.GetBytes((int)Integer(dictionary, "P")));
        hash.AppendData(identifier);
        if (revision >= 4 && dictionary.Get("EncryptMetadata") is PdfBoolean { Value: false }) hash.AppendData([0xFF, 0xFF, 0xFF, 0xFF]);
        byte[] key = hash.GetHashAndReset();
        if (revision >= 3) for (int i = 0; i < 50; i++) key = MD5.HashData(key.AsSpan(0, length));
        return key[..length];
    }

    /// <summary>Revisions 5 and 6: the key /UE or /OE wraps, unwrapped with the password's hash.</summary>
    private static byte[] ModernKey(PdfDictionary dictionary, string password, bool owner, int revision)
    {
        byte[] secret = Encoding.UTF8.GetBytes(password);
        secret = secret[..Math.Min(secret.Length, 127)];
        byte[] user = Bytes(dictionary, "U")[..48], ownerValue = Bytes(dictionary, "O")[..48];
        var (salt, extra, wrapped) = owner ? (ownerValue[40..48], user, Bytes(dictionary, "OE")) : (user[40..48], (byte[])[], Bytes(dictionary, "UE"));
        using var aes = Aes.Create();
        aes.Key = revision == 5 ? SHA256.HashData([.. secret, .. salt, .. extra]) : CertificateEncryption.Hash(secret, salt, extra);
        return aes.DecryptCbc(wrapped[..32], new byte[16], PaddingMode.None);
    }

    /// <summary>An object's own key (algorithm 1): the file key, the object number's three low bytes,
    /// generation 0, and "sAlT" for AES.</summary>
    private static byte[] ObjectKey(byte[] key, int number, bool aes)
    {
        byte[] input = [.. key, (byte)number, (byte)(number >> 8), (byte)(number >> 16), 0, 0, .. aes ? "sAlT"u8 : []];
        return MD5.HashData(input)[..Math.Min(key.Length + 5, 16)];
    }

    private static byte[] Rc4(byte[] key, ReadOnlySpan<byte> data)
    {
        var state = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + state[i] + key[i % key.Length]) & 0xFF;
            (state[i], state[j]) = (state[j], state[i]);
        }
        var output = new byte[data.Length];
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 0xFF;
            j = (j + state[i]) & 0xFF;
            (state[i], state[j]) = (state[j], state[i]);
            output[n] = (byte)(data[n] ^ state[(state[i] + state[j]) & 0xFF]);
        }
        return output;
    }

    private static byte[] Padded(string password)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(password);
        return [.. bytes.Take(32), .. Padding.Take(32 - Math.Min(bytes.Length, 32))];
    }

    private static long Integer(PdfDictionary dictionary, string key) => dictionary.Get(key) is PdfInteger value ? value.Value : 0;

    private static byte[] Bytes(PdfDictionary dictionary, string key)
        => (dictionary.Get(key) as PdfString)?.Bytes.ToArray() ?? throw new InvalidDataException("The encryption dictionary lacks /" + key + ".");
}
