using KillerPdf.Engine.ColorManagement;

namespace KillerPdf.Engine.Rendering;

/// <summary>
/// One page render: the pixel size the page fills, whether the paper stays transparent instead of
/// white, whether annotations (with form-field appearances) and anti-aliasing are drawn, and the
/// most bytes the finished pixels may take.
/// </summary>
public sealed record PdfRenderOptions(
    int Width,
    int Height,
    bool TransparentBackground = false,
    bool RenderAnnotations = true,
    bool Antialiasing = true,
    long MaximumBytes = 536_870_912)
{
    /// <summary>Soft proofing; an enabled proof is refused with NotSupportedException (no served
    /// library converts through ICC profiles).</summary>
    public PdfDocumentProofSettings? Proof { get; init; }

    /// <summary>
    /// The CMYK profile device colours are meant to open in. Only a CMYK profile is accepted. It is
    /// kept, not applied: PDFium converts DeviceCMYK with its own conversion.
    /// </summary>
    public PdfColorProfile? WorkingCmykProfile
    {
        get;
        init => field = value is null || value.DeviceColorSpaceSignature == "CMYK"
            ? value
            : throw new ArgumentException("The working CMYK profile must describe a CMYK colour space.", nameof(WorkingCmykProfile));
    }
}
