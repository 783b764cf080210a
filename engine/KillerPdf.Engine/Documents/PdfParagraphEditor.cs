using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Fonts;
using PdfSharp.Pdf.IO;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

public enum PdfParagraphRefusalCode
{
    RotatedText,
    NoTextSelected,
    /// <summary>The text cannot be cut from the content stream: a Type3 font, a font without
    /// widths, a form, or a stream that cannot be decoded.</summary>
    UnsupportedContent,
}

public enum PdfParagraphAlignment
{
    Left,
    Center,
    Right,
}

/// <summary>
/// A block of lines that can be rewritten. <paramref name="Text"/> has the lines as the page
/// shows them, one per '\n', except that a word hyphenated across a line end is joined on the
/// first line and listed in <paramref name="HyphenGuesses"/> (the join is a guess: the hyphen may
/// belong to the word). <paramref name="SourceRegion"/> is in points relative to the page's
/// lower-left corner; <paramref name="FontName"/> is the font most of it is set in, without a
/// subset tag ("" when unknown).
/// </summary>
public sealed record PdfParagraphCandidate(
    string Text, PdfContentBounds SourceRegion, double FontSize, double Leading, IEnumerable<string> HyphenGuesses, string FontName);

/// <summary>Text on the page that is not offered for editing, and why.</summary>
public sealed record PdfParagraphInspection(PdfContentBounds? Region, string Reason, PdfParagraphRefusalCode? RefusalCode);

public sealed record PdfParagraphCandidateInspection(IReadOnlyList<PdfParagraphCandidate> Candidates, IReadOnlyList<PdfParagraphInspection> Refusals);

/// <summary>
/// An edit of one paragraph: the candidate's text is cut from the page, and
/// <paramref name="Text"/> is set in <paramref name="Font"/> inside <paramref name="Box"/>
/// (relative to the page's lower-left corner), each '\n' starting a line and longer lines wrapped
/// at spaces to the box's width.
/// </summary>
public sealed record PdfParagraphPlan(
    int PageIndex, PdfParagraphCandidate Candidate, string Text, PdfContentBounds Box,
    double FontSize, double Leading, PdfParagraphAlignment Alignment, TrueTypeFont Font);

public static class PdfParagraphEditor
{
    /// <summary>Groups the page's upright lines into paragraphs: lines follow each other at the
    /// same spacing, in the same size, overlapping across. Text that cannot be rewritten is listed
    /// as refused.</summary>
    public static PdfParagraphCandidateInspection InspectCandidates(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var words = PdfPageContent.Read(document, pageIndex).Words;
        var refusals = new List<PdfParagraphInspection>();
        var rotated = words.Where(word => Math.Abs(Math.Sin(word.Angle)) > 0.01).ToList();
        if (rotated.Count > 0)
            refusals.Add(new PdfParagraphInspection(PdfRedactionSearch.Union(rotated.Select(word => word.BoundingBox)), "The text is rotated.", PdfParagraphRefusalCode.RotatedText));
        if (words.Count == 0)
            refusals.Add(new PdfParagraphInspection(null, "The page has no text.", PdfParagraphRefusalCode.NoTextSelected));

        var paragraphs = new List<List<List<PdfExtractedWord>>>();
        foreach (var line in PdfPageContent.Lines(words.Except(rotated)))
        {
            var last = paragraphs.LastOrDefault();
            if (last is not null && Continues(last, line)) last.Add(line);
            else paragraphs.Add([line]);
        }

        var page = document.Sharp.Pages[pageIndex];
        var info = PdfPageInformation.Read(document)[pageIndex];
        var candidates = new List<PdfParagraphCandidate>();
        foreach (var paragraph in paragraphs)
        {
            var region = PdfRedactionSearch.Union(paragraph.SelectMany(line => line).Select(word => word.BoundingBox));
            var cut = ContentCutter.Cut(page, [Absolute(region, info)]);
            if (cut.Unsafe is not null || cut.Removed == 0)
            {
                refusals.Add(new PdfParagraphInspection(region, cut.Unsafe ?? "The text is not in the page's own content.", PdfParagraphRefusalCode.UnsupportedContent));
                continue;
            }
            var (text, guesses) = Join(paragraph);
            double size = Median(paragraph.SelectMany(line => line).Select(word => word.FontSize));
            double leading = paragraph.Count > 1 ? Median(paragraph.Zip(paragraph.Skip(1), (a, b) => Baseline(a) - Baseline(b))) : size * 1.2;
            candidates.Add(new PdfParagraphCandidate(text, region, size, leading, guesses, cut.Fonts.FirstOrDefault() ?? ""));
        }
        return new PdfParagraphCandidateInspection(candidates, refusals);
    }

