using System.IO.Compression;
using System.Text;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Rendering;
using KillerPDF.Services;
using TesseractOcr;

namespace KillerPDF.Features;

/// <summary>
/// The OCR runs, which the shell starts once <see cref="OcrCommandGate.MayStart"/> lets them. Each
/// page is rendered at 300 dpi and read by the OCR engine into words with boxes. The words come
/// back as text (a page, a region, the whole document) or go into a new PDF whose pages are those
/// renders with the words laid over them in an installed font: invisible for a searchable PDF, so
/// the page keeps its look and its text can be found and copied; visible where the scan-to-text
/// review chose the typed word over the scanned one.
/// </summary>
internal static class OcrController
{
    private const int Dpi = 300;

    // Word detection wants a page whose longest edge reaches DetectionEdge; a larger page is
    // rendered no longer than MaximumEdge.
    private const int DetectionEdge = 1000;
    private const int MaximumEdge = 10000;

    // The review dialog shows its crops no taller than this.
    private const int CropHeight = 44;

    /// <summary>A recognised word and the engine's certainty of it, 0 to 1 (NaN when it gives none).</summary>
    internal sealed record MatchedWord(OcrWord Word, double Match);

    /// <summary>One word of the scan-to-text review: its scanned and its typed look, as Gray8 crops
    /// of one size.</summary>
    internal sealed class ScanTextReviewWord(int pageIndex, MatchedWord word, byte[] scan, byte[] typeset, int width, int height)
    {
        /// <summary>Whether the saved page shows the typed word in place of the scanned pixels.</summary>
        internal bool UseText { get; set; } = true;

        /// <summary>The word as corrected by typing in the review; null keeps the recognised text.</summary>
        internal string? Typed { get; set; }

        internal int PageIndex { get; } = pageIndex;

        internal MatchedWord Word { get; } = word;

        internal byte[] Scan { get; } = scan;

        internal byte[] Typeset { get; } = typeset;

        internal int Width { get; } = width;

        internal int Height { get; } = height;
    }

    /// <summary>
    /// OCRs every page of <paramref name="inputPath"/> and writes <paramref name="outputPath"/>:
    /// the page renders with an invisible text layer, declared PDF/A-2b or PDF/A-2u for those
    /// commands. <paramref name="formAware"/> leaves out words inside form fields, whose values
    /// are text already.
    /// </summary>
    internal static void BuildSearchablePdf(string inputPath, string outputPath, Action<int, int> progress, string language,
        bool formAware, CancellationToken token, OcrCommand command = OcrCommand.SearchablePdf)
    {
        var session = new Session(PdfDocument.Open(File.ReadAllBytes(inputPath)), language, formAware);
        var pages = new List<(ReadPage Page, PdfImage Picture)>();
        for (int index = 0; index < session.Pages.Count; index++)
        {
            var (image, page) = session.Read(index, token);
            pages.Add((page, Picture(image, [])));
            progress(index + 1, session.Pages.Count);
        }
        var font = LayerFont(pages.SelectMany(item => item.Page.Words));
        var builder = new PdfDocumentBuilder
        {
            PdfA2Conformance = command switch { OcrCommand.SearchablePdfA2B => 'B', OcrCommand.SearchablePdfA2U => 'U', _ => null },
        };
        foreach (var (page, picture) in pages)
            builder.AddPage(page.Width, page.Height, Layer(page, picture, font, _ => false));
        token.ThrowIfCancellationRequested();
        AtomicFileOutput.Write(outputPath, builder.Build(), token);
    }

    /// <summary>The text of one page, for the clipboard.</summary>
    internal static string PageText(PdfDocument document, int pageIndex, string language, CancellationToken token) =>
        Text(new Session(document, language).Read(pageIndex, token).Page.Words);

