using System.IO.Compression;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Tests;

public class ImagesToPdfTests
{
    [Fact]
    public void EachPictureBecomesOnePageOfItsPrintedSize()
    {
        var wide = PdfImage.FromRgba(200, 100, new byte[200 * 100 * 4], CompressionLevel.Fastest);
        var square = PdfImage.FromRgba(300, 300, new byte[300 * 300 * 4], CompressionLevel.Fastest);

        // At 96 per inch, 200×100 px is 150×75 pt. At 300 and 150 per inch, 300×300 px is 72×144
        // pt. Zero and NaN both count as no resolution.
        var pages = PdfPageInformation.Read(PdfDocument.Open(ImagesToPdfPlan.Build([(wide, 0, double.NaN), (square, 300, 150)])));

        // No resolution counts as 96 per inch; otherwise the picture's own.
        Assert.Equal([(150d, 75d), (72d, 144d)], pages.Select(page => (page.Width, page.Height)));
    }
}