    /// <summary>The box a candidate is rewritten into unless the user changes it: its region with
    /// a quarter of the font size around it, kept on the page.</summary>
    public static PdfContentBounds DefaultBox(PdfParagraphCandidate candidate, double pageWidth, double pageHeight)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        double pad = candidate.FontSize / 4;
        var region = candidate.SourceRegion;
        return new PdfContentBounds(Math.Max(0, region.Left - pad), Math.Max(0, region.Bottom - pad),
            Math.Min(pageWidth, region.Right + pad), Math.Min(pageHeight, region.Top + pad));
    }

    /// <summary>The document with the plan's paragraph rewritten.</summary>
    /// <exception cref="InvalidOperationException">The candidate's text can no longer be cut
    /// from the page, or the owner password is needed.</exception>
    public static byte[] Apply(PdfDocument document, PdfParagraphPlan plan)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(plan);
        var sharp = document.OpenSharp(PdfDocumentOpenMode.Modify);
        var page = sharp.Pages[plan.PageIndex];
        var info = PdfPageInformation.Read(document)[plan.PageIndex];
        var cut = ContentCutter.Cut(page, [Absolute(plan.Candidate.SourceRegion, info)]);
        if (cut.Unsafe is not null || cut.Removed == 0)
            throw new InvalidOperationException("The paragraph cannot be rewritten: " + (cut.Unsafe ?? "its text was not found in the page's content."));

        // The new text is drawn by the content builder in a page of its own; importing that page
        // brings its font into this document, and the page is dropped again.
        var font = plan.Font;
        double Width(string text) => text.EnumerateRunes().Sum(rune => font.GetPdfAdvanceWidth(font.GetGlyphId(rune.Value))) * plan.FontSize / 1000;
        var box = Absolute(plan.Box, info);
        var drawing = new PdfContentStreamBuilder().BeginText().SetFont(font, plan.FontSize);
        double baseline = box.Top - plan.FontSize * font.Ascender / font.UnitsPerEm;
        foreach (string line in Wrap(plan.Text, box.Width, Width))
        {
            double x = plan.Alignment switch
            {
                PdfParagraphAlignment.Center => box.Left + (box.Width - Width(line)) / 2,
                PdfParagraphAlignment.Right => box.Right - Width(line),
                _ => box.Left,
            };
            drawing.SetTextMatrix(1, 0, 0, 1, x, baseline).ShowUnicodeText(line);
            baseline -= plan.Leading;
        }
        drawing.EndText();
        var builder = new PdfDocumentBuilder();
        builder.AddPage(info.Width, info.Height, drawing);
        var source = PdfReader.Open(new MemoryStream(builder.Build()), PdfDocumentOpenMode.Import);
        var imported = sharp.AddPage(source.Pages[0]);
        var importedFonts = (SharpDictionary)ContentStream.Deref(((SharpDictionary)ContentStream.Deref(imported.Elements["/Resources"])!).Elements["/Font"])!;
        var fonts = PdfContentRedaction.FontResources(page);
        string name = Enumerable.Range(1, int.MaxValue).Select(n => "KPPara" + n).First(candidate => !fonts.Elements.ContainsKey("/" + candidate));
        fonts.Elements["/" + name] = importedFonts.Elements["/F1"];
        byte[] text = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(ContentStream.Decode(imported).Data).Replace("/F1 ", "/" + name + " "));
        sharp.Pages.Remove(imported);
        PdfContentRedaction.SetContent(sharp, page, [.. "q\n"u8, .. cut.Content, .. cut.Closing, .. text]);
        return PdfContentRedaction.Save(sharp);
    }

    /// <summary>Each '\n' line, broken at spaces where it grows wider than the box; a word wider
    /// than the box stands on a line of its own.</summary>
    private static IEnumerable<string> Wrap(string text, double width, Func<string, double> measure)
    {
        foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = new StringBuilder();
            foreach (string word in paragraph.Split(' '))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && measure(longer) > width)
                {
                    yield return line.ToString();
                    line.Clear().Append(word);
                }
                else line.Clear().Append(longer);
            }
            yield return line.ToString();
        }
    }

    /// <summary>Whether <paramref name="line"/> goes on the paragraph: the same size, overlapping
    /// across, and as far below its last line as its lines are apart (or at most twice the size for a
    /// paragraph's second line).</summary>
    private static bool Continues(List<List<PdfExtractedWord>> paragraph, List<PdfExtractedWord> line)
    {
        var previous = paragraph[^1];
        double size = Median(previous.Select(word => word.FontSize)), lineSize = Median(line.Select(word => word.FontSize));
        if (Math.Abs(size - lineSize) > size * 0.1) return false;
        var above = PdfRedactionSearch.Union(paragraph.SelectMany(words => words).Select(word => word.BoundingBox));
        var box = PdfRedactionSearch.Union(line.Select(word => word.BoundingBox));
        if (box.Left >= above.Right || box.Right <= above.Left) return false;
        double spacing = Baseline(previous) - Baseline(line);
        return paragraph.Count == 1
            ? spacing > 0 && spacing <= size * 2
            : Math.Abs(spacing - (Baseline(paragraph[^2]) - Baseline(previous))) <= size * 0.25;
    }

    /// <summary>The lines joined by '\n', with a word split by a hyphen at a line end put back
    /// together when the next line goes on in lower case.</summary>
    private static (string Text, List<string> Guesses) Join(List<List<PdfExtractedWord>> lines)
    {
        var texts = lines.Select(line => line.Select(word => word.Text).ToList()).ToList();
        var guesses = new List<string>();
        for (int i = 0; i + 1 < texts.Count; i++)
        {
            string last = texts[i][^1], next = texts[i + 1][0];
            if (last.Length < 2 || last[^1] != '-' || !char.IsLower(next[0]) || texts[i + 1].Count < 2) continue;
            texts[i][^1] = last[..^1] + next;
            texts[i + 1].RemoveAt(0);
            guesses.Add(texts[i][^1]);
        }
        return (string.Join("\n", texts.Select(words => string.Join(" ", words))), guesses);
    }

    /// <summary>Where most of the line's letters stand.</summary>
    private static double Baseline(List<PdfExtractedWord> line) => Median(line.SelectMany(word => word.Letters).Select(letter => letter.BoundingBox.Bottom));

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.Order().ToList();
        return sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
    }

    private static PdfContentBounds Absolute(PdfContentBounds box, PdfPageInformation page)
        => new(box.Left + page.Left, box.Bottom + page.Bottom, box.Right + page.Left, box.Top + page.Bottom);
}
