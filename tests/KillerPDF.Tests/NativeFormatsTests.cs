using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Formats.Djvu;
using KillerPdf.Engine.Formats.Epub;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Tests;

public class NativeFormatsTests
{
    /// <summary>
    /// The test depends on DejaVu Sans at this fixed path.
    /// </summary>
    private static readonly TrueTypeFont DejaVu = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));

    /// <summary>Two chapters, a table of contents, a link from the first into the second, one
    /// styled paragraph and one image the book lacks.</summary>
    private static byte[] MadeEpub()
    {
        string Page(string body) => "<?xml version=\"1.0\"?><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>t</title></head><body>" + body + "</body></html>";
        var files = new Dictionary<string, string>
        {
            ["META-INF/container.xml"] = "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>",
            ["OEBPS/content.opf"] = "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"id\">made</dc:identifier><dc:title>Made</dc:title><dc:language>en</dc:language></metadata>" +
                "<manifest><item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/><item id=\"one\" href=\"one.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"two\" href=\"two.xhtml\" media-type=\"application/xhtml+xml\"/></manifest>" +
                "<spine><itemref idref=\"one\"/><itemref idref=\"two\"/></spine></package>",
            ["OEBPS/nav.xhtml"] = "<?xml version=\"1.0\"?><html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"><head><title>toc</title></head><body><nav epub:type=\"toc\"><ol><li><a href=\"one.xhtml\">One</a></li><li><a href=\"two.xhtml#part\">Two</a></li></ol></nav></body></html>",
            ["OEBPS/one.xhtml"] = Page("<h1>Chapter One</h1><p style=\"color: red; margin: 0\">First&nbsp;chapter words, then a <a href=\"two.xhtml#part\">link onward</a>.</p><img src=\"gone.jpg\"/>"),
            ["OEBPS/two.xhtml"] = Page("<h1>Chapter Two</h1><p id=\"part\">Second chapter text.</p>"),
        };
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // The EPUB container wants "mimetype" as the first entry, stored uncompressed.
            using (var mimetype = new StreamWriter(archive.CreateEntry("mimetype", CompressionLevel.NoCompression).Open()))
                mimetype.Write("application/epub+zip");
            foreach (var (name, text) in files)
                using (var entry = new StreamWriter(archive.CreateEntry(name).Open()))
                    entry.Write(text);
        }
        // Closing the archive writes its central directory, so the bytes are taken only after the
        // using block.
        return zip.ToArray();
    }

    [Fact]
    public async Task MadeEpubPaginatesReadsAndNavigatesInTheBackground()
    {
        var progress = new List<(int, int)>();
        // Chapters paginate in the background and report progress once per chapter.
        var snapshot = PdfReadSnapshot.OpenEpubProgressiveOwned(MadeEpub(), new EpubLayoutOptions(DejaVu) { ChapterProgress = (done, total) => progress.Add((done, total)) }, default);
        Assert.True(await snapshot.WaitForPageAsync(1, default));
        await snapshot.Pagination;
        Assert.False(snapshot.IsPaginating);
        // Once pagination ends, waiting for a page past the count returns false instead of
        // hanging.
        Assert.False(await snapshot.WaitForPageAsync(50, default));
        Assert.Equal([(1, 2), (2, 2)], progress);
        Assert.Equal(2, snapshot.PageCount);
        Assert.Equal([0, 1], snapshot.ReadingOrder);
        Assert.Equal((450, 600), (snapshot.GetPageGeometry(0).WidthPoints, snapshot.GetPageGeometry(0).HeightPoints));

        var text = snapshot.ReadTextPage(0, default);
        // The non-breaking space from &nbsp; is kept in the text.
        Assert.StartsWith("Chapter One\nFirst\u00a0chapter words, then a link onward.", text.Text);
        var word = text.Regions.Single(region => text.Text.Substring(region.Start, region.Length) == "onward.");
        // The first paragraph's word has its top between 500 and 600 on the 600 pt page.
        Assert.InRange(word.Bounds.Top, 500, 600);
        Assert.Contains("Second chapter text.", snapshot.ReadPageText(1, default));

        // The link and the table of contents lead to the second chapter's paragraph.
        var link = Assert.Single(snapshot.ReadLinkRegions(0, default));
        Assert.Equal("OEBPS/two.xhtml#part", link.Target);
        // The link begins at "link" and ends with the word "onward.".
        Assert.True(link.Bounds.Left < word.Bounds.Left && link.Bounds.Right == word.Bounds.Right);
        Assert.Equal(["One", "Two"], snapshot.ReadNavigation(default).Select(entry => entry.Title));
        var destination = snapshot.ResolveNavigationTarget(snapshot.ReadNavigation(default)[1].Target!, null, default);
        Assert.Equal(1, destination.PageIndex);
        Assert.True(destination.Top < 600 - 30);
        // An unknown fragment resolves to the page it was asked from.
        Assert.Equal(0, snapshot.ResolveNavigationTarget("#nowhere", 0, default).PageIndex);
        Assert.Throws<ArgumentException>(() => snapshot.ResolveNavigationTarget("OEBPS/three.xhtml", null, default));

        // What the flow left out: the missing image, and the two style declarations it ignores.
        Assert.Equal(EpubOmissionReason.ImageMissing, Assert.Single(snapshot.ContentDiagnostics).Reason);
        // Chapter 0's style attribute holds two declarations, color and margin, and neither is
        // applied.
        Assert.Equal(new EpubIgnoredDeclarations(0, 2), Assert.Single(snapshot.IgnoredDeclarations));
        Assert.Empty(snapshot.ChapterDiagnostics);

        var frame = snapshot.RenderPage(0, new PdfRenderOptions(300, 400), default);
        // Some pixel has a dark red channel, so text was drawn.
        Assert.Contains(Enumerable.Range(0, 300 * 400), pixel => frame.Pixels.Span[pixel * 4] < 100);
        var region = snapshot.RenderPageRegion(0, new PdfRenderOptions(300, 400), 250, 350, 100, 100, default);
        // A 100×100 region at 250,350 is clipped by the 300×400 frame to 50×50.
        Assert.Equal((50, 50), (region.Width, region.Height));
    }

    [Fact]
    public void MadeEpubConvertsToPdfWithBothChaptersText()
    {
        byte[] pdf = EpubDocument.Open(MadeEpub(), default).ConvertToPdf(new EpubPdfConversionOptions(DejaVu), default);
        using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1, 1));
        string text = string.Concat(Enumerable.Range(0, reader.GetPageCount()).Select(index =>
        {
            using var page = reader.GetPageReader(index);
            return page.GetText();
        }));
        Assert.Contains("Chapter One", text);
        Assert.Contains("link onward", text);
        Assert.Contains("Second chapter text.", text);
        Assert.Throws<ArgumentOutOfRangeException>(() => EpubDocument.Open(MadeEpub(), default)
            .ConvertToPdf(new EpubPdfConversionOptions(DejaVu) { MarginPoints = 300 }, default));
    }

    private static byte[] Chunk(string id, params byte[][] parts)
    {
        byte[] data = [.. parts.SelectMany(part => part)];
        // The layout is a four-letter id, a big-endian length and the data. An odd length gets one
        // pad byte, which the length does not count.
        byte[] chunk = [.. Encoding.ASCII.GetBytes(id), 0, 0, 0, 0, .. data, .. data.Length % 2 == 1 ? new byte[1] : []];
        BinaryPrimitives.WriteInt32BigEndian(chunk.AsSpan(4), data.Length);
        return chunk;
    }

    /// <summary>INFO: width and height big-endian, version, dpi little-endian, gamma, flags.</summary>
    private static byte[] DjvuPage(int width, int height, int dpi, byte flags)
        => Chunk("FORM", "DJVU"u8.ToArray(), Chunk("INFO", [(byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height, 26, 0, (byte)dpi, (byte)(dpi >> 8), 22, flags]), Chunk("TXTz", [1]));

    [Fact]
    public void MadeDjvuOpensWithItsPagesAndConvertsToBlankPagesOfTheirSize()
    {
        byte[] first = DjvuPage(1700, 2200, 200, 1), second = DjvuPage(600, 300, 100, 5);
        // DIRM: bundled, two files, offsets of each FORM from the start of the file.
        int dirm = 4 + 12 + 8 + 3 + 8;
        byte[] directory = [0x81, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0];
        BinaryPrimitives.WriteInt32BigEndian(directory.AsSpan(3), dirm + 1);
        BinaryPrimitives.WriteInt32BigEndian(directory.AsSpan(7), dirm + 1 + first.Length);
        byte[] file = [.. "AT&T"u8, .. Chunk("FORM", "DJVM"u8.ToArray(), Chunk("DIRM", directory), first, second)];

        var snapshot = PdfReadSnapshot.OpenDjvuOwned(file, default);
        Assert.Equal(2, snapshot.PageCount);
        // 1700×2200 at 200 per inch is 8.5×11 in, which is 612×792 pt.
        Assert.Equal(new PdfReadPageGeometry(612, 792, 0, 1700, 2200), snapshot.GetPageGeometry(0));
        // 600×300 at 100 per inch is 432×216 pt. Flags 5 give a 90° rotation.
        Assert.Equal(new PdfReadPageGeometry(432, 216, 90, 600, 300), snapshot.GetPageGeometry(1));
        Assert.Equal("", snapshot.ReadPageText(0, default));
        Assert.Contains("omitted", Assert.Single(snapshot.RenderPage(1, new PdfRenderOptions(20, 40), default).Diagnostics));

        var notices = new List<DjvuDiagnostic>();
        byte[] pdf = DjvuDocument.OpenOwned(file, default).ConvertToPdf(new DjvuPdfConversionOptions(), notices, default);
        var pages = PdfPageInformation.Read(PdfDocument.Open(pdf));
        // The rotated page comes out with its sides swapped, as 216×432.
        Assert.Equal([(612.0, 792.0), (216.0, 432.0)], pages.Select(page => (page.Width, page.Height)));
        // Each page becomes a blank page, with one notice for its image and one for its text.
        Assert.Equal(["PageNotConverted", "TextNotConverted", "PageNotConverted", "TextNotConverted"], notices.Select(notice => notice.Code));

        // A directory that ends after the file count is rejected.
        Assert.Throws<InvalidDataException>(() => DjvuDocument.OpenOwned([.. "AT&T"u8, .. Chunk("FORM", "DJVM"u8.ToArray(), Chunk("DIRM", [0x81, 0, 2]))], default));
    }
}