    /// <summary>The text inside <paramref name="region"/> (page space) of one page, for the clipboard.</summary>
    internal static string RegionText(PdfDocument document, int pageIndex, PdfContentBounds region, string language, CancellationToken token)
    {
        var session = new Session(document, language);
        var (image, _, _) = session.Render(pageIndex, token);
        var (left, top, right, bottom) = ToPixels(session.Pages[pageIndex], image.Width, image.Height, region.Left, region.Bottom, region.Right, region.Top);
        int x = Math.Clamp((int)left, 0, image.Width), y = Math.Clamp((int)top, 0, image.Height);
        int width = Math.Clamp((int)Math.Ceiling(right), 0, image.Width) - x, height = Math.Clamp((int)Math.Ceiling(bottom), 0, image.Height) - y;
        return width <= 0 || height <= 0 ? string.Empty : Text(session.Recognize(pageIndex, image, x, y, width, height, token));
    }

    /// <summary>The text of every page, the pages parted by a blank line.</summary>
    internal static string ExtractAllText(PdfDocument document, Action<int, int> progress, string language, bool formAware, CancellationToken token)
    {
        var session = new Session(document, language, formAware);
        var pages = new List<string>();
        for (int index = 0; index < session.Pages.Count; index++)
        {
            pages.Add(Text(session.Read(index, token).Page.Words));
            progress(index + 1, session.Pages.Count);
        }
        return string.Join("\n\n", pages);
    }

    /// <summary>
    /// OCRs every page for the scan-to-text review: each word with its scanned crop and the crop of
    /// the same place once the typed word stands there, as the saved page will show it.
    /// </summary>
    internal static IReadOnlyList<ScanTextReviewWord> ScanToText(PdfDocument document, string language, Action<int, int> progress, CancellationToken token)
    {
        var session = new Session(document, language);
        var pages = new List<ReadPage>();
        var scans = new List<(int PageIndex, OcrWord Word, byte[] Scan, int Width, int Height)>();
        for (int index = 0; index < session.Pages.Count; index++)
        {
            var (image, page) = session.Read(index, token);
            pages.Add(page);
            foreach (var word in page.Words)
            {
                var (scan, width, height) = Crop(image.Pixels.Span, image.Width, image.Height, word);
                scans.Add((index, word, scan, width, height));
            }
            progress(index + 1, session.Pages.Count);
        }

        // The typed words alone, on white pages of the same pixel size, give the typed crops.
        var font = LayerFont(pages.SelectMany(page => page.Words));
        var typed = new PdfDocumentBuilder();
        foreach (var page in pages)
            typed.AddPage(page.Width, page.Height, Layer(page, null, font, _ => true));
        var renderer = new PdfPageRenderer(PdfDocument.Open(typed.Build()));
        var words = new List<ScanTextReviewWord>();
        foreach (var group in scans.GroupBy(scan => scan.PageIndex))
        {
            var page = pages[group.Key];
            var frame = renderer.Render(group.Key, new PdfRenderOptions(page.PixelWidth, page.PixelHeight), token);
            foreach (var (pageIndex, word, scan, width, height) in group)
                words.Add(new ScanTextReviewWord(pageIndex, new MatchedWord(word, word.Confidence < 0 ? double.NaN : word.Confidence / 100),
                    scan, Crop(frame.Pixels.Span, frame.Width, frame.Height, word).Gray, width, height));
        }
        return words;
    }

    /// <summary>
    /// Writes the scan-to-text result: every page rendered again, the reviewed words that use their
    /// text cleared from the picture and typed over it, the others left as scanned under invisible
    /// text; a word corrected by typing is written as corrected.
    /// </summary>
    internal static void WriteScanText(PdfDocument document, string outputPath, IReadOnlyList<ScanTextReviewWord> words, CancellationToken token)
    {
        var session = new Session(document, null);
        var byPage = words.ToLookup(word => word.PageIndex);
        var font = LayerFont(words.Select(Corrected));
        var builder = new PdfDocumentBuilder();
        for (int index = 0; index < session.Pages.Count; index++)
        {
            var (image, width, height) = session.Render(index, token);
            var typed = byPage[index].Where(word => word.UseText).Select(Corrected).ToHashSet();
            var page = new ReadPage(image.Width, image.Height, width, height, [.. byPage[index].Select(Corrected)]);
            builder.AddPage(width, height, Layer(page, Picture(image, typed), font, typed.Contains));
        }
        token.ThrowIfCancellationRequested();
        AtomicFileOutput.Write(outputPath, builder.Build(), token);
    }

