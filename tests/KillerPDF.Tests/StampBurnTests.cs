using Docnet.Core;
using Docnet.Core.Models;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;

namespace KillerPDF.Tests;

public class StampBurnTests
{
    [Fact]
    public void StampRangesCoverAllWhenEmptyClampToTheDocumentAndNothingWhenUnreadable()
    {
        // Page lists are 1-based and come back 0-based; blank or null means every page.
        Assert.Equal([0, 1, 2, 3], PdfBurn.StampPageRange(" ", 4));
        Assert.Equal([0, 1, 2, 3], PdfBurn.StampPageRange(null, 4));
        // An open range runs to the last page, and the result is sorted: "3-" and "1" give 0, 2,
        // 3.
        Assert.Equal([0, 2, 3], PdfBurn.StampPageRange("3-, 1", 4));
        // Out-of-range numbers are clamped or dropped: "0-2" covers pages 1 and 2, and 9 is past
        // the end.
        Assert.Equal([0, 1], PdfBurn.StampPageRange("0-2, 9", 4));
        // A reversed range or a word makes the whole list unreadable, which stamps nothing.
        Assert.Empty(PdfBurn.StampPageRange("3-2", 4));
        Assert.Empty(PdfBurn.StampPageRange("1, two", 4));
    }

    [Fact]
    public void WatermarkStepStampsTextAndNumbersUprightOnThePagesItsRangesCover()
    {
        var builder = new PdfDocumentBuilder();
        for (int page = 0; page < 3; page++) builder.AddPage(200, 300, new PdfContentStreamBuilder());
        // The last page is shown turned a quarter: its number still goes along the bottom as shown.
        byte[] source = new PdfIncrementalPageEditor(PdfDocument.Open(builder.Build())).SetRotation(2, 90).Build();
        var dispatcher = new PdfMacroDispatcher([new(PdfMacroOperation.Watermark, PdfEngineBurn.ExecuteWatermarkMacro)]);
        // Watermark from page 2 on and numbers on pages 1 and 3, so the three pages each show a
        // different mix.
        var settings = new Dictionary<string, string>
        {
            ["wmText"] = "SECRET", ["wmRange"] = "2-", ["fontName"] = "DejaVu Sans",
            ["numbersEnabled"] = "true", ["numFormat"] = "Page {n} of {total}", ["numRange"] = "1, 3",
        };
        var output = dispatcher.Run(new PdfMacro("stamp", [new(PdfMacroOperation.Watermark, settings)]), source, "a.pdf");
        Assert.True(output.Succeeded, output.Error);

        lock (DocLib.Instance)
        {
            using var reader = DocLib.Instance.GetDocReader(output.Data.ToArray(), new PageDimensions(1.0));
            string Text(int index)
            {
                using var page = reader.GetPageReader(index);
                return page.GetText();
            }
            Assert.Contains("Page 1 of 3", Text(0));
            Assert.DoesNotContain("SECRET", Text(0));
            Assert.Contains("SECRET", Text(1));
            Assert.DoesNotContain("Page", Text(1));
            using var turned = reader.GetPageReader(2);
            // PDFium reports the turned page at its shown size, 300 by 200.
            Assert.Equal((300, 200), (turned.GetPageWidth(), turned.GetPageHeight()));
            var number = turned.GetCharacters().Where(c => char.IsDigit(c.Char)).ToList();
            // The digits of "Page 3 of 3".
            Assert.Equal("33", string.Concat(number.Select(c => c.Char)));
            // In shown coordinates the number sits near the bottom edge, and on average within the
            // middle third of the width.
            Assert.All(number, c => Assert.InRange(c.Box.Bottom, 170, 200));
            Assert.InRange(number.Average(c => c.Box.Left), 100, 200);
        }

        settings["bogus"] = "1";
        // An unknown setting fails the step.
        Assert.False(dispatcher.Run(new PdfMacro("stamp", [new(PdfMacroOperation.Watermark, settings)]), source, "a.pdf").Succeeded);
    }

    [Fact]
    public void HebrewPageNumbersAreSetInTheOrderTheyAreShown()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(300, 200, new PdfContentStreamBuilder());
        var step = new PdfMacroStep(PdfMacroOperation.Watermark, new Dictionary<string, string>
        {
            ["wmEnabled"] = "false", ["fontName"] = "DejaVu Sans", ["numbersEnabled"] = "true", ["numFormat"] = "עמוד {n} מתוך {total}",
        });
        // Numbers only; the watermark is turned off.
        byte[] stamped = PdfEngineBurn.ExecuteWatermarkMacro(step, builder.Build(), new Dictionary<string, string>(), default).Data.ToArray();
        lock (DocLib.Instance)
        {
            using var reader = DocLib.Instance.GetDocReader(stamped, new PageDimensions(1.0));
            using var page = reader.GetPageReader(0);
            // "Page 1 of 1" runs right to left on the page, and PDFium reads it back in typing order.
            var shown = page.GetCharacters().Where(c => !char.IsWhiteSpace(c.Char)).OrderBy(c => c.Box.Left).Select(c => c.Char);
            Assert.Equal(("1ךותמ1דומע", "עמוד 1 מתוך 1"), (string.Concat(shown), page.GetText()));
        }
    }

    [Fact]
    public void MarkAnnotationOnATurnedPageCoversTheAreaAsShown()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(200, 300, new PdfContentStreamBuilder());
        byte[] turned = new PdfIncrementalPageEditor(PdfDocument.Open(builder.Build())).SetRotation(0, 90).Build();
        // Shown, the page is 300 wide and 200 high: a bar at the shown top-left corner.
        var editor = new PdfIncrementalAnnotationEditor(PdfDocument.Open(turned));
        // The rectangle is in shown coordinates with y up: x 10..90 and y 150..190 of 200, which
        // is 10..50 pixels down from the top.
        editor.AddAnnotation(0, "Stamp", new PdfContentStreamBuilder().SetFillRgb(0, 0, 0).Rectangle(10, 150, 80, 40).Fill(), 10, 150, 90, 190, 90);
        byte[] marked = editor.Build();
        lock (DocLib.Instance)
        {
            using var reader = DocLib.Instance.GetDocReader(marked, new PageDimensions(1.0));
            using var page = reader.GetPageReader(0);
            // A scale of 1.0 gives one pixel per point, so pixels line up with shown coordinates.
            byte[] pixels = page.GetImage(RenderFlags.RenderAnnotations);
            int width = page.GetPageWidth();
            // A pixel counts as dark only when painted (alpha over 128) and low in blue, so
            // unpainted areas never count.
            bool Dark(int x, int y) => pixels[(y * width + x) * 4 + 3] > 128 && pixels[(y * width + x) * 4] < 128;
            Assert.True(Dark(50, 30));
            // (50, 60) lies below the bar and (150, 30) to its right.
            Assert.False(Dark(50, 60));
            Assert.False(Dark(150, 30));
        }
    }
}
