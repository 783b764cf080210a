using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using VersOne.Epub;
using VersOne.Epub.Options;

namespace KillerPdf.Engine.Formats.Epub;

/// <summary>
/// An EPUB read with VersOne.Epub: its spine in reading order (linear chapters first), each
/// chapter's XHTML parsed once, its navigation and its images. No served package lays out HTML,
/// so pages are a plain text flow of each chapter (headings and paragraphs, with the JPEG images
/// that fit) in the fonts given; <see cref="ConvertToPdf"/> writes them with selectable text.
/// </summary>
public sealed partial class EpubDocument
{
    private readonly EpubBook _book;
    private readonly Dictionary<string, PdfImage> _images = [];

    private EpubDocument(EpubBook book, List<EpubChapter> chapters, List<EpubIgnoredDeclarations> ignored, List<PdfReadNavigationEntry> navigation, string family)
        => (_book, Chapters, IgnoredDeclarations, Navigation, Family) = (book, chapters, ignored, navigation, family);

    /// <summary>Every spine item, in reading order; a refused one has no body.</summary>
    internal IReadOnlyList<EpubChapter> Chapters { get; }

    internal IReadOnlyList<EpubIgnoredDeclarations> IgnoredDeclarations { get; }

    /// <summary>The table of contents, flattened; targets are archive paths with their fragment.</summary>
    internal IReadOnlyList<PdfReadNavigationEntry> Navigation { get; }

    /// <summary>The first family the book's style sheets name, or <c>serif</c>.</summary>
    internal string Family { get; }

    /// <exception cref="InvalidDataException">The bytes are no EPUB with a readable chapter.</exception>
    public static EpubDocument Open(byte[] source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        EpubBook book;
        try
        {
            book = EpubReader.ReadBook(new MemoryStream(source, false), new EpubReaderOptions(EpubReaderOptionsPreset.IGNORE_ALL_ERRORS))
                ?? throw new InvalidDataException("The EPUB has no package.");
        }
        catch (Exception error) when (error is not (InvalidDataException or OutOfMemoryException))
        {
            throw new InvalidDataException("The EPUB cannot be read: " + error.Message, error);
        }
        var package = book.Schema.Package;
        var spine = package.Spine.Items;
        var chapters = new List<EpubChapter>();
        var ignored = new List<EpubIgnoredDeclarations>();
        foreach (int index in Enumerable.Range(0, spine.Count).OrderBy(index => spine[index].IsLinear ? 0 : 1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string href = package.Manifest.Items.FirstOrDefault(item => item.Id == spine[index].IdRef)?.Href ?? spine[index].IdRef;
            var chapter = Read(book, index, href);
            chapters.Add(chapter);
            int count = chapter.Body is null ? 0 : Declarations(book, chapter);
            if (count > 0) ignored.Add(new(index, count));
        }
        if (chapters.All(chapter => chapter.Body is null))
            throw new InvalidDataException("The EPUB has no chapter that can be read.");
        var navigation = new List<PdfReadNavigationEntry>();
        void Add(IEnumerable<EpubNavigationItem>? items, int level)
        {
            foreach (var item in items ?? [])
            {
                var link = item.Link;
                navigation.Add(new(item.Title ?? "", link is null ? null : link.ContentFilePath + (string.IsNullOrEmpty(link.Anchor) ? "" : "#" + link.Anchor), level));
                Add(item.NestedItems, level + 1);
            }
        }
        Add(book.Navigation, 0);
        string family = book.Content.Css.Local.Select(css => FontFamily().Match(css.Content)).FirstOrDefault(match => match.Success)
            ?.Groups[1].Value.Split(',')[0].Trim().Trim('"', '\'') ?? "serif";
        return new EpubDocument(book, chapters, ignored, navigation, family);
    }

    /// <summary>
    /// Lays every chapter out on pages of the asked size, body text at 12 points (the book's 16
    /// CSS pixels), and writes them as one PDF.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The page cannot be laid out.</exception>
    /// <exception cref="InvalidDataException">A chapter cannot be laid out and failures are not
    /// isolated.</exception>
    public byte[] ConvertToPdf(EpubPdfConversionOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!EpubLayoutOptions.FitsPageLimits(options.PageWidthPoints / 0.75, options.PageHeightPoints / 0.75, options.MarginPoints / 0.75, 16))
            throw new ArgumentOutOfRangeException(nameof(options), "The page and margin leave no room to lay the text out.");
        var setup = Setup(options.PageWidthPoints, options.PageHeightPoints, options.MarginPoints, 12, options.Font, options.FontFaceResolver);
        var noticeFont = options.NoticeFallbackFamilies
            .Select(family => options.FontFaceResolver?.Invoke(new(family.Name, family.Bold, false))?.Font)
            .FirstOrDefault(font => font is not null) ?? options.Font;
        var builder = new PdfDocumentBuilder();
        foreach (var chapter in Chapters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<EpubPage>? pages = null;
            if (chapter.Body is not null)
            {
                try
                {
                    pages = EpubLayout.Chapter(this, chapter, setup, 0, [], [], cancellationToken);
                }
                catch (Exception error) when (options.IsolateChapterFailures && error is not (OperationCanceledException or OutOfMemoryException))
                {
                }
            }
            else if (!options.IsolateChapterFailures)
                throw new InvalidDataException(chapter.Refusal!.Message);
            pages ??= EpubLayout.Notice(chapter, setup with { Regular = noticeFont, Bold = noticeFont }, options.UnavailableChapterLabel);
            foreach (var page in pages)
                builder.AddPage(setup.Width, setup.Height, EpubLayout.Draw(page));
        }
        return builder.Build();
    }

