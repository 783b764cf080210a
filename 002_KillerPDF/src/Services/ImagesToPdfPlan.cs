namespace KillerPDF.Services;

/// <summary>
/// Turning picture files into a PDF, from Explorer's "images to PDF" verb.
/// </summary>
internal static class ImagesToPdfPlan
{
    /// <summary>
    /// The picture files the job takes, as dotted extensions: the same pictures a drop turns
    /// into pages.
    /// </summary>
    internal static IReadOnlyList<string> Extensions { get; } = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];
}
