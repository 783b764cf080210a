namespace KillerPDF.Services;

/// <summary>
/// The numbers behind Document color's correction.
///
/// <para>The defaults are neutral: <c>Saturation = 1</c> and every other value
/// at zero, with both automatic options off, is exactly what
/// <see cref="IsIdentity"/> reports as no correction at all.</para>
/// </summary>
internal sealed record ColorCorrectionSettings(
    double Exposure = 0, double Saturation = 1d,
    double Warmth = 0, double Tint = 0)
{
    /// <summary>Derive exposure from each image.</summary>
    public bool AutoExposure { get; init; }

    /// <summary>Derive white balance from each image.</summary>
    public bool AutoWhiteBalance { get; init; }

    /// <summary>
    /// Exact equality is used, so something like Saturation 0.9999999 counts as a correction.
    /// </summary>
    public bool IsIdentity => !AutoExposure && !AutoWhiteBalance
        && Exposure == 0 && Saturation == 1 && Warmth == 0 && Tint == 0;
}
