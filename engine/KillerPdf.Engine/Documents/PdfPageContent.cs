namespace KillerPdf.Engine.Documents;

/// <summary>
/// The text of one page as words and letters with their boxes, in points relative to the
/// lower-left corner of the page's visible box, in PDFium's reading order. Search joins the words
/// with one space between them and counts offsets in that text.
/// </summary>
public sealed class PdfPageContent
{
    private PdfPageContent(IReadOnlyList<PdfExtractedWord> words, IReadOnlyList<string> diagnostics)
    {
        Words = words;
        Diagnostics = diagnostics;
    }

    public IReadOnlyList<PdfExtractedWord> Words { get; }

    /// <summary>Notes on text the page could not give: "Page content is missing because a stream
    /// could not be decoded." or "Page content was truncated because a stream could not be
    /// decoded."</summary>
    public IReadOnlyList<string> Diagnostics { get; }

    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static PdfPageContent Read(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var (_, lost) = ContentStream.Decode(document.Sharp.Pages[pageIndex]);
        return new PdfPageContent(WordsOf(PdfiumText.ReadCharacters(document, pageIndex)), lost is null ? [] : [lost]);
    }

    /// <summary>Characters split at white space; a character without a box (one PDFium made up
    /// between lines) ends a word too.</summary>
    internal static List<PdfExtractedWord> WordsOf(IReadOnlyList<PdfiumText.Glyph> glyphs)
    {
        var words = new List<PdfExtractedWord>();
        var letters = new List<(PdfiumText.Glyph Glyph, PdfExtractedLetter Letter)>();
        foreach (var glyph in glyphs.Append(new PdfiumText.Glyph(' ', new PdfContentBounds(0, 0, 0, 0), 0, 0)))
        {
            // PDFium marks a hyphen at a line end with 2 and runs the word on into the next line;
            // the hyphen is what the page shows, and the line ends the word.
            bool hyphen = glyph.Value == '\u0002';
            if (!char.IsWhiteSpace(glyph.Value) && glyph.Value != '\0' && glyph.Box.Width + glyph.Box.Height > 0)
            {
                letters.Add((glyph, new PdfExtractedLetter(hyphen ? "-" : glyph.Value.ToString(), glyph.Box)));
                if (!hyphen) continue;
            }
            if (letters.Count == 0) continue;
            var boxes = letters.Select(letter => letter.Letter.BoundingBox).ToList();
            words.Add(new PdfExtractedWord(string.Concat(letters.Select(letter => letter.Letter.Value)),
                new PdfContentBounds(boxes.Min(box => box.Left), boxes.Min(box => box.Bottom), boxes.Max(box => box.Right), boxes.Max(box => box.Top)),
                [.. letters.Select(letter => letter.Letter)])
            {
                FontSize = letters.Max(letter => letter.Glyph.FontSize),
                Angle = letters[0].Glyph.Angle,
            });
            letters.Clear();
        }
        return words;
    }

    /// <summary>
    /// Upright words grouped into lines, top line first, each line left to right: a word joins a
    /// line when its vertical middle lies within the line's first word.
    /// </summary>
    internal static List<List<PdfExtractedWord>> Lines(IEnumerable<PdfExtractedWord> words)
    {
        var lines = new List<List<PdfExtractedWord>>();
        foreach (var word in words.OrderByDescending(word => word.BoundingBox.Top))
        {
            double middle = (word.BoundingBox.Top + word.BoundingBox.Bottom) / 2;
            var line = lines.FirstOrDefault(line => middle >= line[0].BoundingBox.Bottom && middle <= line[0].BoundingBox.Top
                && (line[0].BoundingBox.Top + line[0].BoundingBox.Bottom) / 2 >= word.BoundingBox.Bottom
                && (line[0].BoundingBox.Top + line[0].BoundingBox.Bottom) / 2 <= word.BoundingBox.Top);
            if (line is null) lines.Add([word]);
            else line.Add(word);
        }
        foreach (var line in lines) line.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
        return lines;
    }
}

/// <summary>A word of a page and its letters, boxes as in <see cref="PdfPageContent"/>.</summary>
public sealed record PdfExtractedWord(string Text, PdfContentBounds BoundingBox, IReadOnlyList<PdfExtractedLetter> Letters)
{
    /// <summary>The largest font size among the letters, in points.</summary>
    internal double FontSize { get; init; }

    /// <summary>The baseline angle PDFium gives the first letter; 0 is upright.</summary>
    internal double Angle { get; init; }
}

/// <summary>One character as drawn.</summary>
public sealed record PdfExtractedLetter(string Value, PdfContentBounds BoundingBox);
