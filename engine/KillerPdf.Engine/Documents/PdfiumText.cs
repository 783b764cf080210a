using Docnet.Core.Models;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// PDFium through Docnet: the characters of a page with their boxes, and a page drawn to pixels.
/// Docnet's DocLib is one per process and PDFium is not thread-safe, so every use goes through
/// <see cref="Rendering.Pdfium"/>, which holds the engine's one lock. Results are turned back from PDFium's rotated view to the page as it is
/// stored, relative to the lower-left corner of its visible box.
/// </summary>
internal static class PdfiumText
{
    /// <summary>Docnet gives character boxes in whole device pixels; eight to the point keeps
    /// them within an eighth of a point.</summary>
    private const double CharacterScale = 8;

    /// <summary>One character: its box in points, the font size it is set in and the angle of its
    /// baseline (0 for upright text).</summary>
    internal readonly record struct Glyph(char Value, PdfContentBounds Box, double FontSize, double Angle);

    internal static IReadOnlyList<Glyph> ReadCharacters(PdfDocument document, int pageIndex)
    {
        var page = PageOf(document, pageIndex);
        return Rendering.Pdfium.Page(document.Source, document.Password, pageIndex, new PageDimensions(CharacterScale), reader => reader.GetCharacters().Select(character =>
        {
            var box = character.Box;
            var (x1, y1) = Unrotate(page, box.Left / CharacterScale, box.Top / CharacterScale);
            var (x2, y2) = Unrotate(page, box.Right / CharacterScale, box.Bottom / CharacterScale);
            return new Glyph(character.Char,
                new PdfContentBounds(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2)),
                character.FontSize, character.Angle);
        }).ToList());
    }

    /// <summary>The page as stored (unrotated) at <paramref name="scale"/> pixels per point, on
    /// white, as RGB rows from the top; annotations are not drawn.</summary>
    internal static (byte[] Rgb, int Width, int Height) Render(PdfDocument document, int pageIndex, double scale)
    {
        var page = PageOf(document, pageIndex);
        var (bgra, viewWidth, viewHeight) = Rendering.Pdfium.Page(document.Source, document.Password, pageIndex, new PageDimensions(scale),
            reader => (reader.GetImage(), reader.GetPageWidth(), reader.GetPageHeight()));
        bool turned = page.Rotation is 90 or 270;
        int width = turned ? viewHeight : viewWidth, height = turned ? viewWidth : viewHeight;
        var rgb = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // (x, y) from the top-left of the stored page; find where the rotated view shows it.
                var (vx, vy) = page.Rotation switch
                {
                    90 => (height - 1 - y, x),
                    180 => (width - 1 - x, height - 1 - y),
                    270 => (y, width - 1 - x),
                    _ => (x, y),
                };
                int source = (vy * viewWidth + vx) * 4, target = (y * width + x) * 3;
                if (source + 3 >= bgra.Length) continue;
                int alpha = bgra[source + 3];
                // PDFium leaves the paper transparent; lay it on white.
                for (int channel = 0; channel < 3; channel++)
                    rgb[target + channel] = (byte)((bgra[source + 2 - channel] * alpha + 255 * (255 - alpha)) / 255);
            }
        return (rgb, width, height);
    }

    private static PdfPageInformation PageOf(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = PdfPageInformation.Read(document);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, pages.Count);
        return pages[pageIndex];
    }

    /// <summary>A point of PDFium's view (points from its top-left corner) as a point of the
    /// stored page from its lower-left corner.</summary>
    private static (double X, double Y) Unrotate(PdfPageInformation page, double x, double y) => page.Rotation switch
    {
        90 => (y, x),
        180 => (page.Width - x, y),
        270 => (page.Width - y, page.Height - x),
        _ => (x, page.Height - y),
    };
}
