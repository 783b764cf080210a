using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;

namespace KillerPdf.Engine.Formats.Epub;

/// <summary>A layout's page and faces, in points.</summary>
internal sealed record EpubPageSetup(double Width, double Height, double Margin, double FontSize, TrueTypeFont Regular, TrueTypeFont Bold);

/// <summary>One laid-out page of a chapter: its text lines and its pictures.</summary>
internal sealed class EpubPage(int spineIndex, string path)
{
    internal int SpineIndex { get; } = spineIndex;

    /// <summary>The chapter's archive path, which a bare <c>#fragment</c> is read against.</summary>
    internal string Path { get; } = path;

    internal List<EpubLine> Lines { get; } = [];

    internal List<(PdfImage Image, double X, double Y, double Width, double Height)> Pictures { get; } = [];
}

/// <summary>A line of words on one baseline; each word keeps its horizontal extent and link.</summary>
internal sealed record EpubLine(TrueTypeFont Font, double Size, double Baseline, List<(string Text, double Left, double Right, string? Link)> Words);

/// <summary>
/// The plain text flow: a chapter's body becomes blocks (headings, paragraphs and other block
/// elements, images), and blocks become lines broken between words, top to bottom, starting a page
/// when the next line or image no longer fits.
/// </summary>
internal static partial class EpubLayout
{
    /// <summary>Line height, in ems of the line's text.</summary>
    internal const double LineHeight = 1.25;

    private static readonly HashSet<string> BlockElements =
        ["p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol", "dl", "dt", "dd", "blockquote", "pre", "section", "article",
         "aside", "header", "footer", "nav", "figure", "figcaption", "table", "tr", "caption", "hr", "address", "main", "body"];

    /// <summary>The size of a heading level against body text (0 is body text), as browsers draw them.</summary>
    internal static double HeadingScale(int level) => level switch { 1 => 2, 2 => 1.5, 3 => 1.17, _ => 1 };

    internal static List<EpubPage> Chapter(EpubDocument book, EpubChapter chapter, EpubPageSetup setup, int firstPage,
        Dictionary<string, (int Page, double Top)> targets, ICollection<EpubChapterDiagnostic> omissions, CancellationToken cancellationToken)
        => Lay(book, chapter, Blocks(chapter), setup, firstPage, targets, omissions, cancellationToken);

    /// <summary>The one page that stands in for a chapter that cannot be laid out.</summary>
    internal static List<EpubPage> Notice(EpubChapter chapter, EpubPageSetup setup, string label)
        => Lay(null, chapter, [new Block(2, label, [(0, null)], null, [])], setup, 0, [], [], default);

    /// <summary>The page's content stream: pictures first, then every line as one text show.</summary>
    internal static PdfContentStreamBuilder Draw(EpubPage page)
    {
        var content = new PdfContentStreamBuilder();
        foreach (var (image, x, y, width, height) in page.Pictures)
            content.DrawImage(image, x, y, width, height);
        if (page.Lines.Count == 0) return content;
        content.BeginText();
        foreach (var line in page.Lines)
            content.SetFont(line.Font, line.Size).SetTextMatrix(1, 0, 0, 1, line.Words[0].Left, line.Baseline)
                .ShowUnicodeText(string.Join(' ', line.Words.Select(word => word.Text)));
        return content.EndText();
    }

    /// <summary>The page's text, lines on their own lines, with a region for each word.</summary>
    internal static PdfReadTextPage Text(EpubPage page)
    {
        var text = new StringBuilder();
        var regions = new List<PdfReadTextRegion>();
        foreach (var line in page.Lines)
        {
            if (text.Length > 0) text.Append('\n');
            double em = line.Size / line.Font.UnitsPerEm;
            for (int index = 0; index < line.Words.Count; index++)
            {
                var (word, left, right, _) = line.Words[index];
                if (index > 0) text.Append(' ');
                regions.Add(new(text.Length, word.Length, new(left, line.Baseline + line.Font.Descender * em, right, line.Baseline + line.Font.Ascender * em)));
                text.Append(word);
            }
        }
        return new(text.ToString(), regions, []);
    }

