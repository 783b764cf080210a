namespace KillerPdf.Engine.ColorManagement;

/// <summary>
/// Stand-in: builds a CMYK profile's lookup tables ahead of its first render. Renders here
/// convert DeviceCMYK with PDFium's own conversion and never through a profile, so there are no
/// tables to build.
/// </summary>
public static class PdfCmykWarmUp
{
    public static void Prepare(PdfColorProfile? profile)
    {
    }
}
