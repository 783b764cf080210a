namespace KillerPDF.Services;

/// <summary>
/// How an ink layer is rendered: an optional threshold sensitivity (with <c>RawScan</c> choosing the full
/// scan clean-up over an alpha-only threshold), line weight, feather, and an optional ARGB ink colour.
/// </summary>
internal readonly record struct SignatureLook(double? Threshold, bool RawScan, double Weight, double Feather, uint? InkColor);