    /// <summary>The word in its box as the text layer takes it: the recognised text, or the span a
    /// typed correction changes (<see cref="ScanEditSpan.Diff"/>); an emptied word writes nothing.</summary>
    private static OcrWord Corrected(ScanTextReviewWord word) =>
        word.Typed is { } typed && ScanEditSpan.Diff([word.Word.Word.Text], typed) is { } span
            ? word.Word.Word with { Text = span.Replacement } : word.Word.Word;

    /// <summary>A page read by the engine: its render's pixel size, its size in points as shown, its words.</summary>
    private sealed record ReadPage(int PixelWidth, int PixelHeight, double Width, double Height, IReadOnlyList<OcrWord> Words);

    /// <summary>One document's pages, rendered and read with the language data checked once.</summary>
    private sealed class Session
    {
        private readonly PdfPageRenderer _renderer;
        private readonly string _data = string.Empty, _languages = string.Empty;
        private readonly OcrFormHints? _forms;

        /// <param name="language">Null for a session that only renders.</param>
        internal Session(PdfDocument document, string? language, bool formAware = false)
        {
            if (language is not null)
            {
                _data = OcrNativeBootstrap.EnsureLanguageData();
                _languages = OcrModelFiles.SelectProvider(_data, language.Split('+'));
            }
            var pages = Pages = PdfPageInformation.Read(document);
            _renderer = new PdfPageRenderer(document, InstalledPdfFontResolver.Instance);
            if (formAware)
                _forms = new OcrFormHints(() =>
                {
                    var reader = new PdfFormWidgetReader(document);
                    return [.. pages.Select((_, index) => (IReadOnlyList<PdfFormWidgetInfo>)[.. reader.Read(index)])];
                });
        }

        internal IReadOnlyList<PdfPageInformation> Pages { get; }

        /// <summary>The page as shown (turned by its /Rotate) at the OCR resolution, and its size in points.</summary>
        internal (PdfPageForEncoding Image, double Width, double Height) Render(int index, CancellationToken token)
        {
            var (width, height) = Shown(index);
            (int, int) size = (Math.Max(1, (int)Math.Round(width * Dpi / 72)), Math.Max(1, (int)Math.Round(height * Dpi / 72)));
            var (pixelWidth, pixelHeight) = ScanPixels.RenderSize(size, DetectionEdge, MaximumEdge) ?? size;
            var frame = _renderer.Render(index, new PdfRenderOptions(pixelWidth, pixelHeight), token);
            // A page the renderer could not load comes out blank, and its text would be lost unseen.
            if (frame.Diagnostics.Count > 0) throw new InvalidDataException(frame.Diagnostics[0]);
            return (new PdfPageForEncoding(frame.Width, frame.Height, frame.Pixels, frame.Diagnostics), width, height);
        }

        private (double Width, double Height) Shown(int index) =>
            Pages[index].Rotation is 90 or 270 ? (Pages[index].Height, Pages[index].Width) : (Pages[index].Width, Pages[index].Height);

        internal (PdfPageForEncoding Image, ReadPage Page) Read(int index, CancellationToken token)
        {
            var (image, width, height) = Render(index, token);
            IReadOnlyList<OcrWord> words = Recognize(index, image, 0, 0, image.Width, image.Height, token);
            if (_forms?.ForPage(index) is { Count: > 0 } fields)
            {
                var boxes = fields.Select(field => ToPixels(Pages[index], image.Width, image.Height, field.Left, field.Bottom, field.Right, field.Top)).ToList();
                words = [.. words.Where(word => !boxes.Any(box => Inside(box, word.Left + word.Width / 2.0, word.Top + word.Height / 2.0)))];
            }
            return (image, new ReadPage(image.Width, image.Height, width, height, words));
        }

