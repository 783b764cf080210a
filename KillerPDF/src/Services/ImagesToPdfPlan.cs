using KillerPdf.Engine.Authoring;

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

    internal static bool IsPicture(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A PDF with one page for each picture, in order, each page the picture's own size: its
    /// pixels at its resolution (96 per inch when it names none).
    /// </summary>
    internal static byte[] Build(IEnumerable<(PdfImage Picture, double DpiX, double DpiY)> pictures)
    {
        var builder = new PdfDocumentBuilder();
        foreach (var (picture, dpiX, dpiY) in pictures)
        {
            double width = picture.Width * 72 / Resolution(dpiX), height = picture.Height * 72 / Resolution(dpiY);
            builder.AddPage(width, height, new PdfContentStreamBuilder().DrawImage(picture, 0, 0, width, height));
        }
        return builder.Build();
    }

    private static double Resolution(double dpi) => double.IsFinite(dpi) && dpi > 0 ? dpi : 96;
}
