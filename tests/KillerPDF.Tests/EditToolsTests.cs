using System.Windows;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Fonts;

namespace KillerPDF.Tests;

public class EditToolsTests
{
    /// <summary>
    /// The font is read from a fixed Linux path, so these tests need DejaVu Sans installed there.
    /// </summary>
    private static readonly TrueTypeFont Font = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));

    [Fact]
    public void FindAndReplacePlansEachLineHoldingAMatchFromThePagesWords()
    {
        var content = new PdfContentStreamBuilder().BeginText().SetFont(Font, 12);
        string[] lines = ["Total due: 40 EUR", "Paid in 1940: nothing", "Balance 40 EUR"];
        for (int i = 0; i < lines.Length; i++) content.SetTextMatrix(1, 0, 0, 1, 72, 700 - 30 * i).ShowUnicodeText(lines[i]);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(612, 792, content.EndText());
        // The page's words as the viewer has them: boxes on the page as shown, y down.
        ReplaceWord[] words = [.. PdfPageContent.Read(PdfDocument.Open(builder.Build()), 0).Words.Select(word => new ReplaceWord(word.Text,
            new Rect(word.BoundingBox.Left, 792 - word.BoundingBox.Top, word.BoundingBox.Right - word.BoundingBox.Left, word.BoundingBox.Top - word.BoundingBox.Bottom)))];

        // Whole words only: "1940" holds "40" but is not it.
        var plan = TextReplacePlanner.Plan(words, "40", "45", matchCase: true, wholeWord: true);
        Assert.Equal(["Total due: 45 EUR", "Balance 45 EUR"], plan.Select(line => line.NewText));
        var matched = words.Where(word => word.Text == "40").Select(word => word.Bounds).ToList();
        Assert.Equal(matched, plan.Select(line => Assert.Single(line.MatchBounds)));
        // The planned line's bounds cover more than the matched word.
        Assert.All(plan, line => Assert.True(line.Bounds.Width > line.MatchBounds[0].Width));
        // With matchCase, "eur" does not match "EUR", so nothing is planned.
        Assert.Empty(TextReplacePlanner.Plan(words, "eur", "USD", matchCase: true, wholeWord: true));
    }

    [Fact]
    public void ACropBoxDrawnOnOnePageCropsEachPageChosenInItsOwnSize()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(600, 800, new PdfContentStreamBuilder());
        builder.AddPage(300, 400, new PdfContentStreamBuilder());
        builder.AddPage(600, 800, new PdfContentStreamBuilder());
        var document = PdfDocument.Open(builder.Build());
        var pages = PdfPageInformation.Read(document);
        // A box drawn on the first page, shown 300 wide: its middle half across, its top quarter.
        var drawn = new Rect(75, 0, 150, 100);
        // The range "1-2" is one-based and becomes pages 0 and 1. Page 3 is never cropped and
        // keeps 600 by 800.
        var chosen = CropMath.SelectPages(false, "1-2", pages.Count, CropMath.BoxPage(-1, 0));
        Assert.Equal([0, 1], chosen);
        var editor = new PdfIncrementalPageEditor(document);
        foreach (int page in chosen)
        {
            // The 600 by 800 page is shown at 300 by 400, a scale of 2. The box 75..225 across and
            // 0..100 down becomes x 150, width 300, height 200, with its bottom at 800 - 200 =
            // 600. The 300 by 400 page gets the same share of its own size.
            var (x, y, w, h) = CropMath.ToCropBox(drawn, pages[0].Width, pages[0].Height, 300, 400, pages[0].Rotation,
                pages[page].Left, pages[page].Bottom, pages[page].Width, pages[page].Height);
            editor.SetCropBox(page, x, y, x + w, y + h);
        }
        var cropped = PdfPageInformation.Read(PdfDocument.Open(editor.Build()));
        Assert.Equal((150.0, 600.0, 300.0, 200.0), (cropped[0].Left, cropped[0].Bottom, cropped[0].Width, cropped[0].Height));
        Assert.Equal((75.0, 300.0, 150.0, 100.0), (cropped[1].Left, cropped[1].Bottom, cropped[1].Width, cropped[1].Height));
        Assert.Equal((600.0, 800.0), (cropped[2].Width, cropped[2].Height));
    }
}
