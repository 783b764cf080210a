using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Fonts;
using KillerPDF.Features;
using PdfSharp.Pdf.IO;

namespace KillerPDF.Tests;

public class OcrTests
{
    /// <summary>One page with the word "Lantern" set large in DejaVu Sans.</summary>
    private static byte[] Lantern()
    {
        // The test depends on DejaVu Sans being installed at this Linux path. Without it, the file
        // read throws before any OCR runs.
        var font = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
        var page = new PdfDocumentBuilder();
        page.AddPage(300, 120, new PdfContentStreamBuilder()
            .BeginText().SetFont(font, 40).SetTextMatrix(1, 0, 0, 1, 20, 45).ShowUnicodeText("Lantern").EndText());
        return page.Build();
    }

    [Fact]
    public void SearchablePdfFindsTheWordOfARenderedPage()
    {
        string directory = Directory.CreateTempSubdirectory("ocr").FullName;
        try
        {
            string input = Path.Combine(directory, "in.pdf"), output = Path.Combine(directory, "out.pdf");
            File.WriteAllBytes(input, Lantern());
            var steps = new List<int>();
            // The progress callback keeps only the pages-done count. A one-page input should
            // report it exactly once, as 1.
            OcrController.BuildSearchablePdf(input, output, (done, _) => steps.Add(done), "eng", false, CancellationToken.None, OcrCommand.SearchablePdfA2U);

            // The output page is the render with the recognised word as an invisible text layer.
            byte[] pdf = File.ReadAllBytes(output);
            // Only the text is read here, so the page dimensions passed to the reader are the
            // smallest possible.
            using (var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1, 1)))
            using (var read = reader.GetPageReader(0))
                Assert.Contains("Lantern", read.GetText());
            Assert.Equal([1], steps);
            string text = Encoding.Latin1.GetString(pdf);
            var stream = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages[0].Contents.Elements.GetDictionary(0)!.Stream;
            // "3 Tr" sets text render mode 3, which draws nothing, so the recognised word is
            // searchable but not visible over the rendered page. The first content stream is
            // decoded before searching.
            Assert.Contains("3 Tr", Encoding.Latin1.GetString(stream.UnfilteredValue));
            // Conformance U in the XMP metadata, together with an output intent, marks the file as
            // PDF/A-2U.
            Assert.Contains("<pdfaid:conformance>U</pdfaid:conformance>", text);
            Assert.Contains("/OutputIntents", text);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void ScanToTextWritesATypedCorrectionIntoTheTextLayer()
    {
        var document = KillerPdf.Engine.Documents.PdfDocument.Open(Lantern());
        string output = Path.Combine(Directory.CreateTempSubdirectory("ocr").FullName, "out.pdf");

        // The review's typing, as the dialog hands it on, with the scan kept under the text.
        var words = OcrController.ScanToText(document, "eng", (_, _) => { }, CancellationToken.None);
        // Exactly one recognised word must read "Lantern". A misread or split word fails here,
        // before the correction is applied.
        var word = Assert.Single(words, word => word.Word.Word.Text == "Lantern");
        (word.Typed, word.UseText) = ("Beacon", false);
        OcrController.WriteScanText(document, output, words, CancellationToken.None);

        using (var reader = DocLib.Instance.GetDocReader(File.ReadAllBytes(output), new PageDimensions(1, 1)))
        using (var read = reader.GetPageReader(0))
            Assert.Equal("Beacon", read.GetText().Trim());
        Directory.Delete(Path.GetDirectoryName(output)!, true);
    }
}