    /// <summary>The faces of a layout: the family's regular and bold from the resolver, the given
    /// font where it finds none.</summary>
    internal EpubPageSetup Setup(double width, double height, double margin, double fontSize, TrueTypeFont font, Func<EpubFontFaceRequest, EpubFontFaceResult?>? resolver)
    {
        ArgumentNullException.ThrowIfNull(font);
        var regular = resolver?.Invoke(new(Family, false, false))?.Font ?? font;
        return new(width, height, margin, fontSize, regular, resolver?.Invoke(new(Family, true, false))?.Font ?? regular);
    }

    /// <summary>The image at an archive path, or null with the reason added to <paramref name="omissions"/>.</summary>
    internal PdfImage? Image(EpubChapter chapter, string path, ICollection<EpubChapterDiagnostic> omissions)
    {
        lock (_images)
        {
            if (_images.TryGetValue(path, out var known)) return known;
            if (!_book.Content.Images.TryGetLocalFileByFilePath(path, out var file))
            {
                omissions.Add(new(chapter.SpineIndex, chapter.Href, EpubOmissionReason.ImageMissing, path, "The image is not in the book."));
                return null;
            }
            try
            {
                return _images[path] = PdfImage.FromJpeg(file!.Content);
            }
            catch (Exception error) when (error is InvalidDataException or NotSupportedException)
            {
                omissions.Add(new(chapter.SpineIndex, chapter.Href, EpubOmissionReason.ImageUnsupported, path, error.Message));
                return null;
            }
        }
    }

    private static EpubChapter Read(EpubBook book, int index, string href)
    {
        if (!book.Content.Html.TryGetLocalFileByKey(href, out var file))
            return new(index, href, href, null, new(index, href, EpubOmissionReason.XmlNotLocalized, null, "The chapter's document is not a file in the book."));
        try
        {
            // XHTML 1.1 books name a DTD and use HTML entities XML does not know.
            string text = Entity().Replace(file!.Content, match => match.Groups[1].Value is "amp" or "lt" or "gt" or "quot" or "apos" ? match.Value : WebUtility.HtmlDecode(match.Value));
            using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            var root = XDocument.Load(reader).Root!;
            return new(index, href, file.FilePath, root.Elements().FirstOrDefault(element => element.Name.LocalName == "body") ?? root, null);
        }
        catch (XmlException error)
        {
            return new(index, href, file!.FilePath, null, new(index, href, EpubOmissionReason.MalformedXml, null, error.Message));
        }
    }

    /// <summary>The style declarations a chapter's style sheets, style elements and style
    /// attributes carry, less the font family the layout asks for.</summary>
    private static int Declarations(EpubBook book, EpubChapter chapter)
    {
        var elements = chapter.Body!.Parent?.Descendants() ?? chapter.Body.Descendants();
        var sheets = elements.Where(element => element.Name.LocalName == "link" && ((string?)element.Attribute("rel"))?.Contains("stylesheet") == true)
            .Select(link => book.Content.Css.TryGetLocalFileByFilePath(EpubLayout.Resolve(chapter.Path, (string?)link.Attribute("href") ?? ""), out var css) ? css!.Content : "")
            .Concat(elements.Where(element => element.Name.LocalName == "style").Select(style => style.Value));
        int Count(string block) => block.Split(';').Count(part => part.Contains(':') && !part.TrimStart().StartsWith("font-family", StringComparison.OrdinalIgnoreCase));
        return sheets.Sum(css => Block().Matches(Comment().Replace(css, "")).Sum(match => Count(match.Groups[1].Value)))
            + elements.Sum(element => Count((string?)element.Attribute("style") ?? ""));
    }

    [GeneratedRegex(@"&([A-Za-z][A-Za-z0-9]*);")]
    private static partial Regex Entity();

    [GeneratedRegex(@"font-family\s*:\s*([^;}]+)", RegexOptions.IgnoreCase)]
    private static partial Regex FontFamily();

    [GeneratedRegex(@"\{([^{}]*)\}")]
    private static partial Regex Block();

    [GeneratedRegex(@"/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex Comment();
}

/// <summary>One spine item: its index, its manifest href, its archive path and its parsed body, or
/// why it was refused.</summary>
internal sealed record EpubChapter(int SpineIndex, string Href, string Path, XElement? Body, EpubChapterDiagnostic? Refusal);
