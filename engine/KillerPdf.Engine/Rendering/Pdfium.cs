using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using KillerPdf.Engine.Documents;

namespace KillerPdf.Engine.Rendering;

/// <summary>
/// The one PDFium in the process. Docnet's DocLib is a singleton over a library that is not
/// thread-safe, so every use of it in the engine goes through <see cref="Gate"/>.
/// </summary>
internal static class Pdfium
{
    internal static readonly Lock Gate = new();

    /// <summary>A copy of the document without its encryption, for rewriting with PDFsharp
    /// whichever of its passwords opened it.</summary>
    /// <exception cref="InvalidDataException">PDFium could not read the document.</exception>
    internal static byte[] Unlocked(PdfDocument document)
    {
        if (!document.IsEncrypted) return document.Source;
        using var _ = Gate.EnterScope();
        try
        {
            return DocLib.Instance.Unlock(document.Source, document.Password ?? string.Empty);
        }
        catch (DocnetException error)
        {
            throw Unreadable(error);
        }
    }

    /// <summary>
    /// Renders one page to exactly <paramref name="width"/> by <paramref name="height"/> straight
    /// (not premultiplied) BGRA pixels, transparent where nothing is drawn. Null, with the reason
    /// PDFium gave, when the document or the page does not load.
    /// </summary>
    internal static byte[]? Render(byte[] source, string? password, int pageIndex, int width, int height, RenderFlags flags, out string? failure)
    {
        byte[] pixels;
        int renderedWidth, renderedHeight;
        try
        {
            // Docnet fits the page inside the two sides, smaller one first, and truncates the
            // scaled size, so a side can come out a pixel short; it is stretched below.
            (renderedWidth, renderedHeight, pixels) = Page(source, password, pageIndex, new PageDimensions(Math.Min(width, height), Math.Max(width, height)),
                page => (page.GetPageWidth(), page.GetPageHeight(), page.GetImage(flags)));
        }
        catch (InvalidDataException error)
        {
            failure = error.Message;
            return null;
        }
        failure = null;
        return renderedWidth == width && renderedHeight == height ? pixels : Stretch(pixels, renderedWidth, renderedHeight, width, height);
    }

    /// <summary>What <paramref name="read"/> takes from one page laid out at <paramref name="dimensions"/>.</summary>
    /// <exception cref="InvalidDataException">PDFium could not read the document or the page.</exception>
    internal static T Page<T>(byte[] source, string? password, int pageIndex, PageDimensions dimensions, Func<IPageReader, T> read)
    {
        using var _ = Gate.EnterScope();
        try
        {
            using var reader = DocLib.Instance.GetDocReader(source, password, dimensions);
            using var page = reader.GetPageReader(pageIndex);
            return read(page);
        }
        catch (DocnetException error)
        {
            throw Unreadable(error);
        }
    }

    /// <summary>What <paramref name="read"/> takes from each page in turn, by default at 1 pixel a
    /// point (device pixels from the top-left corner of the page as shown).</summary>
    internal static List<T> Pages<T>(ReadOnlyMemory<byte> source, Func<IPageReader, T> read, double scale = 1, string? password = null)
    {
        using var _ = Gate.EnterScope();
        try
        {
            using var document = DocLib.Instance.GetDocReader(source.ToArray(), password, new PageDimensions(scale));
            var pages = new List<T>();
            for (int index = 0; index < document.GetPageCount(); index++)
            {
                using var page = document.GetPageReader(index);
                pages.Add(read(page));
            }
            return pages;
        }
        catch (DocnetException error)
        {
            throw Unreadable(error);
        }
    }

    /// <summary>Docnet's failure as the engine's read error, which the callers catch.</summary>
    private static InvalidDataException Unreadable(DocnetException error) => new(error.Message, error);

    /// <summary>Nearest-pixel resampling to the asked size.</summary>
    private static byte[] Stretch(byte[] pixels, int fromWidth, int fromHeight, int width, int height)
    {
        var output = new byte[(long)width * height * 4];
        if (fromWidth <= 0 || fromHeight <= 0) return output;
        for (int y = 0; y < height; y++)
        {
            int sourceRow = (int)((long)y * fromHeight / height) * fromWidth;
            for (int x = 0; x < width; x++)
                Array.Copy(pixels, (sourceRow + (int)((long)x * fromWidth / width)) * 4L, output, ((long)y * width + x) * 4, 4);
        }
        return output;
    }
}
