using KillerPdf.Engine.Authoring;

namespace KillerPDF.Services;

/// <summary>
/// Test build only: the program's OfficeImages decodes pictures through WPF, which does not run
/// on Linux. JPEG goes straight through, as the program's own first step does; other pictures are
/// left out, as the program leaves out a picture it cannot decode.
/// </summary>
internal static class OfficeImages
{
    internal static PdfImage? Decode(byte[] bytes)
    {
        try { return PdfImage.FromJpeg(bytes); }
        catch (Exception exception) when (exception is FormatException or ArgumentException or NotSupportedException) { return null; }
    }
}
