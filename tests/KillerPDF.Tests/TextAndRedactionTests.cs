using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;

namespace KillerPDF.Tests;

public class TextAndRedactionTests
{
    /// <summary>
    /// The tests need DejaVu Sans at this path; the paragraph test expects the font name read back
    /// as DejaVuSans.
    /// </summary>
    private static readonly TrueTypeFont Font = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));

    /// <summary>A letter page with one line of 11 pt text per entry, the first baseline at 700 and
    /// 20 points apart.</summary>
    private static PdfDocument Page(string[] lines)
    {
        var content = new PdfContentStreamBuilder().BeginText().SetFont(Font, 11);
        for (int i = 0; i < lines.Length; i++) content.SetTextMatrix(1, 0, 0, 1, 72, 700 - 20 * i).ShowUnicodeText(lines[i]);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(612, 792, content.EndText());
        return PdfDocument.Open(builder.Build());
    }

    private static string Text(byte[] pdf) => string.Join(" ", PdfPageContent.Read(PdfDocument.Open(pdf), 0).Words.Select(word => word.Text));

    [Theory]
    [InlineData(PdfRedactionSearchKind.Text, "call", "call", 0)]
    [InlineData(PdfRedactionSearchKind.Email, "", "bob@example.com", 0)]
    [InlineData(PdfRedactionSearchKind.Phone, "", "+1 555 123 4567", 0)]
    [InlineData(PdfRedactionSearchKind.CardNumber, "", "4111 1111 1111 1111", 1)]
    [InlineData(PdfRedactionSearchKind.Iban, "", "DE89 3704 0044 0532 0130 00", 2)]
    [InlineData(PdfRedactionSearchKind.Regex, @"KP-\d{4}-\d{4}", "KP-2024-0042", 3)]
    public void EachKindFindsItsTextWithBoxesOnItsLine(PdfRedactionSearchKind kind, string query, string expected, int line)
    {
        // The second card number fails the Luhn check and the second IBAN its mod-97 check.
        var page = PdfPageContent.Read(Page([
            "Mail bob@example.com or call +1 555 123 4567 today",
            "Card 4111 1111 1111 1111 not 4111 1111 1111 1112",
            "IBAN DE89 3704 0044 0532 0130 00 or DE00 3704 0044 0532 0130 00",
            "Order KP-2024-0042 shipped",
        ]), 0);

        var match = Assert.Single(PdfRedactionSearch.Find([page], new PdfRedactionSearchOptions { Kind = kind, Query = query }).Matches);

        Assert.Equal(expected, match.Text);
        // The id's second and third fields are a start and a length in the page's words joined by
        // single spaces; "call" gives 24 and 4.
        var id = match.Id.Split(':');
        Assert.Equal(expected, string.Join(" ", page.Words.Select(word => word.Text)).Substring(int.Parse(id[1]), int.Parse(id[2])));
        Assert.InRange(match.Bounds.Bottom, 700 - 20 * line - 3, 700 - 20 * line + 1);
        Assert.InRange(match.Bounds.Top, 700 - 20 * line + 6, 700 - 20 * line + 11);
        // A left edge past 90 keeps the line's leading label word, which starts at x 72, out of
        // the box.
        Assert.True(match.Bounds.Left > 90 && match.Bounds.Right < 450);
        // A match over several words has one area per word and a one-word match has none: the card
        // number gives 4, the IBAN 6.
        Assert.Equal(expected.Split(' ').Length > 1 ? expected.Split(' ').Length : 0, match.Areas.Count);
    }

    [Fact]
    public void FoldedMatchesPointBackIntoTheSourceText()
    {
        // The ligature unfolds to two letters that both point at source 0; the soft hyphen and the
        // second space drop out.
        string folded = PdfSearchText.Fold("\uFB01\u00ADne  day", out int[] origin);

        Assert.Equal("fine day", folded);
        // The sentinel after the last entry is the source length.
        Assert.Equal([0, 0, 2, 3, 4, 6, 7, 8, 9], origin);
        var span = Assert.Single(PdfRedactionSearch.FindInText("\uFB01\u00ADne  day", new() { Query = "FINE" }));
        // Position and length count source characters, so the four folded letters span the
        // ligature through 'e'. Matching ignores case unless MatchCase is set.
        Assert.Equal((0, 4), (span.Position, span.Length));
        Assert.Empty(PdfRedactionSearch.FindInText("fine", new() { Query = "FINE", MatchCase = true }));
    }

    [Fact]
    public void TableInAnAreaExtractsIntoRowsAndColumns()
    {
        var content = new PdfContentStreamBuilder().BeginText().SetFont(Font, 10);
        // Cells are 120 points apart from x 72 and rows 16 points apart from baseline 500; "Green
        // pears" is two words in one cell.
        string[][] rows = [["Item", "Qty", "Price"], ["Apples", "3", "1.20"], ["Green pears", "12", "0.80"]];
        for (int row = 0; row < rows.Length; row++)
            for (int column = 0; column < 3; column++)
                content.SetTextMatrix(1, 0, 0, 1, 72 + 120 * column, 500 - 16 * row).ShowUnicodeText(rows[row][column]);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(612, 792, content.EndText());

        var result = PdfTableExtractor.Extract(PdfDocument.Open(builder.Build()), 0, new PdfContentBounds(60, 450, 400, 520));

        Assert.True(result.Succeeded);
        var table = result.Table!;
        Assert.Equal((3, 3), (table.RowCount, table.ColumnCount));
        Assert.Equal(rows, Enumerable.Range(0, 3).Select(row => Enumerable.Range(0, 3).Select(column => table.GetCell(row, column).Text).ToArray()));
        // WithCellText returns a changed copy; the table itself still reads "12" afterwards.
        Assert.Equal("13", table.WithCellText(2, 1, "13").GetCell(2, 1).Text);
        Assert.Equal("12", table.GetCell(2, 1).Text);
    }

    [Fact]
    public void ParagraphIsFoundWithItsHyphenGuessAndRewritten()
    {
        var document = Page(["The quick brown fox jumps over", "the lazy dog and hides from hun-", "ters in the forest."]);

        var inspection = PdfParagraphEditor.InspectCandidates(document, 0);

        var candidate = Assert.Single(inspection.Candidates);
        Assert.Equal("The quick brown fox jumps over\nthe lazy dog and hides from hunters\nin the forest.", candidate.Text);
        Assert.Equal(["hunters"], candidate.HyphenGuesses);
        Assert.Equal((11, 20), (candidate.FontSize, Math.Round(candidate.Leading)));
        Assert.Equal("DejaVuSans", candidate.FontName);

        var plan = new PdfParagraphPlan(0, candidate, "A shorter paragraph.", PdfParagraphEditor.DefaultBox(candidate, 612, 792),
            11, 14, PdfParagraphAlignment.Left, Font);
        Assert.Equal("A shorter paragraph.", Text(PdfParagraphEditor.Apply(document, plan)));
    }
}
