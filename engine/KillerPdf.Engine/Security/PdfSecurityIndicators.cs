namespace KillerPdf.Engine.Security;

public static class PdfSecurityIndicators
{
    /// <summary>
    /// Whether the bytes name /Encrypt anywhere: a cheap test that rules encryption out without a
    /// parse. Reads the stream from its current position to the end and leaves it there.
    /// </summary>
    public static bool NamesEncryption(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ReadOnlySpan<byte> marker = "/Encrypt"u8;
        var buffer = new byte[81920];
        int kept = 0, read;
        while ((read = stream.Read(buffer, kept, buffer.Length - kept)) > 0)
        {
            int filled = kept + read;
            if (buffer.AsSpan(0, filled).IndexOf(marker) >= 0) return true;
            // The tail is kept so a marker split between two reads is still found.
            kept = Math.Min(marker.Length - 1, filled);
            buffer.AsSpan(filled - kept, kept).CopyTo(buffer);
        }
        return false;
    }
}
