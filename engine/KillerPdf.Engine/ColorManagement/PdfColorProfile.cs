using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace KillerPdf.Engine.ColorManagement;

/// <summary>
/// An ICC profile, read for its header: the colour space its device side speaks and a digest of
/// its bytes, which the app's profile library names its files by. Colour transforms through it are
/// not available (no served library does them), so nothing else is read.
/// </summary>
public sealed class PdfColorProfile
{
    private PdfColorProfile(string contentSha256, string deviceColorSpaceSignature)
    {
        ContentSha256 = contentSha256;
        DeviceColorSpaceSignature = deviceColorSpaceSignature;
    }

    /// <summary>Upper-case hex SHA-256 of the profile's bytes, up to the size its header declares.</summary>
    public string ContentSha256 { get; }

    /// <summary>The header's data colour space (bytes 16–19), such as "CMYK" or "RGB ".</summary>
    public string DeviceColorSpaceSignature { get; }

    /// <summary>Reads the header and tag count of an ICC profile; bytes past its declared size are
    /// padding and left out of the digest.</summary>
    /// <exception cref="FormatException">The data is no ICC profile or is cut short.</exception>
    /// <exception cref="NotSupportedException">The profile's major version is not 2, 4 or 5.</exception>
    public static PdfColorProfile Load(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The 128-byte header is followed by the tag count, so 132 bytes is the smallest profile.
        if (data.Length < 132) throw new FormatException("The data is too short to be an ICC profile.");
        long size = BinaryPrimitives.ReadUInt32BigEndian(data);
        if (size < 132 || size > data.Length) throw new FormatException("The ICC profile's declared size does not match its data.");
        if (!data.AsSpan(36, 4).SequenceEqual("acsp"u8)) throw new FormatException("The data carries no ICC profile signature.");
        if (data[8] is not (2 or 4 or 5)) throw new NotSupportedException($"ICC profile version {data[8]} is not supported.");
        if (132 + 12L * BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(128)) > size) throw new FormatException("The ICC profile's tag table is cut short.");
        return new(Convert.ToHexString(SHA256.HashData(data.AsSpan(0, (int)size))), Encoding.ASCII.GetString(data, 16, 4));
    }
}