        /// <summary>The words of one area of the render; their boxes count from the area's corner.</summary>
        internal IReadOnlyList<OcrWord> Recognize(int index, PdfPageForEncoding image, int left, int top, int width, int height, CancellationToken token)
        {
            var bgra = image.Pixels.Span;
            var gray = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int at = ((top + y) * image.Width + left + x) * 4;
                    gray[y * width + x] = (byte)((bgra[at] * 29 + bgra[at + 1] * 150 + bgra[at + 2] * 77) >> 8);
                }
            // A page rendered below 300 dpi to stay within the size limit tells the engine so.
            int dpi = Math.Max(1, (int)Math.Round(image.Width * 72 / Shown(index).Width));
            return TesseractCommand.Recognize(gray, width, height, dpi, _data, _languages, token);
        }

        private static bool Inside((double Left, double Top, double Right, double Bottom) box, double x, double y) =>
            x >= box.Left && x <= box.Right && y >= box.Top && y <= box.Bottom;
    }

    /// <summary>
    /// A page-space rectangle in the pixels of the page's render, which shows the page turned
    /// clockwise by its /Rotate.
    /// </summary>
    private static (double Left, double Top, double Right, double Bottom) ToPixels(PdfPageInformation page, int width, int height,
        double left, double bottom, double right, double top)
    {
        (double X, double Y) Map(double x, double y)
        {
            double u = x - page.Left, v = y - page.Bottom;
            var (shownX, shownY, shownWidth, shownHeight) = page.Rotation switch
            {
                90 => (v, u, page.Height, page.Width),
                180 => (page.Width - u, v, page.Width, page.Height),
                270 => (page.Height - v, page.Width - u, page.Height, page.Width),
                _ => (u, page.Height - v, page.Width, page.Height),
            };
            return (shownX * width / shownWidth, shownY * height / shownHeight);
        }
        var (x0, y0) = Map(left, bottom);
        var (x1, y1) = Map(right, top);
        return (Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    /// <summary>Words in reading order: a space between words, a line break between lines, a blank line between paragraphs.</summary>
    private static string Text(IEnumerable<OcrWord> words)
    {
        var text = new StringBuilder();
        OcrWord? last = null;
        foreach (var word in words)
        {
            if (last is not null) text.Append(word.Paragraph != last.Paragraph ? "\n\n" : word.Line != last.Line ? "\n" : " ");
            text.Append(word.Text);
            last = word;
        }
        return text.ToString();
    }

    /// <summary>The first installed face that covers the text and may be embedded: the interface's
    /// own family or a fallback of it, else any installed family.</summary>
    private static Lazy<TrueTypeFont> LayerFont(IEnumerable<OcrWord> words) => new(() =>
        new[] { FontCoverage.PickFamily("Segoe UI", string.Concat(words.Select(word => word.Text))) }.Concat(InstalledFontCatalog.Families)
            .Select(family => InstalledFontCatalog.EmbeddableFace(family, false, false)).OfType<TrueTypeFont>().FirstOrDefault()
        ?? throw new InvalidOperationException("No installed TrueType font may be embedded for the OCR text."));

    /// <summary>
    /// The page's words as text over its picture (or over white). Each word is stretched to its box
    /// and stands on its line's baseline; characters the font lacks are left out, since a missing
    /// glyph would stand for nothing.
    /// </summary>
    private static PdfContentStreamBuilder Layer(ReadPage page, PdfImage? picture, Lazy<TrueTypeFont> layerFont, Func<OcrWord, bool> visible)
    {
        var content = new PdfContentStreamBuilder();
        if (picture is not null) content.DrawImage(picture, 0, 0, page.Width, page.Height);
        if (page.Words.Count == 0) return content;
        var font = layerFont.Value;
        double scaleX = page.Width / page.PixelWidth, scaleY = page.Height / page.PixelHeight;
        content.BeginText().SetFont(font, 1);
        foreach (var line in page.Words.GroupBy(word => word.Line))
        {
            // Most words sit on the baseline and a few hang below it, so the middle bottom is the baseline.
            var bottoms = line.Select(word => word.Top + word.Height).Order().ToList();
            int baseline = bottoms[bottoms.Count / 2];
            // Capitals and ascenders reach about three quarters of the em above the baseline.
            double size = Math.Max(1, baseline - line.Min(word => word.Top)) * 4 / 3.0 * scaleY;
            foreach (var word in line)
            {
                string text = string.Concat(word.Text.EnumerateRunes().Where(rune => font.GetGlyphId(rune.Value) != 0));
                double advance = text.EnumerateRunes().Sum(rune => font.GetPdfAdvanceWidth(font.GetGlyphId(rune.Value))) / 1000;
                if (advance <= 0) continue;
                content.SetTextRenderingMode(visible(word) ? 0 : 3)
                    .SetTextMatrix(word.Width * scaleX / advance, 0, 0, size, word.Left * scaleX, page.Height - baseline * scaleY)
                    .ShowUnicodeText(text);
            }
        }
        return content.EndText();
    }

    /// <summary>The render as the page's picture, with the boxes of <paramref name="cleared"/>
    /// (and a pixel round them) painted white.</summary>
    private static PdfImage Picture(PdfPageForEncoding image, IEnumerable<OcrWord> cleared)
    {
        var bgra = image.Pixels.Span;
        var rgb = new byte[image.Width * image.Height * 3];
        for (int pixel = 0; pixel < image.Width * image.Height; pixel++)
            (rgb[pixel * 3], rgb[pixel * 3 + 1], rgb[pixel * 3 + 2]) = (bgra[pixel * 4 + 2], bgra[pixel * 4 + 1], bgra[pixel * 4]);
        foreach (var word in cleared)
        {
            int left = Math.Max(0, word.Left - 1), right = Math.Min(image.Width, word.Left + word.Width + 1);
            for (int y = Math.Max(0, word.Top - 1); y < Math.Min(image.Height, word.Top + word.Height + 1) && right > left; y++)
                rgb.AsSpan((y * image.Width + left) * 3, (right - left) * 3).Fill(255);
        }
        return PdfImage.FromRgb(image.Width, image.Height, rgb, CompressionLevel.Optimal);
    }

    /// <summary>A word's box and two pixels round it as Gray8, averaged down to the dialog's height.</summary>
    private static (byte[] Gray, int Width, int Height) Crop(ReadOnlySpan<byte> bgra, int imageWidth, int imageHeight, OcrWord word)
    {
        int left = Math.Max(0, word.Left - 2), top = Math.Max(0, word.Top - 2);
        int width = Math.Max(1, Math.Min(imageWidth, word.Left + word.Width + 2) - left);
        int height = Math.Max(1, Math.Min(imageHeight, word.Top + word.Height + 2) - top);
        var region = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            bgra.Slice(((top + y) * imageWidth + left) * 4, Math.Min(width, imageWidth - left) * 4).CopyTo(region.AsSpan(y * width * 4));
        int shownHeight = Math.Min(height, CropHeight), shownWidth = Math.Max(1, width * shownHeight / height);
        if (shownHeight < height) region = ScanPixels.Shrink(region, width, height, shownWidth, shownHeight);
        var gray = new byte[shownWidth * shownHeight];
        for (int pixel = 0; pixel < gray.Length; pixel++)
            gray[pixel] = (byte)((region[pixel * 4] * 29 + region[pixel * 4 + 1] * 150 + region[pixel * 4 + 2] * 77) >> 8);
        return (gray, shownWidth, shownHeight);
    }
}
