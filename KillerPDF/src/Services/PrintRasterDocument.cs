/*
 * Each Add encodes a bitmap as a PNG file in a private temp session and records its pixel size.
 * GetPage maps a printed page number back to a stored raster, decodes it or takes it from a small
 * most-recently-used list, and centres it on PageSize, turned a quarter where that fits better.
 * PageSize has to be set before pages are requested. Dispose drops the cache and has the temp-file
 * helper delete the rasters.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KillerPDF.Services;

/// <summary>
/// Copies of a rendered document handed to a print queue as a paginator over the rasters already on
/// disk. Printer drivers ask for a page more than once while spooling, so the two most recently
/// decoded pages are kept.
/// </summary>
internal sealed class PrintRasterDocument : DocumentPaginator, IDisposable
{
    private readonly int copies;
    private readonly List<(string Path, int Width, int Height)> pages = [];
    private readonly LinkedList<(int Page, BitmapSource Image)> cache = new();
    private readonly ProcessTempFiles files = new(
        Path.Combine(Path.GetTempPath(), "KillerPDF-print"));

    private bool disposed;

    internal PrintRasterDocument(int copies)
    {
        this.copies = copies;
        // Sweeps leftover sessions from earlier processes under the shared print root before this
        // one creates its own.
        files.CleanupStale();
    }

    internal void Add(BitmapSource bitmap)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var path = files.CreatePath("raster");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            encoder.Save(output);

        // The pixel size is stored so Landscape and placement can be answered without decoding the
        // file again.
        pages.Add((path, bitmap.PixelWidth, bitmap.PixelHeight));
    }

    /// <summary>
    /// A strict majority is needed: with 2 wide pages out of 4, 4 &gt; 4 is false. An empty
    /// document gives 0 &gt; 0, which is false.
    /// </summary>
    internal bool Landscape => pages.Count(page => page.Width > page.Height) * 2 > pages.Count;
    public override bool IsPageCountValid => true;
    /// <summary>
    /// checked makes an oversized product throw OverflowException instead of wrapping.
    /// </summary>
    public override int PageCount => checked(pages.Count * copies);
    public override Size PageSize { get; set; }
    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (pageNumber < 0 || pageNumber >= PageCount)
            return DocumentPage.Missing;

        // Copies come out collated: with 3 pages and 2 copies, numbers 0 to 5 map to 0,1,2,0,1,2.
        // An empty document has PageCount 0, so the range check returns first and the modulo never
        // divides by zero.
        var sourceIndex = pageNumber % pages.Count;
        var node = cache.First;
        while (node is not null && node.Value.Page != sourceIndex)
            node = node.Next;

        BitmapSource bitmap;
        if (node is not null)
        {
            bitmap = node.Value.Image;
            // A hit is unlinked here and re-added at the front below, so the list stays in
            // most-recently-used order.
            cache.Remove(node);
        }
        else
        {
            // The entry at the back is the least recently used one.
            if (cache.Count == 2)
                cache.RemoveLast();
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freezing lets the bitmap cross threads.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.UriSource = new Uri(pages[sourceIndex].Path, UriKind.Absolute);
            decoded.EndInit();
            bitmap = decoded;
            bitmap.Freeze();
        }

        cache.AddFirst((sourceIndex, bitmap));
        // Pixel sizes stand in for the page size. For example, a 1000x800 raster on an 816x1056
        // page is rotated to 800x1000 and scaled by min(816/800, 1056/1000) = 1.02 to 816x1020.
        var placement = PrintPagePlacement.Place(
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            PageSize.Width,
            PageSize.Height,
            PrintPagePlacement.FitToPage,
            100,
            true);
        var image = placement.Rotated
            ? PrintPagePlacement.Turn(bitmap)
            : bitmap;
        var outline = new Size(placement.Width, placement.Height);
        var visual = new DrawingVisual();
        // For the 816x1020 example, the image is drawn at offset (0, 18), centring it on the page.
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new Rect(
                new Point((PageSize.Width - outline.Width) / 2, (PageSize.Height - outline.Height) / 2),
                outline));

        return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
    }

    public void Dispose()
    {
        // Dispose can be called more than once.
        if (disposed)
            return;

        disposed = true;
        cache.Clear();
        // This deletes the raster files unless the session was kept for recovery.
        files.Dispose();
    }
}