    /// <summary>The page's links: one region for each run of linked words on a line.</summary>
    internal static List<PdfReadLinkRegion> Links(EpubPage page)
    {
        var links = new List<PdfReadLinkRegion>();
        foreach (var line in page.Lines)
        {
            double em = line.Size / line.Font.UnitsPerEm;
            string? open = null;
            foreach (var (_, left, right, link) in line.Words)
            {
                if (link is not null && link == open)
                    links[^1] = links[^1] with { Bounds = links[^1].Bounds with { Right = right } };
                else if (link is not null)
                    links.Add(new(new(left, line.Baseline + line.Font.Descender * em, right, line.Baseline + line.Font.Ascender * em), link));
                open = link;
            }
        }
        return links;
    }

    /// <summary>
    /// An href read against the archive path of the document it is in: the archive path it names,
    /// with its fragment. Hrefs with a scheme (web pages, mail) are kept as they are.
    /// </summary>
    internal static string Resolve(string basePath, string href)
    {
        if (href.Contains(':')) return href;
        int hash = href.IndexOf('#');
        string path = hash < 0 ? href : href[..hash], fragment = hash < 0 ? "" : href[hash..];
        if (path.Length == 0) return basePath + fragment;
        var parts = path.StartsWith('/') ? [] : basePath.Split('/')[..^1].ToList();
        foreach (var part in Uri.UnescapeDataString(path).Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part is not ("." or "")) parts.Add(part);
        }
        return string.Join('/', parts) + fragment;
    }

    /// <summary>A heading level (0 for body text), its text with where each link starts and ends,
    /// or an image's archive path; and the ids that point at it.</summary>
    private sealed record Block(int Heading, string Text, List<(int Start, string? Link)> Links, string? Image, List<string> Anchors);

    private static List<Block> Blocks(EpubChapter chapter)
    {
        var blocks = new List<Block>();
        var text = new StringBuilder();
        var links = new List<(int Start, string? Link)> { (0, null) };
        var anchors = new List<string>();
        int heading = 0;
        string? link = null;
        void Flush()
        {
            if (!string.IsNullOrWhiteSpace(text.ToString()) || anchors.Count > 0)
                blocks.Add(new(heading, text.ToString(), [.. links], null, [.. anchors]));
            text.Clear();
            anchors.Clear();
            links.Clear();
            links.Add((0, link));
        }
        void Walk(XElement element)
        {
            string name = element.Name.LocalName.ToLowerInvariant();
            if (name is "head" or "script" or "style" or "title" or "noscript") return;
            bool block = BlockElements.Contains(name);
            if (block || name is "br" or "img" or "image") Flush();
            if ((string?)element.Attribute("id") is { Length: > 0 } id) anchors.Add(id);
            if (name is "img" or "image")
            {
                string? source = (string?)element.Attribute("src") ?? element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "href")?.Value;
                if (!string.IsNullOrEmpty(source)) blocks.Add(new(0, "", [], Resolve(chapter.Path, source), [.. anchors]));
                anchors.Clear();
                return;
            }
            if (name is ['h', >= '1' and <= '6']) heading = name[1] - '0';
            string? outer = link;
            if (name == "a" && (string?)element.Attribute("href") is { Length: > 0 } href)
                links.Add((text.Length, link = Resolve(chapter.Path, href)));
            foreach (var node in element.Nodes())
            {
                if (node is XText part) text.Append(part.Value);
                else if (node is XElement child) Walk(child);
            }
            if (link != outer) links.Add((text.Length, link = outer));
            if (!block) return;
            Flush();
            if (name is ['h', >= '1' and <= '6']) heading = 0;
        }
        Walk(chapter.Body!);
        Flush();
        return blocks;
    }

    private static List<EpubPage> Lay(EpubDocument? book, EpubChapter chapter, List<Block> blocks, EpubPageSetup setup, int firstPage,
        Dictionary<string, (int Page, double Top)> targets, ICollection<EpubChapterDiagnostic> omissions, CancellationToken cancellationToken)
    {
        var pages = new List<EpubPage>();
        double top = setup.Height - setup.Margin, width = setup.Width - 2 * setup.Margin, y = top;
        EpubPage page = new(chapter.SpineIndex, chapter.Path);
        pages.Add(page);
        targets.TryAdd(chapter.Path, (firstPage, top));
        // A page is started only once the current one holds something, so what is taller than a
        // whole page still goes somewhere.
        void Room(double height)
        {
            if (y - height >= setup.Margin || y >= top) return;
            pages.Add(page = new(chapter.SpineIndex, chapter.Path));
            y = top;
        }
        void Anchor(Block block)
        {
            foreach (var anchor in block.Anchors) targets.TryAdd(chapter.Path + "#" + anchor, (firstPage + pages.Count - 1, y));
        }
        foreach (var block in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (block.Image is { } path)
            {
                if (book?.Image(chapter, path, omissions) is not { } image) continue;
                // Image pixels count as CSS pixels; an image larger than the text area is scaled down.
                double scale = Math.Min(0.75, Math.Min(width / image.Width, (top - setup.Margin) / image.Height));
                double imageWidth = image.Width * scale, imageHeight = image.Height * scale;
                Room(imageHeight);
                Anchor(block);
                page.Pictures.Add((image, setup.Margin, y - imageHeight, imageWidth, imageHeight));
                y -= imageHeight + setup.FontSize / 2;
                continue;
            }
            var font = block.Heading > 0 ? setup.Bold : setup.Regular;
            double size = setup.FontSize * HeadingScale(block.Heading), lineHeight = size * LineHeight, em = size / font.UnitsPerEm;
            double baseline = (lineHeight - (font.Ascender - font.Descender) * em) / 2 + font.Ascender * em;
            if (block.Heading > 0 && y < top) y -= size / 2;
            bool anchored = false;
            foreach (var words in Wrap(block, font, size, width))
            {
                Room(lineHeight);
                if (!anchored) Anchor(block);
                anchored = true;
                double x = setup.Margin, space = Measure(font, size, " ");
                var placed = new List<(string Text, double Left, double Right, string? Link)>();
                foreach (var (text, wordWidth, link) in words)
                {
                    placed.Add((text, x, x + wordWidth, link));
                    x += wordWidth + space;
                }
                page.Lines.Add(new(font, size, y - baseline, placed));
                y -= lineHeight;
            }
            if (!anchored) Anchor(block);
            y -= size / 2;
        }
        return pages;
    }

    /// <summary>A block's words, greedily into lines of at most <paramref name="width"/>; a word
    /// wider than a line is broken between characters.</summary>
    private static IEnumerable<List<(string Text, double Width, string? Link)>> Wrap(Block block, TrueTypeFont font, double size, double width)
    {
        var line = new List<(string Text, double Width, string? Link)>();
        double used = 0, space = Measure(font, size, " ");
        foreach (Match match in Word().Matches(block.Text))
        {
            string? link = block.Links.Last(change => change.Start <= match.Index).Link;
            for (string rest = match.Value; rest.Length > 0;)
            {
                int take = rest.Length;
                while (take > 1 && Measure(font, size, rest[..take]) > width) take -= char.IsLowSurrogate(rest[take - 1]) && take > 2 ? 2 : 1;
                string piece = rest[..take];
                rest = rest[take..];
                double pieceWidth = Measure(font, size, piece);
                if (line.Count > 0 && used + space + pieceWidth > width)
                {
                    yield return line;
                    (line, used) = ([], 0);
                }
                used += (line.Count > 0 ? space : 0) + pieceWidth;
                line.Add((piece, pieceWidth, link));
            }
        }
        if (line.Count > 0) yield return line;
    }

    private static double Measure(TrueTypeFont font, double size, string text)
    {
        double units = 0;
        foreach (var rune in text.EnumerateRunes()) units += font.GetPdfAdvanceWidth(font.GetGlyphId(rune.Value));
        return units * size / 1000;
    }

    /// <summary>Runs of text between spaces; a no-break space holds its words together.</summary>
    [GeneratedRegex(@"(?:\S|\u00a0)+")]
    private static partial Regex Word();
}
