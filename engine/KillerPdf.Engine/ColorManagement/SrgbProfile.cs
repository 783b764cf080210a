using System.Buffers.Binary;
using System.Text;

namespace KillerPdf.Engine.ColorManagement;

/// <summary>
/// A small ICC version 2 display profile for sRGB (D50-adapted primaries, the sRGB tone curve as a
/// 256-entry table), made in code because no profile file ships with the program. PDF/A output
/// names it as the output intent of its DeviceRGB pages.
/// </summary>
internal static class SrgbProfile
{
    /// <summary>
    /// Built once and shared by every caller.
    /// </summary>
    internal static byte[] Bytes { get; } = Create();

    private static byte[] Create()
    {
        // The type signature, 4 reserved bytes, then three s15Fixed16 numbers: 0.9642 is stored as
        // 63190.
        byte[] Xyz(double x, double y, double z) => [.. "XYZ \0\0\0\0"u8, .. Fixed(x), .. Fixed(y), .. Fixed(z)];
        // The count of 5 includes the terminating zero of "sRGB". The zero bytes after it are the
        // empty Unicode and ScriptCode parts of a version 2 textDescription: a language code (4),
        // a count (4), a script code (2), a count (1) and 67 bytes of text.
        byte[] description = [.. "desc\0\0\0\0"u8, .. U32(5), .. "sRGB\0"u8, .. new byte[4 + 4 + 2 + 1 + 67]];
        // A 12-byte head (signature, reserved, count) followed by 256 big-endian 16-bit entries.
        byte[] curve = new byte[12 + 256 * 2];
        "curv"u8.CopyTo(curve);
        BinaryPrimitives.WriteUInt32BigEndian(curve.AsSpan(8), 256);
        for (int i = 0; i < 256; i++)
        {
            double value = i / 255.0;
            // The sRGB decoding curve: entry 128 is 0.502, which becomes about 0.2159 linear and
            // is stored as about 14146.
            double linear = value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
            BinaryPrimitives.WriteUInt16BigEndian(curve.AsSpan(12 + i * 2), (ushort)Math.Round(linear * 65535));
        }
        var tags = new (string Signature, byte[] Data)[]
        {
            ("desc", description),
            ("cprt", [.. "text\0\0\0\0"u8, .. "No copyright, use freely\0"u8]),
            ("wtpt", Xyz(0.9642, 1.0, 0.8249)),
            ("rXYZ", Xyz(0.4360747, 0.2225045, 0.0139322)),
            ("gXYZ", Xyz(0.3850649, 0.7168786, 0.0971045)),
            ("bXYZ", Xyz(0.1430804, 0.0606169, 0.7141733)),
            ("rTRC", curve), ("gTRC", curve), ("bTRC", curve),
        };

        using var body = new MemoryStream();
        var table = new List<byte>(U32(tags.Length));
        // The 128-byte header, a 4-byte tag count and 12 bytes per tag entry. With nine tags, data
        // starts at 240.
        int offset = 128 + 4 + tags.Length * 12;
        // Keyed by array identity rather than contents, so the three curve entries point at one
        // stored table.
        var placed = new Dictionary<byte[], int>(ReferenceEqualityComparer.Instance);
        foreach (var (signature, data) in tags)
        {
            // The three tone curves share one copy of the table.
            if (!placed.TryGetValue(data, out int at))
            {
                // Each tag starts on a 4-byte boundary because of the padding written after the
                // previous one.
                placed[data] = at = offset + (int)body.Length;
                body.Write(data);
                while (body.Length % 4 != 0) body.WriteByte(0);
            }
            table.AddRange([.. Encoding.ASCII.GetBytes(signature), .. U32(at), .. U32(data.Length)]);
        }

        var header = new byte[128];
        // The profile size includes the padding after the last tag.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), (uint)(offset + body.Length));
        // Version 2.1.0.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), 0x02100000);
        "mntrRGB XYZ "u8.CopyTo(header.AsSpan(12));
        // 2000-01-01 00:00:00, the creation date the header must carry.
        U16s(2000, 1, 1, 0, 0, 0).CopyTo(header.AsSpan(24));
        "acsp"u8.CopyTo(header.AsSpan(36));
        // Skipping the 8-byte type head leaves the 12 bytes of numbers for the illuminant field at
        // offset 68.
        Xyz(0.9642, 1.0, 0.8249).AsSpan(8).CopyTo(header.AsSpan(68));
        return [.. header, .. table, .. body.ToArray()];
    }

    private static byte[] U32(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    private static byte[] U16s(params int[] values)
    {
        var bytes = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 2), (ushort)values[i]);
        return bytes;
    }

    /// <summary>An s15Fixed16Number.</summary>
    private static byte[] Fixed(double value) => U32((int)Math.Round(value * 65536));
}
